/*
 * Builds the two-dimensional outline of every member of a Quad Fink truss. Calculate checks the
 * truss type, gets a heel plan and the shared outer geometry (span, pitch, scarf and the BC, TCL
 * and TCR chords), and then branches on the heel type to one of four builders. Each builder places
 * the peak at half span on the top-chord line z = tan(phi)·x and takes the sixteen zig-zag webs
 * from CoreMembers. It then adds its own heel pieces: wedges, sliders, or vertical heel webs with
 * struts. CalculateDatums supplies every panel point and web angle. Any bad geometry is reported
 * as a CommonTrussCalculationException through EnsureDenominator or ValidateProfiles.
 */
using System.Globalization;

namespace BriroLor.Core.CommonTruss;

public static class QuadFinkCalculator
{
    /// <summary>
    /// EnsureDenominator treats any value whose magnitude is at or below this as a zero divisor.
    /// </summary>
    private const double Epsilon = 0.000000001;

    public static QuadFinkGeometry Calculate(CommonTrussParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        // The match is ordinal and ignores case, so "quad fink" passes but "QuadFink" or "Quad
        // Fink" is rejected.
        if (!string.Equals(parameters.TrussType, "Quad Fink", StringComparison.OrdinalIgnoreCase))
        {
            throw new CommonTrussCalculationException("The Quad Fink solver requires Truss Type = Quad Fink.");
        }

        // The heel plan and the outer geometry are both derived from the same parameters. The heel
        // type string chooses the builder, and the outer geometry supplies the chords, span,
        // pitch, scarf and heel depths.
        var heel = CommonTrussHeelResolver.Resolve(parameters);
        var shared = CommonTrussOuterGeometryCalculator.Calculate(parameters);

        // The heel type match is exact and case-sensitive. Both slider sizes share one builder;
        // the size difference reaches it only through shared.SliderDepthInches.
        return heel.HeelType switch
        {
            "STANDARD" => FromStandard(shared, parameters, heel),
            "WEDGE" => FromWedge(shared, parameters, heel),
            "SLIDER_2X4" or "SLIDER_2X6" => FromSlider(shared, parameters, heel),
            "VERTICAL" => FromVertical(shared, parameters, heel),
            _ => throw new CommonTrussCalculationException(string.Create(CultureInfo.InvariantCulture, $"Unsupported Quad Fink heel configuration: {heel.HeelType}."))
        };
    }

    private static QuadFinkGeometry FromStandard(CommonTrussOuterGeometry shared, CommonTrussParameters parameters, CommonTrussHeelPlan heel)
    {
        // With span 240 and a 6/12 pitch (tan phi = 0.5), this gives peakX 120 and peakZ 60. peakZ
        // is measured on the top-chord line through the origin, not above the bottom chord.
        var peakX = shared.SpanInches / 2.0;
        var peakZ = Math.Tan(shared.PhiRadians) * peakX;
        // CoreMembers validates its own list, and nothing is appended for a standard heel, so no
        // second check is needed here.
        var members = CoreMembers(shared.Members, shared.SpanInches, shared.ScarfTotalInches, peakX, peakZ, shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches);
        return Result(heel, shared.SpanInches, shared.PitchX12, shared.PhiRadians, shared.ButtCutInches, shared.HeelHeightInches, shared.ScarfTotalInches, shared.BottomChordTopInches, peakX, peakZ, parameters, members, sharedOuter: shared);
    }

    private static QuadFinkGeometry FromWedge(CommonTrussOuterGeometry shared, CommonTrussParameters parameters, CommonTrussHeelPlan heel)
    {
        var peakX = shared.SpanInches / 2.0;
        var peakZ = Math.Tan(shared.PhiRadians) * peakX;
        var members = CoreMembers(shared.Members, shared.SpanInches, shared.ScarfTotalInches, peakX, peakZ, shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches).ToList();
        var bc = shared.BottomChordTopInches;
        var wedgeTopZ = bc + shared.WedgeDepthInches;
        // Each wedge is a right triangle sitting on the bottom-chord top, from
        // ScarfBottomChordInches to ScarfTotalInches, with its vertical back at the scarf rising
        // to wedgeTopZ. A grain angle of zero makes its grain horizontal. The right wedge mirrors
        // the left one by taking span minus each x.
        members.Add(Profile("WDGL", 0.0, (shared.ScarfBottomChordInches, bc), (shared.ScarfTotalInches, bc), (shared.ScarfTotalInches, wedgeTopZ)));
        members.Add(Profile("WDGR", 0.0, (shared.SpanInches - shared.ScarfBottomChordInches, bc), (shared.SpanInches - shared.ScarfTotalInches, bc), (shared.SpanInches - shared.ScarfTotalInches, wedgeTopZ)));
        // The whole list is checked again because the wedges were appended after CoreMembers ran
        // its own check.
        ValidateProfiles(members);
        return Result(heel, shared.SpanInches, shared.PitchX12, shared.PhiRadians, shared.ButtCutInches, shared.HeelHeightInches, shared.ScarfTotalInches, shared.BottomChordTopInches, peakX, peakZ, parameters, members, wedgeDepth: shared.WedgeDepthInches, sharedOuter: shared);
    }

