/*
 * Builds the two-dimensional member outlines of a Mod Fan truss from one parameter set. Calculate
 * checks the truss type, resolves the heel plan and the shared outer geometry, then dispatches on
 * heel type. Every heel branch starts from the same core set: the bottom chord and top chords
 * reused from the shared geometry, plus a king post and four mirrored web pairs placed from the
 * panel datums of CalculateDatums. Each branch then appends its own heel pieces: wedges, sliders,
 * or heel verticals with struts. Lists are validated for point count and finite coordinates before
 * Result packs them with the dimensions into a ModFanGeometry.
 */
namespace BriroLor.Core.CommonTruss;

public static class ModFanCalculator
{
    /// <summary>
    /// Threshold used by EnsureDenominator: any divisor whose magnitude is at or below this is
    /// treated as zero, so degenerate dimensions raise CommonTrussCalculationException instead of
    /// producing infinities or NaN.
    /// </summary>
    private const double Epsilon = 0.000000001;

    /// <summary>
    /// The truss type is compared case-insensitively, so "mod fan" passes. The heel switch is an
    /// exact, case-sensitive string match, so only the listed upper-case names from the resolver
    /// are accepted; anything else throws.
    /// </summary>
    public static ModFanGeometry Calculate(CommonTrussParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        if (!string.Equals(parameters.TrussType, "Mod Fan", StringComparison.OrdinalIgnoreCase))
            throw new CommonTrussCalculationException("The Mod Fan solver requires Truss Type = Mod Fan.");

        var heel = CommonTrussHeelResolver.Resolve(parameters);
        var shared = CommonTrussOuterGeometryCalculator.Calculate(parameters);
        return heel.HeelType switch
        {
            "STANDARD" => FromStandard(shared, parameters, heel),
            "WEDGE" => FromWedge(shared, parameters, heel),
            "SLIDER_2X4" or "SLIDER_2X6" => FromSlider(shared, parameters, heel),
            "VERTICAL" => FromVertical(shared, parameters, heel),
            _ => throw new CommonTrussCalculationException($"Unsupported Mod Fan heel configuration: {heel.HeelType}.")
        };
    }

    private static ModFanGeometry FromStandard(CommonTrussOuterGeometry shared, CommonTrussParameters parameters, CommonTrussHeelPlan heel)
    {
        // The peak sits at mid-span on the reference line z = tan(phi)·x, the same line the datums
        // use. For example, span 288 with tan(phi) = 0.5 gives peakX = 144 and peakZ = 72.
        var peakX = shared.SpanInches / 2.0;
        var peakZ = Math.Tan(shared.PhiRadians) * peakX;
        // A standard heel adds no members, and CoreMembers has already validated the list it
        // returns.
        var members = CoreMembers(shared.Members, shared.SpanInches, shared.ScarfTotalInches, peakX, peakZ, shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches);
        return Result(heel, shared.SpanInches, shared.PitchX12, shared.PhiRadians, shared.ButtCutInches, shared.HeelHeightInches, shared.ScarfTotalInches, shared.BottomChordTopInches, peakX, peakZ, parameters, members, sharedOuter: shared);
    }

    private static ModFanGeometry FromWedge(CommonTrussOuterGeometry shared, CommonTrussParameters parameters, CommonTrussHeelPlan heel)
    {
        var peakX = shared.SpanInches / 2.0;
        var peakZ = Math.Tan(shared.PhiRadians) * peakX;
        // ToList makes a mutable copy so the heel members can be appended.
        var members = CoreMembers(shared.Members, shared.SpanInches, shared.ScarfTotalInches, peakX, peakZ, shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches).ToList();
        var bottom = shared.BottomChordTopInches;
        var baseTop = bottom + shared.WedgeDepthInches;
        // WDGL is a horizontal-grain triangle on the bottom-chord top. It runs from the scarf
        // bottom-chord point to the full scarf, then rises by the wedge depth. WDGR mirrors it
        // with x → span − x.
        members.Add(Profile("WDGL", 0.0,
            (shared.ScarfBottomChordInches, bottom),
            (shared.ScarfTotalInches, bottom),
            (shared.ScarfTotalInches, baseTop)));
        members.Add(Profile("WDGR", 0.0,
            (shared.SpanInches - shared.ScarfBottomChordInches, bottom),
            (shared.SpanInches - shared.ScarfTotalInches, bottom),
            (shared.SpanInches - shared.ScarfTotalInches, baseTop)));
        // Validated again because the appended profiles were not covered by the check inside
        // CoreMembers.
        ValidateProfiles(members);
        // Only the wedge branch records a wedge depth; the other branches leave it null.
        return Result(heel, shared.SpanInches, shared.PitchX12, shared.PhiRadians, shared.ButtCutInches, shared.HeelHeightInches, shared.ScarfTotalInches, shared.BottomChordTopInches, peakX, peakZ, parameters, members, wedgeDepth: shared.WedgeDepthInches, sharedOuter: shared);
    }

