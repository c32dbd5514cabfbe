/*
 * Builds the two-dimensional member outlines of a Penta Howe truss from CommonTrussParameters.
 * Calculate checks the truss type, gets a heel plan from CommonTrussHeelResolver and the shared
 * outer geometry from CommonTrussOuterGeometryCalculator, then picks a builder by heel type. Each
 * builder starts from CoreMembers, which copies the chords from the shared geometry and adds a
 * king post plus five diagonal-and-vertical web pairs per side, placed from datums that
 * CalculateDatums derives on a twelve-panel grid. Wedge, slider and vertical heels then append
 * their own pieces. A degenerate angle or non-finite point raises CommonTrussCalculationException,
 * and Result packs members and dimensions into a PentaHoweGeometry.
 */
namespace BriroLor.Core.CommonTruss;

public static class PentaHoweCalculator
{
    /// <summary>
    /// Smallest magnitude EnsureDenominator accepts; a sine, cosine or run at or below it counts as
    /// zero and is rejected before any division.
    /// </summary>
    private const double Epsilon = 1e-9;

    public static PentaHoweGeometry Calculate(CommonTrussParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        // The truss type match ignores case, but the heel type strings in the switch below are
        // matched exactly, so HeelType must arrive in exactly those spellings; any other value
        // falls to the throwing arm.
        if (!string.Equals(parameters.TrussType, "Penta Howe", StringComparison.OrdinalIgnoreCase))
        {
            throw new CommonTrussCalculationException(
                "The Penta Howe solver requires Truss Type = Penta Howe.");
        }

        // Both calls are given only the parameters, and the heel plan alone decides which builder
        // runs.
        var heel = CommonTrussHeelResolver.Resolve(parameters);
        var shared = CommonTrussOuterGeometryCalculator.Calculate(parameters);
        return heel.HeelType switch
        {
            "STANDARD" => FromStandard(shared, parameters, heel),
            "WEDGE" => FromWedge(shared, parameters, heel),
            "SLIDER_2X4" or "SLIDER_2X6" => FromSlider(shared, parameters, heel),
            "VERTICAL" => FromVertical(shared, parameters, heel),
            _ => throw new CommonTrussCalculationException(
                $"Unsupported Penta Howe heel configuration: {heel.HeelType}.")
        };
    }

    /// <summary>
    /// Standard heels add no pieces, so the core list goes straight to Result; CoreMembers has
    /// already validated it.
    /// </summary>
    private static PentaHoweGeometry FromStandard(
        CommonTrussOuterGeometry shared,
        CommonTrussParameters parameters,
        CommonTrussHeelPlan heel)
    {
        var peakX = shared.SpanInches / 2.0;
        // The peak sits at mid-span on the line z = tan(phi)·x through the origin, the same line
        // CalculateDatums uses for every top-chord height; with tan phi = 0.5 and a 240 in span,
        // peakX = 120 and peakZ = 60.
        var peakZ = Math.Tan(shared.PhiRadians) * peakX;

        IReadOnlyList<CommonTrussMemberProfile> members = CoreMembers(
            shared.Members,
            shared.SpanInches, shared.ScarfTotalInches, peakX, peakZ, shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches);
        return Result(heel, shared.SpanInches, shared.PitchX12, shared.PhiRadians, shared.ButtCutInches, shared.HeelHeightInches, shared.ScarfTotalInches, shared.BottomChordTopInches, peakX, peakZ, parameters, members, sharedOuter: shared);
    }