    private static QuadFinkGeometry FromSlider(CommonTrussOuterGeometry shared, CommonTrussParameters parameters, CommonTrussHeelPlan heel)
    {
        var peakX = shared.SpanInches / 2.0;
        var peakZ = Math.Tan(shared.PhiRadians) * peakX;
        var core = CoreMembers(shared.Members, shared.SpanInches, shared.ScarfTotalInches, peakX, peakZ, shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches).ToList();
        var phi = shared.PhiRadians;
        var span = shared.SpanInches;
        var bc = shared.BottomChordTopInches;
        var s = shared.SliderDepthInches;
        // Each slider reaches one tenth of the span in from its heel, for example 24 inches on a
        // 240-inch span.
        var sliderEndX = span / 10.0;

        // This is the height at sliderEndX of a line rising at phi from the scarf point
        // (scarfTotal, bc). With span 240, scarf 10 and a 6/12 pitch it gives bc + 0.5·14 = bc +
        // 7.
        var slideLinear = Math.Tan(phi) * (sliderEndX - shared.ScarfTotalInches) + bc;
        // The sloped end point is moved by the slider depth along the upward normal (-sin phi, cos
        // phi), so the end cut is square to the slope. With s = 3.5 at 26.57 degrees, slideMax is
        // slideLinear + 3.13 and sliderStart is 24 − 1.57 = 22.43.
        var slideMax = slideLinear + s * Math.Cos(phi);
        var sliderStart = sliderEndX - s * Math.Sin(phi);

        // The outline runs up the heel to bc, along bc to the scarf, up the slope to the slider
        // end, and back across the square end. The grain follows the pitch, and the right slider
        // mirrors x and negates the angle.
        core.Add(Profile("SLDRL", phi, (0.0, 0.0), (0.0, bc), (shared.ScarfTotalInches, bc), (sliderEndX, slideLinear), (sliderStart, slideMax)));
        core.Add(Profile("SLDRR", -phi, (span, 0.0), (span, bc), (span - shared.ScarfTotalInches, bc), (span - sliderEndX, slideLinear), (span - sliderStart, slideMax)));
        ValidateProfiles(core);
        return Result(
            heel,
            shared.SpanInches,
            shared.PitchX12,
            shared.PhiRadians,
            shared.ButtCutInches,
            shared.HeelHeightInches,
            shared.ScarfTotalInches,
            shared.BottomChordTopInches,
            peakX,
            peakZ,
            parameters,
            core,
            sliderDepth: s,
            sharedOuter: shared);
    }

    private static QuadFinkGeometry FromVertical(CommonTrussOuterGeometry shared, CommonTrussParameters parameters, CommonTrussHeelPlan heel)
    {
        var peakX = shared.SpanInches / 2.0;
        var peakZ = Math.Tan(shared.PhiRadians) * peakX;
        var members = CoreMembers(shared.Members, shared.SpanInches, shared.ScarfTotalInches, peakX, peakZ, shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches).ToList();
        // The datums are computed again with the same inputs CoreMembers used, because
        // VerticalMembers needs W8's lower top-chord corner and its angle.
        var datums = CalculateDatums(
            shared.SpanInches,
            shared.ScarfTotalInches,
            peakX,
            peakZ,
            shared.BottomChordTopInches,
            shared.PhiRadians,
            parameters.WebDepthInches);
        members.AddRange(VerticalMembers(shared.SpanInches, shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches, datums));
        ValidateProfiles(members);
        return Result(heel, shared.SpanInches, shared.PitchX12, shared.PhiRadians, shared.ButtCutInches, shared.HeelHeightInches, shared.ScarfTotalInches, shared.BottomChordTopInches, peakX, peakZ, parameters, members, sharedOuter: shared);
    }

