/*
 * Builds the geometry of a Triple Howe truss as named 2D member profiles in inches, with x running
 * across the span and z pointing up. Calculate checks the truss type, resolves the heel plan,
 * takes the shared outer geometry and hands off to one builder per heel type. Each builder puts
 * the peak at mid-span and gets the king post, diagonals and verticals from CoreMembers, which
 * derives its panel points through CalculateDatums. The builder then adds any heel pieces, checks
 * the profiles and packs everything through Result. Right-hand members mirror left ones by taking
 * span minus x.
 */
namespace BriroLor.Core.CommonTruss;

public static class TripleHoweCalculator
{
    /// <summary>
    /// Divisors whose absolute value is at or below this are treated as zero by EnsureDenominator,
    /// so 1e-9 and -1e-9 both fail.
    /// </summary>
    private const double Epsilon = 0.000000001;

    public static TripleHoweGeometry Calculate(CommonTrussParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        // The type match ignores case, so "triple howe" passes. Any other value, including a null
        // TrussType, throws before any geometry is computed.
        if (!string.Equals(parameters.TrussType, "Triple Howe", StringComparison.OrdinalIgnoreCase))
        {
            throw new CommonTrussCalculationException("The Triple Howe solver requires Truss Type = Triple Howe.");
        }

        // The heel plan and the shared outer geometry are both built before dispatch, so their own
        // failures surface here whatever the heel type.
        var heel = CommonTrussHeelResolver.Resolve(parameters);
        var shared = CommonTrussOuterGeometryCalculator.Calculate(parameters);
        // Heel names are matched exactly and case-sensitively. Both slider sizes share one builder
        // because the slider depth comes from the shared outer geometry, not from the name.
        return heel.HeelType switch
        {
            "STANDARD" => FromStandard(shared, parameters, heel),
            "WEDGE" => FromWedge(shared, parameters, heel),
            "SLIDER_2X4" or "SLIDER_2X6" => FromSlider(shared, parameters, heel),
            "VERTICAL" => FromVertical(shared, parameters, heel),
            _ => throw new CommonTrussCalculationException(
                "Unsupported Triple Howe heel configuration: " + heel.HeelType + ".")
        };
    }