    private static PentaHoweGeometry FromWedge(
        CommonTrussOuterGeometry shared,
        CommonTrussParameters parameters,
        CommonTrussHeelPlan heel)
    {
        var peakX = shared.SpanInches / 2.0;
        var peakZ = Math.Tan(shared.PhiRadians) * peakX;

        // ToList makes a mutable copy so heel pieces can be appended to the core list.
        var members = CoreMembers(
            shared.Members,
            shared.SpanInches, shared.ScarfTotalInches, peakX, peakZ, shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches).ToList();

        var z = shared.BottomChordTopInches;
        var z2 = z + shared.WedgeDepthInches;
        // Each wedge is a right triangle on the bottom chord top: its base runs from
        // ScarfBottomChordInches to ScarfTotalInches and its vertical leg rises WedgeDepthInches
        // at ScarfTotalInches. The right wedge mirrors it by x -> span - x. Three points is
        // exactly the minimum ValidateProfiles accepts.
        members.Add(Profile("WDGL", 0, (shared.ScarfBottomChordInches, z), (shared.ScarfTotalInches, z), (shared.ScarfTotalInches, z2)));
        members.Add(Profile("WDGR", 0, (shared.SpanInches - shared.ScarfBottomChordInches, z), (shared.SpanInches - shared.ScarfTotalInches, z), (shared.SpanInches - shared.ScarfTotalInches, z2)));
        // Revalidates the whole list, core members included, after the heel pieces are added.
        ValidateProfiles(members);
        return Result(heel, shared.SpanInches, shared.PitchX12, shared.PhiRadians, shared.ButtCutInches, shared.HeelHeightInches, shared.ScarfTotalInches, shared.BottomChordTopInches, peakX, peakZ, parameters, members, shared.WedgeDepthInches, sharedOuter: shared);
    }

    private static PentaHoweGeometry FromSlider(
        CommonTrussOuterGeometry shared,
        CommonTrussParameters parameters,
        CommonTrussHeelPlan heel)
    {
        var peakX = shared.SpanInches / 2.0;
        var peakZ = Math.Tan(shared.PhiRadians) * peakX;

        var members = CoreMembers(
            shared.Members,
            shared.SpanInches, shared.ScarfTotalInches, peakX, peakZ, shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches).ToList();

        var phi = shared.PhiRadians;
        var span = shared.SpanInches;
        var bottomTop = shared.BottomChordTopInches;
        var depth = shared.SliderDepthInches;
        // The slider reaches a tenth of the span; with a 240 in span, s10 = 24.
        var s10 = span / 10.0;
        // Point 4 lies on a line leaving (ScarfTotal, bottomTop) at the pitch angle, and point 5
        // is point 4 moved the slider depth along that line's normal (-sin phi, cos phi), which
        // forms the slider's sloped top face.
        var left3X = s10 - depth * Math.Sin(phi);
        var left3Z = Math.Tan(phi) * (s10 - shared.ScarfTotalInches) + bottomTop;
        var left4Z = left3Z + depth * Math.Cos(phi);

        // The left slider's grain follows the pitch at +phi; the right copy mirrors x and uses
        // -phi.
        members.Add(Profile("SLDRL", phi,
            (0, 0), (0, bottomTop), (shared.ScarfTotalInches, bottomTop), (s10, left3Z), (left3X, left4Z)));
        members.Add(Profile("SLDRR", -phi,
            (span, 0), (span, bottomTop), (span - shared.ScarfTotalInches, bottomTop), (span - s10, left3Z), (span - left3X, left4Z)));
        ValidateProfiles(members);
        return Result(heel, shared.SpanInches, shared.PitchX12, shared.PhiRadians, shared.ButtCutInches, shared.HeelHeightInches, shared.ScarfTotalInches, shared.BottomChordTopInches, peakX, peakZ, parameters, members, sliderDepth: depth, sharedOuter: shared);
    }

    private static PentaHoweGeometry FromVertical(
        CommonTrussOuterGeometry shared,
        CommonTrussParameters parameters,
        CommonTrussHeelPlan heel)
    {
        var peakX = shared.SpanInches / 2.0;
        var peakZ = Math.Tan(shared.PhiRadians) * peakX;
        var members = CoreMembers(
            shared.Members,
            shared.SpanInches, shared.ScarfTotalInches, peakX, peakZ, shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches).ToList();
        // Datums are computed again here because VerticalMembers needs W10x1, the left face of the
        // outermost vertical, to anchor the heel struts.
        var d = CalculateDatums(shared.SpanInches, shared.ScarfTotalInches, peakX, peakZ, shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches);
        members.AddRange(VerticalMembers(shared.SpanInches, shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches, d));
        ValidateProfiles(members);
        return Result(heel, shared.SpanInches, shared.PitchX12, shared.PhiRadians, shared.ButtCutInches, shared.HeelHeightInches, shared.ScarfTotalInches, shared.BottomChordTopInches, peakX, peakZ, parameters, members, sharedOuter: shared);
    }

