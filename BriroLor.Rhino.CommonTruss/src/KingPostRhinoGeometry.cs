/*
 * Converts a King Post truss, computed by KingPostCalculator from the payload's parameters, into
 * capped Rhino extrusions, plus the names and world transform needed to define and place one
 * block. It also recovers the four plan corners from a placed block. Build checks the payload,
 * extrudes each normal member in a local frame, and composes a placement frame with a build
 * offset. SyncPlacementFromInstance removes that same offset from the instance transform. Both
 * methods scale inch values by RhinoMath.UnitScale(Inches, units) and rerun the calculator, so
 * their butt cut agrees only while the parameters stay the same between building and syncing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BriroLor.Core.CommonTruss;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BriroLor.Rhino.CommonTruss
{
    /// <summary>
    /// Turns a frozen King Post payload into Rhino extrusions, a block definition name, an
    /// assembly name and the block instance transform. It also reads the placement back from a
    /// placed block.
    /// </summary>
    internal static class KingPostRhinoGeometry
    {
        /// <summary>
        /// GableEndTrusses and AdvancedRoofOptions must both equal "NO" in any letter case. Any
        /// other value, null included, throws before geometry is computed.
        /// </summary>
        public static KingPostRhinoBuild Build(CommonTrussAssemblyPayload payload, UnitSystem units, Guid assemblyId)
        {
            ArgumentNullException.ThrowIfNull(payload);
            ArgumentNullException.ThrowIfNull(payload.Parameters);

            CommonTrussParameters parameters = payload.Parameters;
            if (!string.Equals(parameters.GableEndTrusses, "NO", System.StringComparison.OrdinalIgnoreCase))
            {
                throw new CommonTrussCalculationException("King Post normal framing currently requires the frozen build payload with Gable End Trusses = NO.");
            }

            if (!string.Equals(parameters.AdvancedRoofOptions, "NO", System.StringComparison.OrdinalIgnoreCase))
            {
                throw new CommonTrussCalculationException("King Post normal framing currently requires the frozen build payload with Advanced Roof Options = NO.");
            }

            KingPostGeometry geometry = KingPostCalculator.Calculate(parameters);
            // The factor converts inches to document units: for millimeters it is 25.4, so a 1.5
            // in ply becomes 38.1 mm. CreateMember applies the same factor to profile coordinates.
            double scale = RhinoMath.UnitScale(UnitSystem.Inches, units);
            double ply = parameters.PlyThicknessInches * scale;

            var members = new List<GeometryBase>(geometry.NormalMembers.Count);
            foreach (CommonTrussMemberProfile profile in geometry.NormalMembers)
            {
                members.Add(CreateMember(profile, ply, scale));
            }

            // Rounds half away from zero in the invariant culture, so 287.5 gives "288" and 240.4
            // gives "240". The span is taken in inches, so the label does not change with the
            // document unit system.
            string spanLabel = Math.Round(parameters.SpanInches, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture);
            string timestamp = DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            // Both slider sizes share "_SLIDER", so the name does not tell 2x4 from 2x6. An
            // unlisted heel type throws only after every member has been extruded.
            string heelSuffix = geometry.HeelType switch
            {
                "STANDARD" => string.Empty,
                "WEDGE" => "_WEDGE",
                "SLIDER_2X4" or "SLIDER_2X6" => "_SLIDER",
                "VERTICAL" => "_VERT",
                _ => throw new CommonTrussCalculationException("Unsupported King Post heel type: " + geometry.HeelType + "."),
            };
            // The timestamp has one-second resolution, and the assembly id keeps names distinct
            // when two builds fall in the same second. The assembly name has no id, so builds in
            // the same second share it.
            string definitionName = $"KING_POST_TRUSS{heelSuffix}_{spanLabel}_{timestamp}_{assemblyId:N}";
            string assemblyName = "TRUSS_ASSEMBLY_" + timestamp;

            return new KingPostRhinoBuild(geometry, members, CreateInstanceTransform(payload.Placement, parameters, geometry.ButtCutInches, units), definitionName, assemblyName);
        }

        /// <summary>
        /// Multiplying by the opposite of Build's offset leaves only the placement frame. The local
        /// corners (0,0,0), (span,0,0), (0,length,0) and (span,length,0) in document units are then
        /// mapped to world. Example: span 240 and length 480 in inch units, with a placement whose
        /// unit axes are world X and Y at the origin, give FrontRight (240,0,0), RearLeft (0,480,0)
        /// and RearRight (240,480,0).
        /// </summary>
        public static CommonTrussPlacementData SyncPlacementFromInstance(InstanceObject instance, CommonTrussParameters parameters, UnitSystem units)
        {
            ArgumentNullException.ThrowIfNull(instance);
            ArgumentNullException.ThrowIfNull(parameters);

            KingPostGeometry geometry = KingPostCalculator.Calculate(parameters);
            double scale = RhinoMath.UnitScale(UnitSystem.Inches, units);
            Transform buildTransform = Transform.Translation(0.0, -parameters.PlyThicknessInches * scale, -geometry.ButtCutInches * scale);
            Transform placementTransform = instance.InstanceXform * buildTransform;

            double spanWidth = parameters.SpanInches * scale;
            double buildingLength = parameters.BuildingLengthInches * scale;
            Point3d origin = TransformPoint(Point3d.Origin, placementTransform);
            Point3d xSpanPoint = TransformPoint(new Point3d(spanWidth, 0.0, 0.0), placementTransform);
            Point3d yBuildingPoint = TransformPoint(new Point3d(0.0, buildingLength, 0.0), placementTransform);
            Point3d diagonalPoint = TransformPoint(new Point3d(spanWidth, buildingLength, 0.0), placementTransform);

            Vector3d spanAxis = xSpanPoint - origin;
            spanAxis.Z = 0.0;
            Vector3d buildingAxis = yBuildingPoint - origin;
            buildingAxis.Z = 0.0;
            // The Z of the plan cross product is positive when the building axis turns
            // counterclockwise from the span axis seen from above. A mirrored block, for example
            // span axis (240,0,0) with building axis (0,−480,0), gives −115200 and so −1. A zero
            // product counts as +1.
            double orientationSign = Vector3d.CrossProduct(spanAxis, buildingAxis).Z >= 0.0 ? 1.0 : -1.0;

            return new CommonTrussPlacementData
            {
                FrontLeft = ToCommon(origin),
                FrontRight = ToCommon(xSpanPoint),
                RearRight = ToCommon(diagonalPoint),
                RearLeft = ToCommon(yBuildingPoint),
                OrientationSign = orientationSign,
            };
        }

        /// <summary>
        /// Profile (X, Z) points are scaled into the vertical plane y = −ply and closed by
        /// repeating the first point. Fewer than three points cannot enclose an area, so that case
        /// throws. The plane normal X × (−Z) is +Y, so the capped solid of depth ply runs from y =
        /// −ply to y = 0. A null or invalid extrusion throws.
        /// </summary>
        private static Extrusion CreateMember(CommonTrussMemberProfile profile, double ply, double scale)
        {
            if (profile.Points.Count < 3)
            {
                throw new CommonTrussCalculationException($"King Post member {profile.Name} does not contain a valid closed profile.");
            }

            var points = new List<Point3d>(profile.Points.Count + 1);
            foreach (CommonTrussPoint2 point in profile.Points)
            {
                points.Add(new Point3d(point.X * scale, -ply, point.Z * scale));
            }

            points.Add(points[0]);

            var curve = new PolylineCurve(points);
            var localPlane = new Plane(new Point3d(0.0, -ply, 0.0), Vector3d.XAxis, -Vector3d.ZAxis);
            Extrusion extrusion = Extrusion.Create(curve, localPlane, ply, true);
            if (extrusion is null || !extrusion.IsValid)
            {
                throw new CommonTrussCalculationException($"Rhino could not create the {profile.Name} King Post member extrusion.");
            }

            return extrusion;
        }

        /// <summary>
        /// The right factor applies first. It moves the member slab from y −ply..0 to 0..ply and
        /// raises it by the butt cut, then the placement maps it to world. For example, a 1.5 in
        /// ply and a 3.25 in butt cut in inch units give a translation of (0, 1.5, 3.25).
        /// </summary>
        private static Transform CreateInstanceTransform(CommonTrussPlacementData placement, CommonTrussParameters parameters, double buttCutInches, UnitSystem units)
        {
            Transform placementTransform = CreatePlacementTransform(placement);
            double scale = RhinoMath.UnitScale(UnitSystem.Inches, units);
            Transform buildTransform = Transform.Translation(0.0, parameters.PlyThicknessInches * scale, buttCutInches * scale);
            return placementTransform * buildTransform;
        }

        /// <summary>
        /// The origin is FrontLeft. The axes toward FrontRight and RearLeft are flattened to XY and
        /// unitized, so a corner that coincides with the origin in plan gives a zero length and
        /// throws. Columns 0 and 1 hold the axes, column 2 holds world Z and column 3 holds the
        /// origin, which keeps the origin's elevation. Starting from Identity leaves the bottom row
        /// as 0,0,0,1. Because the axes are unit length, one local unit equals one world unit.
        /// </summary>
        private static Transform CreatePlacementTransform(CommonTrussPlacementData placement)
        {
            Point3d origin = ToRhino(placement.FrontLeft);
            Vector3d xAxis = ToRhino(placement.FrontRight) - origin;
            xAxis.Z = 0.0;
            if (!xAxis.Unitize())
            {
                throw new CommonTrussCalculationException("The Common Truss placement span axis is invalid.");
            }

            Vector3d buildingAxis = ToRhino(placement.RearLeft) - origin;
            buildingAxis.Z = 0.0;
            if (!buildingAxis.Unitize())
            {
                throw new CommonTrussCalculationException("The Common Truss placement building axis is invalid.");
            }

            Transform transform = Transform.Identity;
            transform.M00 = xAxis.X;
            transform.M01 = buildingAxis.X;
            transform.M02 = 0.0;
            transform.M03 = origin.X;
            transform.M10 = xAxis.Y;
            transform.M11 = buildingAxis.Y;
            transform.M12 = 0.0;
            transform.M13 = origin.Y;
            transform.M20 = 0.0;
            transform.M21 = 0.0;
            transform.M22 = 1.0;
            transform.M23 = origin.Z;
            return transform;
        }

        /// <summary>
        /// Point3d is a struct, so Transform changes only this parameter copy, which is returned.
        /// The caller's point is left as it was.
        /// </summary>
        private static Point3d TransformPoint(Point3d point, Transform transform)
        {
            point.Transform(transform);
            return point;
        }

        /// <summary>
        /// ToRhino and ToCommon copy X, Y and Z without any unit conversion, so placement corners
        /// are read and written as document-unit values.
        /// </summary>
        private static Point3d ToRhino(CommonPoint3 point)
        {
            return new Point3d(point.X, point.Y, point.Z);
        }

        private static CommonPoint3 ToCommon(Point3d point)
        {
            return new CommonPoint3(point.X, point.Y, point.Z);
        }
    }
}
