namespace BriroLor.Core.CommonTruss;

public static class PentaHoweCalculator
{
    private const double Epsilon = 1e-9;

    public static PentaHoweGeometry Calculate(CommonTrussParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        // The truss-type name is compared without regard to case.
        if (!string.Equals(parameters.TrussType, "Penta Howe", StringComparison.OrdinalIgnoreCase))
        {
            throw new CommonTrussCalculationException(
                "The Penta Howe solver requires Truss Type = Penta Howe.");
        }

        // The heel plan selects the branch, while the outer geometry provides the span, pitch,
        // chords and heel depths that every branch uses.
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

    private static PentaHoweGeometry FromStandard(
        CommonTrussOuterGeometry shared,
        CommonTrussParameters parameters,
        CommonTrussHeelPlan heel)
    {
        // The truss is symmetric, so the peak lies at mid-span; its height is rise over run times
        // half span, taken from the origin rather than from the bottom chord top.
        var peakX = shared.SpanInches / 2.0;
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

        var members = CoreMembers(
            shared.Members,
            shared.SpanInches, shared.ScarfTotalInches, peakX, peakZ, shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches).ToList();

        var z = shared.BottomChordTopInches;
        var z2 = z + shared.WedgeDepthInches;
        // A wedge is a right triangle whose base runs from the bottom-chord scarf point to the
        // full scarf on the bottom chord top, rising wedge depth at the inner end.
        members.Add(Profile("WDGL", 0, (shared.ScarfBottomChordInches, z), (shared.ScarfTotalInches, z), (shared.ScarfTotalInches, z2)));
        members.Add(Profile("WDGR", 0, (shared.SpanInches - shared.ScarfBottomChordInches, z), (shared.SpanInches - shared.ScarfTotalInches, z), (shared.SpanInches - shared.ScarfTotalInches, z2)));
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
        // Slider heels key off the first tenth of the span, so the slider ends at x = span/10; for
        // a 300 in span that is 30 in from each end.
        var s10 = span / 10.0;
        // The slider's upper edge is offset square to the top chord by the slider depth, which
        // moves the top corner back by depth * sin(phi) and up by depth * cos(phi).
        var left3X = s10 - depth * Math.Sin(phi);
        // Height of the top-chord underside at x = span/10, measured from the scarf end where the
        // chord meets the bottom chord top.
        var left3Z = Math.Tan(phi) * (s10 - shared.ScarfTotalInches) + bottomTop;
        var left4Z = left3Z + depth * Math.Cos(phi);

        members.Add(Profile("SLDRL", phi,
            (0, 0), (0, bottomTop), (shared.ScarfTotalInches, bottomTop), (s10, left3Z), (left3X, left4Z)));
        // The right slider mirrors the left about x = span, with its grain angle negated.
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
        // The datums are recalculated here because CoreMembers keeps its own datums internal.
        var d = CalculateDatums(shared.SpanInches, shared.ScarfTotalInches, peakX, peakZ, shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches);
        members.AddRange(VerticalMembers(shared.SpanInches, shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches, d));
        ValidateProfiles(members);
        return Result(heel, shared.SpanInches, shared.PitchX12, shared.PhiRadians, shared.ButtCutInches, shared.HeelHeightInches, shared.ScarfTotalInches, shared.BottomChordTopInches, peakX, peakZ, parameters, members, sharedOuter: shared);
    }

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

        // Capacity 24 covers three chords, the king post and five pairs of four webs.
        var members = new List<CommonTrussMemberProfile>(24);
        members.Add(Existing(sharedMembers, "BC"));
        members.Add(Existing(sharedMembers, "TCL"));
        members.Add(Existing(sharedMembers, "TCR"));
        // The king post's lower corners stand on the bottom chord at kpx1 and kpx4, and it rises
        // through kpy2 to the peak; the order of the points gives the outline.
        members.Add(Profile("KP", Math.PI / 2,
            (d.Kpx1, bottomZ), (d.Kpx1, d.Kpy2), (peakX, peakZ), (d.Kpx4, d.Kpy2), (d.Kpx4, bottomZ)));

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
        // Left members take the negated angle; the right side mirrors every x about the span.
        members.Add(Profile($"W{diagonalIndex}L", -theta,
            (dx1, bottomZ), (dx1, dy2), (dx3, dy3), (dx4, dy4), (dx5, dy5), (dx6, bottomZ)));
        members.Add(Profile($"W{diagonalIndex}R", theta,
            (span - dx1, bottomZ), (span - dx1, dy2), (span - dx3, dy3),
            (span - dx4, dy4), (span - dx5, dy5), (span - dx6, bottomZ)));

        members.Add(Profile($"W{verticalIndex}L", Math.PI / 2,
            (vx1, bottomZ), (vx2, bottomZ), (vx2, vy3), (vx1, vy4)));
        members.Add(Profile($"W{verticalIndex}R", Math.PI / 2,
            (vx1r, bottomZ), (vx2r, bottomZ), (vx2r, vy3), (vx1r, vy4)));
    }