    /// <summary>
    /// Builds the 24 members every heel type shares, in a fixed order: BC, TCL, TCR, KP, then W1 to
    /// W10 in pairs, each pair as diagonal left, diagonal right, vertical left, vertical right. The
    /// list capacity of 24 matches that count.
    /// </summary>
    private static IReadOnlyList<CommonTrussMemberProfile> CoreMembers(
        IReadOnlyList<CommonTrussMemberProfile> sharedMembers,
        double span,
        double scarfTotal,
        double peakX,
        double peakZ,
        double bottomZ,
        double phi,
        double webDepth)
    {
        var d = CalculateDatums(
            span, scarfTotal, peakX, peakZ, bottomZ, phi, webDepth);

        var members = new List<CommonTrussMemberProfile>(24);
        // Chords are taken from the shared outer geometry unchanged; Existing throws if one of
        // these names is absent.
        members.Add(Existing(sharedMembers, "BC"));
        members.Add(Existing(sharedMembers, "TCL"));
        members.Add(Existing(sharedMembers, "TCR"));
        // The king post is an upright one web depth wide, centred on peakX, whose top follows both
        // top-chord slopes up to the peak; kpy2 is the chord height at its side faces.
        members.Add(Profile("KP", Math.PI / 2,
            (d.Kpx1, bottomZ), (d.Kpx1, d.Kpy2), (peakX, peakZ), (d.Kpx4, d.Kpy2), (d.Kpx4, bottomZ)));

        // The pairs walk outward from the peak: W1 leaves the king post and lands on vertical W2,
        // W3 leaves W2 and lands on W4, and so on until W9 lands on W10.
        AddHowePair(members, span, bottomZ, 1, 2,
            d.Theta1, d.W1x1, d.W1y2, d.W1x3, d.W1y3, d.W1x4, d.W1y4, d.W1x5, d.W1y5, d.W1x6,
            d.W2x1, d.W2x2, d.W2y3, d.W2y4, d.W2x1r, d.W2x2r);
        AddHowePair(members, span, bottomZ, 3, 4,
            d.Theta2, d.W3x1, d.W3y2, d.W3x3, d.W3y3, d.W3x4, d.W3y4, d.W3x5, d.W3y5, d.W3x6,
            d.W4x1, d.W4x2, d.W4y3, d.W4y4, d.W4x1r, d.W4x2r);
        AddHowePair(members, span, bottomZ, 5, 6,
            d.Theta3, d.W5x1, d.W5y2, d.W5x3, d.W5y3, d.W5x4, d.W5y4, d.W5x5, d.W5y5, d.W5x6,
            d.W6x1, d.W6x2, d.W6y3, d.W6y4, d.W6x1r, d.W6x2r);
        AddHowePair(members, span, bottomZ, 7, 8,
            d.Theta4, d.W7x1, d.W7y2, d.W7x3, d.W7y3, d.W7x4, d.W7y4, d.W7x5, d.W7y5, d.W7x6,
            d.W8x1, d.W8x2, d.W8y3, d.W8y4, d.W8x1r, d.W8x2r);
        AddHowePair(members, span, bottomZ, 9, 10,
            d.Theta5, d.W9x1, d.W9y2, d.W9x3, d.W9y3, d.W9x4, d.W9y4, d.W9x5, d.W9y5, d.W9x6,
            d.W10x1, d.W10x2, d.W10y3, d.W10y4, d.W10x1r, d.W10x2r);

        ValidateProfiles(members);
        return members;
    }