    /// <summary>
    /// Returns the three shared chords plus eight webs on each side, 19 members in all, which
    /// matches the list capacity. The webs zig-zag outward from the peak: W1 from the peak down to
    /// x16, W2 up to x5, W3 down to x17, and so on, until W8 rises from x19 to x2. Each right-hand
    /// web mirrors its left partner through span minus x, with the grain angle negated.
    /// Odd-numbered webs descend toward the heel and get +theta on the left. Even-numbered webs
    /// rise toward the heel and get −theta on the left.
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
        var d = CalculateDatums(span, scarfTotal, peakX, peakZ, bottomZ, phi, webDepth);
        var members = new List<CommonTrussMemberProfile>(19)
        {
            Existing(sharedMembers, "BC"),
            Existing(sharedMembers, "TCL"),
            Existing(sharedMembers, "TCR"),
            Profile("W1L", d.Theta1, (peakX, peakZ), (peakX, d.W1y2), (d.W1x3, bottomZ), (d.X16, bottomZ), (d.X16, d.W1y5), (d.W1x6, d.W1y6)),
            Profile("W1R", -d.Theta1, (peakX, peakZ), (peakX, d.W1y2), (span - d.W1x3, bottomZ), (d.X15, bottomZ), (d.X15, d.W1y5), (span - d.W1x6, d.W1y6)),
            Profile("W2L", -d.Theta2, (d.X16, bottomZ), (d.W2x2, bottomZ), (d.X5, d.W2y3), (d.X5, d.Y5), (d.W2x5, d.W2y5), (d.X16, d.W2y6)),
            Profile("W2R", d.Theta2, (d.X15, bottomZ), (span - d.W2x2, bottomZ), (d.X7, d.W2y3), (d.X7, d.Y5), (span - d.W2x5, d.W2y5), (d.X15, d.W2y6)),
            Profile("W3L", d.Theta3, (d.X5, d.Y5), (d.X5, d.W3y2), (d.W3x3, bottomZ), (d.X17, bottomZ), (d.X17, d.W3y5), (d.W3x6, d.W3y6)),
            Profile("W3R", -d.Theta3, (d.X7, d.Y5), (d.X7, d.W3y2), (span - d.W3x3, bottomZ), (d.X14, bottomZ), (d.X14, d.W3y5), (span - d.W3x6, d.W3y6)),
            Profile("W4L", -d.Theta4, (d.X17, bottomZ), (d.W4x2, bottomZ), (d.X4, d.W4y3), (d.X4, d.Y4), (d.W4x5, d.W4y5), (d.X17, d.W4y6)),
            Profile("W4R", d.Theta4, (d.X14, bottomZ), (span - d.W4x2, bottomZ), (d.X8, d.W4y3), (d.X8, d.Y4), (span - d.W4x5, d.W4y5), (d.X14, d.W4y6)),
            Profile("W5L", d.Theta5, (d.X4, d.Y4), (d.X4, d.W5y2), (d.W5x3, bottomZ), (d.X18, bottomZ), (d.X18, d.W5y5), (d.W5x6, d.W5y6)),
            Profile("W5R", -d.Theta5, (d.X8, d.Y4), (d.X8, d.W5y2), (span - d.W5x3, bottomZ), (d.X13, bottomZ), (d.X13, d.W5y5), (span - d.W5x6, d.W5y6)),
            Profile("W6L", -d.Theta6, (d.X18, bottomZ), (d.W6x2, bottomZ), (d.X3, d.W6y3), (d.X3, d.Y3), (d.W6x5, d.W6y5), (d.X18, d.W6y6)),
            Profile("W6R", d.Theta6, (d.X13, bottomZ), (span - d.W6x2, bottomZ), (d.X9, d.W6y3), (d.X9, d.Y3), (span - d.W6x5, d.W6y5), (d.X13, d.W6y6)),
            Profile("W7L", d.Theta7, (d.X3, d.Y3), (d.X3, d.W7y2), (d.W7x3, bottomZ), (d.X19, bottomZ), (d.X19, d.W7y5), (d.W7x6, d.W7y6)),
            Profile("W7R", -d.Theta7, (d.X9, d.Y3), (d.X9, d.W7y2), (span - d.W7x3, bottomZ), (d.X12, bottomZ), (d.X12, d.W7y5), (span - d.W7x6, d.W7y6)),
            Profile("W8L", -d.Theta8, (d.X19, bottomZ), (d.W8x2, bottomZ), (d.W8x3, d.W8y3), (d.W8x4, d.W8y4), (d.X19, d.W8y5)),
            Profile("W8R", d.Theta8, (d.X12, bottomZ), (span - d.W8x2, bottomZ), (span - d.W8x3, d.W8y3), (span - d.W8x4, d.W8y4), (d.X12, d.W8y5))
        };
        ValidateProfiles(members);
        return members;
    }

    /// <summary>
    /// Adds a vertical heel web, the full web depth wide, at each end. It also adds a strut from
    /// the inside face of each vertical at bottom-chord height to W8's lower top-chord corner. The
    /// strut outline depends on how much steeper the strut is than the top chord.
    /// </summary>
    private static IReadOnlyList<CommonTrussMemberProfile> VerticalMembers(
        double span,
        double bottomZ,
        double phi,
        double webDepth,
        QuadFinkDatums d)
    {
        var halfWeb = webDepth * 0.5;
        // A grain angle of pi/2 makes the grain of both heel verticals run vertically.
        var verticalAngle = Math.PI / 2.0;
        var members = new List<CommonTrussMemberProfile>(4);

        // Vertical web depth is the stock height, not measured along a sloped axis.
        members.Add(Profile("HWL", verticalAngle, (0.0, 0.0), (0.0, bottomZ), (webDepth, bottomZ), (webDepth, Math.Tan(phi) * webDepth)));
        // The right vertical mirrors the left one. Its top stops at the same top-chord height,
        // tan(phi)·webDepth, as the left one.
        members.Add(Profile("HWR", verticalAngle, (span, 0.0), (span, bottomZ), (span - webDepth, bottomZ), (span - webDepth, Math.Tan(phi) * webDepth)));

        var w8CornerX = d.W8x3;
        var w8CornerZ = d.W8y3;
        // The run is zero when W8's corner lies exactly on the vertical's inside face, which would
        // make the strut angle undefined.
        EnsureDenominator(w8CornerX - webDepth, "Quad Fink heel-strut run");
        var strutAngle = Math.Atan((w8CornerZ - bottomZ) / (w8CornerX - webDepth));
        var angleDelta = strutAngle - phi;
        // Example: with phi 26.57 degrees and a strut angle of 40 degrees, the difference is 13.4
        // degrees. That takes this branch, and the strut gets separate cuts against the top chord
        // and against W8.
        if (angleDelta * 180.0 / Math.PI > 10.0)
        {
            var cosStrut = Math.Cos(strutAngle);
            var sinStrut = Math.Sin(strutAngle);
            var sinAngleDelta = Math.Sin(angleDelta);
            // This is the cosine of the angle between the strut's normal and W8's direction. It
            // sets how far along W8 a line parallel to the strut, halfWeb away, crosses W8.
            var cosW8 = Math.Cos(-Math.PI / 2.0 + d.Theta8 + strutAngle);
            EnsureDenominator(cosStrut, "scarfed Quad Fink strut cosine");
            EnsureDenominator(sinStrut, "scarfed Quad Fink strut sine");
            EnsureDenominator(sinAngleDelta, "scarfed Quad Fink strut/top-chord intersection");
            EnsureDenominator(cosW8, "scarfed Quad Fink strut/W8 intersection");
            var strutHeelX = webDepth;
            // These are where lines parallel to the strut, halfWeb away on either side, cross the
            // vertical face and the bottom-chord top. With halfWeb 1.75 at 40 degrees, they lie
            // 2.28 up the face and 2.72 along the chord.
            var strutHeelZ = bottomZ + halfWeb / cosStrut;
            var strutToeX = webDepth + halfWeb / sinStrut;
            var strutToeZ = bottomZ;
            // A line at phi crossing two parallel lines halfWeb apart at angleDelta spans halfWeb
            // / sin(angleDelta) between them. So this point is that distance back down the top
            // chord from W8's corner.
            var swx = w8CornerX - Math.Cos(phi) * halfWeb / sinAngleDelta;
            var swy = w8CornerZ - Math.Sin(phi) * halfWeb / sinAngleDelta;
            // This point is stepped down W8's direction (cos theta8, −sin theta8) from the corner,
            // to where the strut's lower edge meets W8.
            var sbx = w8CornerX + Math.Cos(d.Theta8) * halfWeb / cosW8;
            var sby = w8CornerZ - Math.Sin(d.Theta8) * halfWeb / cosW8;
            members.Add(Profile("STL", strutAngle, (webDepth, bottomZ), (strutHeelX, strutHeelZ), (swx, swy), (w8CornerX, w8CornerZ), (sbx, sby), (strutToeX, strutToeZ)));
            members.Add(Profile("STR", -strutAngle, (span - webDepth, bottomZ), (span - strutHeelX, strutHeelZ), (span - swx, swy), (span - w8CornerX, w8CornerZ), (span - sbx, sby), (span - strutToeX, strutToeZ)));
        }
        else
        {
            var cosStrut = Math.Cos(strutAngle);
            EnsureDenominator(cosStrut, "Quad Fink low-angle strut cosine");
            // For a shallow strut, the angle is found so that the strut's upper edge passes
            // through W8's corner. The edge starts halfWeb/cos(a) above the heel point, so a
            // appears on both sides of the equation and is solved by fixed-point iteration.
            // Example: rise 20, run 30, halfWeb 1.75 starts at 33.69 degrees, then gives 30.82 and
            // then 30.91 degrees.
            var a = Math.Atan((w8CornerZ - bottomZ - halfWeb / cosStrut) / (w8CornerX - webDepth));
            // There are two refinement passes after the first estimate, with no convergence test.
            // Each pass uses the angle from the pass before.
            for (var i = 0; i < 2; i++)
            {
                var cosA = Math.Cos(a);
                EnsureDenominator(cosA, "Quad Fink low-angle refined strut cosine");
                a = Math.Atan((w8CornerZ - bottomZ - halfWeb / cosA) / (w8CornerX - webDepth));
            }
            var cA = Math.Cos(a);
            var sA = Math.Sin(a);
            var cosW8 = Math.Cos(-Math.PI / 2.0 + d.Theta8 + a);
            EnsureDenominator(cA, "Quad Fink low-angle strut cosine");
            EnsureDenominator(sA, "Quad Fink low-angle strut sine");
            EnsureDenominator(cosW8, "Quad Fink low-angle W8 intersection");
            var strutHeelX = webDepth;
            var strutHeelZ = bottomZ + halfWeb / cA;
            var strutToeX = webDepth + halfWeb / sA;
            var strutToeZ = bottomZ;
            // In this branch, the lower edge meets W8 a full web depth, not half, down W8 from the
            // corner.
            var tbx = w8CornerX + Math.Cos(d.Theta8) * webDepth / cosW8;
            var tby = w8CornerZ - Math.Sin(d.Theta8) * webDepth / cosW8;
            // There is no separate top-chord cut, so the outline has five points: the upper edge
            // ends exactly at W8's corner.
            members.Add(Profile("STL", a, (webDepth, bottomZ), (strutHeelX, strutHeelZ), (w8CornerX, w8CornerZ), (tbx, tby), (strutToeX, strutToeZ)));
            members.Add(Profile("STR", -a, (span - webDepth, bottomZ), (span - strutHeelX, strutHeelZ), (span - w8CornerX, w8CornerZ), (span - tbx, tby), (span - strutToeX, strutToeZ)));
        }
        return members;
    }

    /// <summary>
    /// This rebuilds the datums from finished geometry using the same seven values Result stored.
    /// So the panel points match the ones the members were built from.
    /// </summary>
    internal static QuadFinkDatums CalculateDatums(QuadFinkGeometry geometry)
    {
        return CalculateDatums(
            geometry.SpanInches,
            geometry.ScarfTotalInches,
            geometry.PeakXInches,
            geometry.PeakZInches,
            geometry.BottomChordTopInches,
            geometry.PhiRadians,
            geometry.WebDepthInches);
    }

    /// <summary>
    /// Top-chord panel points x2..x5 split the clear span (span minus both scarfs) into tenths, and
    /// bottom-chord points x16..x19 split it into ninths, so the two sets never line up and every
    /// web has a nonzero run. Example: span 240, scarfTotal 10 gives clear 220, offset1 22, offset2
    /// 24.44, so x2 = 32 and x19 = 34.44. Right-hand points come from span minus the left ones,
    /// which keeps the truss symmetric about peakX.
    /// </summary>
    internal static QuadFinkDatums CalculateDatums(double span, double scarfTotal, double peakX, double peakZ, double bottomZ, double phi, double webDepth)
    {
        // Every top-chord height below is tanPhi times x, measured on the line that passes through
        // the origin at the pitch angle.
        var tanPhi = Math.Tan(phi);
        var halfWeb = webDepth * 0.5;

        // Both divisions use the clear span. The summary above shows how tenths and ninths
        // interleave.
        var offset1 = (span - 2.0 * scarfTotal) / 10.0;
        var offset2 = (span - 2.0 * scarfTotal) / 9.0;
        var x2 = scarfTotal + offset1;
        var x3 = scarfTotal + 2.0 * offset1;
        var x4 = scarfTotal + 3.0 * offset1;
        var x5 = scarfTotal + 4.0 * offset1;
        var x6 = peakX;
        var x7 = span - x5;
        var x8 = span - x4;
        var x9 = span - x3;
        var x10 = span - x2;
        var x19 = scarfTotal + offset2;
        var x18 = scarfTotal + 2.0 * offset2;
        var x17 = scarfTotal + 3.0 * offset2;
        var x16 = scarfTotal + 4.0 * offset2;
        var x15 = span - x16;
        var x14 = span - x17;
        var x13 = span - x18;
        var x12 = span - x19;
        var y2 = tanPhi * x2;
        var y3 = tanPhi * x3;
        var y4 = tanPhi * x4;
        var y5 = tanPhi * x5;

        // W1 runs from the peak down to x16, the bottom point nearest the centre. If span and
        // scarf make x16 reach peakX, the run is zero and the check throws.
        var dw1x = peakX - x16;
        EnsureDenominator(dw1x, "Quad Fink W1 run");
        // Example: span 240, scarf 10, 6/12 pitch and bottomZ 3.5 give a rise of 56.5 over a run
        // of 12.22. That makes theta1 about 77.8 degrees.
        var theta1 = Math.Atan((peakZ - bottomZ) / dw1x);
        var sTheta1 = Math.Sin(theta1);
        var cTheta1 = Math.Cos(theta1);
        // Odd webs meet the top chord at theta minus phi because they lean the same way as the
        // rising chord. Even webs meet it at theta plus phi, which is written as cos(pi/2 − theta
        // − phi).
        var sTheta1Phi = Math.Sin(theta1 - phi);
        EnsureDenominator(sTheta1, "Quad Fink W1 sine");
        EnsureDenominator(cTheta1, "Quad Fink W1 cosine");
        EnsureDenominator(sTheta1Phi, "Quad Fink W1/top-chord intersection");
        // These offsets place W1's outline corners. One is the cut on the centerline halfWeb/cos
        // below the peak. Another is the bottom-chord point halfWeb/sin toward the centre from
        // x16. A third is the vertical cut at x16. The last is the point halfWeb/sin(theta1 − phi)
        // down the top chord from the peak.
        var w1y2 = peakZ - halfWeb / cTheta1;
        var w1x3 = x16 + halfWeb / sTheta1;
        var w1y5 = bottomZ + halfWeb / cTheta1;
        // Example: at theta 45 degrees and phi 26.57 degrees, sin(18.43 degrees) = 0.316. With
        // halfWeb 1.75, this corner then lies 5.53 down the top chord.
        var w1x6 = peakX - Math.Cos(phi) * halfWeb / sTheta1Phi;
        var w1y6 = peakZ - Math.Sin(phi) * halfWeb / sTheta1Phi;

        var dw2x = x16 - x5;
        EnsureDenominator(dw2x, "Quad Fink W2 run");
        var theta2 = Math.Atan((y5 - bottomZ) / dw2x);
        var sTheta2 = Math.Sin(theta2);
        var cTheta2 = Math.Cos(theta2);
        // The sine of theta2 + phi is written as a cosine. As theta2 + phi nears 180 degrees it
        // approaches zero, and the check below throws.
        var sTheta2Phi = Math.Cos(Math.PI / 2.0 - theta2 - phi);
        EnsureDenominator(sTheta2, "Quad Fink W2 sine");
        EnsureDenominator(cTheta2, "Quad Fink W2 cosine");
        EnsureDenominator(sTheta2Phi, "Quad Fink W2/top-chord intersection");
        // Even webs are laid out the other way round from odd webs. The bottom point sits outward
        // of the bottom joint, the vertical cut is at the top joint, and the top-chord corner lies
        // up the slope from that joint.
        var w2x2 = x16 - halfWeb / sTheta2;
        var w2y3 = y5 - halfWeb / cTheta2;
        var w2x5 = x5 + Math.Cos(phi) * halfWeb / sTheta2Phi;
        var w2y5 = y5 + Math.Sin(phi) * halfWeb / sTheta2Phi;
        var w2y6 = bottomZ + halfWeb / cTheta2;

        var dw3x = x5 - x17;
        EnsureDenominator(dw3x, "Quad Fink W3 run");
        var theta3 = Math.Atan((y5 - bottomZ) / dw3x);
        var sTheta3 = Math.Sin(theta3);
        var cTheta3 = Math.Cos(theta3);
        var sTheta3Phi = Math.Sin(theta3 - phi);
        EnsureDenominator(sTheta3, "Quad Fink W3 sine");
        EnsureDenominator(cTheta3, "Quad Fink W3 cosine");
        EnsureDenominator(sTheta3Phi, "Quad Fink W3/top-chord intersection");
        var w3y2 = y5 - halfWeb / cTheta3;
        var w3x3 = x17 + halfWeb / sTheta3;
        var w3y5 = bottomZ + halfWeb / cTheta3;
        var w3x6 = x5 - Math.Cos(phi) * halfWeb / sTheta3Phi;
        var w3y6 = y5 - Math.Sin(phi) * halfWeb / sTheta3Phi;

        var dw4x = x17 - x4;
        EnsureDenominator(dw4x, "Quad Fink W4 run");
        var theta4 = Math.Atan((y4 - bottomZ) / dw4x);
        var sTheta4 = Math.Sin(theta4);
        var cTheta4 = Math.Cos(theta4);
        var sTheta4Phi = Math.Cos(Math.PI / 2.0 - theta4 - phi);
        EnsureDenominator(sTheta4, "Quad Fink W4 sine");
        EnsureDenominator(cTheta4, "Quad Fink W4 cosine");
        EnsureDenominator(sTheta4Phi, "Quad Fink W4/top-chord intersection");
        var w4x2 = x17 - halfWeb / sTheta4;
        var w4y3 = y4 - halfWeb / cTheta4;
        var w4x5 = x4 + Math.Cos(phi) * halfWeb / sTheta4Phi;
        var w4y5 = y4 + Math.Sin(phi) * halfWeb / sTheta4Phi;
        var w4y6 = bottomZ + halfWeb / cTheta4;

        var dw5x = x4 - x18;
        EnsureDenominator(dw5x, "Quad Fink W5 run");
        var theta5 = Math.Atan((y4 - bottomZ) / dw5x);
        var sTheta5 = Math.Sin(theta5);
        var cTheta5 = Math.Cos(theta5);
        var sTheta5Phi = Math.Sin(theta5 - phi);
        EnsureDenominator(sTheta5, "Quad Fink W5 sine");
        EnsureDenominator(cTheta5, "Quad Fink W5 cosine");
        EnsureDenominator(sTheta5Phi, "Quad Fink W5/top-chord intersection");
        var w5y2 = y4 - halfWeb / cTheta5;
        var w5x3 = x18 + halfWeb / sTheta5;
        var w5y5 = bottomZ + halfWeb / cTheta5;
        var w5x6 = x4 - Math.Cos(phi) * halfWeb / sTheta5Phi;
        var w5y6 = y4 - Math.Sin(phi) * halfWeb / sTheta5Phi;

        var dw6x = x18 - x3;
        EnsureDenominator(dw6x, "Quad Fink W6 run");
        var theta6 = Math.Atan((y3 - bottomZ) / dw6x);
        var sTheta6 = Math.Sin(theta6);
        var cTheta6 = Math.Cos(theta6);
        var sTheta6Phi = Math.Cos(Math.PI / 2.0 - theta6 - phi);
        EnsureDenominator(sTheta6, "Quad Fink W6 sine");
        EnsureDenominator(cTheta6, "Quad Fink W6 cosine");
        EnsureDenominator(sTheta6Phi, "Quad Fink W6/top-chord intersection");
        var w6x2 = x18 - halfWeb / sTheta6;
        var w6y3 = y3 - halfWeb / cTheta6;
        var w6x5 = x3 + Math.Cos(phi) * halfWeb / sTheta6Phi;
        var w6y5 = y3 + Math.Sin(phi) * halfWeb / sTheta6Phi;
        var w6y6 = bottomZ + halfWeb / cTheta6;

        var dw7x = x3 - x19;
        EnsureDenominator(dw7x, "Quad Fink W7 run");
        var theta7 = Math.Atan((y3 - bottomZ) / dw7x);
        var sTheta7 = Math.Sin(theta7);
        var cTheta7 = Math.Cos(theta7);
        var sTheta7Phi = Math.Sin(theta7 - phi);
        EnsureDenominator(sTheta7, "Quad Fink W7 sine");
        EnsureDenominator(cTheta7, "Quad Fink W7 cosine");
        EnsureDenominator(sTheta7Phi, "Quad Fink W7/top-chord intersection");
        var w7y2 = y3 - halfWeb / cTheta7;
        var w7x3 = x19 + halfWeb / sTheta7;
        var w7y5 = bottomZ + halfWeb / cTheta7;
        var w7x6 = x3 - Math.Cos(phi) * halfWeb / sTheta7Phi;
        var w7y6 = y3 - Math.Sin(phi) * halfWeb / sTheta7Phi;

        // W8 is the outermost web, from x19 back up to x2. Its two chord points w8x3 and w8x4 sit
        // on either side of x2 along the chord, so its profile has five points instead of six.
        var dw8x = x19 - x2;
        EnsureDenominator(dw8x, "Quad Fink W8 run");
        var theta8 = Math.Atan((y2 - bottomZ) / dw8x);
        var sTheta8 = Math.Sin(theta8);
        var cTheta8 = Math.Cos(theta8);
        var sTheta8Phi = Math.Cos(Math.PI / 2.0 - theta8 - phi);
        EnsureDenominator(sTheta8, "Quad Fink W8 sine");
        EnsureDenominator(cTheta8, "Quad Fink W8 cosine");
        EnsureDenominator(sTheta8Phi, "Quad Fink W8/top-chord intersection");
        var w8x2 = x19 - halfWeb / sTheta8;
        // w8x3/w8y3 is the lower of W8's two top-chord corners. VerticalMembers aims its strut at
        // this point.
        var w8x3 = x2 - Math.Cos(phi) * halfWeb / sTheta8Phi;
        var w8y3 = y2 - Math.Sin(phi) * halfWeb / sTheta8Phi;
        var w8x4 = x2 + Math.Cos(phi) * halfWeb / sTheta8Phi;
        var w8y4 = y2 + Math.Sin(phi) * halfWeb / sTheta8Phi;
        var w8y5 = bottomZ + halfWeb / cTheta8;

        // The arguments are positional and all doubles, so a reordering here would swap values
        // silently without a compile error.
        return new QuadFinkDatums(
            x2, y2, x3, y3, x4, y4, x5, y5,
            x6, x7, x8, x9, x10, x12, x13, x14, x15,
            x16, x17, x18, x19,
            theta1, w1y2, w1x3, w1y5, w1x6, w1y6,
            theta2, w2x2, w2y3, w2x5, w2y5, w2y6,
            theta3, w3y2, w3x3, w3y5, w3x6, w3y6,
            theta4, w4x2, w4y3, w4x5, w4y5, w4y6,
            theta5, w5y2, w5x3, w5y5, w5x6, w5y6,
            theta6, w6x2, w6y3, w6x5, w6y5, w6y6,
            theta7, w7y2, w7x3, w7y5, w7x6, w7y6,
            theta8, w8x2, w8x3, w8y3, w8x4, w8y4, w8y5);
    }

    /// <summary>
    /// The wedge and slider depths stay null unless the matching builder passes them.
    /// WebDepthInches and BottomChordDepthInches are copied from the parameters, not from the outer
    /// geometry.
    /// </summary>
    private static QuadFinkGeometry Result(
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
        // sharedOuter is declared optional, but a null value throws here, so every caller has to
        // supply it.
        return new QuadFinkGeometry
        {
            HeelType = heel.HeelType, HeelPlan = heel, SpanInches = span, PitchX12 = pitch, PhiRadians = phi,
            ButtCutInches = buttCut, HeelHeightInches = heelHeight, ScarfTotalInches = scarfTotal,
            BottomChordTopInches = bottomChordTop, PeakXInches = peakX, PeakZInches = peakZ,
            WebDepthInches = parameters.WebDepthInches, BottomChordDepthInches = parameters.BottomChordDepthInches,
            WedgeDepthInches = wedgeDepth, SliderDepthInches = sliderDepth, NormalMembers = members,
            SharedOuterGeometry = sharedOuter ?? throw new CommonTrussCalculationException("Shared Common outer geometry is required.")
        };
    }

    /// <summary>
    /// The match is ordinal and case-sensitive. Enumerable.First throws InvalidOperationException
    /// if no member has that name, and the found instance is reused as it is.
    /// </summary>
    private static CommonTrussMemberProfile Existing(IReadOnlyList<CommonTrussMemberProfile> members, string name)
        => members.First(member => string.Equals(member.Name, name, StringComparison.Ordinal));

    /// <summary>
    /// Each (X, Z) tuple becomes a CommonTrussPoint2 in the order given. The outline order is
    /// therefore the argument order at each call.
    /// </summary>
    private static CommonTrussMemberProfile Profile(string name, double grainAngleRadians, params (double X, double Z)[] points)
        => new(name, grainAngleRadians, points.Select(point => new CommonTrussPoint2(point.X, point.Z)).ToArray());

    private static void EnsureDenominator(double value, string name)
    {
        // NaN, both infinities and any value within ±1e-9 are rejected. For example, 5e-10 fails
        // while 1e-5 passes. The message names the quantity passed in.
        if (!double.IsFinite(value) || Math.Abs(value) <= Epsilon)
        {
            throw new CommonTrussCalculationException(string.Create(CultureInfo.InvariantCulture, $"The selected dimensions produce an invalid {name}."));
        }
    }

    /// <summary>
    /// Checks each member in list order and throws on the first one that has fewer than three
    /// points or any NaN or infinite coordinate. It is rerun after each stage that appends members.
    /// </summary>
    private static void ValidateProfiles(IEnumerable<CommonTrussMemberProfile> members)
    {
        foreach (var member in members)
        {
            if (member.Points.Count < 3)
            {
                throw new CommonTrussCalculationException(string.Create(CultureInfo.InvariantCulture, $"Quad Fink member {member.Name} does not contain a valid profile."));
            }

            foreach (var point in member.Points)
            {
                if (!double.IsFinite(point.X) || !double.IsFinite(point.Z))
                {
                    throw new CommonTrussCalculationException(string.Create(CultureInfo.InvariantCulture, $"Quad Fink member {member.Name} contains a non-finite point."));
                }
            }
        }
    }
}
