/*
 * Builds Fan truss geometry for the STANDARD, WEDGE, SLIDER_2X4/SLIDER_2X6 and VERTICAL heels.
 * Calculate checks the truss type, resolves the heel plan and the shared outer geometry, and
 * dispatches on heel type. Each From* method starts with CoreMembers: the shared BC, TCL and TCR
 * members plus mirrored W1, W2 and W3 webs derived from CalculateDatums. It then appends
 * heel-specific members, validates the list and packages it through Result. Datums are computed
 * for the left half, and the right side mirrors X as span - x with the grain angle negated.
 * EnsureDenominator guards each division, so degenerate dimensions raise
 * CommonTrussCalculationException instead of producing NaN or infinite points.
 */
namespace BriroLor.Core.CommonTruss;

/// <summary>
/// Fan heel-specific geometry for the STANDARD, WEDGE, SLIDER and VERTICAL heels.
/// </summary>
public static class FanCalculator
{
    /// <summary>
    /// Any denominator whose magnitude is at or below 1e-9 is treated as zero by EnsureDenominator.
    /// </summary>
    private const double Epsilon = 0.000000001;

    /// <summary>
    /// Builds the normal Fan geometry from validated Common outer geometry.
    /// </summary>
    public static FanGeometry Calculate(CommonTrussParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        // The truss type check ignores case, but the heel type switch below needs the exact
        // upper-case strings.
        if (!string.Equals(parameters.TrussType, "Fan", StringComparison.OrdinalIgnoreCase))
            throw new CommonTrussCalculationException("The Fan solver requires Truss Type = Fan.");

        // The heel plan is resolved before the shared outer geometry, and its HeelType alone picks
        // the builder.
        var heel = CommonTrussHeelResolver.Resolve(parameters);
        var shared = CommonTrussOuterGeometryCalculator.Calculate(parameters);
        return heel.HeelType switch
        {
            "STANDARD" => FromStandard(shared, parameters, heel),
            "WEDGE" => FromWedge(shared, parameters, heel),
            "SLIDER_2X4" or "SLIDER_2X6" => FromSlider(shared, parameters, heel),
            "VERTICAL" => FromVertical(shared, parameters, heel),
            _ => throw new CommonTrussCalculationException(
                $"Unsupported Fan heel configuration: {heel.HeelType}.")
        };
    }

    private static FanGeometry FromStandard(CommonTrussOuterGeometry shared,
        CommonTrussParameters parameters, CommonTrussHeelPlan heel)
    {
        double halfSpan = shared.SpanInches / 2.0;
        // The peak height is measured from Z = 0 along a line through the origin: tan(phi) times
        // half the span, with no heel or bottom-chord offset. Example: span 240 with tan(phi) 0.5
        // gives peakZ 60.
        double peakZ = Math.Tan(shared.PhiRadians) * halfSpan;
        var members = CoreMembers(shared.Members, shared.SpanInches, shared.ScarfTotalInches,
            halfSpan, peakZ, shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches);
        // A STANDARD heel adds nothing beyond the core members. Null wedge and slider depths are
        // passed positionally, and shared goes in as sharedOuter.
        return Result(heel, shared.SpanInches, shared.PitchX12, shared.PhiRadians, shared.ButtCutInches,
            shared.HeelHeightInches, shared.ScarfTotalInches, shared.BottomChordTopInches, halfSpan,
            peakZ, parameters, members, null, null, shared);
    }

    private static FanGeometry FromWedge(CommonTrussOuterGeometry shared,
        CommonTrussParameters parameters, CommonTrussHeelPlan heel)
    {
        double halfSpan = shared.SpanInches / 2.0;
        double peakZ = Math.Tan(shared.PhiRadians) * halfSpan;
        var members = CoreMembers(shared.Members, shared.SpanInches, shared.ScarfTotalInches,
            halfSpan, peakZ, shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches).ToList();
        double bottom = shared.BottomChordTopInches;
        // The wedge is a right triangle on the bottom-chord top. It runs from
        // ScarfBottomChordInches to ScarfTotalInches, with its vertical face at ScarfTotalInches
        // rising by WedgeDepthInches.
        double wedgeTop = bottom + shared.WedgeDepthInches;

        members.Add(Profile("WDGL", 0,
            (shared.ScarfBottomChordInches, bottom), (shared.ScarfTotalInches, bottom),
            (shared.ScarfTotalInches, wedgeTop)));
        members.Add(Profile("WDGR", 0,
            (shared.SpanInches - shared.ScarfBottomChordInches, bottom),
            (shared.SpanInches - shared.ScarfTotalInches, bottom),
            (shared.SpanInches - shared.ScarfTotalInches, wedgeTop)));
        // Validation covers the whole list again, including the core members CoreMembers already
        // checked.
        ValidateProfiles(members);
        return Result(heel, shared.SpanInches, shared.PitchX12, shared.PhiRadians, shared.ButtCutInches,
            shared.HeelHeightInches, shared.ScarfTotalInches, shared.BottomChordTopInches, halfSpan,
            peakZ, parameters, members, wedgeDepth: shared.WedgeDepthInches, sharedOuter: shared);
    }