    private static ModFanGeometry FromSlider(CommonTrussOuterGeometry shared, CommonTrussParameters parameters, CommonTrussHeelPlan heel)
    {
        var peakX = shared.SpanInches / 2.0;
        var peakZ = Math.Tan(shared.PhiRadians) * peakX;
        var members = CoreMembers(shared.Members, shared.SpanInches, shared.ScarfTotalInches, peakX, peakZ, shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches).ToList();
        var phi = shared.PhiRadians;
        var span = shared.SpanInches;
        var bottom = shared.BottomChordTopInches;
        var depth = shared.SliderDepthInches;
        // The slider datum is measured from x = 0, not from the scarf like the core panel points.
        // Span 288 gives datumX = 36.
        var datumX = span / 8.0;
        var bottomX = datumX - depth * Math.Sin(phi);
        // This is the top-chord height at datumX for a line rising at phi from the scarf point on
        // the bottom-chord top. With tan(phi) = 0.5, scarf 6 and bottom 3.5, that is 0.5·30 + 3.5
        // = 18.5.
        var topZ = Math.Tan(phi) * (datumX - shared.ScarfTotalInches) + bottom;
        var endZ = topZ + depth * Math.Cos(phi);
        // SLDRL outlines the heel line from the origin up to the bottom-chord top, along to the
        // scarf, and up the slope to the datum. The last point is that datum offset by the slider
        // depth along the normal (−sin φ, cos φ) of the slope. SLDRR mirrors it with a negated
        // grain angle.
        members.Add(Profile("SLDRL", phi,
            (0, 0),
            (0, bottom),
            (shared.ScarfTotalInches, bottom),
            (datumX, topZ),
            (bottomX, endZ)));
        members.Add(Profile("SLDRR", -phi,
            (span, 0),
            (span, bottom),
            (span - shared.ScarfTotalInches, bottom),
            (span - datumX, topZ),
            (span - bottomX, endZ)));
        ValidateProfiles(members);
        return Result(heel, shared.SpanInches, shared.PitchX12, shared.PhiRadians, shared.ButtCutInches, shared.HeelHeightInches, shared.ScarfTotalInches, shared.BottomChordTopInches, peakX, peakZ, parameters, members, sliderDepth: depth, sharedOuter: shared);
    }

    private static ModFanGeometry FromVertical(CommonTrussOuterGeometry shared, CommonTrussParameters parameters, CommonTrussHeelPlan heel)
    {
        var peakX = shared.SpanInches / 2.0;
        var peakZ = Math.Tan(shared.PhiRadians) * peakX;
        var members = CoreMembers(shared.Members, shared.SpanInches, shared.ScarfTotalInches, peakX, peakZ, shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches).ToList();
        // The datums are recomputed because CoreMembers does not return them. The inputs are the
        // same, so the values match those used for the core webs.
        var datums = CalculateDatums(shared.SpanInches, shared.ScarfTotalInches, peakX, peakZ, shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches);
        members.AddRange(VerticalMembers(shared.SpanInches, shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches, datums));
        ValidateProfiles(members);
        return Result(heel, shared.SpanInches, shared.PitchX12, shared.PhiRadians, shared.ButtCutInches, shared.HeelHeightInches, shared.ScarfTotalInches, shared.BottomChordTopInches, peakX, peakZ, parameters, members, sharedOuter: shared);
    }