    /// <summary>
    /// Right diagonals reuse the left datums mirrored by x -&gt; span - x and flip the grain sign;
    /// right verticals take X1r and X2r, which CalculateDatums already mirrored.
    /// </summary>
    private static void AddHowePair(
        List<CommonTrussMemberProfile> members,
        double span,
        double bottomZ,
        int diagonalIndex,
        int verticalIndex,
        double theta,
        double dx1,
        double dy2,
        double dx3,
        double dy3,
        double dx4,
        double dy4,
        double dx5,
        double dy5,
        double dx6,
        double vx1,
        double vx2,
        double vy3,
        double vy4,
        double vx1r,
        double vx2r)
    {
        members.Add(Profile($"W{diagonalIndex}L", -theta,
            (dx1, bottomZ), (dx1, dy2), (dx3, dy3), (dx4, dy4), (dx5, dy5), (dx6, bottomZ)));
        members.Add(Profile($"W{diagonalIndex}R", theta,
            (span - dx1, bottomZ), (span - dx1, dy2), (span - dx3, dy3),
            (span - dx4, dy4), (span - dx5, dy5), (span - dx6, bottomZ)));

        // The vertical's outline runs along the bottom edge from X1 to X2, then to the top corners
        // at Y3 and Y4, which slope with the top chord.
        members.Add(Profile($"W{verticalIndex}L", Math.PI / 2,
            (vx1, bottomZ), (vx2, bottomZ), (vx2, vy3), (vx1, vy4)));
        members.Add(Profile($"W{verticalIndex}R", Math.PI / 2,
            (vx1r, bottomZ), (vx2r, bottomZ), (vx2r, vy3), (vx1r, vy4)));
    }

