/*
 * Builds Rhino extrusion geometry for one standard Fink truss and converts between footprint
 * placement corners and a block instance transform. Build checks the option flags, gets member
 * profiles from FinkStandardCalculator, extrudes each one to ply thickness and names the
 * definition and assembly. CreateInstanceTransform and SyncPlacementFromInstance apply and then
 * undo the same local offset (0, ply, butt cut), so an instance moved in Rhino can be read back as
 * four placement corners. Lengths arrive in inches and are scaled to the target units with
 * RhinoMath.UnitScale.
 */
using BriroLor.Core.CommonTruss;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace BriroLor.Rhino.CommonTruss
{
    internal static class StandardFinkRhinoGeometry
    {
        public const string GeometryState = "PHASE2_STANDARD_FINK_SINGLE_TRUSS";

        public static StandardFinkRhinoBuild Build(CommonTrussAssemblyPayload payload, UnitSystem units, Guid assemblyId)
        {
            if (payload is null)
            {
                throw new ArgumentNullException(nameof(payload));
            }
            ArgumentNullException.ThrowIfNull(payload.Parameters, "payload.Parameters");
            CommonTrussParameters parameters = payload.Parameters;
            // Each flag must equal "NO" ignoring case; null or any other value throws, so only the
            // plain single-truss case is built.
            if (!string.Equals(parameters.GableEndTrusses, "NO", StringComparison.OrdinalIgnoreCase))
            {
                throw new CommonTrussCalculationException("Standard Fink framing requires Gable End Trusses = NO.");
            }
            if (!string.Equals(parameters.AdvancedRoofOptions, "NO", StringComparison.OrdinalIgnoreCase))
            {
                throw new CommonTrussCalculationException("Standard Fink framing requires Advanced Roof Options = NO.");
            }

            FinkStandardGeometry fink = FinkStandardCalculator.Calculate(parameters);
            // Inches-to-target factor; for millimeters it is 25.4, so a 1.5 in ply becomes 38.1
            // mm.
            double unitScale = RhinoMath.UnitScale(UnitSystem.Inches, units);
            double plyThickness = parameters.PlyThicknessInches * unitScale;
            // The geometry and attributes lists are parallel: entry i of each belongs to the same
            // member, named after its profile.
            List<GeometryBase> geometry = new List<GeometryBase>(fink.NormalMembers.Count);
            List<ObjectAttributes> attributes = new List<ObjectAttributes>(fink.NormalMembers.Count);
            foreach (CommonTrussMemberProfile profile in fink.NormalMembers)
            {
                geometry.Add(CreateMember(profile, plyThickness, unitScale));
                attributes.Add(new ObjectAttributes { Name = profile.Name });
            }

            // Rounds half away from zero, so a 288.5 in span gives "289".
            string spanText = Math.Round(parameters.SpanInches, MidpointRounding.AwayFromZero).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
            // Instances built within the same second share a timestamp and assembly name; the
            // assembly id in the definition name still keeps the names apart.
            string timestamp = DateTime.Now.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
            // The "N" format writes the id as 32 hex digits without hyphens.
            string definitionName = "FINK_TRUSS_" + spanText + "_" + timestamp + "_" + assemblyId.ToString("N");
            string assemblyName = "TRUSS_ASSEMBLY_" + timestamp;
            Transform instanceTransform = CreateInstanceTransform(payload.Placement, parameters, fink, units);
            return new StandardFinkRhinoBuild(fink, geometry, attributes, instanceTransform, definitionName, assemblyName);
        }

        public static Transform CreateInstanceTransform(CommonTrussPlacementData placement, CommonTrussParameters parameters, FinkStandardGeometry fink, UnitSystem units)
        {
            if (placement is null)
            {
                throw new ArgumentNullException(nameof(placement));
            }
            if (parameters is null)
            {
                throw new ArgumentNullException(nameof(parameters));
            }
            if (fink is null)
            {
                throw new ArgumentNullException(nameof(fink));
            }

            Transform placementTransform = CreatePlacementTransform(placement);
            double unitScale = RhinoMath.UnitScale(UnitSystem.Inches, units);
            // Members are extruded between y = -ply and 0, so this local shift puts them between 0
            // and ply and raises them by the butt cut; the product applies this shift before the
            // placement transform.
            Transform localTransform = Transform.Translation(0.0, parameters.PlyThicknessInches * unitScale, fink.ButtCutInches * unitScale);
            return placementTransform * localTransform;
        }

        public static CommonTrussPlacementData SyncPlacementFromInstance(InstanceObject instance, CommonTrussParameters parameters, UnitSystem units)
        {
            if (instance is null)
            {
                throw new ArgumentNullException(nameof(instance));
            }
            if (parameters is null)
            {
                throw new ArgumentNullException(nameof(parameters));
            }

            FinkStandardGeometry fink = FinkStandardCalculator.Calculate(parameters);
            double unitScale = RhinoMath.UnitScale(UnitSystem.Inches, units);
            // The negated offset cancels the one added in CreateInstanceTransform, so this product
            // gives back the placement transform alone.
            Transform localTransform = Transform.Translation(0.0, -parameters.PlyThicknessInches * unitScale, -fink.ButtCutInches * unitScale);
            Transform placementTransform = instance.InstanceXform * localTransform;

            // Footprint corners are span by length in local XY, mapped through the recovered
            // placement; CreatePlacementTransform uses unit axes, so the corners land at those
            // distances along them.
            double span = parameters.SpanInches * unitScale;
            double length = parameters.BuildingLengthInches * unitScale;
            Point3d frontLeft = TransformPoint(Point3d.Origin, placementTransform);
            Point3d frontRight = TransformPoint(new Point3d(span, 0.0, 0.0), placementTransform);
            Point3d rearLeft = TransformPoint(new Point3d(0.0, length, 0.0), placementTransform);
            Point3d rearRight = TransformPoint(new Point3d(span, length, 0.0), placementTransform);
            Vector3d spanAxis = frontRight - frontLeft;
            spanAxis.Z = 0.0;
            Vector3d buildingAxis = rearLeft - frontLeft;
            buildingAxis.Z = 0.0;
            // Positive when the building axis turns counterclockwise from the span axis seen from
            // above: span (1,0,0) with building (0,1,0) gives Z = 1 and sign 1, building (0,-1,0)
            // gives -1; a zero cross product counts as 1.
            double orientationSign = Vector3d.CrossProduct(spanAxis, buildingAxis).Z >= 0.0 ? 1.0 : -1.0;

            return new CommonTrussPlacementData
            {
                FrontLeft = ToCommon(frontLeft),
                FrontRight = ToCommon(frontRight),
                RearRight = ToCommon(rearRight),
                RearLeft = ToCommon(rearLeft),
                OrientationSign = orientationSign,
            };
        }

        private static Extrusion CreateMember(CommonTrussMemberProfile profile, double ply, double scale)
        {
            // Fewer than three points cannot enclose an area.
            if (profile.Points.Count < 3)
            {
                throw new CommonTrussCalculationException("Fink member " + profile.Name + " does not contain a valid closed profile.");
            }

            List<Point3d> points = new List<Point3d>(profile.Points.Count + 1);
            foreach (CommonTrussPoint2 profilePoint in profile.Points)
            {
                // Profiles lie in the XZ plane, placed on the face at y = -ply.
                points.Add(new Point3d(profilePoint.X * scale, -ply, profilePoint.Z * scale));
            }
            // Repeating the first point closes the polyline.
            points.Add(points[0]);
            PolylineCurve curve = new PolylineCurve(points);
            // X cross -Z is +Y, so the plane faces +Y from y = -ply and an extrusion of height
            // ply, capped, fills y from -ply to 0.
            Plane plane = new Plane(new Point3d(0, -ply, 0), Vector3d.XAxis, -Vector3d.ZAxis);
            Extrusion extrusion = Extrusion.Create(curve, plane, ply, true);
            if (extrusion is null || !extrusion.IsValid)
            {
                throw new CommonTrussCalculationException("Rhino could not create the " + profile.Name + " Fink member extrusion.");
            }
            return extrusion;
        }

        private static Transform CreatePlacementTransform(CommonTrussPlacementData placement)
        {
            Point3d frontLeft = ToRhino(placement.FrontLeft);
            Vector3d span = ToRhino(placement.FrontRight) - frontLeft;
            span.Z = 0.0;
            // Unitize returns false for a zero vector, which happens when the two front corners
            // coincide in plan.
            if (!span.Unitize())
            {
                throw new CommonTrussCalculationException("The Common Truss placement span axis is invalid.");
            }
            // The building axis is not made perpendicular to the span axis, so corners that are
            // not square in plan give a sheared rather than a rotated frame.
            Vector3d building = ToRhino(placement.RearLeft) - frontLeft;
            building.Z = 0.0;
            if (!building.Unitize())
            {
                throw new CommonTrussCalculationException("The Common Truss placement building axis is invalid.");
            }

            // Columns hold the plan span axis, the plan building axis, world Z and the front-left
            // corner as translation.
            Transform transform = Transform.Identity;
            transform.M00 = span.X;
            transform.M01 = building.X;
            transform.M02 = 0.0;
            transform.M03 = frontLeft.X;
            transform.M10 = span.Y;
            transform.M11 = building.Y;
            transform.M12 = 0.0;
            transform.M13 = frontLeft.Y;
            transform.M20 = 0.0;
            transform.M21 = 0.0;
            transform.M22 = 1.0;
            // Elevation comes only from the front-left corner, because both axes were flattened to
            // Z = 0.
            transform.M23 = frontLeft.Z;
            return transform;
        }

        private static Point3d TransformPoint(Point3d point, Transform transform)
        {
            // Point3d is a struct, so only this local copy is transformed and returned; the
            // caller's value stays unchanged.
            point.Transform(transform);
            return point;
        }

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