    /// <summary>
    /// Returns twelve profiles in a fixed order. BC, TCL and TCR come from the shared list; then
    /// come KP and the W1–W4 pairs. Each right-hand member is the left one mirrored by x → span −
    /// x, with its grain angle negated except for the vertical members at π/2.
    /// </summary>
    private static IReadOnlyList<CommonTrussMemberProfile> CoreMembers(IReadOnlyList<CommonTrussMemberProfile> sharedMembers, double span, double scarfTotal, double peakX, double peakZ, double bottomZ, double phi, double webDepth)
    {
        var d = CalculateDatums(span, scarfTotal, peakX, peakZ, bottomZ, phi, webDepth);
        var members = new List<CommonTrussMemberProfile>(12);
        members.Add(Existing(sharedMembers, "BC"));
        members.Add(Existing(sharedMembers, "TCL"));
        members.Add(Existing(sharedMembers, "TCR"));
        // The king post is a pentagon of width webDepth centred on the peak. Its faces are cut
        // where the top chord crosses them at kpy2, and it closes at the peak point.
        members.Add(Profile("KP", 0.5 * Math.PI,
            (d.Kpx1, bottomZ),
            (d.Kpx1, d.Kpy2),
            (peakX, peakZ),
            (d.Kpx4, d.Kpy2),
            (d.Kpx4, bottomZ)));
        members.Add(Profile("W1L", -d.Theta1,
            (d.W1x1, bottomZ), (d.W1x1, d.W1y2), (d.W1x3, d.W1y3),
            (d.W1x4, d.W1y4), (d.W1x5, d.W1y5), (d.W1x6, bottomZ)));
        members.Add(Profile("W1R", d.Theta1,
            (span - d.W1x1, bottomZ), (span - d.W1x1, d.W1y2), (span - d.W1x3, d.W1y3),
            (span - d.W1x4, d.W1y4), (span - d.W1x5, d.W1y5), (span - d.W1x6, bottomZ)));
        // W2 is a vertical web straddling x3. Its right-face top, w2y3, sits higher than the
        // left-face top, w2y4, because the top chord rises to the right.
        members.Add(Profile("W2L", 0.5 * Math.PI,
            (d.W2x1, bottomZ), (d.W2x2, bottomZ), (d.W2x2, d.W2y3), (d.W2x1, d.W2y4)));
        members.Add(Profile("W2R", 0.5 * Math.PI,
            (span - d.W2x1, bottomZ), (span - d.W2x2, bottomZ), (span - d.W2x2, d.W2y3), (span - d.W2x1, d.W2y4)));
        members.Add(Profile("W3L", d.Theta2,
            (d.W3x1, bottomZ), (d.W3x1, d.W3y2), (d.W3x3, d.W3y3),
            (d.W3x4, d.W3y4), (d.W3x5, d.W3y5), (d.W3x6, bottomZ)));
        members.Add(Profile("W3R", -d.Theta2,
            (span - d.W3x1, bottomZ), (span - d.W3x1, d.W3y2), (span - d.W3x3, d.W3y3),
            (span - d.W3x4, d.W3y4), (span - d.W3x5, d.W3y5), (span - d.W3x6, bottomZ)));
        members.Add(Profile("W4L", -d.Theta3,
            (d.W4x1, bottomZ), (d.W4x2, bottomZ), (d.W4x3, d.W4y3), (d.W4x4, d.W4y4), (d.W4x5, d.W4y5)));
        members.Add(Profile("W4R", d.Theta3,
            (span - d.W4x1, bottomZ), (span - d.W4x2, bottomZ), (span - d.W4x3, d.W4y3), (span - d.W4x4, d.W4y4), (span - d.W4x5, d.W4y5)));
        ValidateProfiles(members);
        return members;
    }