    private static TripleHoweGeometry FromStandard(
        CommonTrussOuterGeometry shared,
        CommonTrussParameters parameters,
        CommonTrussHeelPlan heel)
    {
        // The peak sits at mid-span, and its height is taken on the line through the origin with
        // slope tan(phi). For example, span 288 with tan(phi) 0.5 gives peak (144, 72).
        var peakX = shared.SpanInches / 2.0;
        var peakZ = Math.Tan(shared.PhiRadians) * peakX;
        var members = CoreMembers(
            shared.Members,
            shared.SpanInches,
            shared.ScarfTotalInches,
            peakX,
            peakZ,
            shared.BottomChordTopInches,
            shared.PhiRadians,
            parameters.WebDepthInches);
        // The standard heel adds no members. CoreMembers has already validated its list, so it
        // goes straight to Result.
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
            members,
            sharedOuter: shared);
    }

    private static TripleHoweGeometry FromWedge(
        CommonTrussOuterGeometry shared,
        CommonTrussParameters parameters,
        CommonTrussHeelPlan heel)
    {
        var peakX = shared.SpanInches / 2.0;
        var peakZ = Math.Tan(shared.PhiRadians) * peakX;
        // ToList makes a mutable copy so the wedge profiles can be appended.
        var members = CoreMembers(
                shared.Members,
                shared.SpanInches,
                shared.ScarfTotalInches,
                peakX,
                peakZ,
                shared.BottomChordTopInches,
                shared.PhiRadians,
                parameters.WebDepthInches)
            .ToList();
        var chordTop = shared.BottomChordTopInches;
        var wedgeTop = chordTop + shared.WedgeDepthInches;
        // Each wedge is a right triangle on the bottom-chord top. Its base runs from the
        // bottom-chord scarf end to the full scarf end, and its vertical leg rises by the wedge
        // depth at the full scarf end. A grain angle of 0 runs the grain along x.
        members.Add(Profile("WDGL", 0.0,
            (shared.ScarfBottomChordInches, chordTop),
            (shared.ScarfTotalInches, chordTop),
            (shared.ScarfTotalInches, wedgeTop)));
        members.Add(Profile("WDGR", 0.0,
            (shared.SpanInches - shared.ScarfBottomChordInches, chordTop),
            (shared.SpanInches - shared.ScarfTotalInches, chordTop),
            (shared.SpanInches - shared.ScarfTotalInches, wedgeTop)));
        // Validation runs again because the wedges were appended after CoreMembers checked its own
        // list.
        ValidateProfiles(members);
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
            members,
            wedgeDepth: shared.WedgeDepthInches,
            sharedOuter: shared);
    }

    private static TripleHoweGeometry FromSlider(
        CommonTrussOuterGeometry shared,
        CommonTrussParameters parameters,
        CommonTrussHeelPlan heel)
    {
        var peakX = shared.SpanInches / 2.0;
        var peakZ = Math.Tan(shared.PhiRadians) * peakX;
        var members = CoreMembers(
                shared.Members,
                shared.SpanInches,
                shared.ScarfTotalInches,
                peakX,
                peakZ,
                shared.BottomChordTopInches,
                shared.PhiRadians,
                parameters.WebDepthInches)
            .ToList();
        var phi = shared.PhiRadians;
        var span = shared.SpanInches;
        var bottomZ = shared.BottomChordTopInches;
        var depth = shared.SliderDepthInches;
        // The slider reaches one tenth of the span in from each support; span 288 gives sliderX
        // 28.8.
        var sliderX = span / 10.0;
        // (sliderX, sliderTopZ) lies on the line that climbs at phi from the full scarf end on the
        // bottom-chord top. The last point is that point shifted by depth along the line's normal
        // (-sin phi, cos phi), so the slider end is square to the slope.
        var sliderBottomX = sliderX - (depth * Math.Sin(phi));
        var sliderTopZ = (Math.Tan(phi) * (sliderX - shared.ScarfTotalInches)) + bottomZ;
        var sliderTopEndZ = sliderTopZ + (depth * Math.Cos(phi));
        // The outline runs up the support end from z 0, along the bottom-chord top to the scarf,
        // up the slope, then across the square end. The grain follows phi on the left and -phi on
        // the mirrored right.
        members.Add(Profile("SLDRL", phi,
            (0.0, 0.0), (0.0, bottomZ), (shared.ScarfTotalInches, bottomZ),
            (sliderX, sliderTopZ), (sliderBottomX, sliderTopEndZ)));
        members.Add(Profile("SLDRR", -phi,
            (span, 0.0), (span, bottomZ), (span - shared.ScarfTotalInches, bottomZ),
            (span - sliderX, sliderTopZ), (span - sliderBottomX, sliderTopEndZ)));
        // The slider profiles were added after CoreMembers validated, so the whole list is checked
        // again.
        ValidateProfiles(members);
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
            members,
            sliderDepth: depth,
            sharedOuter: shared);
    }

    private static TripleHoweGeometry FromVertical(
        CommonTrussOuterGeometry shared,
        CommonTrussParameters parameters,
        CommonTrussHeelPlan heel)
    {
        var peakX = shared.SpanInches / 2.0;
        var peakZ = Math.Tan(shared.PhiRadians) * peakX;
        var members = CoreMembers(
            shared.Members,
            shared.SpanInches,
            shared.ScarfTotalInches,
            peakX,
            peakZ,
            shared.BottomChordTopInches,
            shared.PhiRadians,
            parameters.WebDepthInches).ToList();
        // The datums are needed here for W6x1, the left face of the vertical web nearest each
        // heel, which is where the heel struts land.
        var datums = CalculateDatums(
            shared.SpanInches,
            shared.ScarfTotalInches,
            peakX,
            peakZ,
            shared.BottomChordTopInches,
            shared.PhiRadians,
            parameters.WebDepthInches);
        members.AddRange(VerticalMembers(
            shared.SpanInches,
            shared.BottomChordTopInches,
            shared.PhiRadians,
            parameters.WebDepthInches,
            datums));
        // The heel verticals and struts were appended after the core check, so the combined list
        // is validated.
        ValidateProfiles(members);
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
            members,
            sharedOuter: shared);
    }

    /// <summary>
    /// Returns 16 members in fixed order: the three shared chords, the king post, then left/right
    /// pairs W1 to W6. Right diagonals reuse the left points mirrored and negate the grain angle.
    /// Right verticals use the precomputed mirrored datums and keep the same z values.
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
        var members = new List<CommonTrussMemberProfile>(16);
        // The chords are copied unchanged from the shared geometry by exact name. First throws
        // InvalidOperationException if a name is missing.
        members.Add(Existing(sharedMembers, "BC"));
        members.Add(Existing(sharedMembers, "TCL"));
        members.Add(Existing(sharedMembers, "TCR"));
        // The king post has two vertical sides half a web depth either side of the peak. Each side
        // is cut at the top-chord slope and meets at the peak, giving five points with vertical
        // grain.
        members.Add(Profile("KP", Math.PI / 2.0,
            (d.Kpx1, bottomZ), (d.Kpx1, d.Kpy2), (peakX, peakZ),
            (d.Kpx4, d.Kpy2), (d.Kpx4, bottomZ)));
        // Diagonal points run in this order: the bottom at the start face, up that face, the
        // top-chord intersection, the top of the vertical web's face, down that face, then back to
        // the bottom chord. Left copies use -theta because they rise as x decreases.
        members.Add(Profile("W1L", -d.Theta1,
            (d.W1x1, bottomZ), (d.W1x1, d.W1y2), (d.W1x3, d.W1y3),
            (d.W1x4, d.W1y4), (d.W1x5, d.W1y5), (d.W1x6, bottomZ)));
        members.Add(Profile("W1R", d.Theta1,
            (span - d.W1x1, bottomZ), (span - d.W1x1, d.W1y2), (span - d.W1x3, d.W1y3),
            (span - d.W1x4, d.W1y4), (span - d.W1x5, d.W1y5), (span - d.W1x6, bottomZ)));
        // A vertical web of width webDepth centred on x4, with its top cut along the chord. The
        // corner toward the peak (W2y3) is higher than the outer corner (W2y4).
        members.Add(Profile("W2L", Math.PI / 2.0,
            (d.W2x1, bottomZ), (d.W2x2, bottomZ), (d.W2x2, d.W2y3), (d.W2x1, d.W2y4)));
        members.Add(Profile("W2R", Math.PI / 2.0,
            (d.W2x1r, bottomZ), (d.W2x2r, bottomZ), (d.W2x2r, d.W2y3), (d.W2x1r, d.W2y4)));
        members.Add(Profile("W3L", -d.Theta2,
            (d.W3x1, bottomZ), (d.W3x1, d.W3y2), (d.W3x3, d.W3y3),
            (d.W3x4, d.W3y4), (d.W3x5, d.W3y5), (d.W3x6, bottomZ)));
        members.Add(Profile("W3R", d.Theta2,
            (span - d.W3x1, bottomZ), (span - d.W3x1, d.W3y2), (span - d.W3x3, d.W3y3),
            (span - d.W3x4, d.W3y4), (span - d.W3x5, d.W3y5), (span - d.W3x6, bottomZ)));
        members.Add(Profile("W4L", Math.PI / 2.0,
            (d.W4x1, bottomZ), (d.W4x2, bottomZ), (d.W4x2, d.W4y3), (d.W4x1, d.W4y4)));
        members.Add(Profile("W4R", Math.PI / 2.0,
            (d.W4x1r, bottomZ), (d.W4x2r, bottomZ), (d.W4x2r, d.W4y3), (d.W4x1r, d.W4y4)));
        members.Add(Profile("W5L", -d.Theta3,
            (d.W5x1, bottomZ), (d.W5x1, d.W5y2), (d.W5x3, d.W5y3),
            (d.W5x4, d.W5y4), (d.W5x5, d.W5y5), (d.W5x6, bottomZ)));
        members.Add(Profile("W5R", d.Theta3,
            (span - d.W5x1, bottomZ), (span - d.W5x1, d.W5y2), (span - d.W5x3, d.W5y3),
            (span - d.W5x4, d.W5y4), (span - d.W5x5, d.W5y5), (span - d.W5x6, bottomZ)));
        members.Add(Profile("W6L", Math.PI / 2.0,
            (d.W6x1, bottomZ), (d.W6x2, bottomZ), (d.W6x2, d.W6y3), (d.W6x1, d.W6y4)));
        members.Add(Profile("W6R", Math.PI / 2.0,
            (d.W6x1r, bottomZ), (d.W6x2r, bottomZ), (d.W6x2r, d.W6y3), (d.W6x1r, d.W6y4)));
        // The core list is checked before returning, so any non-finite datum fails here with the
        // member's name.
        ValidateProfiles(members);
        return members;
    }

    private static IReadOnlyList<CommonTrussMemberProfile> VerticalMembers(
        double span,
        double bottomZ,
        double phi,
        double webDepth,
        TripleHoweDatums d)
    {
        // The heel vertical spans x from the support to one web depth in. Its inner top lies on
        // the slope line through the origin, so webDepth 3.5 with tan(phi) 0.5 gives heelTopZ
        // 1.75.
        var half = webDepth * 0.5;
        var heelInnerX = webDepth;
        var heelTopZ = Math.Tan(phi) * webDepth;
        var members = new List<CommonTrussMemberProfile>(4);
        // HWL goes from z 0 at the support up to the bottom-chord top, across to the web depth,
        // then up to heelTopZ; HWR mirrors it.
        members.Add(Profile("HWL", Math.PI / 2.0,
            (0.0, 0.0), (0.0, bottomZ), (heelInnerX, bottomZ), (heelInnerX, heelTopZ)));
        members.Add(Profile("HWR", Math.PI / 2.0,
            (span, 0.0), (span, bottomZ), (span - heelInnerX, bottomZ), (span - heelInnerX, heelTopZ)));
        // Each strut runs from the bottom-chord top at W6x1 up to the inner top corner of the heel
        // vertical. Its rise over run sets theta.
        var heelX = d.W6x1;
        var bottomZTarget = bottomZ;
        var heelRun = heelX - heelInnerX;
        EnsureDenominator(heelRun, "Triple Howe heel-strut run");
        var theta = Math.Atan((heelTopZ - bottomZTarget) / heelRun);
        // Struts steeper than 10 degrees get a six-point profile with a corner on the top chord.
        // Shallower ones get a corrected angle and a five-point profile.
        const double MinimumScarfAngleDegrees = 10.0;
        if ((theta * 180.0 / Math.PI) > MinimumScarfAngleDegrees)
        {
            var strutAngle = theta;
            var c = Math.Cos(strutAngle);
            var s = Math.Sin(strutAngle);
            var sinStrutChord = Math.Sin(strutAngle + phi);
            EnsureDenominator(c, "scarfed Triple Howe strut cosine");
            EnsureDenominator(s, "scarfed Triple Howe strut sine");
            EnsureDenominator(sinStrutChord, "scarfed Triple Howe strut top-chord intersection");
            var stlX0 = heelX;
            // Half the web depth, measured square to the strut, becomes half/cos vertically and
            // half/sin along the bottom chord (stlX4).
            var stlY0 = bottomZTarget + (half / c);
            var stlX1 = heelInnerX;
            var stlY1 = heelTopZ;
            var stlX2 = heelInnerX;
            var stlY2 = heelTopZ - (half / c);
            // The top-face point is found by moving along the top chord from the heel corner by
            // half/sin(strut+phi), the same construction ComputeDiagonal uses.
            var stlTopX3 = heelInnerX + (Math.Cos(phi) * half / sinStrutChord);
            var stlTopY3 = heelTopZ + (Math.Sin(phi) * half / sinStrutChord);
            var stlX4 = heelX - (half / s);
            var stlY4 = bottomZTarget;
            members.Add(Profile("STL", -strutAngle,
                (heelX, bottomZTarget), (stlX0, stlY0), (stlTopX3, stlTopY3),
                (stlX1, stlY1), (stlX2, stlY2), (stlX4, stlY4)));
            members.Add(Profile("STR", strutAngle,
                (span - heelX, bottomZTarget), (span - stlX0, stlY0), (span - stlTopX3, stlTopY3),
                (span - stlX1, stlY1), (span - stlX2, stlY2), (span - stlX4, stlY4)));
        }
        else
        {
            // The first angle comes from the corner-to-corner line. The rise is then reduced by
            // half/cos of the previous angle and the arctangent is taken again: one pass here plus
            // two refinements. For example, rise 10, run 60 and half 1.75 start near 9.46 degrees
            // and settle near 7.81 degrees.
            var cosTheta = Math.Cos(theta);
            EnsureDenominator(cosTheta, "Triple Howe low-angle strut cosine");
            var adjustedTheta = Math.Atan((((heelTopZ - bottomZTarget) - half / cosTheta) / heelRun));

            for (var i = 0; i < 2; i++)
            {
                var refinedCos = Math.Cos(adjustedTheta);
                EnsureDenominator(refinedCos, "Triple Howe low-angle refined strut cosine");
                adjustedTheta =
                    Math.Atan((((heelTopZ - bottomZTarget) - half / refinedCos) / heelRun));
            }

            var c = Math.Cos(adjustedTheta);
            var sinStrutChord = Math.Sin(adjustedTheta + phi);
            EnsureDenominator(c, "Triple Howe low-angle strut cosine");
            EnsureDenominator(sinStrutChord, "Triple Howe low-angle strut top-chord intersection");
            var stlX0 = heelX;
            // In this branch the start-face height uses the full web depth over cos. The last
            // point sits on the heel vertical's face, half/c below heelTopZ, which leaves five
            // points.
            var stlY0 = bottomZTarget + (webDepth / c);
            var stlX1 = heelInnerX;
            var stlY1 = heelTopZ;
            var stlTopX3 = heelInnerX + (Math.Cos(phi) * half / sinStrutChord);
            var stlTopY3 = heelTopZ + (Math.Sin(phi) * half / sinStrutChord);
            var stlX4 = heelInnerX;
            var stlY4 = heelTopZ - (half / c);
            members.Add(Profile("STL", -adjustedTheta,
                (heelX, bottomZTarget), (stlX0, stlY0), (stlTopX3, stlTopY3),
                (stlX1, stlY1), (stlX4, stlY4)));
            members.Add(Profile("STR", adjustedTheta,
                (span - heelX, bottomZTarget), (span - stlX0, stlY0), (span - stlTopX3, stlTopY3),
                (span - stlX1, stlY1), (span - stlX4, stlY4)));
        }

        return members;
    }

    /// <summary>
    /// Rebuilds the datums from a finished geometry. Result stores the same span, scarf, peak,
    /// bottom-chord top, phi and web depth the builders used, so this reproduces the datums behind
    /// the members.
    /// </summary>
    internal static TripleHoweDatums CalculateDatums(TripleHoweGeometry geometry)
        => CalculateDatums(
            geometry.SpanInches,
            geometry.ScarfTotalInches,
            geometry.PeakXInches,
            geometry.PeakZInches,
            geometry.BottomChordTopInches,
            geometry.PhiRadians,
            geometry.WebDepthInches);

    internal static TripleHoweDatums CalculateDatums(
        double span,
        double scarfTotal,
        double peakX,
        double peakZ,
        double bottomZ,
        double phi,
        double webDepth)
    {
        var tan = Math.Tan(phi);
        var sin = Math.Sin(phi);
        var cos = Math.Cos(phi);
        var halfWeb = webDepth * 0.5;
        // The clear span between the two scarf ends is split into eight equal segments; x2..x4 are
        // the first three panel points from the left. Example: span 288, scarfTotal 24 gives
        // segment 30, so x2 54, x3 84, x4 114.
        var segment = (span - (2.0 * scarfTotal)) / 8.0;

        // Continuing the example, x5 is the peak at 144, and x6 to x8 mirror x4 to x2 as 174, 204
        // and 234. The x14 to x16 values repeat x4 to x2, and x10 to x12 mirror them.
        var x2 = scarfTotal + segment;
        var x3 = scarfTotal + (2.0 * segment);
        var x4 = scarfTotal + (3.0 * segment);
        var x5 = peakX;
        var x6 = span - x4;
        var x7 = span - x3;
        var x8 = span - x2;
        var x16 = scarfTotal + segment;
        var x15 = scarfTotal + (2.0 * segment);
        var x14 = scarfTotal + (3.0 * segment);
        var x13 = peakX;
        var x10 = span - x16;
        var x11 = span - x15;
        var x12 = span - x14;
        // The y values are heights on the slope line through the origin, without a bottomZ offset.
        // With tan(phi) 0.5 the example gives y2 27, y3 42 and y4 57.
        var y2 = x16 * tan;
        var y3 = x15 * tan;
        var y4 = x14 * tan;
        // The king post faces sit half a web depth from the peak, and the top corners drop by
        // halfWeb·tan. With web 3.5 and peak (144, 72), this gives 145.75, 142.25 and 71.125.
        var kpx1 = peakX + halfWeb;
        var kpx4 = peakX - halfWeb;
        var kpy2 = peakZ - (halfWeb * tan);
        // In the example, W2 spans 112.25 to 115.75 with tops 57.875 and 56.125. Its mirrored
        // faces are 175.75 and 172.25.
        var w2x1 = x4 - halfWeb;
        var w2x2 = x4 + halfWeb;
        var w2y3 = y4 + (halfWeb * tan);
        var w2y4 = y4 - (halfWeb * tan);
        var w2x1r = span - w2x1;
        var w2x2r = span - w2x2;
        // W1 rises from the bottom chord to the top-chord target above x4; its run is the gap from
        // x4 to the peak less one full web depth so the web fits between the king post and the
        // vertical at x4.
        var theta1 = ComputeDiagonalTheta(w2y3 - bottomZ, peakX - x4 - webDepth, "Triple Howe W1");
        var w1 = ComputeDiagonal(
            kpx4,
            w2x2,
            w2y3,
            theta1,
            phi,
            halfWeb,
            bottomZ,
            cos,
            sin,
            "Triple Howe W1");
        // W4 stands at x3. W3 runs from W2's left face up to W4's right face, and its run, x4 − x3
        // − webDepth, is 26.5 in the example.
        var w4x1 = x3 - halfWeb;
        var w4x2 = x3 + halfWeb;
        var w4y3 = y3 + (halfWeb * tan);
        var w4y4 = y3 - (halfWeb * tan);
        var w4x1r = span - w4x1;
        var w4x2r = span - w4x2;
        var theta2 = ComputeDiagonalTheta(w4y3 - bottomZ, x4 - x3 - webDepth, "Triple Howe W3");
        var w3 = ComputeDiagonal(
            w2x1,
            w4x2,
            w4y3,
            theta2,
            phi,
            halfWeb,
            bottomZ,
            cos,
            sin,
            "Triple Howe W3");
        // W6 stands at x2. W5 runs from W4's left face up to W6's right face, and W6x1 is also the
        // landing point for the vertical-heel struts.
        var w6x1 = x2 - halfWeb;
        var w6x2 = x2 + halfWeb;
        var w6y3 = y2 + (halfWeb * tan);
        var w6y4 = y2 - (halfWeb * tan);
        var w6x1r = span - w6x1;
        var w6x2r = span - w6x2;
        var theta3 = ComputeDiagonalTheta(w6y3 - bottomZ, x3 - x2 - webDepth, "Triple Howe W5");
        var w5 = ComputeDiagonal(
            w4x1,
            w6x2,
            w6y3,
            theta3,
            phi,
            halfWeb,
            bottomZ,
            cos,
            sin,
            "Triple Howe W5");

        return new TripleHoweDatums(
            x2, y2, x3, y3, x4, y4,
            x5, x6, x7, x8,
            x10, x11, x12, x13,
            x14, x15, x16,
            kpx1, kpx4, kpy2,
            w2x1, w2x2, w2y3, w2y4, w2x1r, w2x2r,
            theta1,
            w1.X1, w1.Y2, w1.X3, w1.Y3, w1.X4, w1.Y4, w1.X5, w1.Y5, w1.X6,
            w4x1, w4x2, w4y3, w4y4,
            w4x1r, w4x2r,
            theta2,
            w3.X1, w3.Y2, w3.X3, w3.Y3, w3.X4, w3.Y4, w3.X5, w3.Y5, w3.X6,
            w6x1, w6x2, w6y3, w6y4,
            w6x1r, w6x2r,
            theta3,
            w5.X1, w5.Y2, w5.X3, w5.Y3, w5.X4, w5.Y4, w5.X5, w5.Y5, w5.X6);
    }

    /// <summary>
    /// The run is a panel gap less one web depth. When a segment equals the web depth the run is
    /// zero and this throws, naming the diagonal.
    /// </summary>
    private static double ComputeDiagonalTheta(double rise, double run, string label)
    {
        EnsureDenominator(run, label + " run");
        return Math.Atan(rise / run);
    }

    /// <summary>
    /// All offsets come from half the web depth measured square to the diagonal. That is
    /// half/cos(theta) vertically on a face, half/sin(theta) along the bottom chord, and
    /// half/sin(theta+phi) along the top chord.
    /// </summary>
    private static TripleHoweDiagonalDatums ComputeDiagonal(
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
        // All three divisors are checked up front, so a diagonal lying flat or parallel to the top
        // chord throws instead of producing infinities.
        var sinTheta = Math.Sin(theta);
        var cosTheta = Math.Cos(theta);
        var sinThetaPhi = Math.Sin(phi + theta);
        EnsureDenominator(sinTheta, label + " sine");
        EnsureDenominator(cosTheta, label + " cosine");
        EnsureDenominator(sinThetaPhi, label + "/top-chord intersection");

        var x1 = startX;
        var y2 = bottomZ + (webHalf / cosTheta);
        // Moving half/sin(theta+phi) along the top chord from the vertical's face gives the point
        // where the diagonal's upper edge meets the chord.
        var x3 = targetX2 + (cosPhi * webHalf / sinThetaPhi);
        var y3 = targetY3 + (sinPhi * webHalf / sinThetaPhi);
        var x4 = targetX2;
        var y4 = targetY3;
        var x5 = targetX2;
        var y5 = targetY3 - (webHalf / cosTheta);
        // The bottom end sits half/sin(theta) before the start face, where the diagonal's lower
        // edge meets the bottom chord.
        var x6 = x1 - (webHalf / sinTheta);

        return new TripleHoweDiagonalDatums(x1, y2, x3, y3, x4, y4, x5, y5, x6);
    }

    /// <summary>
    /// Packs the builder's values into the result. The web and bottom-chord depths are read from
    /// the parameters. Wedge and slider depths stay null unless the builder passes them, and a
    /// missing shared geometry throws.
    /// </summary>
    private static TripleHoweGeometry Result(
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
        => new()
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
            SharedOuterGeometry = sharedOuter ?? throw new CommonTrussCalculationException(
                "Shared Common outer geometry is required.")
        };

    /// <summary>
    /// Looks up a shared member by exact, case-sensitive name.
    /// </summary>
    private static CommonTrussMemberProfile Existing(
        IReadOnlyList<CommonTrussMemberProfile> members,
        string name)
        => members.First(member => string.Equals(member.Name, name, StringComparison.Ordinal));

    /// <summary>
    /// Pairs a grain angle with its outline, converting each (X, Z) tuple to a CommonTrussPoint2 in
    /// the given order.
    /// </summary>
    private static CommonTrussMemberProfile Profile(
        string name,
        double grainAngleRadians,
        params (double X, double Z)[] points)
        => new(name, grainAngleRadians, points
            .Select(point => new CommonTrussPoint2(point.X, point.Z))
            .ToArray());

    private static void EnsureDenominator(double value, string name)
    {
        // Rejects NaN, infinities and near-zero values. The message names the quantity so the
        // failing dimension can be traced.
        if (!double.IsFinite(value) || Math.Abs(value) <= Epsilon)
        {
            throw new CommonTrussCalculationException(
                "The selected dimensions produce an invalid " + name + ".");
        }
    }

    private static void ValidateProfiles(IEnumerable<CommonTrussMemberProfile> members)
    {
        foreach (var member in members)
        {
            // A profile with fewer than three points cannot enclose an area, so it is rejected by
            // name.
            if (member.Points.Count < 3)
            {
                throw new CommonTrussCalculationException(
                    "Triple Howe member " + member.Name + " does not contain a valid profile.");
            }

            foreach (var point in member.Points)
            {
                // Any NaN or infinite coordinate, for example from a tangent near 90 degrees,
                // fails the whole calculation.
                if (!double.IsFinite(point.X) || !double.IsFinite(point.Z))
                {
                    throw new CommonTrussCalculationException(
                        "Triple Howe member " + member.Name + " contains a non-finite point.");
                }
            }
        }
    }
}
