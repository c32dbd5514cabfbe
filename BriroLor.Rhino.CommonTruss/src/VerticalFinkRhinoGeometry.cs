/*
 * Turns a set of vertical Fink truss parameters into Rhino solids and a placement transform, and
 * recovers placement corners from an existing block instance. Build checks the option strings, has
 * FinkVerticalCalculator compute member profiles in inches, scales each profile into the
 * document's units and extrudes it by the ply thickness, then pairs the solids with names and a
 * transform from CreateInstanceTransform. That transform is the placement frame applied after a
 * shift by ply thickness and butt cut. SyncPlacementFromInstance removes the same shift, so the
 * two stay inverse only while their alignment offsets match.
 */
using BriroLor.Core.CommonTruss;
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BriroLor.Rhino.CommonTruss
{
    internal static class VerticalFinkRhinoGeometry
    {
        public const string GeometryState = "PHASE2_FINK_VERTICAL_SINGLE_TRUSS";

        public static VerticalFinkRhinoBuild Build(CommonTrussAssemblyPayload payload, UnitSystem units, Guid assemblyId)
        {
            System.ArgumentNullException.ThrowIfNull(payload);
            System.ArgumentNullException.ThrowIfNull(payload.Parameters);
            CommonTrussParameters parameters = payload.Parameters;
            // The comparisons ignore case, so "yes" passes; a null option never equals the literal
            // and is rejected like any other value.
            if (!string.Equals(parameters.RaisedHeel, "YES", StringComparison.OrdinalIgnoreCase))
            {
                throw new CommonTrussCalculationException("VERTICAL Fink framing requires Raised Heel = YES.");
            }
            if (!string.Equals(parameters.GableEndTrusses, "NO", StringComparison.OrdinalIgnoreCase))
            {
                throw new CommonTrussCalculationException("VERTICAL Fink framing requires Gable End Trusses = NO.");
            }
            if (!string.Equals(parameters.AdvancedRoofOptions, "NO", StringComparison.OrdinalIgnoreCase))
            {
                throw new CommonTrussCalculationException("VERTICAL Fink framing requires Advanced Roof Options = NO.");
            }
            FinkVerticalGeometry fink = FinkVerticalCalculator.Calculate(parameters);
            // Factor from inches to the document's units, e.g. 25.4 for millimeters, so a 1.5 in
            // ply becomes 38.1.
            double scale = RhinoMath.UnitScale(UnitSystem.Inches, units);
            double ply = parameters.PlyThicknessInches * scale;
            // The geometry and attribute lists are filled in step, so the name at each index
            // belongs to the solid at that index.
            List<GeometryBase> geometries = new List<GeometryBase>(fink.NormalMembers.Count);
            List<ObjectAttributes> attributes = new List<ObjectAttributes>(fink.NormalMembers.Count);
            foreach (CommonTrussMemberProfile member in fink.NormalMembers)
            {
                geometries.Add(CreateMember(member, ply, scale));
                attributes.Add(new ObjectAttributes { Name = member.Name });
            }
            // Span rounded half away from zero to a whole number, e.g. 287.5 gives "288".
            string spanToken = Math.Round(parameters.SpanInches, MidpointRounding.AwayFromZero)
                .ToString("0", System.Globalization.CultureInfo.InvariantCulture);
            // The stamp uses local time to the second. Builds made within the same second share
            // it, and only the definition name also carries the assembly id.
            string stamp = DateTime.Now.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
            // The "N" format writes the id as 32 hex digits without hyphens.
            string definitionName = $"FINK_TRUSS_VERT_{spanToken}_{stamp}_{assemblyId:N}";
            string assemblyName = "TRUSS_ASSEMBLY_" + stamp;
            Transform instanceTransform = CreateInstanceTransform(payload.Placement, parameters, fink, units);
            return new VerticalFinkRhinoBuild(fink, geometries, attributes, instanceTransform, definitionName, assemblyName);
        }

        public static Transform CreateInstanceTransform(
            CommonTrussPlacementData placement,
            CommonTrussParameters parameters,
            FinkVerticalGeometry fink,
            UnitSystem units)
        {
            System.ArgumentNullException.ThrowIfNull(placement);
            System.ArgumentNullException.ThrowIfNull(parameters);
            System.ArgumentNullException.ThrowIfNull(fink);
            Transform placementTransform = CreatePlacementTransform(placement);
            double scale = RhinoMath.UnitScale(UnitSystem.Inches, units);
            Transform profileToWorldAlignment = Transform.Translation(
                0.0,
                parameters.PlyThicknessInches * scale,
                fink.ButtCutInches * scale);
            // The alignment shift is applied first, then the placement frame.
            return placementTransform * profileToWorldAlignment;
        }

        public static CommonTrussPlacementData SyncPlacementFromInstance(
            InstanceObject instance,
            CommonTrussParameters parameters,
            UnitSystem units)
        {
            System.ArgumentNullException.ThrowIfNull(instance);
            System.ArgumentNullException.ThrowIfNull(parameters);
            FinkVerticalGeometry fink = FinkVerticalCalculator.Calculate(parameters);
            double scale = RhinoMath.UnitScale(UnitSystem.Inches, units);
            // Undoes the +ply and +butt-cut shift from CreateInstanceTransform, leaving only the
            // placement frame.
            Transform alignment = Transform.Translation(
                0.0,
                -parameters.PlyThicknessInches * scale,
                -fink.ButtCutInches * scale);
            Transform placementTransform = instance.InstanceXform * alignment;
            // Corners come from the parameters' span and building length, not from stored corner
            // distances, so any scale in the instance transform shows up in the recovered corners.
            double span = parameters.SpanInches * scale;
            double building = parameters.BuildingLengthInches * scale;
            Point3d frontLeft = TransformPoint(Point3d.Origin, placementTransform);
            Point3d frontRight = TransformPoint(new Point3d(span, 0, 0), placementTransform);
            Point3d rearLeft = TransformPoint(new Point3d(0, building, 0), placementTransform);
            Point3d rearRight = TransformPoint(new Point3d(span, building, 0), placementTransform);
            Vector3d spanAxis = frontRight - frontLeft;
            // Z is dropped from both axes so a tilted or raised instance does not change the
            // orientation sign.
            spanAxis.Z = 0.0;
            Vector3d buildingAxis = rearLeft - frontLeft;
            buildingAxis.Z = 0.0;
            // A zero cross product, as when both axes collapse, falls into the >= branch and gives
            // +1.
            double orientation = Vector3d.CrossProduct(spanAxis, buildingAxis).Z >= 0.0 ? 1.0 : -1.0;
            return new CommonTrussPlacementData
            {
                FrontLeft = ToCommon(frontLeft),
                FrontRight = ToCommon(frontRight),
                RearRight = ToCommon(rearRight),
                RearLeft = ToCommon(rearLeft),
                OrientationSign = orientation
            };
        }

        private static Extrusion CreateMember(CommonTrussMemberProfile profile, double ply, double scale)
        {
            // A closed profile needs at least three vertices; the first vertex is appended again
            // below to close the polyline.
            if (profile.Points.Count < 3)
            {
                throw new CommonTrussCalculationException("Fink member " + profile.Name + " does not contain a valid closed profile.");
            }
            List<Point3d> points = new List<Point3d>(profile.Points.Count + 1);
            foreach (CommonTrussPoint2 point in profile.Points)
            {
                // Profile X and Z become world X and Z, and every vertex sits at y = -ply.
                points.Add(new Point3d(point.X * scale, -ply, point.Z * scale));
            }
            points.Add(points[0]);
            PolylineCurve curve = new PolylineCurve(points);
            // This plane's normal is X cross -Z, which is +Y, so the capped extrusion runs from y
            // = -ply to y = 0; the later +ply alignment moves it to 0..ply.
            Plane plane = new Plane(new Point3d(0, -ply, 0), Vector3d.XAxis, -Vector3d.ZAxis);
            Extrusion extrusion = Extrusion.Create(curve, plane, ply, true);
            if (extrusion == null || !extrusion.IsValid)
            {
                throw new CommonTrussCalculationException("Rhino could not create the " + profile.Name + " Fink member extrusion.");
            }
            return extrusion;
        }

        private static Transform CreatePlacementTransform(CommonTrussPlacementData placement)
        {
            Point3d origin = ToRhino(placement.FrontLeft);
            Vector3d spanAxis = ToRhino(placement.FrontRight) - origin;
            spanAxis.Z = 0.0;
            // Unitize fails on a zero-length vector, e.g. when FrontRight lies straight above
            // FrontLeft.
            if (!spanAxis.Unitize())
            {
                throw new CommonTrussCalculationException("The Common Truss placement span axis is invalid.");
            }
            Vector3d buildingAxis = ToRhino(placement.RearLeft) - origin;
            buildingAxis.Z = 0.0;
            if (!buildingAxis.Unitize())
            {
                throw new CommonTrussCalculationException("The Common Truss placement building axis is invalid.");
            }
            // The matrix maps local X to the span axis and local Y to the building axis, keeps Z
            // unchanged, and translates to FrontLeft including its height. The axes are used as
            // given and are not made perpendicular. Example: FrontLeft (100,50,0) and FrontRight
            // (100,250,0) give span axis (0,1,0); RearLeft (0,50,0) gives building axis (-1,0,0).
            Transform transform = Transform.Identity;
            transform.M00 = spanAxis.X;
            transform.M01 = buildingAxis.X;
            transform.M02 = 0.0;
            transform.M03 = origin.X;
            transform.M10 = spanAxis.Y;
            transform.M11 = buildingAxis.Y;
            transform.M12 = 0.0;
            transform.M13 = origin.Y;
            transform.M20 = 0.0;
            transform.M21 = 0.0;
            transform.M22 = 1.0;
            transform.M23 = origin.Z;
            return transform;
        }

        private static Point3d TransformPoint(Point3d point, Transform transform)
        {
            // Point3d is a struct, so only the local copy is moved and the caller's point is left
            // as it was.
            point.Transform(transform);
            return point;
        }

        private static Point3d ToRhino(BriroLor.Core.CommonTruss.CommonPoint3 point)
        {
            // Copies coordinates straight across with no unit conversion.
            return new Point3d(point.X, point.Y, point.Z);
        }

        private static BriroLor.Core.CommonTruss.CommonPoint3 ToCommon(Point3d point)
        {
            return new BriroLor.Core.CommonTruss.CommonPoint3(point.X, point.Y, point.Z);
        }
    }
}
