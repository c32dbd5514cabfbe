/*
 * Turns an inch-based gutter plan into Rhino geometry, scaling every coordinate from inches into
 * the target unit system. Each gutter becomes a capped Brep solid built from a style-specific
 * closed profile. With fewer than two route points the profile is extruded straight along +Y;
 * otherwise mitered copies of it are lofted along a horizontal route. Each downspout becomes a
 * closed mesh made by sweeping a round or rectangular section along a centerline in the XZ plane
 * at a fixed Y. Every object is tagged with user strings that record its inputs, and any geometry
 * failure throws InvalidOperationException.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using BriroLor.Core.CommonTruss;

namespace BriroLor.Rhino.CommonTruss;

/// <summary>
/// Holds no state; every helper receives the spec, the inch-to-model scale and, where needed, the
/// caller's Rhino tolerance.
/// </summary>
internal static class CommonTrussGutterRhinoGeometry
{
    /// <summary>
    /// Zero threshold for miter cosines, miter-scale comparison, K5 quadratic leading terms and
    /// downspout tangent lengths; model-space comparisons use the passed tolerance instead.
    /// </summary>
    private const double Epsilon = 1.0E-10;

    /// <summary>
    /// Output order is every gutter in plan order, then every downspout; a gutter leaf carries an
    /// empty end string and its profile style, while a downspout leaf carries its end and the
    /// plan-wide style.
    /// </summary>
    public static IReadOnlyList<CommonTrussGutterRhinoLeaf> Build(
        CommonTrussGutterPlan plan,
        UnitSystem units,
        double tolerance)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // A plan with neither gutters nor downspouts short-circuits before any Rhino unit lookup.
        if (plan.Gutters.Count == 0 && plan.Downspouts.Count == 0)
            return Array.Empty<CommonTrussGutterRhinoLeaf>();

        // Multiplier from inches to the document units: 1 for inches and 1/12 (about 0.0833) for
        // feet, so a 120-inch run becomes 10 feet.
        var scale = RhinoMath.UnitScale(UnitSystem.Inches, units);
        var output = new List<CommonTrussGutterRhinoLeaf>(
            plan.Gutters.Count + plan.Downspouts.Count);

        foreach (var spec in plan.Gutters)
        {
            var brep = BuildGutter(spec, scale, tolerance);
            AttachGutterMetadata(brep, spec, plan.MaterialHex);
            output.Add(new CommonTrussGutterRhinoLeaf(
                spec.Name, "ROOF_GUTTER", spec.Side, string.Empty, spec.Profile.Style, brep));
        }

        foreach (var spec in plan.Downspouts)
        {
            var mesh = BuildDownspout(spec, scale);
            AttachDownspoutMetadata(mesh, spec, plan.MaterialHex);
            output.Add(new CommonTrussGutterRhinoLeaf(
                spec.Name, "ROOF_DOWNSPOUT", spec.Side, spec.End, plan.Style, mesh));
        }

        return output;
    }

    /// <summary>
    /// A route of two or more points takes the lofted path; otherwise the profile is drawn in the
    /// plane y = YMinInches and pushed along +Y.
    /// </summary>
    private static Brep BuildGutter(
        CommonTrussGutterSolidSpec spec,
        double scale,
        double tolerance)
    {
        if (spec.Route.Count >= 2)
            return BuildRoutedGutter(spec, scale, tolerance);

        using var profile = BuildProfileCurve(spec.Profile, spec.YMinInches, scale);
        if (!profile.IsClosed || !profile.IsValid)
            throw new InvalidOperationException("Rhino could not form the closed " + spec.Name + " profile.");

        // Example: YMin 0 and YMax 120 at the feet scale give 10.0; YMax at or below YMin, or a
        // span within tolerance, throws.
        var length = (spec.YMaxInches - spec.YMinInches) * scale;
        if (!double.IsFinite(length) || length <= tolerance)
            throw new InvalidOperationException(spec.Name + " has no valid extrusion length.");

        // The direction is always +Y, which is why the profile is placed at YMin rather than
        // centered.
        var extrusion = Surface.CreateExtrusion(profile, new Vector3d(0.0, length, 0.0));
        if (extrusion is null)
            throw new InvalidOperationException("Rhino could not extrude " + spec.Name + ".");

        var brep = extrusion.ToBrep();
        if (brep is null || !brep.IsValid)
            throw new InvalidOperationException("Rhino could not create the " + spec.Name + " Brep.");

        // Both ends are planar because every profile point shares one y value, so capping should
        // close the tube; anything short of a valid solid is rejected.
        var capped = brep.CapPlanarHoles(tolerance);
        if (capped is null || !capped.IsValid || !capped.IsSolid)
            throw new InvalidOperationException("Rhino could not cap " + spec.Name + " as a closed solid.");

        return capped;
    }

    /// <summary>
    /// Builds the profile once at y = 0, copies it to every route station, swings each copy into
    /// the vertical plane given by that station's frame and stretches it by the miter factor. It
    /// then lofts the copies with straight sections, adds planar end caps and joins everything into
    /// one solid.
    /// </summary>
    private static Brep BuildRoutedGutter(
        CommonTrussGutterSolidSpec spec,
        double scale,
        double tolerance)
    {
        // Repeats the caller's two-point requirement, because BuildRoutedGutterFrames indexes
        // segment 0 and the last segment.
        if (spec.Route.Count < 2)
            throw new InvalidOperationException(spec.Name + " has no valid Roof Return gutter route.");

        // Route points supply plan X and Y only; every station sits at the profile anchor height,
        // so the route is horizontal.
        var routePoints = spec.Route
            .Select(point => new Point3d(
                point.X * scale,
                point.Y * scale,
                spec.Profile.AnchorZInches * scale))
            .ToArray();
        var frames = BuildRoutedGutterFrames(spec.Name, routePoints, tolerance);

        using var baseProfile = BuildProfileCurve(spec.Profile, 0.0, scale);
        if (!baseProfile.IsClosed || !baseProfile.IsValid)
            throw new InvalidOperationException("Rhino could not form the closed " + spec.Name + " Roof Return profile.");

        // Each station duplicates this one NURBS ring, so all sections share the same curve
        // structure before being transformed.
        using var baseRing = baseProfile.ToNurbsCurve();
        if (baseRing is null || !baseRing.IsClosed || !baseRing.IsValid)
            throw new InvalidOperationException("Rhino could not convert the closed " + spec.Name + " profile to an exact NURBS section.");

        // Owns every station ring; the finally block disposes them on success and on every throw.
        var rings = new List<Curve>(routePoints.Length);
        try
        {
            for (var index = 0; index < routePoints.Length; index++)
            {
                var ring = baseRing.DuplicateCurve();
                if (ring is null)
                    throw new InvalidOperationException("Rhino could not duplicate the " + spec.Name + " Roof Return profile.");

                // A ring that fails to transform is not in the list yet, so it is disposed here
                // before throwing.
                if (!TransformRoutedGutterRing(ring, spec.Profile, routePoints[index], frames[index], scale))
                {
                    ring.Dispose();
                    throw new InvalidOperationException(
                        $"Rhino could not form the miter section for {spec.Name} at route station {index}.");
                }

                rings.Add(ring);
            }

            // Straight lofting gives ruled faces between consecutive sections, so each route
            // segment stays flat-walled between its mitered ends; the loft is open because the
            // route is not a loop.
            var sideBreps = Brep.CreateFromLoft(
                rings,
                Point3d.Unset,
                Point3d.Unset,
                LoftType.Straight,
                false);
            if (sideBreps is null || sideBreps.Length == 0)
                throw new InvalidOperationException("Rhino could not loft the miter sections for " + spec.Name + ".");

            // Endpoint frames use a miter scale of 1, so the first and last rings are the plain
            // planar profile; each must yield exactly one planar face.
            var startCaps = Brep.CreatePlanarBreps(rings[0], tolerance);
            var endCaps = Brep.CreatePlanarBreps(rings[^1], tolerance);
            if (startCaps is null || startCaps.Length != 1 || endCaps is null || endCaps.Length != 1)
            {
                // On failure every cap and side piece produced so far is released before throwing,
                // because none of them reaches the caller.
                if (startCaps is not null)
                    foreach (var cap in startCaps)
                        cap.Dispose();
                if (endCaps is not null)
                    foreach (var cap in endCaps)
                        cap.Dispose();
                foreach (var sideBrep in sideBreps)
                    sideBrep.Dispose();
                throw new InvalidOperationException("Rhino could not create the explicit end caps for " + spec.Name + ".");
            }

            var parts = new List<Brep>(sideBreps.Length + 2);
            parts.AddRange(sideBreps);
            parts.Add(startCaps[0]);
            parts.Add(endCaps[0]);
            // All input parts are disposed after joining, whatever the outcome.
            var joined = Brep.JoinBreps(parts, tolerance);
            foreach (var part in parts)
                part.Dispose();

            // More than one joined piece means some edges did not meet within tolerance, so the
            // result cannot be a single closed gutter.
            if (joined is null || joined.Length != 1)
            {
                if (joined is not null)
                    foreach (var part in joined)
                        part.Dispose();
                throw new InvalidOperationException("Rhino could not join " + spec.Name + " into one closed Roof Return gutter Brep.");
            }

            var brep = joined[0];
            if (!brep.IsValid || !brep.IsSolid)
            {
                brep.Dispose();
                throw new InvalidOperationException("Rhino could not form " + spec.Name + " as a closed deterministic Roof Return gutter solid.");
            }

            return brep;
        }
        finally
        {
            foreach (var ring in rings)
                ring.Dispose();
        }
    }

    /// <summary>
    /// Returns one frame per route point. Segment directions are flattened to XY and unitized, and
    /// a segment at or below tolerance throws. Endpoints use their segment's right-hand normal with
    /// scale 1. Interior stations use the bisector of the two neighbouring normals, stretched by
    /// 1/cos(half turn). Example: incoming (1,0) gives axis (0,-1) and outgoing (0,1) gives axis
    /// (1,0); their sum unitizes to (0.7071,-0.7071), the cosine is 0.7071 and the miter scale is
    /// about 1.4142.
    /// </summary>
    private static RoutedGutterFrame[] BuildRoutedGutterFrames(
        string name,
        IReadOnlyList<Point3d> routePoints,
        double tolerance)
    {
        var segmentDirections = new Vector3d[routePoints.Count - 1];
        for (var index = 0; index < segmentDirections.Length; index++)
        {
            var direction = routePoints[index + 1] - routePoints[index];
            // Route points already share one Z, and clearing Z also keeps every frame axis
            // horizontal.
            direction.Z = 0.0;
            if (direction.Length <= tolerance || !direction.Unitize())
                throw new InvalidOperationException(name + " Roof Return route contains a zero-length segment.");
            segmentDirections[index] = direction;
        }

        var frames = new RoutedGutterFrame[routePoints.Count];
        for (var index = 0; index < routePoints.Count; index++)
        {
            if (index == 0 || index == routePoints.Count - 1)
            {
                var tangent = index == 0 ? segmentDirections[0] : segmentDirections[^1];
                // Rotating (x, y) to (y, -x) makes a route heading +Y map the profile's +X onto
                // world +X, the same orientation as a straight extrusion.
                var axis = new Vector3d(tangent.Y, -tangent.X, 0.0);
                if (!axis.Unitize())
                    throw new InvalidOperationException(name + " Roof Return route has an invalid endpoint frame.");
                frames[index] = new RoutedGutterFrame(axis, 1.0);
                continue;
            }

            var incoming = segmentDirections[index - 1];
            var outgoing = segmentDirections[index];
            var incomingAxis = new Vector3d(incoming.Y, -incoming.X, 0.0);
            var outgoingAxis = new Vector3d(outgoing.Y, -outgoing.X, 0.0);
            var axisSum = incomingAxis + outgoingAxis;
            // Opposite segments give opposite normals that sum to zero, so Unitize fails and the
            // reversal is reported.
            if (!axisSum.Unitize())
                throw new InvalidOperationException(name + " Roof Return route contains a 180-degree reversal.");
            // The dot product of the unit bisector with either unit normal is the cosine of half
            // the turn, which lies in (0, 1] for any turn short of 180 degrees, so the scale is at
            // least 1.
            var cosHalfTurn = axisSum * outgoingAxis;
            if (!double.IsFinite(cosHalfTurn) || Math.Abs(cosHalfTurn) <= Epsilon)
                throw new InvalidOperationException($"{name} Roof Return route has an invalid miter at station {index}.");
            frames[index] = new RoutedGutterFrame(axisSum, 1.0 / cosHalfTurn);
        }

        return frames;
    }

    /// <summary>
    /// ProfileAxis is the horizontal unit vector the profile's local +X is mapped onto; MiterScale
    /// is the stretch along it, 1 at endpoints and at collinear stations.
    /// </summary>
    private readonly record struct RoutedGutterFrame(
        Vector3d ProfileAxis,
        double MiterScale);

    /// <summary>
    /// The source plane is the profile's own XZ plane at y = 0, with its origin at the anchor.
    /// PlaneToPlane moves that anchor onto the route point, which already has the anchor's Z, and
    /// turns local X onto ProfileAxis while keeping Z vertical. Returns false instead of throwing
    /// so the caller can dispose the ring first.
    /// </summary>
    private static bool TransformRoutedGutterRing(
        Curve ring,
        CommonTrussGutterProfileSpec profile,
        Point3d routePoint,
        RoutedGutterFrame frame,
        double scale)
    {
        var sourceAnchor = new Point3d(
            profile.AnchorXInches * scale,
            0.0,
            profile.AnchorZInches * scale);
        var source = new Plane(sourceAnchor, Vector3d.XAxis, Vector3d.ZAxis);
        var target = new Plane(routePoint, frame.ProfileAxis, Vector3d.ZAxis);
        var alignment = Transform.PlaneToPlane(source, target);
        if (!ring.Transform(alignment))
            return false;

        // Scaling about the target plane stretches only the horizontal extent, so profile depths
        // stay unchanged while the width reaches the bisecting plane; identity scales are skipped.
        if (Math.Abs(frame.MiterScale - 1.0) > Epsilon)
        {
            var miter = Transform.Scale(target, frame.MiterScale, 1.0, 1.0);
            if (!ring.Transform(miter))
                return false;
        }

        return ring.IsClosed && ring.IsValid;
    }

    /// <summary>
    /// The style picks a segment builder, and any other style throws. The segments are joined with
    /// a tolerance of 1e-7 scaled up for unit scales above 1 (2.54e-6 for millimeters), direction
    /// preserved, and they must join into exactly one curve. The y argument is in inches and is
    /// scaled by P.
    /// </summary>
    private static Curve BuildProfileCurve(
        CommonTrussGutterProfileSpec p,
        double y,
        double scale)
    {
        var curves = p.Style switch
        {
            "K5" => K5(p, y, scale),
            "U6" => U6(p, y, scale),
            "D5" => D5(p, y, scale),
            "E7" => E7(p, y, scale),
            _ => throw new InvalidOperationException("Unsupported gutter style " + p.Style + ".")
        };

        // The separate segments are disposed once joined; only the joined curve survives, and the
        // caller owns it.
        var joined = Curve.JoinCurves(curves, 1.0E-7 * Math.Max(1.0, scale), true);
        foreach (var curve in curves)
            curve.Dispose();

        if (joined.Length != 1)
        {
            foreach (var curve in joined)
                curve.Dispose();
            throw new InvalidOperationException("Rhino could not join the " + p.Style + " gutter profile.");
        }

        return joined[0];
    }

    /// <summary>
    /// Outline order: top edge a to b of width A, outer wall down D to c, an ogee of two arcs
    /// meeting at the midpoint of c and d, a drop to depth C at e, a bottom edge back to f at x =
    /// 0, and up to a. LEFT mirrors to -X, and any other side value builds toward +X.
    /// </summary>
    private static List<Curve> K5(
        CommonTrussGutterProfileSpec p,
        double y,
        double scale)
    {
        var direction = p.Side == "LEFT" ? -1.0 : 1.0;
        var a = P(p, y, 0.0, 0.0, scale);
        var b = P(p, y, direction * p.AInches, 0.0, scale);
        var c = P(p, y, direction * p.AInches, -p.DInches, scale);
        var d = P(p, y, direction * p.BInches, -p.CInches + p.EInches, scale);
        var dMid = Mid(c, d);
        var e = P(p, y, direction * p.BInches, -p.CInches, scale);
        var f = P(p, y, 0.0, -p.CInches, scale);

        // The ogee is solved in LEFT-side coordinates: (x0, z0) is c and (x1, z1) is d, before the
        // final sign flip.
        var x0 = -p.AInches;
        var z0 = -p.DInches;
        var x1 = -p.BInches;
        var z1 = -p.CInches + p.EInches;
        var midX = (x0 + x1) * 0.5;
        var midZ = (z0 + z1) * 0.5;
        // (a1, a2) is the vector from c to the midpoint of c and d.
        var a1 = -(x0 - midX);
        var a2 = -(z0 - midZ);
        // The coefficients of a quadratic in dx; the larger root is taken below.
        var qA = a1 * a1 + a2 * a2;
        var qB = -(a1 * a1 * a1 + a1 * a2 * a2);
        var qC = Math.Pow(a2, 4.0) / 4.0 +
                 Math.Pow(a1, 4.0) / 4.0 +
                 a1 * a1 * a2 * a2 / 2.0 -
                 a2 * a2 * p.RadiusInches * p.RadiusInches;
        var discriminant = qB * qB - 4.0 * qA * qC;
        // qA near zero means c and d coincide, and a clearly negative discriminant means the
        // radius cannot fit the ogee; tiny negatives are clamped to zero.
        if (qA <= Epsilon || discriminant < -1.0E-10)
            throw new InvalidOperationException("K5 gutter radius cannot form the authoritative ogee profile.");
        var dx = (-qB + Math.Sqrt(Math.Max(0.0, discriminant))) / (2.0 * qA);
        // dz completes (dx, dz) to length R, again clamping rounding noise below zero.
        var dz = Math.Sqrt(Math.Max(0.0, p.RadiusInches * p.RadiusInches - dx * dx));
        var aTan = -Math.Atan(dz / dx);
        var bTan = -Math.Atan((dz - a2) / (dx - a1));
        var c1 = -dx;
        var c2 = -dz;
        // (c3, c4) is the midpoint minus (dx, dz) and (e1, e2) is the midpoint plus (dx, dz), so
        // the two through-points at distance R are point reflections of each other through the
        // ogee midpoint, which gives the S shape.
        var c3 = midX - dx;
        var c4 = midZ - dz;
        var e1 = midX - c1;
        var e2 = midZ - c2;
        // The through-points use the mean of the two tangent angles.
        var mid = (aTan + bTan) * 0.5;
        var m1 = c3 + p.RadiusInches * Math.Cos(mid);
        var m2 = c4 - p.RadiusInches * Math.Sin(mid);
        var m3 = e1 - p.RadiusInches * Math.Cos(mid);
        var m4 = e2 + p.RadiusInches * Math.Sin(mid);
        // The x values were computed in LEFT coordinates, so they are negated for any other side.
        var arcC = P(p, y, direction < 0 ? m1 : -m1, m2, scale);
        var arcE = P(p, y, direction < 0 ? m3 : -m3, m4, scale);

        return
        [
            new LineCurve(a, b),
            new LineCurve(b, c),
            new ArcCurve(new Arc(c, arcC, dMid)),
            new ArcCurve(new Arc(dMid, arcE, d)),
            new LineCurve(d, e),
            new LineCurve(e, f),
            new LineCurve(f, a)
        ];
    }

    /// <summary>
    /// Outline: top edge of width 2r + B, outer lip down A, back to x = 2r, a semicircle of radius
    /// r through the bottom point (r, -A - r) to x = 0, and up to the anchor. Example: r = 3, B =
    /// 1, A = 0.5 gives a top width of 7 and a bottom at depth 3.5.
    /// </summary>
    private static List<Curve> U6(
        CommonTrussGutterProfileSpec p,
        double y,
        double scale)
    {
        var direction = p.Side == "LEFT" ? -1.0 : 1.0;
        var r = p.RadiusInches;
        var a = P(p, y, 0.0, 0.0, scale);
        var e = P(p, y, direction * (2.0 * r + p.BInches), 0.0, scale);
        var d = P(p, y, direction * (2.0 * r + p.BInches), -p.AInches, scale);
        var c = P(p, y, direction * 2.0 * r, -p.AInches, scale);
        var b = P(p, y, 0.0, -p.AInches, scale);
        var arc = P(p, y, direction * r, -p.AInches - r, scale);
        return
        [
            new LineCurve(a, e),
            new LineCurve(e, d),
            new LineCurve(d, c),
            new ArcCurve(new Arc(c, arc, b)),
            new LineCurve(b, a)
        ];
    }

    /// <summary>
    /// Outline: top edge of width 2a + b, outer lip down d, in to x = a + b, down to one radius
    /// above depth c, a quarter round, the flat bottom, a second quarter round, up to depth d at x
    /// = a, and back out to the anchor.
    /// </summary>
    private static List<Curve> D5(
        CommonTrussGutterProfileSpec p,
        double y,
        double scale)
    {
        var direction = p.Side == "LEFT" ? -1.0 : 1.0;
        var a = p.AInches;
        var b = p.BInches;
        var c = p.CInches;
        var d = p.DInches;
        var r = p.RadiusInches;
        var origin = P(p, y, 0.0, 0.0, scale);
        var e = P(p, y, direction * (2.0 * a + b), 0.0, scale);
        var f = P(p, y, direction * (2.0 * a + b), -d, scale);
        var g = P(p, y, direction * (a + b), -d, scale);
        var h = P(p, y, direction * (a + b), -c + r, scale);
        var i = P(p, y, direction * (a + b - r), -c, scale);
        var j = P(p, y, direction * (a + r), -c, scale);
        var k = P(p, y, direction * a, -c + r, scale);
        var l = P(p, y, direction * a, -d, scale);
        var m = P(p, y, 0.0, -d, scale);
        // The arc centers sit one radius inside each corner, and the radius is pre-scaled because
        // QuarterArcMid works on already scaled points.
        var upper = QuarterArcMid(h, i,
            P(p, y, direction * (a + b - r), -c + r, scale), r * scale);
        var lower = QuarterArcMid(j, k,
            P(p, y, direction * (a + r), -c + r, scale), r * scale);

        return
        [
            new LineCurve(origin, e),
            new LineCurve(e, f),
            new LineCurve(f, g),
            new LineCurve(g, h),
            new ArcCurve(new Arc(h, upper, i)),
            new LineCurve(i, j),
            new ArcCurve(new Arc(j, lower, k)),
            new LineCurve(k, l),
            new LineCurve(l, m),
            new LineCurve(m, origin)
        ];
    }

    /// <summary>
    /// All straight segments: top edge of width b + a, outer lip down d, in to x = b, down to e
    /// above depth c, a chamfer of equal legs e, the bottom back to x = 0, and up to the anchor.
    /// </summary>
    private static List<Curve> E7(
        CommonTrussGutterProfileSpec p,
        double y,
        double scale)
    {
        var direction = p.Side == "LEFT" ? -1.0 : 1.0;
        var a = p.AInches;
        var b = p.BInches;
        var c = p.CInches;
        var d = p.DInches;
        var e = p.EInches;
        var origin = P(p, y, 0.0, 0.0, scale);
        var g = P(p, y, direction * (b + a), 0.0, scale);
        var h = P(p, y, direction * (b + a), -d, scale);
        var i = P(p, y, direction * b, -d, scale);
        var j = P(p, y, direction * b, -c + e, scale);
        var k = P(p, y, direction * (b - e), -c, scale);
        var l = P(p, y, 0.0, -c, scale);
        return
        [
            new LineCurve(origin, g),
            new LineCurve(g, h),
            new LineCurve(h, i),
            new LineCurve(i, j),
            new LineCurve(j, k),
            new LineCurve(k, l),
            new LineCurve(l, origin)
        ];
    }

    /// <summary>
    /// The centerline lies in XZ at fixed Y = YCenterInches; any section type other than ROUND is
    /// treated as rectangular. Ring i's vertex v has index i * section + v. Consecutive rings are
    /// joined by quads, and the ends are capped by one quad each (rectangle) or a triangle fan to
    /// an added center vertex (round). The result must be valid and closed.
    /// </summary>
    private static Mesh BuildDownspout(
        CommonTrussDownspoutSolidSpec spec,
        double scale)
    {
        if (spec.Centerline.Count < 2)
            throw new InvalidOperationException(spec.Name + " has an incomplete centerline.");

        var section = spec.SectionType == "ROUND" ? 24 : 4;
        var mesh = new Mesh();
        for (var index = 0; index < spec.Centerline.Count; index++)
        {
            var point = spec.Centerline[index];
            // The tangent is a one-sided difference at each end and a central difference inside.
            // Example: (0,0), (0,-10), (6,-16) gives a middle tangent along (6,-16), about
            // (0.351,-0.936).
            double tx, tz;
            if (index == 0)
            {
                tx = spec.Centerline[1].X - point.X;
                tz = spec.Centerline[1].Z - point.Z;
            }
            else if (index == spec.Centerline.Count - 1)
            {
                tx = point.X - spec.Centerline[index - 1].X;
                tz = point.Z - spec.Centerline[index - 1].Z;
            }
            else
            {
                tx = spec.Centerline[index + 1].X - spec.Centerline[index - 1].X;
                tz = spec.Centerline[index + 1].Z - spec.Centerline[index - 1].Z;
            }

            var length = Math.Sqrt(tx * tx + tz * tz);
            if (!double.IsFinite(length) || length <= Epsilon)
                throw new InvalidOperationException(spec.Name + " contains a zero-length tangent.");
            var tangentX = tx / length;
            var tangentZ = tz / length;
            // The in-plane normal is the tangent turned +90 degrees in XZ; a tangent of (0,-1)
            // gives (1,0). The section's second direction is world Y.
            var normalX = -tangentZ;
            var normalZ = tangentX;
            if (spec.SectionType == "ROUND")
            {
                var radius = spec.DiameterInches * 0.5;
                for (var vertex = 0; vertex < section; vertex++)
                {
                    var angle = Math.PI * 2.0 * vertex / section;
                    AddVertex(mesh,
                        point.X + normalX * Math.Cos(angle) * radius,
                        spec.YCenterInches + Math.Sin(angle) * radius,
                        point.Z + normalZ * Math.Cos(angle) * radius,
                        scale);
                }
            }
            else
            {
                // Depth runs along the XZ normal and width along Y.
                var halfDepth = spec.SectionDepthInches * 0.5;
                var halfWidth = spec.SectionWidthInches * 0.5;
                foreach (var corner in new[]
                {
                    (halfDepth, halfWidth), (-halfDepth, halfWidth),
                    (-halfDepth, -halfWidth), (halfDepth, -halfWidth)
                })
                {
                    AddVertex(mesh,
                        point.X + normalX * corner.Item1,
                        spec.YCenterInches + corner.Item2,
                        point.Z + normalZ * corner.Item1,
                        scale);
                }
            }
        }

        // Each quad connects vertex v and v + 1 of one ring to the same vertices of the next,
        // wrapping v + 1 to 0 after the last.
        for (var ring = 0; ring < spec.Centerline.Count - 1; ring++)
        {
            var ringStart = ring * section;
            var nextStart = (ring + 1) * section;
            for (var vertex = 0; vertex < section; vertex++)
            {
                var next = (vertex + 1) % section;
                mesh.Faces.AddFace(
                    ringStart + vertex,
                    nextStart + vertex,
                    nextStart + next,
                    ringStart + next);
            }
        }

        if (section == 4)
        {
            mesh.Faces.AddFace(0, 1, 2, 3);
            var end = (spec.Centerline.Count - 1) * section;
            // The end cap uses the reverse of the start cap's winding.
            mesh.Faces.AddFace(end + 3, end + 2, end + 1, end);
        }
        else
        {
            // The center vertices are appended after all ring vertices, so ring indices stay
            // unchanged.
            var startCenter = mesh.Vertices.Count;
            AddVertex(mesh, spec.Centerline[0].X, spec.YCenterInches, spec.Centerline[0].Z, scale);
            var endCenter = mesh.Vertices.Count;
            AddVertex(mesh,
                spec.Centerline[^1].X,
                spec.YCenterInches,
                spec.Centerline[^1].Z,
                scale);
            var endStart = (spec.Centerline.Count - 1) * section;
            for (var vertex = 0; vertex < section; vertex++)
            {
                var next = (vertex + 1) % section;
                mesh.Faces.AddFace(startCenter, vertex, next);
                mesh.Faces.AddFace(endCenter, endStart + next, endStart + vertex);
            }
        }

        mesh.FaceNormals.ComputeFaceNormals();
        mesh.Normals.ComputeNormals();
        // Unwelding at 45 degrees splits the 90-degree rectangular corners into crisp edges while
        // keeping the 15-degree steps of the round section smooth.
        mesh.Unweld(RhinoMath.ToRadians(45.0), true);
        mesh.FaceNormals.ComputeFaceNormals();
        mesh.Normals.ComputeNormals();
        mesh.Compact();
        if (!mesh.IsValid || !mesh.IsClosed)
            throw new InvalidOperationException("Rhino could not create " + spec.Name + " as a closed downspout mesh.");
        return mesh;
    }

    private static void AddVertex(Mesh mesh, double x, double y, double z, double scale)
        => mesh.Vertices.Add(x * scale, y * scale, z * scale);

    /// <summary>
    /// dx and dz are horizontal and vertical inch offsets from the profile anchor, and y is an
    /// absolute inch value. Example: anchor (10, 100), offset (-3, -2) and scale 1/12 give about
    /// (0.5833, y/12, 8.1667).
    /// </summary>
    private static Point3d P(
        CommonTrussGutterProfileSpec p,
        double y,
        double dx,
        double dz,
        double scale)
        => new(
            (p.AnchorXInches + dx) * scale,
            y * scale,
            (p.AnchorZInches + dz) * scale);

    private static Point3d Mid(Point3d a, Point3d b)
        => new((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5, (a.Z + b.Z) * 0.5);

    /// <summary>
    /// Returns the point at the given radius along the bisector of the unit vectors to start and
    /// end. Example: center (0,0), start (1,0) and end (0,-1) give (0.7071, -0.7071) times the
    /// radius. It throws when an endpoint sits on the center or the two directions are opposite.
    /// </summary>
    private static Point3d QuarterArcMid(
        Point3d start,
        Point3d end,
        Point3d center,
        double radius)
    {
        var first = start - center;
        var second = end - center;
        if (!first.Unitize() || !second.Unitize())
            throw new InvalidOperationException("Invalid D5 gutter arc radius.");
        var direction = first + second;
        if (!direction.Unitize())
            throw new InvalidOperationException("Invalid D5 gutter arc midpoint.");
        return center + direction * radius;
    }

    /// <summary>
    /// Numbers use round-trip "R" formatting with the invariant culture, so they parse back to the
    /// same doubles. The route count is written before the per-index X and Y keys so a reader knows
    /// how many keys to expect.
    /// </summary>
    private static void AttachGutterMetadata(
        Brep brep,
        CommonTrussGutterSolidSpec spec,
        string materialHex)
    {
        brep.SetUserString("talbelix_object_type", "ROOF_GUTTER");
        brep.SetUserString("talbelix_gutter_name", spec.Name);
        brep.SetUserString("talbelix_side", spec.Side);
        brep.SetUserString("talbelix_gutter_style", spec.Profile.Style);
        brep.SetUserString("talbelix_gutter_material", materialHex);
        brep.SetUserString("talbelix_y_min_inches", spec.YMinInches.ToString("R", CultureInfo.InvariantCulture));
        brep.SetUserString("talbelix_y_max_inches", spec.YMaxInches.ToString("R", CultureInfo.InvariantCulture));
        brep.SetUserString("talbelix_anchor_x_inches", spec.Profile.AnchorXInches.ToString("R", CultureInfo.InvariantCulture));
        brep.SetUserString("talbelix_anchor_z_inches", spec.Profile.AnchorZInches.ToString("R", CultureInfo.InvariantCulture));
        brep.SetUserString("talbelix_gutter_route_count", spec.Route.Count.ToString(CultureInfo.InvariantCulture));
        for (var index = 0; index < spec.Route.Count; index++)
        {
            brep.SetUserString($"talbelix_gutter_route_{index}_x_inches",
                spec.Route[index].X.ToString("R", CultureInfo.InvariantCulture));
            brep.SetUserString($"talbelix_gutter_route_{index}_y_inches",
                spec.Route[index].Y.ToString("R", CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Every section dimension is written whatever the section type. The centerline is stored as
    /// "x,z" pairs joined by semicolons, in round-trip invariant form.
    /// </summary>
    private static void AttachDownspoutMetadata(
        Mesh mesh,
        CommonTrussDownspoutSolidSpec spec,
        string materialHex)
    {
        mesh.SetUserString("talbelix_object_type", "ROOF_DOWNSPOUT");
        mesh.SetUserString("talbelix_gutter_name", spec.Name);
        mesh.SetUserString("talbelix_side", spec.Side);
        mesh.SetUserString("talbelix_end", spec.End);
        mesh.SetUserString("talbelix_downspout_type", spec.SectionType);
        mesh.SetUserString("talbelix_gutter_material", materialHex);
        mesh.SetUserString("talbelix_y_center_inches", spec.YCenterInches.ToString("R", CultureInfo.InvariantCulture));
        mesh.SetUserString("talbelix_section_depth_inches", spec.SectionDepthInches.ToString("R", CultureInfo.InvariantCulture));
        mesh.SetUserString("talbelix_section_width_inches", spec.SectionWidthInches.ToString("R", CultureInfo.InvariantCulture));
        mesh.SetUserString("talbelix_diameter_inches", spec.DiameterInches.ToString("R", CultureInfo.InvariantCulture));
        mesh.SetUserString("talbelix_elbow_angle_degrees", spec.ElbowAngleDegrees.ToString("R", CultureInfo.InvariantCulture));
        mesh.SetUserString("talbelix_centerline_inches",
            string.Join(";", spec.Centerline.Select(p => string.Create(
                CultureInfo.InvariantCulture, $"{p.X:R},{p.Z:R}"))));
    }
}