    private static IReadOnlyList<CommonTrussMemberProfile> VerticalMembers(
        double span,
        double bottomZ,
        double phi,
        double webDepth,
        PentaHoweDatums d)
    {
        var webHalf = webDepth * 0.5;
        var heelWidth = webDepth;
        // The heel upright is one web depth wide and its inner top corner sits on the pitch line
        // through the origin.
        var bottomZ2 = Math.Tan(phi) * webDepth;
        var members = new List<CommonTrussMemberProfile>(4)
        {
            Profile("HWL", Math.PI / 2, (0, 0), (0, bottomZ), (heelWidth, bottomZ), (heelWidth, bottomZ2)),
            Profile("HWR", Math.PI / 2, (span, 0), (span, bottomZ), (span - heelWidth, bottomZ), (span - heelWidth, bottomZ2))
        };

        // The heel strut runs from the outermost upright's inner face back to the heel upright.
        var x = d.W10x1 - heelWidth;
        var z2 = bottomZ2;
        EnsureDenominator(x, "Penta Howe heel-strut run");
        var theta = Math.Atan((z2 - bottomZ) / x);
        // Struts steeper than 10 degrees get a scarfed six-point profile; flatter ones take the
        // five-point profile in the else branch.
        if (theta * 180.0 / Math.PI > 10.0)
        {
            var c = Math.Cos(theta);
            var s = Math.Sin(theta);
            var topIntersection = Math.Sin(theta + phi);
            EnsureDenominator(c, "scarfed Penta Howe strut cosine");
            EnsureDenominator(s, "scarfed Penta Howe strut sine");
            EnsureDenominator(topIntersection, "scarfed Penta Howe strut top-chord intersection");
            var tx1 = d.W10x1; var tz1 = bottomZ + webHalf / c;
            var tx2 = heelWidth; var tz2 = bottomZ2;
            var tx3 = heelWidth; var tz3 = bottomZ2 - webHalf / c;
            var tx4 = heelWidth + Math.Cos(phi) * webHalf / topIntersection;
            var tz4 = bottomZ2 + Math.Sin(phi) * webHalf / topIntersection;
            var tx5 = d.W10x1 - webHalf / s; var tz5 = bottomZ;
            members.Add(Profile("STL", -theta, (d.W10x1, bottomZ), (tx1, tz1), (tx4, tz4), (tx2, tz2), (tx3, tz3), (tx5, tz5)));
            members.Add(Profile("STR", theta, (span - d.W10x1, bottomZ), (span - tx1, tz1), (span - tx4, tz4), (span - tx2, tz2), (span - tx3, tz3), (span - tx5, tz5)));
        }
        else
        {
            var c = Math.Cos(theta);
            EnsureDenominator(c, "Penta Howe low-angle strut cosine");
            // For a flat strut, the angle depends on its own cosine through the webHalf / cos
            // offset; starting from the first estimate, the two passes below re-solve that fixed
            // point.
            var refinedTheta = Math.Atan((bottomZ2 - bottomZ - webHalf / c) / x);
            for (var i = 0; i < 2; i++)
            {
                var refinedCos = Math.Cos(refinedTheta);
                EnsureDenominator(refinedCos, "Penta Howe low-angle refined strut cosine");
                refinedTheta = Math.Atan((bottomZ2 - bottomZ - webHalf / refinedCos) / x);
            }
            var c2 = Math.Cos(refinedTheta);
            var topIntersection = Math.Sin(refinedTheta + phi);
            EnsureDenominator(c2, "Penta Howe low-angle strut cosine");
            EnsureDenominator(topIntersection, "Penta Howe low-angle strut top-chord intersection");
            // The low-angle strut's top edge at W10x1 is raised by a full web depth rather than
            // half.
            var tx1 = d.W10x1; var tz1 = bottomZ + webDepth / c2;
            var tx2 = heelWidth; var tz2 = bottomZ2;
            var tx3 = heelWidth; var tz3 = bottomZ2 - webHalf / c2;
            var tx4 = heelWidth + Math.Cos(phi) * webHalf / topIntersection;
            var tz4 = bottomZ2 + Math.Sin(phi) * webHalf / topIntersection;
            members.Add(Profile("STL", -refinedTheta, (d.W10x1, bottomZ), (tx1, tz1), (tx4, tz4), (tx2, tz2), (tx3, tz3)));
            members.Add(Profile("STR", refinedTheta, (span - d.W10x1, bottomZ), (span - tx1, tz1), (span - tx4, tz4), (span - tx2, tz2), (span - tx3, tz3)));
        }
        return members;
    }