    /// <summary>
    /// Adds a heel block one web depth wide at each end and a strut from the bottom chord at W10's
    /// left face up to the block's top.
    /// </summary>
    private static IReadOnlyList<CommonTrussMemberProfile> VerticalMembers(
        double span,
        double bottomZ,
        double phi,
        double webDepth,
        PentaHoweDatums d)
    {
        var webHalf = webDepth * 0.5;
        var heelWidth = webDepth;
        // heelTopZ is the top-chord line's height at the block's inner face, x = webDepth.
        var heelTopZ = Math.Tan(phi) * webDepth;
        var members = new List<CommonTrussMemberProfile>(4)
        {
            Profile("HWL", Math.PI / 2, (0, 0), (0, bottomZ), (heelWidth, bottomZ), (heelWidth, heelTopZ)),
            Profile("HWR", Math.PI / 2, (span, 0), (span, bottomZ), (span - heelWidth, bottomZ), (span - heelWidth, heelTopZ))
        };

        // The strut fills the gap between the heel block's inner face and W10's left face.
        var strutRun = d.W10x1 - heelWidth;
        EnsureDenominator(strutRun, "Penta Howe heel-strut run");
        var theta = Math.Atan((heelTopZ - bottomZ) / strutRun);
        // Above 10 degrees the strut is cut like the other diagonals, with a six-point outline
        // that includes a bottom-chord toe at tx5; at or below 10 degrees, including any negative
        // angle, the low-angle branch runs.
        if (theta * 180.0 / Math.PI > 10.0)
        {
            var c = Math.Cos(theta);
            var s = Math.Sin(theta);
            var topIntersection = Math.Sin(theta + phi);
            EnsureDenominator(c, "scarfed Penta Howe strut cosine");
            EnsureDenominator(s, "scarfed Penta Howe strut sine");
            EnsureDenominator(topIntersection, "scarfed Penta Howe strut top-chord intersection");
            // As in Diagonal, tz1 and tz3 are half the width measured vertically at each end,
            // tx4/tz4 is where the strut's upper edge meets the top-chord line, and tx5 is the toe
            // where its lower edge meets the bottom chord.
            var tx1 = d.W10x1; var tz1 = bottomZ + webHalf / c;
            var tx2 = heelWidth; var tz2 = heelTopZ;
            var tx3 = heelWidth; var tz3 = heelTopZ - webHalf / c;
            var tx4 = heelWidth + Math.Cos(phi) * webHalf / topIntersection;
            var tz4 = heelTopZ + Math.Sin(phi) * webHalf / topIntersection;
            var tx5 = d.W10x1 - webHalf / s; var tz5 = bottomZ;
            members.Add(Profile("STL", -theta, (d.W10x1, bottomZ), (tx1, tz1), (tx4, tz4), (tx2, tz2), (tx3, tz3), (tx5, tz5)));
            members.Add(Profile("STR", theta, (span - d.W10x1, bottomZ), (span - tx1, tz1), (span - tx4, tz4), (span - tx2, tz2), (span - tx3, tz3), (span - tx5, tz5)));
        }
        else
        {
            var c = Math.Cos(theta);
            EnsureDenominator(c, "Penta Howe low-angle strut cosine");
            // The rise is reduced by webHalf / cos(angle), which depends on the angle itself, so
            // the angle is found by fixed-point iteration: one estimate from the unrefined angle,
            // then two more passes.
            var refinedTheta = Math.Atan((heelTopZ - bottomZ - webHalf / c) / strutRun);
            for (var i = 0; i < 2; i++)
            {
                var refinedCos = Math.Cos(refinedTheta);
                EnsureDenominator(refinedCos, "Penta Howe low-angle refined strut cosine");
                refinedTheta = Math.Atan((heelTopZ - bottomZ - webHalf / refinedCos) / strutRun);
            }
            var c2 = Math.Cos(refinedTheta);
            var topIntersection = Math.Sin(refinedTheta + phi);
            EnsureDenominator(c2, "Penta Howe low-angle strut cosine");
            EnsureDenominator(topIntersection, "Penta Howe low-angle strut top-chord intersection");
            // The low-angle outline rises a full web depth at W10's face rather than half, and has
            // five points with no bottom toe.
            var tx1 = d.W10x1; var tz1 = bottomZ + webDepth / c2;
            var tx2 = heelWidth; var tz2 = heelTopZ;
            var tx3 = heelWidth; var tz3 = heelTopZ - webHalf / c2;
            var tx4 = heelWidth + Math.Cos(phi) * webHalf / topIntersection;
            var tz4 = heelTopZ + Math.Sin(phi) * webHalf / topIntersection;
            members.Add(Profile("STL", -refinedTheta, (d.W10x1, bottomZ), (tx1, tz1), (tx4, tz4), (tx2, tz2), (tx3, tz3)));
            members.Add(Profile("STR", refinedTheta, (span - d.W10x1, bottomZ), (span - tx1, tz1), (span - tx4, tz4), (span - tx2, tz2), (span - tx3, tz3)));
        }
        return members;
    }

    /// <summary>
    /// Rebuilds datums from a finished PentaHoweGeometry; Result stores the same span, scarf, peak,
    /// bottom-chord top, phi and web depth the builders used, so this reproduces the datums behind
    /// its members.
    /// </summary>
    internal static PentaHoweDatums CalculateDatums(PentaHoweGeometry geometry)
        => CalculateDatums(
            geometry.SpanInches,
            geometry.ScarfTotalInches,
            geometry.PeakXInches,
            geometry.PeakZInches,
            geometry.BottomChordTopInches,
            geometry.PhiRadians,
            geometry.WebDepthInches);