    private static FanGeometry FromSlider(CommonTrussOuterGeometry shared,
        CommonTrussParameters parameters, CommonTrussHeelPlan heel)
    {
        double halfSpan = shared.SpanInches / 2.0;
        double peakZ = Math.Tan(shared.PhiRadians) * halfSpan;
        var members = CoreMembers(shared.Members, shared.SpanInches, shared.ScarfTotalInches,
            halfSpan, peakZ, shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches).ToList();
        double phi = shared.PhiRadians;
        double span = shared.SpanInches;
        double bottom = shared.BottomChordTopInches;
        double sliderDepth = shared.SliderDepthInches;
        // The lap station is span/8. Its top Z follows the chord line rising from the scarf at
        // bottom-chord height. Example: span 240, scarf 6, tan(phi) 0.5 and bottom 3.5 give
        // station 30 and top Z 0.5 * 24 + 3.5 = 15.5. The neutral end point is then offset by
        // sliderDepth perpendicular to the chord.
        double lapStationX = span / 8.0;
        double lapEndX = lapStationX - sliderDepth * Math.Sin(phi);
        double lapEndTopZ = Math.Tan(phi) * (lapStationX - shared.ScarfTotalInches) + bottom;
        double lapEndNeutralZ = lapEndTopZ + sliderDepth * Math.Cos(phi);
        // The points trace the slider outline in order: up the heel face from the origin, along
        // the bottom to the scarf, up the chord to the lap station, then back to the offset lap
        // end. The left grain is +phi and the mirrored right grain is -phi.
        members.Add(Profile("SLDRL", phi,
            (0, 0), (0, bottom), (shared.ScarfTotalInches, bottom),
            (lapStationX, lapEndTopZ), (lapEndX, lapEndNeutralZ)));
        members.Add(Profile("SLDRR", -phi,
            (span, 0), (span, bottom), (span - shared.ScarfTotalInches, bottom),
            (span - lapStationX, lapEndTopZ), (span - lapEndX, lapEndNeutralZ)));
        ValidateProfiles(members);
        return Result(heel, shared.SpanInches, shared.PitchX12, shared.PhiRadians, shared.ButtCutInches,
            shared.HeelHeightInches, shared.ScarfTotalInches, shared.BottomChordTopInches, halfSpan,
            peakZ, parameters, members, sliderDepth: sliderDepth, sharedOuter: shared);
    }

    private static FanGeometry FromVertical(CommonTrussOuterGeometry shared,
        CommonTrussParameters parameters, CommonTrussHeelPlan heel)
    {
        double halfSpan = shared.SpanInches / 2.0;
        double peakZ = Math.Tan(shared.PhiRadians) * halfSpan;
        var members = CoreMembers(shared.Members, shared.SpanInches, shared.ScarfTotalInches,
            halfSpan, peakZ, shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches).ToList();
        // Datums are recomputed with the same arguments CoreMembers used, because VerticalMembers
        // needs the W3 intersection and theta2.
        var datums = CalculateDatums(shared.SpanInches, shared.ScarfTotalInches, halfSpan, peakZ,
            shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches);
        members.AddRange(VerticalMembers(shared.SpanInches, shared.BottomChordTopInches,
            shared.PhiRadians, parameters.WebDepthInches, datums));
        ValidateProfiles(members);
        return Result(heel, shared.SpanInches, shared.PitchX12, shared.PhiRadians, shared.ButtCutInches,
            shared.HeelHeightInches, shared.ScarfTotalInches, shared.BottomChordTopInches, halfSpan,
            peakZ, parameters, members, sharedOuter: shared);
    }