    /// <summary>
    /// Adds heel verticals of width webDepth at both ends. Each vertical is capped where the
    /// reference line reaches x = webDepth. It also adds a strut from each vertical's inner face at
    /// the bottom-chord top up to W4's lower top-chord corner (W4x3, W4y3).
    /// </summary>
    private static IReadOnlyList<CommonTrussMemberProfile> VerticalMembers(double span, double bottomZ, double phi, double webDepth, ModFanDatums d)
    {
        var halfDepth = webDepth * 0.5;
        var endRun = webDepth;
        var endRise = Math.Tan(phi) * webDepth;
        var members = new List<CommonTrussMemberProfile>(4)
        {
            Profile("HWL", 0.5 * Math.PI, (0, 0), (0, bottomZ), (endRun, bottomZ), (endRun, endRise)),
            Profile("HWR", 0.5 * Math.PI, (span, 0), (span, bottomZ), (span - endRun, bottomZ), (span - endRun, endRise))
        };
        var bottomStartX = endRun;
        var bottomStartZ = bottomZ;
        // The strut's horizontal run is from the vertical's inner face to W4's corner. Zero would
        // make the strut angle undefined, so it is rejected.
        var strutRun = d.W4x3 - endRun;
        EnsureDenominator(strutRun, "Mod Fan heel-strut run");
        var strutAngle = Math.Atan((d.W4y3 - bottomZ) / strutRun);
        var angleDelta = strutAngle - phi;
        // The strut is steeper than the top chord by more than 10°. It then gets a six-point
        // outline with an extra apex where its outer half-depth edge meets the top chord.
        // Otherwise the five-point low-angle outline below is used.
        if ((angleDelta * 180.0 / Math.PI) > 10.0)
        {
            var gamma = strutAngle;
            var cosGamma = Math.Cos(gamma);
            var sinGamma = Math.Sin(gamma);
            var sinDelta = Math.Sin(angleDelta);
            var cosW4GammaAngle = Math.Cos(-Math.PI / 2.0 + d.Theta3 + gamma);
            EnsureDenominator(cosGamma, "scarfed Mod Fan strut cosine");
            EnsureDenominator(sinGamma, "scarfed Mod Fan strut sine");
            EnsureDenominator(sinDelta, "scarfed Mod Fan strut/top-chord intersection");
            EnsureDenominator(cosW4GammaAngle, "scarfed Mod Fan strut/W4 intersection");
            var outerBottomX = bottomStartX;
            // At angle γ, half the web depth spans h2/cos γ vertically and h2/sin γ horizontally.
            // These give the strut edge's crossings of the vertical face and of the bottom-chord
            // top.
            var outerBottomZ = bottomZ + halfDepth / cosGamma;
            var outerTopX = endRun + halfDepth / sinGamma;
            var outerTopZ = bottomZ;
            // This backs off from W4's corner along the top chord by h2/sin(γ − φ), the chord
            // length over which the strut's half-depth edge meets the chord.
            var outerApexX = d.W4x3 - Math.Cos(phi) * halfDepth / sinDelta;
            var outerApexZ = d.W4y3 - Math.Sin(phi) * halfDepth / sinDelta;
            var innerApexX = d.W4x3 + Math.Cos(d.Theta3) * halfDepth / cosW4GammaAngle;
            var innerApexZ = d.W4y3 - Math.Sin(d.Theta3) * halfDepth / cosW4GammaAngle;
            members.Add(Profile("STL", gamma,
                (bottomStartX, bottomStartZ),
                (outerBottomX, outerBottomZ),
                (outerApexX, outerApexZ),
                (d.W4x3, d.W4y3),
                (innerApexX, innerApexZ),
                (outerTopX, outerTopZ)));
            members.Add(Profile("STR", -gamma,
                (span - bottomStartX, bottomStartZ),
                (span - outerBottomX, outerBottomZ),
                (span - outerApexX, outerApexZ),
                (span - d.W4x3, d.W4y3),
                (span - innerApexX, innerApexZ),
                (span - outerTopX, outerTopZ)));
        }
        else
        {
            var cosEndAngle = Math.Cos(strutAngle);
            EnsureDenominator(cosEndAngle, "Mod Fan low-angle strut cosine");
            // For the low-angle strut, γ is re-solved so the strut's rise loses its vertical
            // half-depth h2/cos γ. This is a fixed-point iteration: a first estimate from the raw
            // angle, then two refinements.
            var gamma = Math.Atan((d.W4y3 - bottomZ - halfDepth / cosEndAngle) / strutRun);
            for (var i = 0; i < 2; i++)
            {
                var refinedCos = Math.Cos(gamma);
                EnsureDenominator(refinedCos, "Mod Fan low-angle refined strut cosine");
                gamma = Math.Atan((d.W4y3 - bottomZ - halfDepth / refinedCos) / strutRun);
            }
            var cosGamma = Math.Cos(gamma);
            var sinGamma = Math.Sin(gamma);
            var cosW4GammaAngle = Math.Cos(-Math.PI / 2.0 + d.Theta3 + gamma);
            EnsureDenominator(cosGamma, "Mod Fan low-angle strut cosine");
            EnsureDenominator(sinGamma, "Mod Fan low-angle strut sine");
            EnsureDenominator(cosW4GammaAngle, "Mod Fan low-angle strut/W4 intersection");
            var bottomOuterX = endRun;
            var bottomOuterZ = bottomZ + halfDepth / cosGamma;
            var topOuterX = endRun + halfDepth / sinGamma;
            var topOuterZ = bottomZ;
            // Unlike the steep branch, this inner W4 point is offset by the full webDepth rather
            // than half of it.
            var w4InnerX = d.W4x3 + Math.Cos(d.Theta3) * webDepth / cosW4GammaAngle;
            var w4InnerZ = d.W4y3 - Math.Sin(d.Theta3) * webDepth / cosW4GammaAngle;
            members.Add(Profile("STL", gamma,
                (bottomStartX, bottomStartZ),
                (bottomOuterX, bottomOuterZ),
                (d.W4x3, d.W4y3),
                (w4InnerX, w4InnerZ),
                (topOuterX, topOuterZ)));
            members.Add(Profile("STR", -gamma,
                (span - bottomStartX, bottomStartZ),
                (span - bottomOuterX, bottomOuterZ),
                (span - d.W4x3, d.W4y3),
                (span - w4InnerX, w4InnerZ),
                (span - topOuterX, topOuterZ)));
        }
        return members;
    }

