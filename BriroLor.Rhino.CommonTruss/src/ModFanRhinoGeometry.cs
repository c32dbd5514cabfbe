/*
 * Builds and syncs the Mod Fan truss block by the same steps KingPostRhinoGeometry uses for the
 * King Post. Only ModFanCalculator, the MODFAN_TRUSS name prefix and the error wording differ.
 * Build turns each normal member profile into a capped extrusion and pairs the members with a
 * unique definition name and a world instance transform. SyncPlacementFromInstance undoes the
 * build offset of a placed block to report its four plan corners and handedness. Both methods
 * recompute the geometry, so the parameters passed to sync must match those used at build time.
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
    /// Turns a frozen Mod Fan payload into Rhino extrusions, a block definition name, an assembly
    /// name and the block instance transform. It also reads the placement back from a placed block.
    /// </summary>
    internal static class ModFanRhinoGeometry
    {
        /// <summary>
        /// Rejects a payload whose gable-end or advanced-roof flag is not "NO" ignoring case, and
        /// null counts as not "NO". It returns the geometry, the members, the instance transform,
        /// the definition name and the assembly name together.
        /// </summary>
        public static ModFanRhinoBuild Build(CommonTrussAssemblyPayload payload, UnitSystem units, Guid assemblyId)
        {
            ArgumentNullException.ThrowIfNull(payload);
            ArgumentNullException.ThrowIfNull(payload.Parameters);

            CommonTrussParameters parameters = payload.Parameters;
            if (!string.Equals(parameters.GableEndTrusses, "NO", System.StringComparison.OrdinalIgnoreCase))
            {
                throw new CommonTrussCalculationException("Mod Fan normal framing currently requires the frozen build payload with Gable End Trusses = NO.");
            }

            if (!string.Equals(parameters.AdvancedRoofOptions, "NO", System.StringComparison.OrdinalIgnoreCase))
            {
                throw new CommonTrussCalculationException("Mod Fan normal framing currently requires the frozen build payload with Advanced Roof Options = NO.");
            }

            ModFanGeometry geometry = ModFanCalculator.Calculate(parameters);
            // When the document is in feet the factor is 1/12, so a 1.5 in ply becomes 0.125 ft.
            double scale = RhinoMath.UnitScale(UnitSystem.Inches, units);
            double ply = parameters.PlyThicknessInches * scale;

            var members = new List<GeometryBase>(geometry.NormalMembers.Count);
            foreach (CommonTrussMemberProfile profile in geometry.NormalMembers)
            {
                members.Add(CreateMember(profile, ply, scale));
            }

            // For example, a span of 323.5 in gives "324" whatever the document units are.
            string spanLabel = Math.Round(parameters.SpanInches, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture);
            string timestamp = DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            // A STANDARD heel adds no suffix, which gives MODFAN_TRUSS_<span>_<timestamp>_<id>.
            // The two slider sizes collapse into one suffix, and any other heel type throws.
            string heelSuffix = geometry.HeelType switch
            {
                "STANDARD" => string.Empty,
                "WEDGE" => "_WEDGE",
                "SLIDER_2X4" or "SLIDER_2X6" => "_SLIDER",
                "VERTICAL" => "_VERT",
                _ => throw new CommonTrussCalculationException("Unsupported Mod Fan heel type: " + geometry.HeelType + "."),
            };
            // The timestamp has one-second resolution, and the assembly id keeps names distinct
            // within one second. The assembly name uses the timestamp alone and may be shared.
            string definitionName = $"MODFAN_TRUSS{heelSuffix}_{spanLabel}_{timestamp}_{assemblyId:N}";
            string assemblyName = "TRUSS_ASSEMBLY_" + timestamp;

            return new ModFanRhinoBuild(geometry, members, CreateInstanceTransform(payload.Placement, parameters, geometry.ButtCutInches, units), definitionName, assemblyName);
        }

        /// <summary>
        /// Right-multiplying by the translation (0, −ply, −butt cut) reverses
        /// CreateInstanceTransform. The geometry is recomputed only to obtain ButtCutInches.
        /// Example: a block rotated 90° about Z and placed at (100,50,0), with span 240 and length
        /// 480, maps FrontRight to (100,290,0) and RearLeft to (−380,50,0).
        /// </summary>
        public static CommonTrussPlacementData SyncPlacementFromInstance(InstanceObject instance, CommonTrussParameters parameters, UnitSystem units)
        {
            ArgumentNullException.ThrowIfNull(instance);
            ArgumentNullException.ThrowIfNull(parameters);

            ModFanGeometry geometry = ModFanCalculator.Calculate(parameters);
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
            // Z is dropped so that only the plan directions matter. In the rotated example,
            // (0,240,0) × (−480,0,0) has Z 115200, so rotation alone keeps +1.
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
        /// A core point (X, Z) becomes the Rhino point (X·scale, −ply, Z·scale), so the truss
        /// height lies along world Z. In millimeters with a 1.5 in ply, (12, 6) becomes (304.8,
        /// −38.1, 152.4).
        /// </summary>
        private static Extrusion CreateMember(CommonTrussMemberProfile profile, double ply, double scale)
        {
            if (profile.Points.Count < 3)
            {
                throw new CommonTrussCalculationException($"Mod Fan member {profile.Name} does not contain a valid closed profile.");
            }

            var points = new List<Point3d>(profile.Points.Count + 1);
            foreach (CommonTrussPoint2 point in profile.Points)
            {
                points.Add(new Point3d(point.X * scale, -ply, point.Z * scale));
            }

            points.Add(points[0]);

            var curve = new PolylineCurve(points);
            var localPlane = new Plane(new Point3d(0.0, -ply, 0.0), Vector3d.XAxis, -Vector3d.ZAxis);
            // Extrudes by ply along the plane normal +Y. With capping on, the result is a closed
            // solid.
            Extrusion extrusion = Extrusion.Create(curve, localPlane, ply, true);
            if (extrusion is null || !extrusion.IsValid)
            {
                throw new CommonTrussCalculationException($"Rhino could not create the {profile.Name} Mod Fan member extrusion.");
            }

            return extrusion;
        }

        /// <summary>
        /// Order matters: the offset is applied in the local frame before the placement turns it,
        /// so the ply shift follows the building axis. With the factors swapped, the shift would
        /// follow world Y instead.
        /// </summary>
        private static Transform CreateInstanceTransform(CommonTrussPlacementData placement, CommonTrussParameters parameters, double buttCutInches, UnitSystem units)
        {
            Transform placementTransform = CreatePlacementTransform(placement);
            double scale = RhinoMath.UnitScale(UnitSystem.Inches, units);
            Transform buildTransform = Transform.Translation(0.0, parameters.PlyThicknessInches * scale, buttCutInches * scale);
            return placementTransform * buildTransform;
        }

        /// <summary>
        /// The frame axes stay horizontal and the origin keeps its Z. The method throws when
        /// FrontRight or RearLeft falls on FrontLeft in plan.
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
        /// Because Point3d is a value type, the transform changes the local copy, and that copy is
        /// what is returned.
        /// </summary>
        private static Point3d TransformPoint(Point3d point, Transform transform)
        {
            point.Transform(transform);
            return point;
        }

        /// <summary>
        /// These conversions do not rescale, so corner values must already be in document units.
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