    /// <summary>
    /// The list holds nine members: the three shared members looked up by name (a missing one makes
    /// First throw), then W1, W2 and W3 as left/right pairs. Each right profile repeats the left
    /// points with X mirrored and, except for the vertical W2 pair, its grain angle negated.
    /// </summary>
    private static IReadOnlyList<CommonTrussMemberProfile> CoreMembers(
        IReadOnlyList<CommonTrussMemberProfile> sharedMembers, double span, double scarfTotal,
        double peakX, double peakZ, double bottomZ, double phi, double webDepth)
    {
        var datums = CalculateDatums(span, scarfTotal, peakX, peakZ, bottomZ, phi, webDepth);
        var members = new List<CommonTrussMemberProfile>(9)
        {
            Existing(sharedMembers, "BC"),
            Existing(sharedMembers, "TCL"),
            Existing(sharedMembers, "TCR"),

            Profile("W1L", datums.Theta1,
                (peakX, peakZ), (peakX, datums.W1y2), (datums.W1x3, bottomZ),
                (datums.W1x4, bottomZ), (datums.W1x5, datums.W1y5), (datums.W1x6, datums.W1y6)),
            Profile("W1R", -datums.Theta1,
                (peakX, peakZ), (peakX, datums.W1y2), (span - datums.W1x3, bottomZ),
                (span - datums.W1x4, bottomZ), (span - datums.W1x5, datums.W1y5), (span - datums.W1x6, datums.W1y6)),

            Profile("W2L", Math.PI / 2.0,
                (datums.W2x1, bottomZ), (datums.W2x2, bottomZ), (datums.W2x2, datums.W2y3), (datums.W2x1, datums.W2y4)),
            Profile("W2R", Math.PI / 2.0,
                (span - datums.W2x1, bottomZ), (span - datums.W2x2, bottomZ), (span - datums.W2x2, datums.W2y3), (span - datums.W2x1, datums.W2y4)),

            Profile("W3L", -datums.Theta2,
                (datums.W3x1, bottomZ), (datums.W3x2, bottomZ), (datums.W3x3, datums.W3y3), (datums.W3x4, datums.W3y4),
                (datums.W3x5, datums.W3y5)),
            Profile("W3R", datums.Theta2,
                (span - datums.W3x1, bottomZ), (span - datums.W3x2, bottomZ), (span - datums.W3x3, datums.W3y3), (span - datums.W3x4, datums.W3y4),
                (span - datums.W3x5, datums.W3y5))
        };
        ValidateProfiles(members);
        return members;
    }