    /// <summary>
    /// Lays out the web on twelve equal panels between the scarf ends, six per side, so the sixth
    /// panel point falls exactly on peakX; every height comes from z = tan(phi)·x.
    /// </summary>
    internal static PentaHoweDatums CalculateDatums(
        double span,
        double scarfTotal,
        double peakX,
        double peakZ,
        double bottomZ,
        double phi,
        double webDepth)
    {
        var tanPhi = Math.Tan(phi);
        var sinPhi = Math.Sin(phi);
        var cosPhi = Math.Cos(phi);
        var webHalf = webDepth * 0.5;
        // With span 240 and scarfTotal 6, panelWidth = 228 / 12 = 19, so the left panel points
        // fall at 25, 44, 63, 82 and 101, and the sixth at 120 = peakX.
        var panelWidth = (span - 2.0 * scarfTotal) / 12.0;
        var x5_2 = scarfTotal + panelWidth;
        var y5_2 = tanPhi * x5_2;
        var x5_16 = x5_2;
        var x4_2 = scarfTotal + 2.0 * panelWidth;
        var y4_2 = tanPhi * x4_2;
        var x4_16 = x4_2;
        var x2 = scarfTotal + 3.0 * panelWidth;
        var y2 = tanPhi * x2;
        var x3 = scarfTotal + 4.0 * panelWidth;
        var y3 = tanPhi * x3;
        var x4 = scarfTotal + 5.0 * panelWidth;
        var y4 = tanPhi * x4;
        var x5 = peakX;
        // x6 to x8 and x10 to x12 are right-side mirrors that are only passed through to the
        // datums record.
        var x6 = span - x4;
        var x7 = span - x3;
        var x8 = span - x2;
        // x16, x15 and x14 repeat x2, x3 and x4; w4 takes x15 as its x, so x15 and x3 must stay
        // equal.
        var x16 = scarfTotal + 3.0 * panelWidth;
        var x15 = scarfTotal + 4.0 * panelWidth;
        var x14 = scarfTotal + 5.0 * panelWidth;
        var x13 = peakX;
        var x10 = span - x16;
        var x11 = span - x15;
        var x12 = span - x14;
        var kpx1 = peakX + webHalf;
        var kpx4 = peakX - webHalf;
        // The top-chord line's height at the king post's faces, peakX ± webHalf.
        var kpy2 = peakZ - webHalf * tanPhi;

        // Verticals stand at panel points 5 down to 1, so W2 is nearest the peak and W10 nearest
        // the heel.
        var w2 = VerticalWeb(x4, y4, span, webHalf, tanPhi);
        var w4 = VerticalWeb(x15, y3, span, webHalf, tanPhi);
        var w6 = VerticalWeb(x2, y2, span, webHalf, tanPhi);
        var w8 = VerticalWeb(x4_2, y4_2, span, webHalf, tanPhi);
        var w10 = VerticalWeb(x5_2, y5_2, span, webHalf, tanPhi);

        // Each rise runs from the bottom chord top to the high corner of the target vertical. Each
        // run is one panel width less one web depth, the clear gap between the two uprights'
        // faces; with panel width 19 and web depth 3.5, every run is 15.5.
        var theta1 = DiagonalTheta(w2.Y3 - bottomZ, x5 - x4 - webDepth, "Penta Howe W1");
        // Each diagonal starts at the left face of the upright on its peak side (the king post for
        // W1, then the previous vertical's X1) and ends at the right face X2 of its target
        // vertical.
        var w1 = Diagonal(kpx4, w2.X2, w2.Y3, theta1, phi, webHalf, bottomZ, cosPhi, sinPhi, "Penta Howe W1");
        var theta2 = DiagonalTheta(w4.Y3 - bottomZ, x4 - x3 - webDepth, "Penta Howe W3");
        var w3 = Diagonal(w2.X1, w4.X2, w4.Y3, theta2, phi, webHalf, bottomZ, cosPhi, sinPhi, "Penta Howe W3");
        var theta3 = DiagonalTheta(w6.Y3 - bottomZ, x3 - x2 - webDepth, "Penta Howe W5");
        var w5 = Diagonal(w4.X1, w6.X2, w6.Y3, theta3, phi, webHalf, bottomZ, cosPhi, sinPhi, "Penta Howe W5");
        var theta4 = DiagonalTheta(w8.Y3 - bottomZ, x2 - x4_2 - webDepth, "Penta Howe W7");
        var w7 = Diagonal(w6.X1, w8.X2, w8.Y3, theta4, phi, webHalf, bottomZ, cosPhi, sinPhi, "Penta Howe W7");
        var theta5 = DiagonalTheta(w10.Y3 - bottomZ, x4_2 - x5_2 - webDepth, "Penta Howe W9");
        var w9 = Diagonal(w8.X1, w10.X2, w10.Y3, theta5, phi, webHalf, bottomZ, cosPhi, sinPhi, "Penta Howe W9");

        // Arguments bind by position, so their order must match the PentaHoweDatums constructor:
        // grid values, king post, then for each level the vertical datums and theta followed by
        // the diagonal datums.
        return new PentaHoweDatums(
            x5_2, y5_2, x5_16, x4_2, y4_2, x4_16, x2, y2, x3, y3, x4, y4,
            x5, x6, x7, x8, x10, x11, x12, x13, x14, x15, x16,
            kpx1, kpx4, kpy2,
            w2.X1, w2.X2, w2.Y3, w2.Y4, w2.X1r, w2.X2r, theta1,
            w1.X1, w1.Y2, w1.X3, w1.Y3, w1.X4, w1.Y4, w1.X5, w1.Y5, w1.X6,
            w4.X1, w4.X2, w4.Y3, w4.Y4, w4.X1r, w4.X2r, theta2,
            w3.X1, w3.Y2, w3.X3, w3.Y3, w3.X4, w3.Y4, w3.X5, w3.Y5, w3.X6,
            w6.X1, w6.X2, w6.Y3, w6.Y4, w6.X1r, w6.X2r, theta3,
            w5.X1, w5.Y2, w5.X3, w5.Y3, w5.X4, w5.Y4, w5.X5, w5.Y5, w5.X6,
            w8.X1, w8.X2, w8.Y3, w8.Y4, w8.X1r, w8.X2r, theta4,
            w7.X1, w7.Y2, w7.X3, w7.Y3, w7.X4, w7.Y4, w7.X5, w7.Y5, w7.X6,
            w10.X1, w10.X2, w10.Y3, w10.Y4, w10.X1r, w10.X2r, theta5,
            w9.X1, w9.Y2, w9.X3, w9.Y3, w9.X4, w9.Y4, w9.X5, w9.Y5, w9.X6);
    }