    internal static PentaHoweDatums CalculateDatums(PentaHoweGeometry geometry)
        => CalculateDatums(
            geometry.SpanInches,
            geometry.ScarfTotalInches,
            geometry.PeakXInches,
            geometry.PeakZInches,
            geometry.BottomChordTopInches,
            geometry.PhiRadians,
            geometry.WebDepthInches);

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
        // Panel width: the span between the two scarfs split into twelve equal panels, so the six
        // panels on each side meet at the peak. With span 300 and scarfTotal 6 this gives 24 in,
        // putting panel points at 30, 54, 78, 102 and 126.
        var ps10 = (span - 2.0 * scarfTotal) / 12.0;
        var kpx1 = scarfTotal + ps10;
        // Panel-point heights are tanPhi * x with no bottom-chord offset, so they sit on a line
        // through the origin at pitch phi.
        var kpy2 = tanPhi * kpx1;
        var kpx2 = kpx1;
        var kpx3 = scarfTotal + 2.0 * ps10;
        var kpy3 = tanPhi * kpx3;
        var kpx4 = kpx3;
        var kpx5 = scarfTotal + 3.0 * ps10;
        var kpy5 = tanPhi * kpx5;
        var kpx7 = scarfTotal + 4.0 * ps10;
        var kpy7 = tanPhi * kpx7;
        var kpx9 = scarfTotal + 5.0 * ps10;
        var kpy9 = tanPhi * kpx9;
        var kpx10 = peakX;
        var kpx11 = span - kpx9;
        var kpx12 = span - kpx7;
        var kpx13 = span - kpx5;
        // kpx14 to kpx16 repeat kpx5, kpx7 and kpx9; web8 takes kpx15 as its x, so the two must
        // stay equal.
        var kpx14 = scarfTotal + 3.0 * ps10;
        var kpx15 = scarfTotal + 4.0 * ps10;
        var kpx16 = scarfTotal + 5.0 * ps10;
        var kpx17 = peakX;
        var kpx18 = span - kpx14;
        var kpx19 = span - kpx15;
        var kpx20 = span - kpx16;
        var kpx21 = peakX + webHalf;
        var kpx22 = peakX - webHalf;
        var kpy13 = peakZ - webHalf * tanPhi;