    /// <summary>
    /// Returns the HWL/HWR heel stubs, each one web depth wide, plus an STL/STR strut pair. The
    /// stub tops sit at stubRise, which is tan(phi) * webDepth measured from Z = 0. The HWR points
    /// use stubStart = span - webDepth as the mirror of stubLength.
    /// </summary>
    private static IReadOnlyList<CommonTrussMemberProfile> VerticalMembers(double span,
        double bottomZ, double phi, double webDepth, FanDatums d)
    {
        double halfWeb = webDepth / 2.0;
        double stubLength = webDepth;
        double stubRise = Math.Tan(phi) * webDepth;
        double stubStart = span - stubLength;
        var members = new List<CommonTrussMemberProfile>(4)
        {
            Profile("HWL", Math.PI / 2.0,
                (0, 0), (0, bottomZ), (stubLength, bottomZ), (stubLength, stubRise)),
            Profile("HWR", Math.PI / 2.0,
                (span, 0), (span, bottomZ), (stubStart, bottomZ), (stubStart, stubRise))
        };

        // The strut runs from the stub's inner face at bottom-chord height to W3's lower top-chord
        // corner (W3x3, W3y3). A run of about zero between the two throws.
        double intersectX = d.W3x3;
        double intersectZ = d.W3y3;
        double intersectRun = intersectX - stubLength;
        EnsureDenominator(intersectRun, "Fan heel-strut run");

        // solvedAngle is the strut angle needed to reach the W3 corner. If it exceeds the pitch by
        // more than 10 degrees, the strut gets a six-point profile scarfed against the top chord.
        // Otherwise it gets a five-point profile meeting only W3. Example: phi 26.57 degrees with
        // solvedAngle 40 gives an excess of 13.4, so the scarfed branch runs.
        double solvedAngle = Math.Atan((intersectZ - bottomZ) / intersectRun);
        double excess = solvedAngle - phi;
        if (excess * 180.0 / Math.PI > 10.0)
        {
            double strutTheta = solvedAngle;
            double solvedCos = Math.Cos(strutTheta);
            double solvedSin = Math.Sin(strutTheta);
            double topSin = Math.Sin(excess);
            double w3Cos = Math.Cos(-Math.PI / 2.0 + d.Theta2 + strutTheta);
            EnsureDenominator(solvedCos, "Fan scarfed-strut cosine");
            EnsureDenominator(solvedSin, "Fan scarfed-strut sine");
            EnsureDenominator(topSin, "Fan scarfed-strut top-chord intersection");
            EnsureDenominator(w3Cos, "Fan scarfed-strut W3 intersection");

            double lowerHeelX = stubLength;
            // Dividing half the web depth by cos and sin of the strut angle gives where the
            // strut's edges cross the vertical stub face and the bottom chord. Dividing by
            // sin(excess) gives its crossing with the top-chord line, and dividing by w3Cos gives
            // its crossing with W3.
            double lowerHeelZ = bottomZ + halfWeb / solvedCos;
            double lowerSeamX = stubLength + halfWeb / solvedSin;
            double lowerSeamZ = bottomZ;
            double upperSeamX = intersectX - Math.Cos(phi) * halfWeb / topSin;
            double upperSeamZ = intersectZ - Math.Sin(phi) * halfWeb / topSin;
            double upperW3SeamX = intersectX + Math.Cos(d.Theta2) * halfWeb / w3Cos;
            double upperW3SeamZ = intersectZ - Math.Sin(d.Theta2) * halfWeb / w3Cos;

            members.Add(Profile("STL", strutTheta,
                (stubLength, bottomZ), (lowerHeelX, lowerHeelZ), (upperSeamX, upperSeamZ),
                (intersectX, intersectZ), (upperW3SeamX, upperW3SeamZ), (lowerSeamX, lowerSeamZ)));
            // The right strut mirrors every left point about the span and negates the angle.
            members.Add(Profile("STR", -strutTheta,
                (stubStart, bottomZ), (span - lowerHeelX, lowerHeelZ), (span - upperSeamX, upperSeamZ),
                (span - intersectX, intersectZ), (span - upperW3SeamX, upperW3SeamZ), (span - lowerSeamX, lowerSeamZ)));
        }
        else
        {
            double cos = Math.Cos(solvedAngle);
            EnsureDenominator(cos, "Fan low-angle strut cosine");
            // Lifting the strut's lower edge by halfWeb/cos(strutTheta) changes strutTheta itself.
            // The loop therefore re-solves the angle with fixed-point passes, which should converge
            // quickly for small angles.
            double strutTheta = Math.Atan((intersectZ - bottomZ - halfWeb / cos) / intersectRun);
            // The refinement uses a fixed count: one initial solve plus two passes, with no
            // tolerance test.
            for (int pass = 0; pass < 2; pass++)
            {
                double passCos = Math.Cos(strutTheta);
                EnsureDenominator(passCos, "Fan low-angle refined strut cosine");
                strutTheta = Math.Atan((intersectZ - bottomZ - halfWeb / passCos) / intersectRun);
            }
            double solvedCos = Math.Cos(strutTheta);
            double solvedSin = Math.Sin(strutTheta);
            double solvedW3Cos = Math.Cos(-Math.PI / 2.0 + d.Theta2 + strutTheta);
            EnsureDenominator(solvedCos, "Fan low-angle strut cosine");
            EnsureDenominator(solvedSin, "Fan low-angle strut sine");
            EnsureDenominator(solvedW3Cos, "Fan low-angle W3 intersection");

            double lowerHeelX = stubLength;
            double lowerHeelZ = bottomZ + halfWeb / solvedCos;
            double bottomSeamX = stubLength + halfWeb / solvedSin;
            double bottomSeamZ = bottomZ;
            // In this low-angle branch the W3 seam is offset by the full web depth, not half,
            // along W3's direction.
            double upperW3SeamX = intersectX + Math.Cos(d.Theta2) * webDepth / solvedW3Cos;
            double upperW3SeamZ = intersectZ - Math.Sin(d.Theta2) * webDepth / solvedW3Cos;

            members.Add(Profile("STL", strutTheta,
                (stubLength, bottomZ), (lowerHeelX, lowerHeelZ), (intersectX, intersectZ),
                (upperW3SeamX, upperW3SeamZ), (bottomSeamX, bottomSeamZ)));
            members.Add(Profile("STR", -strutTheta,
                (stubStart, bottomZ), (span - lowerHeelX, lowerHeelZ), (span - intersectX, intersectZ),
                (span - upperW3SeamX, upperW3SeamZ), (span - bottomSeamX, bottomSeamZ)));
        }

        return members;
    }