    /// <summary>
    /// Centres a vertical web on x with faces at x ± webHalf, tops at the top-chord line's height
    /// over each face, and right-side faces mirrored about the span.
    /// </summary>
    private static PentaHoweVerticalDatums VerticalWeb(double x, double y, double span, double webHalf, double tanPhi)
    {
        var x1 = x - webHalf;
        var x2 = x + webHalf;
        var y3 = y + webHalf * tanPhi;
        var y4 = y - webHalf * tanPhi;
        return new PentaHoweVerticalDatums(x1, x2, y3, y4, span - x1, span - x2);
    }

    /// <summary>
    /// Rejects a zero or non-finite run before dividing; a negative run gives a negative angle and
    /// still passes.
    /// </summary>
    private static double DiagonalTheta(double rise, double run, string label)
    {
        EnsureDenominator(run, $"{label} run");
        return Math.Atan(rise / run);
    }

    /// <summary>
    /// Derives the six-point outline of a diagonal web whose centreline rises at theta, with edges
    /// half a web depth to either side.
    /// </summary>
    private static PentaHoweDiagonalDatums Diagonal(
        double startX,
        double targetX2,
        double targetY3,
        double theta,
        double phi,
        double webHalf,
        double bottomZ,
        double cosPhi,
        double sinPhi,
        string label)
    {
        var sin = Math.Sin(theta);
        var cos = Math.Cos(theta);
        var topIntersection = Math.Sin(phi + theta);
        EnsureDenominator(sin, $"{label} sine");
        EnsureDenominator(cos, $"{label} cosine");
        EnsureDenominator(topIntersection, $"{label}/top-chord intersection");
        var x1 = startX;
        // webHalf / cos is the half-width measured vertically across a member tilted by theta, so
        // y2 is where the upper edge crosses the start face.
        var y2 = bottomZ + webHalf / cos;
        // Moves from the target corner along the top-chord direction (cos phi, sin phi) by webHalf
        // / sin(phi + theta), reaching where the diagonal's other edge meets the chord; that sine
        // is guarded because it is this divisor.
        var x3 = targetX2 + cosPhi * webHalf / topIntersection;
        var y3 = targetY3 + sinPhi * webHalf / topIntersection;
        var x4 = targetX2;
        var y4 = targetY3;
        var x5 = targetX2;
        var y5 = targetY3 - webHalf / cos;
        // x6 is the toe where the lower edge meets the bottom chord, webHalf / sin to the left of
        // the start face.
        var x6 = x1 - webHalf / sin;
        return new PentaHoweDiagonalDatums(x1, y2, x3, y3, x4, y4, x5, y5, x6);
    }