        // Upright webs are built from the peak outward, and each diagonal below starts at the
        // inner face (X1) of the upright one panel nearer the peak, so these must be computed
        // before the diagonals.
        var web10 = VerticalWeb(kpx9, kpy9, span, webHalf, tanPhi);
        var web8 = VerticalWeb(kpx15, kpy7, span, webHalf, tanPhi);
        var web6 = VerticalWeb(kpx5, kpy5, span, webHalf, tanPhi);
        var web4 = VerticalWeb(kpx3, kpy3, span, webHalf, tanPhi);
        var web2 = VerticalWeb(kpx1, kpy2, span, webHalf, tanPhi);

        // The rise runs from the bottom chord top to the upright's upper corner, and the run is
        // the panel width less one web depth, since the diagonal spans from the face of one
        // upright to the face of the next.
        var theta10 = DiagonalTheta(web10.Y3 - bottomZ, kpx10 - kpx9 - webDepth, "Penta Howe W1");
        // W1 begins at the king post's left face (peakX - webHalf) instead of at an upright.
        var d10 = Diagonal(kpx22, web10.X2, web10.Y3, theta10, phi, webHalf, bottomZ, cosPhi, sinPhi, "Penta Howe W1");
        var theta8 = DiagonalTheta(web8.Y3 - bottomZ, kpx9 - kpx7 - webDepth, "Penta Howe W3");
        var d8 = Diagonal(web10.X1, web8.X2, web8.Y3, theta8, phi, webHalf, bottomZ, cosPhi, sinPhi, "Penta Howe W3");
        var theta6 = DiagonalTheta(web6.Y3 - bottomZ, kpx7 - kpx5 - webDepth, "Penta Howe W5");
        var d6 = Diagonal(web8.X1, web6.X2, web6.Y3, theta6, phi, webHalf, bottomZ, cosPhi, sinPhi, "Penta Howe W5");
        var theta4 = DiagonalTheta(web4.Y3 - bottomZ, kpx5 - kpx3 - webDepth, "Penta Howe W7");
        var d4 = Diagonal(web6.X1, web4.X2, web4.Y3, theta4, phi, webHalf, bottomZ, cosPhi, sinPhi, "Penta Howe W7");
        var theta2 = DiagonalTheta(web2.Y3 - bottomZ, kpx3 - kpx1 - webDepth, "Penta Howe W9");
        var d2 = Diagonal(web4.X1, web2.X2, web2.Y3, theta2, phi, webHalf, bottomZ, cosPhi, sinPhi, "Penta Howe W9");