    /// <summary>
    /// Recomputes the datums from a finished geometry. Result stores the same span, scarf, peak,
    /// bottom, phi and web depth that were passed in during Calculate.
    /// </summary>
    internal static ModFanDatums CalculateDatums(ModFanGeometry geometry) => CalculateDatums(
        geometry.SpanInches, geometry.ScarfTotalInches, geometry.PeakXInches, geometry.PeakZInches,
        geometry.BottomChordTopInches, geometry.PhiRadians, geometry.WebDepthInches);

    /// <summary>
    /// Splits the clear length (span minus both scarfs) into eight panels. x2–x4 are the left panel
    /// points, x5 is the peak, and x6–x8 mirror them. x9–x11 restate the span, the mirrored quarter
    /// point and the peak. Heights y2–y4 lie on z = tan(phi)·x.
    /// </summary>
    internal static ModFanDatums CalculateDatums(double span, double scarfTotal, double peakX, double peakZ, double bottomZ, double phi, double webDepth)
    {
        var tanPhi = Math.Tan(phi);
        var cosPhi = Math.Cos(phi);
        var sinPhi = Math.Sin(phi);
        var h2 = webDepth * 0.5;
        // For example, span 288 and scarf 6 give dx = 34.5, so x2 = 40.5, x3 = 75 and x4 = 109.5.
        var dx = (span - 2.0 * scarfTotal) / 8.0;
        // Quarter of the clear length, so x12 is the quarter point that W4 lands on. With the
        // numbers above, lp = 69 and x12 = 75, which equals x3.
        var lp = (span - 2.0 * scarfTotal) / 4.0;

        var x2 = scarfTotal + dx;
        var x3 = scarfTotal + 2.0 * dx;
        var x4 = scarfTotal + 3.0 * dx;
        var x5 = peakX;
        var x6 = span - x4;
        var x7 = span - x3;
        var x8 = span - x2;
        var x9 = span;
        var x12 = scarfTotal + lp;
        var x11 = x5;
        var x10 = span - x12;

        // These heights are measured from z = 0, not from the bottom-chord top. That is why
        // bottomZ is subtracted before each web angle is taken.
        var y2 = tanPhi * x2;
        var y3 = tanPhi * x3;
        var y4 = tanPhi * x4;
        var kpx4 = x5 - h2;
        var kpx1 = x5 + h2;
        // kpx4 is the king post's left face and kpx1 its right face. kpy2 is the top-chord height
        // on both faces, h2·tan(phi) below the peak.
        var kpy2 = peakZ - h2 * tanPhi;

        var w2x1 = x3 - h2;
        var w2x2 = x3 + h2;
        var w2y3 = y3 + h2 * tanPhi;
        var w2y4 = y3 - h2 * tanPhi;

        // W1 runs from the king post's left face down to the x4 panel point. Its angle theta1 uses
        // the chord height y4 at x4 measured above the bottom-chord top.
        var w1x1Run = x5 - x4 - h2;
        EnsureDenominator(w1x1Run, "Mod Fan W1 run");
        // With tan(phi) = 0.5, bottomZ 3.5 and webDepth 3.5, y4 = 54.75 and the run is 144 − 109.5
        // − 1.75 = 32.75. So theta1 = atan(51.25 / 32.75), about 57.4°.
        var theta1 = Math.Atan((y4 - bottomZ) / w1x1Run);
        var sinTheta1 = Math.Sin(theta1);
        var cosTheta1 = Math.Cos(theta1);
        // sin(phi + theta1) is the sine of the angle between W1 and the top chord. Dividing h2 by
        // it gives the chord-wise offset of W1's edges from the x4 panel point.
        var w1Th6 = Math.Sin(phi + theta1);
        EnsureDenominator(sinTheta1, "Mod Fan W1 sine");
        EnsureDenominator(cosTheta1, "Mod Fan W1 cosine");
        EnsureDenominator(w1Th6, "Mod Fan W1/top-chord intersection");
        var w1x1 = kpx4;
        var w1y2 = bottomZ + h2 / cosTheta1;
        var w1x3 = x4 + cosPhi * h2 / w1Th6;
        var w1y3 = y4 + sinPhi * h2 / w1Th6;
        var w1x4 = x4;
        var w1y4 = y4;
        var w1x5 = x4;
        var w1y5 = y4 - h2 / cosTheta1;
        // A web at angle θ with half-depth h2 covers h2/sin θ along the bottom chord, giving the
        // far edge of W1's foot.
        var w1x6 = w1x1 - h2 / sinTheta1;

        // W3 runs from W2's right face at x3 + h2 up to x4, leaning toward the heel. This makes
        // its angle to the chord theta2 − phi, and a W3 parallel to the chord is rejected.
        var w3Run = x4 - x3 - h2;
        EnsureDenominator(w3Run, "Mod Fan W3 run");
        var theta2 = Math.Atan((y4 - bottomZ) / w3Run);
        var sinTheta2 = Math.Sin(theta2);
        var cosTheta2 = Math.Cos(theta2);
        var w3Th6 = Math.Sin(theta2 - phi);
        EnsureDenominator(sinTheta2, "Mod Fan W3 sine");
        EnsureDenominator(cosTheta2, "Mod Fan W3 cosine");
        EnsureDenominator(w3Th6, "Mod Fan W3/top-chord intersection");
        var w3x1 = w2x2;
        var w3y2 = bottomZ + h2 / cosTheta2;
        var w3x3 = x4 - cosPhi * h2 / w3Th6;
        var w3y3 = y4 - sinPhi * h2 / w3Th6;
        var w3x4 = x4;
        var w3y4 = y4;
        var w3x5 = x4;
        var w3y5 = y4 - h2 / cosTheta2;
        var w3x6 = w3x1 + h2 / sinTheta2;

        // W4 runs from the quarter point x12 back up to the x2 panel point, so its grain angle is
        // negative on the left side.
        var w4Run = x12 - x2 - h2;
        EnsureDenominator(w4Run, "Mod Fan W4 run");
        var theta3 = Math.Atan((y2 - bottomZ) / w4Run);
        var sinTheta3 = Math.Sin(theta3);
        var cosTheta3 = Math.Cos(theta3);
        // This equals sin(theta3 + phi), the sine of the angle between W4 and the top chord.
        var w4Th6 = Math.Cos(Math.PI / 2.0 - theta3 - phi);
        EnsureDenominator(sinTheta3, "Mod Fan W4 sine");
        EnsureDenominator(cosTheta3, "Mod Fan W4 cosine");
        EnsureDenominator(w4Th6, "Mod Fan W4/top-chord intersection");
        // W4's foot straddles the quarter point: w4x1 is its right face at x12 − h2, and w4x2
        // extends the foot by h2/sin(theta3).
        var w4x1 = x12 - h2;
        var w4x2 = w4x1 - h2 / sinTheta3;
        var w4x3 = x2 - cosPhi * h2 / w4Th6;
        var w4y3 = y2 - sinPhi * h2 / w4Th6;
        var w4x4 = x2 + cosPhi * h2 / w4Th6;
        var w4y4 = y2 + sinPhi * h2 / w4Th6;
        var w4x5 = w4x1;
        var w4y5 = bottomZ + h2 / cosTheta3;

        return new ModFanDatums(
            x2, y2, x3, y3, x4, y4, x5, x6, x7, x8, x9, x10, x11, x12,
            kpx1, kpy2, kpx4, w2x1, w2x2, w2y3, w2y4,
            theta1, w1x1, w1y2, w1x3, w1y3, w1x4, w1y4, w1x5, w1y5, w1x6,
            theta2, w3x1, w3y2, w3x3, w3y3, w3x4, w3y4, w3x5, w3y5, w3x6,
            theta3, w4x1, w4x2, w4x3, w4y3, w4x4, w4y4, w4x5, w4y5);
    }