    /// <summary>
    /// Only the wedge builder supplies wedgeDepth and only the slider builder sliderDepth, so other
    /// heels leave them null; a null sharedOuter throws, though all four builders pass one.
    /// </summary>
    private static PentaHoweGeometry Result(
        CommonTrussHeelPlan heel,
        double span,
        double pitch,
        double phi,
        double buttCut,
        double heelHeight,
        double scarfTotal,
        double bottomChordTop,
        double peakX,
        double peakZ,
        CommonTrussParameters parameters,
        IReadOnlyList<CommonTrussMemberProfile> members,
        double? wedgeDepth = null,
        double? sliderDepth = null,
        CommonTrussOuterGeometry? sharedOuter = null)
    {
        return new PentaHoweGeometry
        {
            HeelType = heel.HeelType,
            HeelPlan = heel,
            SpanInches = span,
            PitchX12 = pitch,
            PhiRadians = phi,
            ButtCutInches = buttCut,
            HeelHeightInches = heelHeight,
            ScarfTotalInches = scarfTotal,
            BottomChordTopInches = bottomChordTop,
            PeakXInches = peakX,
            PeakZInches = peakZ,
            WebDepthInches = parameters.WebDepthInches,
            BottomChordDepthInches = parameters.BottomChordDepthInches,
            WedgeDepthInches = wedgeDepth,
            SliderDepthInches = sliderDepth,
            NormalMembers = members,
            SharedOuterGeometry = sharedOuter ?? throw new CommonTrussCalculationException("Shared Common outer geometry is required.")
        };
    }

    /// <summary>
    /// Matches names exactly and case-sensitively; First throws if none matches and takes the
    /// earliest of any duplicates.
    /// </summary>
    private static CommonTrussMemberProfile Existing(
        IReadOnlyList<CommonTrussMemberProfile> members,
        string name)
        => members.First(member => string.Equals(member.Name, name, StringComparison.Ordinal));

    /// <summary>
    /// Converts (X, Z) tuples to CommonTrussPoint2 in the order given, which is the outline's
    /// vertex order.
    /// </summary>
    private static CommonTrussMemberProfile Profile(
        string name,
        double grainAngleRadians,
        params (double X, double Z)[] points)
        => new(
            name,
            grainAngleRadians,
            points.Select(point => new CommonTrussPoint2(point.X, point.Z)).ToArray());

    /// <summary>
    /// Guards every divisor: NaN, infinities and values within Epsilon of zero throw, and the
    /// message names the quantity.
    /// </summary>
    private static void EnsureDenominator(double value, string name)
    {
        if (!double.IsFinite(value) || Math.Abs(value) <= Epsilon)
        {
            throw new CommonTrussCalculationException(
                $"The selected dimensions produce an invalid {name}.");
        }
    }

    /// <summary>
    /// Each outline needs at least three points with finite coordinates; the first bad member stops
    /// the check with an exception that names it.
    /// </summary>
    private static void ValidateProfiles(IEnumerable<CommonTrussMemberProfile> members)
    {
        foreach (var member in members)
        {
            if (member.Points.Count < 3)
            {
                throw new CommonTrussCalculationException(
                    $"Penta Howe member {member.Name} does not contain a valid profile.");
            }

            foreach (var point in member.Points)
            {
                if (!double.IsFinite(point.X) || !double.IsFinite(point.Z))
                {
                    throw new CommonTrussCalculationException(
                        $"Penta Howe member {member.Name} contains a non-finite point.");
                }
            }
        }
    }
}