        return new PentaHoweDatums(
            kpx1, kpy2, kpx2, kpx3, kpy3, kpx4, kpx5, kpy5, kpx7, kpy7, kpx9, kpy9,
            kpx10, kpx11, kpx12, kpx13, kpx18, kpx19, kpx20, kpx17, kpx16, kpx15, kpx14,
            kpx21, kpx22, kpy13,
            web10.X1, web10.X2, web10.Y3, web10.Y4, web10.X1r, web10.X2r, theta10,
            d10.X1, d10.Y2, d10.X3, d10.Y3, d10.X4, d10.Y4, d10.X5, d10.Y5, d10.X6,
            web8.X1, web8.X2, web8.Y3, web8.Y4, web8.X1r, web8.X2r, theta8,
            d8.X1, d8.Y2, d8.X3, d8.Y3, d8.X4, d8.Y4, d8.X5, d8.Y5, d8.X6,
            web6.X1, web6.X2, web6.Y3, web6.Y4, web6.X1r, web6.X2r, theta6,
            d6.X1, d6.Y2, d6.X3, d6.Y3, d6.X4, d6.Y4, d6.X5, d6.Y5, d6.X6,
            web4.X1, web4.X2, web4.Y3, web4.Y4, web4.X1r, web4.X2r, theta4,
            d4.X1, d4.Y2, d4.X3, d4.Y3, d4.X4, d4.Y4, d4.X5, d4.Y5, d4.X6,
            web2.X1, web2.X2, web2.Y3, web2.Y4, web2.X1r, web2.X2r, theta2,
            d2.X1, d2.Y2, d2.X3, d2.Y3, d2.X4, d2.Y4, d2.X5, d2.Y5, d2.X6);
    }

    private static PentaHoweVerticalDatums VerticalWeb(double x, double y, double span, double webHalf, double tanPhi)
    {
        // An upright web is centred on its panel point and webDepth wide; X1r and X2r mirror its
        // faces about the span.
        var x1 = x - webHalf;
        var x2 = x + webHalf;
        // y3 and y4 are where the upright's two faces meet the pitched top line, raised and
        // lowered by webHalf * tanPhi; y3 belongs to the outer face because x2 lies nearer the
        // peak.
        var y3 = y + webHalf * tanPhi;
        var y4 = y - webHalf * tanPhi;
        return new PentaHoweVerticalDatums(x1, x2, y3, y4, span - x1, span - x2);
    }

    /// <summary>
    /// A run at or near zero, which happens when the panel width is no larger than the web depth,
    /// is rejected before the division.
    /// </summary>
    private static double DiagonalTheta(double rise, double run, string label)
    {
        EnsureDenominator(run, $"{label} run");
        return Math.Atan(rise / run);
    }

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
        // Every offset below divides by sin, cos or sin(phi + theta); any of them reaching zero
        // means the diagonal runs parallel to a chord, so the dimensions are rejected.
        var sin = Math.Sin(theta);
        var cos = Math.Cos(theta);
        var topIntersection = Math.Sin(phi + theta);
        EnsureDenominator(sin, $"{label} sine");
        EnsureDenominator(cos, $"{label} cosine");
        EnsureDenominator(topIntersection, $"{label}/top-chord intersection");
        var x1 = startX;
        // A web of depth webDepth set at angle theta cuts a vertical line over a length of webHalf
        // / cos, so that is how high its centreline meets the bottom chord.
        var y2 = bottomZ + webHalf / cos;
        // Where the web's offset edge meets the pitched top line, found by sliding along the chord
        // by webHalf / sin(phi + theta).
        var x3 = targetX2 + cosPhi * webHalf / topIntersection;
        var y3 = targetY3 + sinPhi * webHalf / topIntersection;
        var x4 = targetX2;
        var y4 = targetY3;
        var x5 = targetX2;
        var y5 = targetY3 - webHalf / cos;
        // Along the bottom chord the web's half depth covers webHalf / sin, so the bottom foot
        // lies that far toward the heel from startX.
        var x6 = x1 - webHalf / sin;
        return new PentaHoweDiagonalDatums(x1, y2, x3, y3, x4, y4, x5, y5, x6);
    }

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

    private static CommonTrussMemberProfile Existing(
        IReadOnlyList<CommonTrussMemberProfile> members,
        string name)
        => members.First(member => string.Equals(member.Name, name, StringComparison.Ordinal));

    private static CommonTrussMemberProfile Profile(
        string name,
        double grainAngleRadians,
        params (double X, double Z)[] points)
        => new(
            name,
            grainAngleRadians,
            points.Select(point => new CommonTrussPoint2(point.X, point.Z)).ToArray());

    private static void EnsureDenominator(double value, string name)
    {
        // NaN and infinity are rejected together with near-zero values, so an upstream failure
        // appears as a calculation error rather than bad points.
        if (!double.IsFinite(value) || Math.Abs(value) <= Epsilon)
        {
            throw new CommonTrussCalculationException(
                $"The selected dimensions produce an invalid {name}.");
        }
    }

    private static void ValidateProfiles(IEnumerable<CommonTrussMemberProfile> members)
    {
        foreach (var member in members)
        {
            // A profile needs at least three points to bound an area.
            if (member.Points.Count < 3)
            {
                throw new CommonTrussCalculationException(
                    $"Penta Howe member {member.Name} does not contain a valid profile.");
            }

            foreach (var point in member.Points)
            {
                // Any non-finite point is caught here, before the profile is returned for drawing
                // or cutting.
                if (!double.IsFinite(point.X) || !double.IsFinite(point.Z))
                {
                    throw new CommonTrussCalculationException(
                        $"Penta Howe member {member.Name} contains a non-finite point.");
                }
            }
        }
    }
}