    /// <summary>
    /// Packs the inputs and members into the result. Web and bottom-chord depths are read from
    /// parameters. sharedOuter is optional in the signature, but null throws; each caller here
    /// passes it.
    /// </summary>
    private static ModFanGeometry Result(
        CommonTrussHeelPlan heel, double span, double pitch, double phi, double buttCut, double heelHeight,
        double scarfTotal, double bottomChordTop, double peakX, double peakZ, CommonTrussParameters parameters,
        IReadOnlyList<CommonTrussMemberProfile> members, double? wedgeDepth = null, double? sliderDepth = null,
        CommonTrussOuterGeometry? sharedOuter = null) => new()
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

    /// <summary>
    /// Matches by exact ordinal name. First throws InvalidOperationException when the shared list
    /// lacks the member.
    /// </summary>
    private static CommonTrussMemberProfile Existing(IReadOnlyList<CommonTrussMemberProfile> members, string name)
        => members.First(m => string.Equals(m.Name, name, StringComparison.Ordinal));

    /// <summary>
    /// Points keep their given order, which defines the outline traversal of the polygon.
    /// </summary>
    private static CommonTrussMemberProfile Profile(string name, double grainAngleRadians, params (double X, double Z)[] points)
        => new(name, grainAngleRadians, points.Select(p => new CommonTrussPoint2(p.X, p.Z)).ToArray());

    private static void EnsureDenominator(double value, string name)
    {
        // NaN and infinity are rejected as well as near-zero values, so an angle or run that has
        // already overflowed is caught here too.
        if (!double.IsFinite(value) || Math.Abs(value) <= Epsilon)
            throw new CommonTrussCalculationException($"The selected dimensions produce an invalid {name}.");
    }

    /// <summary>
    /// Checks only that each member has at least three points and that every coordinate is finite;
    /// the first failure throws with the member's name.
    /// </summary>
    private static void ValidateProfiles(IEnumerable<CommonTrussMemberProfile> members)
    {
        foreach (var member in members)
        {
            if (member.Points.Count < 3)
                throw new CommonTrussCalculationException($"Mod Fan member {member.Name} does not contain a valid profile.");
            foreach (var p in member.Points)
                if (!double.IsFinite(p.X) || !double.IsFinite(p.Z))
                    throw new CommonTrussCalculationException($"Mod Fan member {member.Name} contains a non-finite point.");
        }
    }
}
