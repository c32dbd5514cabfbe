/*
 * Converts a heel-blocking plan whose sizes are in inches into Rhino brep solids in the model's
 * units, each paired with a leaf record that repeats its metadata. Build returns nothing for a
 * disabled plan. Otherwise it derives an inch-to-model scale and a feature tolerance, then builds
 * blocks, panel members and panel plates in that order. Blocks without holes and all panel parts
 * are a closed polygon swept along one axis and capped. Blocks with holes are assembled face by
 * face and joined. Each solid is tagged through AttachCommonMetadata plus keys for its kind, and
 * any geometry failure throws InvalidOperationException instead of returning partial output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RhinoBrep = Rhino.Geometry.Brep;
using RhinoCurve = Rhino.Geometry.Curve;
using RhinoMath = Rhino.RhinoMath;
using RhinoPoint3d = Rhino.Geometry.Point3d;
using RhinoPolyline = Rhino.Geometry.Polyline;
using RhinoPolylineCurve = Rhino.Geometry.PolylineCurve;
using RhinoSurface = Rhino.Geometry.Surface;
using RhinoUnitSystem = Rhino.UnitSystem;
using RhinoVector3d = Rhino.Geometry.Vector3d;

namespace BriroLor.Rhino.CommonTruss;

internal static class CommonTrussHeelBlockRhinoGeometry
{
    /// <summary>
    /// Leaves come out grouped: every block first, then every panel member, then every plate, each
    /// group in plan order.
    /// </summary>
    public static IReadOnlyList<CommonTrussHeelBlockRhinoLeaf> Build(
        BriroLor.Core.CommonTruss.CommonTrussHeelBlockPlan plan,
        RhinoUnitSystem units,
        double absoluteTolerance)
    {
        ArgumentNullException.ThrowIfNull(plan);

        // A disabled plan returns before the unit check, so an unsupported unit system only throws
        // when there is something to build.
        if (!plan.Enabled)
        {
            return [];
        }

        // Multiplies inches into model units, e.g. 25.4 for a millimetre model; the negated
        // comparison also rejects NaN along with zero, negative and infinite factors.
        double inchScale = RhinoMath.UnitScale(RhinoUnitSystem.Inches, units);
        if (!(inchScale > 0.0) || !double.IsFinite(inchScale))
        {
            throw new InvalidOperationException(
                $"Unsupported Rhino model unit system for heel blocks: {units}.");
        }

        double tolerance = FeatureTolerance(inchScale, absoluteTolerance);
        List<CommonTrussHeelBlockRhinoLeaf> leaves = new(
            plan.Blocks.Count + plan.PanelMembers.Count + plan.PanelPlates.Count);

        foreach (BriroLor.Core.CommonTruss.CommonTrussHeelBlockSolidSpec block in plan.Blocks)
        {
            // Blocks with no holes take the simple extrude-and-cap path; any hole switches to the
            // face-by-face assembly, which demands a four-point profile.
            RhinoBrep brep = block.Holes.Count == 0
                ? BuildXzExtrudedSolid(
                    block.Profile,
                    block.YMinInches,
                    block.YMaxInches,
                    inchScale,
                    tolerance,
                    block.Name)
                : BuildXzExtrudedSolidWithHoles(
                    block.Profile,
                    block.YMinInches,
                    block.YMaxInches,
                    block.Holes,
                    inchScale,
                    tolerance,
                    block.Name);
            // Simple blocks use their orientation as the detail value and have no grain angle.
            AttachCommonMetadata(
                brep,
                "SIMPLE_BLOCK",
                block.Side,
                block.Location,
                block.PanelIndex,
                block.Orientation,
                0.0);
            brep.SetUserString(
                "talbelix_heel_block_hole_count",
                block.Holes.Count.ToString(CultureInfo.InvariantCulture));
            leaves.Add(new CommonTrussHeelBlockRhinoLeaf(
                brep,
                block.Name,
                "SIMPLE_BLOCK",
                block.Side,
                block.Location,
                block.PanelIndex,
                block.Orientation,
                0.0));
        }

        foreach (BriroLor.Core.CommonTruss.CommonTrussHeelPanelMemberSpec member in plan.PanelMembers)
        {
            RhinoBrep brep = BuildYzExtrudedSolid(
                member.Profile,
                member.XMinInches,
                member.XMaxInches,
                inchScale,
                tolerance,
                member.Name);
            // Members pass their member name as detail and carry their own grain angle.
            AttachCommonMetadata(
                brep,
                "PANEL_MEMBER",
                member.Side,
                member.Location,
                member.PanelIndex,
                member.MemberName,
                member.GrainAngleRadians);
            brep.SetUserString("talbelix_heel_panel_name", member.PanelName);
            brep.SetUserString("talbelix_heel_panel_member", member.MemberName);
            leaves.Add(new CommonTrussHeelBlockRhinoLeaf(
                brep,
                member.Name,
                "PANEL_MEMBER",
                member.Side,
                member.Location,
                member.PanelIndex,
                member.MemberName,
                member.GrainAngleRadians));
        }

        foreach (BriroLor.Core.CommonTruss.CommonTrussHeelPanelPlateSpec plate in plan.PanelPlates)
        {
            RhinoBrep brep = BuildYzExtrudedSolid(
                plate.Profile,
                plate.XMinInches,
                plate.XMaxInches,
                inchScale,
                tolerance,
                plate.Name);
            // Plate name and face are concatenated with no separator to form the detail value,
            // both here and on the leaf.
            AttachCommonMetadata(
                brep,
                "PANEL_PLATE",
                plate.Side,
                plate.Location,
                plate.PanelIndex,
                plate.PlateName + plate.Face,
                0.0);
            brep.SetUserString("talbelix_heel_panel_name", plate.PanelName);
            brep.SetUserString("talbelix_heel_panel_plate", plate.PlateName);
            brep.SetUserString("talbelix_heel_panel_plate_face", plate.Face);
            leaves.Add(new CommonTrussHeelBlockRhinoLeaf(
                brep,
                plate.Name,
                "PANEL_PLATE",
                plate.Side,
                plate.Location,
                plate.PanelIndex,
                plate.PlateName + plate.Face,
                0.0));
        }

        return leaves;
    }

    /// <summary>
    /// Caps the model tolerance at 0.001 inch in model units and floors it at ZeroTolerance; the
    /// sign of the input is ignored. Example: inches with tolerance 0.01 gives min(0.01, 0.001) =
    /// 0.001; millimetres with 0.01 gives min(0.01, 0.0254) = 0.01.
    /// </summary>
    private static double FeatureTolerance(double scale, double absoluteTolerance)
    {
        double rhinoAbsoluteTolerance = Math.Max(
            Math.Abs(absoluteTolerance),
            RhinoMath.ZeroTolerance);
        return Math.Max(
            RhinoMath.ZeroTolerance,
            Math.Min(
                rhinoAbsoluteTolerance,
                0.001 * scale));
    }

    /// <summary>
    /// Block profiles lie in the XZ plane and extrude along Y from yMin by the given length. A max
    /// below the min gives a negative length, so the solid extrudes toward -Y; the extrusion check
    /// measures the vector's magnitude, so it does not reject this.
    /// </summary>
    private static RhinoBrep BuildXzExtrudedSolid(
        IReadOnlyList<BriroLor.Core.CommonTruss.CommonTrussPoint2> profile,
        double yMinInches,
        double yMaxInches,
        double scale,
        double tolerance,
        string name)
    {
        // The profile keeps X and Z and is placed on the plane y = yMin before the sweep along Y.
        double yMin = yMinInches * scale;
        double yLength = (yMaxInches - yMinInches) * scale;
        RhinoPoint3d[] points = profile
            .Select(point => new RhinoPoint3d(point.X * scale, yMin, point.Z * scale))
            .ToArray();
        return ExtrudeClosedProfile(
            points,
            new RhinoVector3d(0.0, yLength, 0.0),
            tolerance,
            name);
    }

    /// <summary>
    /// Panel profiles map their X onto model Y and keep Z. They sit on the plane x = xMin and sweep
    /// along X by xMax − xMin, which has the same sign behaviour as the Y sweep.
    /// </summary>
    private static RhinoBrep BuildYzExtrudedSolid(
        IReadOnlyList<BriroLor.Core.CommonTruss.CommonTrussPoint2> profile,
        double xMinInches,
        double xMaxInches,
        double scale,
        double tolerance,
        string name)
    {
        double xMin = xMinInches * scale;
        double xLength = (xMaxInches - xMinInches) * scale;
        RhinoPoint3d[] points = profile
            .Select(point => new RhinoPoint3d(xMin, point.X * scale, point.Z * scale))
            .ToArray();
        return ExtrudeClosedProfile(
            points,
            new RhinoVector3d(xLength, 0.0, 0.0),
            tolerance,
            name);
    }

    private static RhinoBrep ExtrudeClosedProfile(
        IReadOnlyList<RhinoPoint3d> points,
        RhinoVector3d extrusion,
        double tolerance,
        string name)
    {
        // Needs at least three valid points and a sweep longer than the tolerance; the length test
        // uses magnitude, so direction is free.
        if (points.Count < 3 || points.Any(p => !p.IsValid) || !extrusion.IsValid ||
            extrusion.Length <= tolerance)
        {
            throw new InvalidOperationException(
                $"{name} does not define a valid heel-block extrusion.");
        }

        RhinoPolyline polyline = new(points.Count + 1);
        foreach (RhinoPoint3d point in points)
        {
            polyline.Add(point);
        }
        // Callers pass an open profile; the first point is repeated here to close it.
        polyline.Add(points[0]);

        if (!polyline.IsValid || !polyline.IsClosed)
        {
            throw new InvalidOperationException(
                $"Rhino could not form the closed {name} profile.");
        }

        using RhinoPolylineCurve curve = new(polyline);
        RhinoSurface? surface = RhinoSurface.CreateExtrusion(curve, extrusion);
        if (surface is null)
        {
            throw new InvalidOperationException($"Rhino could not extrude {name}.");
        }

        // ToBrep gives the open swept side; CapPlanarHoles closes both planar ends, and anything
        // not a valid closed solid is rejected.
        RhinoBrep? solid = surface.ToBrep()?.CapPlanarHoles(tolerance);
        if (solid is null || !solid.IsValid || !solid.IsSolid)
        {
            throw new InvalidOperationException(
                $"Rhino could not cap {name} as a valid closed solid.");
        }

        return solid;
    }

    /// <summary>
    /// Builds a box-like block from a four-point XZ profile swept from y0 to y1, with round vent
    /// holes passing straight through it. The two side faces on profile edges p0→p1 and p3→p2 are
    /// the hole-bearing "ends", trimmed planar faces. The four remaining faces and one quad per
    /// hole segment close the shape, and JoinBreps must fuse everything into one solid.
    /// </summary>
    private static RhinoBrep BuildXzExtrudedSolidWithHoles(
        IReadOnlyList<BriroLor.Core.CommonTruss.CommonTrussPoint2> profile,
        double yMinInches,
        double yMaxInches,
        IReadOnlyList<BriroLor.Core.CommonTruss.CommonTrussHeelBlockHoleSpec> holes,
        double scale,
        double tolerance,
        string name)
    {
        // Exactly four profile points and at least one hole are required, since the end pairs
        // index points 0–3.
        if (profile.Count != 4 || holes.Count == 0)
        {
            throw new InvalidOperationException(
                $"{name} does not define the expected four-point holed heel-block profile.");
        }

        double y0 = yMinInches * scale;
        double y1 = yMaxInches * scale;
        // Unlike the unholed path, a reversed or NaN length is rejected here because the
        // difference itself must exceed the tolerance.
        if (!(y1 - y0 > tolerance))
        {
            throw new InvalidOperationException(
                $"{name} does not define a valid heel-block length.");
        }

        (BriroLor.Core.CommonTruss.CommonTrussPoint2 A,
            BriroLor.Core.CommonTruss.CommonTrussPoint2 B)[] endPairs =
        [
            (profile[0], profile[1]),
            (profile[3], profile[2])
        ];
        RhinoBrep[] endFaces = new RhinoBrep[2];
        RhinoPoint3d[][] outerEndPoints = new RhinoPoint3d[2][];
        RhinoPoint3d[][][] holeEndPoints = new RhinoPoint3d[2][][];

        for (int end = 0; end < 2; end++)
        {
            (var a, var b) = endPairs[end];
            double dx = b.X - a.X;
            double dz = b.Z - a.Z;
            double length = Math.Sqrt(dx * dx + dz * dz);
            // The edge length is in inches, so the tolerance is divided back into inches; the Max
            // guards the division.
            if (!(length > tolerance / Math.Max(scale, RhinoMath.ZeroTolerance)))
            {
                throw new InvalidOperationException(
                    $"{name} has an invalid heel-block end profile.");
            }

            // Unit direction of the edge in the profile plane, used to place hole points along the
            // face.
            double ux = dx / length;
            double uz = dz / length;
            double ax = a.X * scale;
            double az = a.Z * scale;
            double bx = b.X * scale;
            double bz = b.Z * scale;
            // Rectangle order a@y0, a@y1, b@y1, b@y0; the side faces below pair index i of both
            // ends, so both ends must keep this order.
            outerEndPoints[end] =
            [
                new RhinoPoint3d(ax, y0, az),
                new RhinoPoint3d(ax, y1, az),
                new RhinoPoint3d(bx, y1, bz),
                new RhinoPoint3d(bx, y0, bz)
            ];

            List<RhinoCurve> endCurves = new(holes.Count + 1);
            // The finally disposes the outer and hole curves even when a hole spec or face
            // creation throws; the resulting face brep does not rely on them.
            try
            {
                endCurves.Add(ClosedPolylineCurve(outerEndPoints[end]));
                holeEndPoints[end] = new RhinoPoint3d[holes.Count][];
                for (int holeIndex = 0; holeIndex < holes.Count; holeIndex++)
                {
                    BriroLor.Core.CommonTruss.CommonTrussHeelBlockHoleSpec hole =
                        holes[holeIndex];
                    // A hole needs at least three segments and a finite positive radius.
                    if (hole.Segments < 3 ||
                        !(hole.RadiusInches > 0.0) ||
                        !double.IsFinite(hole.RadiusInches))
                    {
                        throw new InvalidOperationException(
                            $"{name} has an invalid heel-block vent-hole specification.");
                    }

                    // Projects the hole centre onto the edge from a, in inches; any offset off the
                    // edge is dropped, so the hole lands on this end's face plane.
                    double alongEdgeInches =
                        (hole.CenterXInches - a.X) * ux +
                        (hole.CenterZInches - a.Z) * uz;
                    double radius = hole.RadiusInches * scale;
                    RhinoPoint3d[] points = new RhinoPoint3d[hole.Segments];
                    for (int i = 0; i < hole.Segments; i++)
                    {
                        // Negative angles step the points clockwise in (y, along-edge). With four
                        // segments the points are (cy+r, s), (cy, s−r), (cy−r, s), (cy, s+r),
                        // where s is the along-edge position.
                        double theta = -2.0 * Math.PI * i / hole.Segments;
                        double y = hole.CenterYInches * scale + radius * Math.Cos(theta);
                        double alongEdge = alongEdgeInches * scale + radius * Math.Sin(theta);
                        points[i] = new RhinoPoint3d(
                            ax + ux * alongEdge,
                            y,
                            az + uz * alongEdge);
                    }
                    holeEndPoints[end][holeIndex] = points;
                    endCurves.Add(ClosedPolylineCurve(points));
                }

                // The outer rectangle and the hole polygons must give exactly one valid planar
                // face; any other result count is rejected.
                RhinoBrep[] planarEndFaces = RhinoBrep.CreatePlanarBreps(endCurves, tolerance);
                if (planarEndFaces is null ||
                    planarEndFaces.Length != 1 ||
                    !planarEndFaces[0].IsValid)
                {
                    throw new InvalidOperationException(
                        $"Rhino could not create the trimmed vent-hole end face for {name}.");
                }
                endFaces[end] = planarEndFaces[0];
            }
            finally
            {
                foreach (RhinoCurve curve in endCurves)
                {
                    curve.Dispose();
                }
            }
        }

        // Room for two end faces, four side faces and one wall quad per hole segment.
        List<RhinoBrep> faces = new(
            6 + holes.Sum(hole => hole.Segments));
        faces.Add(endFaces[0]);
        faces.Add(endFaces[1]);
        // Each quad joins edge i of the near rectangle to the same edge of the far one. Index 1
        // gives the face at y1, index 3 the face at y0, and indexes 0 and 2 the faces on edges
        // p0→p3 and p1→p2.
        for (int i = 0; i < 4; i++)
        {
            int next = (i + 1) % 4;
            faces.Add(CornerFace(
                outerEndPoints[0][i],
                outerEndPoints[0][next],
                outerEndPoints[1][next],
                outerEndPoints[1][i],
                tolerance,
                name));
        }

        // Both ends built each hole from the same spec and segment count, so point i on the near
        // end matches point i on the far end, and each quad forms one facet of the hole's wall.
        for (int holeIndex = 0; holeIndex < holes.Count; holeIndex++)
        {
            RhinoPoint3d[] near = holeEndPoints[0][holeIndex];
            RhinoPoint3d[] far = holeEndPoints[1][holeIndex];
            for (int i = 0; i < near.Length; i++)
            {
                int next = (i + 1) % near.Length;
                faces.Add(CornerFace(
                    near[i],
                    near[next],
                    far[next],
                    far[i],
                    tolerance,
                    name));
            }
        }

        // The end faces, side faces and hole walls must join into a single valid closed solid, or
        // the block is rejected.
        RhinoBrep[] joined = RhinoBrep.JoinBreps(faces, tolerance);
        if (joined is null ||
            joined.Length != 1 ||
            !joined[0].IsValid ||
            !joined[0].IsSolid)
        {
            throw new InvalidOperationException(
                $"Rhino could not assemble {name} as a valid closed solid with vent holes.");
        }
        return joined[0];
    }

    /// <summary>
    /// Closes the point list by repeating the first point; the caller owns and must dispose the
    /// returned curve.
    /// </summary>
    private static RhinoPolylineCurve ClosedPolylineCurve(IReadOnlyList<RhinoPoint3d> points)
    {
        RhinoPolyline polyline = new(points.Count + 1);
        foreach (RhinoPoint3d point in points)
        {
            polyline.Add(point);
        }
        polyline.Add(points[0]);
        return new RhinoPolylineCurve(polyline);
    }

    private static RhinoBrep CornerFace(
        RhinoPoint3d p0,
        RhinoPoint3d p1,
        RhinoPoint3d p2,
        RhinoPoint3d p3,
        double tolerance,
        string name)
    {
        // Any face that Rhino returns as null or invalid throws and aborts the whole block.
        RhinoBrep? face = RhinoBrep.CreateFromCornerPoints(p0, p1, p2, p3, tolerance);
        if (face is null || !face.IsValid)
        {
            throw new InvalidOperationException(
                $"Rhino could not create a vent-hole boundary face for {name}.");
        }
        return face;
    }

    /// <summary>
    /// Writes the user-string keys shared by every heel part; kind-specific keys are added by
    /// Build.
    /// </summary>
    private static void AttachCommonMetadata(
        RhinoBrep brep,
        string kind,
        string side,
        string location,
        int panelIndex,
        string detail,
        double grainAngle)
    {
        brep.SetUserString(
            "talbelix_object_type",
            "HEEL_BLOCKING");
        brep.SetUserString("talbelix_heel_block_kind", kind);
        brep.SetUserString("talbelix_heel_block_side", side);
        brep.SetUserString("talbelix_heel_block_location", location);
        // Invariant culture keeps the panel index free of locale-specific formatting.
        brep.SetUserString(
            "talbelix_heel_block_panel_index",
            panelIndex.ToString(CultureInfo.InvariantCulture));
        brep.SetUserString("talbelix_heel_block_detail", detail);
        // The "R" round-trip format lets the stored angle be parsed back to the same double.
        brep.SetUserString(
            "talbelix_grain_angle_radians",
            grainAngle.ToString("R", CultureInfo.InvariantCulture));
    }
}