    /// <summary>
    /// Calculates Fan datums for the left half span.
    /// Right-side X values mirror as X = Span - X.
    /// </summary>
    internal static FanDatums CalculateDatums(FanGeometry geometry)
        => CalculateDatums(geometry.SpanInches, geometry.ScarfTotalInches,
            geometry.PeakXInches, geometry.PeakZInches, geometry.BottomChordTopInches,
            geometry.PhiRadians, geometry.WebDepthInches);

    /// <summary>
    /// The clear span between scarfs is split into sixths. x3 lies one sixth past the scarf, and x4
    /// and x1 are the same station two sixths past it. Example: span 240 with scarf 6 gives a clear
    /// span of 228, x3 = 44, x1 = x4 = 82, x5 = 158 and x6 = 196. y3 and y4 are top-chord heights
    /// on a line through the origin, 22 and 41 when tan(phi) = 0.5.
    /// </summary>
    internal static FanDatums CalculateDatums(double span, double scarfTotal, double peakX,
        double peakZ, double bottomZ, double phi, double webDepth)
    {
        double half = webDepth / 2.0;
        double tanPhi = Math.Tan(phi);
        double oneSixth = (span - 2.0 * scarfTotal) / 6.0;
        double oneThird = (span - 2.0 * scarfTotal) / 3.0;

        double x3 = scarfTotal + oneSixth;
        double y3 = tanPhi * x3;
        double x4 = scarfTotal + 2.0 * oneSixth;
        double y4 = tanPhi * x4;
        double x5 = span - x4;
        double x6 = span - x3;
        double x1 = scarfTotal + oneThird;

        // W1 runs from the peak down to the face half a web past x1. Example: peakX 120, x1 82,
        // web 3.5 and peakZ 60 with bottom 3.5 give a run of 36.25 and theta1 = atan(56.5 /
        // 36.25), about 57.3 degrees.
        double w1Run = peakX - x1 - half;
        EnsureDenominator(w1Run, "Fan W1 run");
        double theta1 = Math.Atan((peakZ - bottomZ) / w1Run);
        double theta1Cos = Math.Cos(theta1);
        double theta1Sin = Math.Sin(theta1);
        // sin(theta1 - phi) vanishes when W1 runs parallel to the top chord, so the W1/top-chord
        // corner would have no solution.
        double w1ChordSin = Math.Sin(theta1 - phi);
        EnsureDenominator(theta1Cos, "Fan W1 cosine");
        EnsureDenominator(theta1Sin, "Fan W1 sine");
        EnsureDenominator(w1ChordSin, "Fan W1/top-chord intersection");

        // W1 outline: w1y2 is where the edge meets the peak centreline, w1x3 where the other edge
        // meets the bottom chord, w1x4/w1x5 the vertical face at x1 + half, and w1x6/w1y6 the
        // corner on the top chord.
        double w1y2 = peakZ - half / theta1Cos;
        double w1x3 = x1 + half + half / theta1Sin;
        double w1x4 = x1 + half;
        double w1x5 = w1x4;
        double w1y5 = bottomZ + half / theta1Cos;
        double w1x6 = peakX - Math.Cos(phi) * half / w1ChordSin;
        double w1y6 = peakZ - Math.Sin(phi) * half / w1ChordSin;

        // W2 is a vertical web centred on x4, webDepth wide, whose two top corners follow the
        // chord slope at y4 plus and minus half * tan(phi).
        double w2x1 = x4 - half;
        double w2x2 = x4 + half;
        double w2y3 = y4 + half * tanPhi;
        double w2y4 = y4 - half * tanPhi;

        // W3 climbs from the face half a web before x1 back to x3 on the chord. With the example
        // numbers the run is 82 - 44 - 1.75 = 36.25 and theta2 = atan(18.5 / 36.25), about 27
        // degrees. Its left grain angle is -theta2.
        double w3Run = x1 - x3 - half;
        EnsureDenominator(w3Run, "Fan W3 run");
        double theta2 = Math.Atan((y3 - bottomZ) / w3Run);
        double theta2Cos = Math.Cos(theta2);
        double theta2Sin = Math.Sin(theta2);
        // This cosine equals sin(theta2 + phi), which is zero only when W3
        // and the top chord meet edge to edge.
        double w3PerpCos = Math.Cos(Math.PI / 2.0 - theta2 - phi);
        EnsureDenominator(theta2Cos, "Fan W3 cosine");
        EnsureDenominator(theta2Sin, "Fan W3 sine");
        EnsureDenominator(w3PerpCos, "Fan W3/top-chord intersection");
        // w3x1/w3x5 form W3's vertical face, and w3x2 is its bottom-chord corner. w3x3/w3y3 and
        // w3x4/w3y4 straddle x3 on the top chord, half a web each way measured along the chord
        // direction.
        double w3x1 = x1 - half;
        double w3x2 = w3x1 - half / theta2Sin;
        double w3x3 = x3 - Math.Cos(phi) * half / w3PerpCos;
        double w3y3 = y3 - Math.Sin(phi) * half / w3PerpCos;
        double w3x4 = x3 + Math.Cos(phi) * half / w3PerpCos;
        double w3y4 = y3 + Math.Sin(phi) * half / w3PerpCos;
        double w3x5 = w3x1;
        double w3y5 = bottomZ + half / theta2Cos;

        return new FanDatums(x3, y3, x4, y4, x5, x6, x1, theta1, w1y2, w1x3, w1x4, w1x5, w1y5, w1x6, w1y6,
            w2x1, w2x2, w2y3, w2y4, theta2, w3x1, w3x2, w3x3, w3y3, w3x4, w3y4, w3x5, w3y5);
    }

    /// <summary>
    /// WebDepthInches and BottomChordDepthInches are taken from parameters, not from the shared
    /// geometry. A null sharedOuter throws, so every caller must pass it.
    /// </summary>
    private static FanGeometry Result(CommonTrussHeelPlan heel, double span, double pitch, double phi,
        double buttCut, double heelHeight, double scarfTotal, double bottomChordTop, double peakX,
        double peakZ, CommonTrussParameters parameters, IReadOnlyList<CommonTrussMemberProfile> members,
        double? wedgeDepth = null, double? sliderDepth = null, CommonTrussOuterGeometry? sharedOuter = null)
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
            SharedOuterGeometry = sharedOuter ?? throw new CommonTrussCalculationException("Shared Common outer geometry is required.")
        };

    private static CommonTrussMemberProfile Existing(IReadOnlyList<CommonTrussMemberProfile> members, string name)
        => members.First(member => string.Equals(member.Name, name, StringComparison.Ordinal));

    /// <summary>
    /// Points are kept in the order given, and that order defines the profile outline.
    /// </summary>
    private static CommonTrussMemberProfile Profile(string name, double grainAngleRadians,
        params (double X, double Z)[] points)
        => new(name, grainAngleRadians, points.Select(point => new CommonTrussPoint2(point.X, point.Z)).ToArray());

    private static void EnsureDenominator(double value, string name)
    {
        // NaN, positive or negative infinity, and any value within 1e-9 of zero are all rejected,
        // and the message embeds the supplied name.
        if (!double.IsFinite(value) || Math.Abs(value) <= Epsilon)
        {
            throw new CommonTrussCalculationException($"The selected dimensions produce an invalid {name}.");
        }
    }

    private static void ValidateProfiles(IEnumerable<CommonTrussMemberProfile> members)
    {
        foreach (var member in members)
        {
            // Each profile needs at least three points and only finite coordinates; the first
            // failing member is named in the exception.
            if (member.Points.Count < 3)
                throw new CommonTrussCalculationException(
                    $"Fan member {member.Name} does not contain a valid profile.");
            foreach (var point in member.Points)
            {
                if (!double.IsFinite(point.X) || !double.IsFinite(point.Z))
                    throw new CommonTrussCalculationException(
                        $"Fan member {member.Name} contains a non-finite point.");
            }
        }
    }

}
