/*
 * Builds the member outlines of a Double Fink truss in inches, with X running along the span and Z
 * pointing up. Calculate checks the truss type, resolves the heel plan, computes the shared Common
 * outer geometry and hands both to one of four heel builders. Each builder takes BC, TCL and TCR
 * from the shared members and adds W1 to W4 webs, whose outlines come from the datums in
 * CalculateDatums. It then adds any heel members, checks every outline and packs the result
 * through Result. Right-hand members mirror the left ones through X becoming span minus X, and
 * their grain angle is negated.
 */
namespace BriroLor.Core.CommonTruss;

/// <summary>
/// Full Double Fink implementation.
///
/// This class is kept separate from the Fink solver.
/// The shared Common pieces remain BC, TCL, and TCR; every W1/W2/W3/W4 vector
/// and the heel-specific members are calculated here for Double Fink only.
/// </summary>
public static class DoubleFinkCalculator
{
    /// <summary>
    /// Tolerance used only by EnsureDenominator: any value whose magnitude is 1e-9 or smaller is
    /// treated as zero.
    /// </summary>
    private const double Epsilon = 0.000000001;

    /// <summary>
    /// Checks run in this order: null parameters, then truss type, then heel resolution, then
    /// shared geometry, so a wrong truss type fails before any geometry is computed.
    /// </summary>
    public static DoubleFinkGeometry Calculate(CommonTrussParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);

        // The truss type is matched ordinally and ignores case, so "double fink" is accepted but
        // "DoubleFink" or "Double  Fink" is rejected.
        if (!string.Equals(parameters.TrussType, "Double Fink", StringComparison.OrdinalIgnoreCase))
        {
            throw new CommonTrussCalculationException("The Double Fink solver requires Truss Type = Double Fink.");
        }

        // Every configurable heel setting selects its own solver.
        // The four branches all consume the same shared Common outer
        // geometry and centered web datums.
        var heel = CommonTrussHeelResolver.Resolve(parameters);
        // The shared geometry supplies the span, the angle phi, the scarf, the bottom-chord top
        // and the BC/TCL/TCR members that every builder below relies on.
        var shared = CommonTrussOuterGeometryCalculator.Calculate(parameters);

        // The switch matches exact, case-sensitive strings. Both slider sizes share one builder,
        // which reads the slider depth from the shared geometry, and any other heel type throws.
        return heel.HeelType switch
        {
            "STANDARD" => FromStandard(shared, parameters, heel),
            "WEDGE" => FromWedge(shared, parameters, heel),
            "SLIDER_2X4" or "SLIDER_2X6" => FromSlider(shared, parameters, heel),
            "VERTICAL" => FromVertical(shared, parameters, heel),
            _ => throw new CommonTrussCalculationException(
                "Unsupported Double Fink heel configuration: " + heel.HeelType + "."),
        };
    }

    /// <summary>
    /// Builds the standard heel: only the eleven core members, with no heel additions. CoreMembers
    /// has already validated them, so no second validation pass is needed here.
    /// </summary>
    private static DoubleFinkGeometry FromStandard(
        CommonTrussOuterGeometry shared,
        CommonTrussParameters parameters,
        CommonTrussHeelPlan heel)
    {
        // The peak sits at mid-span, and its height is rise over half the span. For example, span
        // 240 at phi = atan(6/12) gives peakZ = 0.5 * 120 = 60.
        var peakX = shared.SpanInches / 2.0;
        var peakZ = Math.Tan(shared.PhiRadians) * peakX;

        // Standard Double Fink draws the shared top chord, bottom chord
        // and the core W1/W2/W3/W4 vectors only.
        IReadOnlyList<CommonTrussMemberProfile> members =
            CoreMembers(
                shared.Members,
                shared.SpanInches,
                shared.ScarfTotalInches,
                peakX,
                peakZ,
                shared.BottomChordTopInches,
                shared.PhiRadians,
                parameters.WebDepthInches);

        // Result throws if sharedOuter is null, so every builder passes the shared geometry
        // explicitly.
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
    /// Builds the wedge heel: the core members plus two triangular wedge blocks sitting on the
    /// bottom chord. The wedge depth is also recorded in the result.
    /// </summary>
    private static DoubleFinkGeometry FromWedge(
        CommonTrussOuterGeometry shared,
        CommonTrussParameters parameters,
        CommonTrussHeelPlan heel)
    {
        // The peak is computed with the same formula in every builder, so all heel types share the
        // same web datums.
        var peakX = shared.SpanInches / 2.0;
        var peakZ = Math.Tan(shared.PhiRadians) * peakX;

        // Wedge keeps the core members, then adds the WDGL/WDGR
        // wedge blocks on the bottom chord at each heel.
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

        var bottomZ = shared.BottomChordTopInches;
        // The wedge top is measured up from the bottom-chord top, not from Z = 0.
        var wedgeTopZ = bottomZ + shared.WedgeDepthInches;

        // WDGL is a three-point triangle with grain angle 0. Its base runs along the bottom-chord
        // top from ScarfBottomChordInches to ScarfTotalInches, and its vertical edge rises at
        // ScarfTotalInches up to wedgeTopZ.
        members.Add(Profile(
            "WDGL",
            0.0,
            (shared.ScarfBottomChordInches, bottomZ),
            (shared.ScarfTotalInches, bottomZ),
            (shared.ScarfTotalInches, wedgeTopZ)));
        // WDGR mirrors WDGL in X only. Its Z values are the same because the truss is symmetric.
        members.Add(Profile(
            "WDGR",
            0.0,
            (shared.SpanInches - shared.ScarfBottomChordInches, bottomZ),
            (shared.SpanInches - shared.ScarfTotalInches, bottomZ),
            (shared.SpanInches - shared.ScarfTotalInches, wedgeTopZ)));

        // Re-checks the whole list, including the core members, since the wedge points were added
        // after CoreMembers validated.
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

    /// <summary>
    /// Builds the slider heel: the core members plus one five-point slider profile along each top
    /// chord. The slider depth is also recorded in the result.
    /// </summary>
    private static DoubleFinkGeometry FromSlider(
        CommonTrussOuterGeometry shared,
        CommonTrussParameters parameters,
        CommonTrussHeelPlan heel)
    {
        var peakX = shared.SpanInches / 2.0;
        var peakZ = Math.Tan(shared.PhiRadians) * peakX;

        // SLDRL and SLDRR are the long independent slider single profiles.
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
        var bottom = shared.BottomChordTopInches;
        var depth = shared.SliderDepthInches;
        // The slider reaches one eighth of the span in from each heel. For example, span 240 gives
        // a reach of X = 30.
        var sliderReachX = span / 8.0;
        // Moves the reach point back along X by depth times sin(phi). With 166 this shifts the
        // point perpendicular to the top chord by the slider depth. For example, depth 3.5 at phi
        // = atan(6/12) gives about 30 - 1.57 = 28.43.
        var leftTopX = sliderReachX - (depth * Math.Sin(phi));
        // This is the top-chord height above the bottom chord at sliderReachX, measured from the
        // scarf. It assumes sliderReachX is past ScarfTotalInches, otherwise the elevation drops
        // below the bottom chord.
        var leftBottomZ = Math.Tan(phi) * (sliderReachX - shared.ScarfTotalInches) + bottom;
        // Adding depth times cos(phi) in Z completes the perpendicular offset. The slider's top
        // edge therefore lies parallel to the lower edge that ends at (sliderReachX, leftBottomZ).
        var leftTopZ = leftBottomZ + (depth * Math.Cos(phi));

        // The grain angle is positive on the left and negative on the right, following the top
        // chords.
        members.Add(Profile(
            "SLDRL",
            phi,
            (0.0, 0.0),
            (0.0, bottom),
            (shared.ScarfTotalInches, bottom),
            (sliderReachX, leftBottomZ),
            (leftTopX, leftTopZ)));

        // The mirror of the left scarf point (ScarfTotalInches, bottom).
        var rightBottomX = span - shared.ScarfTotalInches;

        // SLDRR reuses leftBottomZ and leftTopZ unchanged. Only the X values are mirrored about
        // the span, and the grain angle is negated.
        members.Add(Profile(
            "SLDRR",
            -phi,
            (span, 0.0),
            (span, bottom),
            (rightBottomX, bottom),
            (span - sliderReachX, leftBottomZ),
            (span - leftTopX, leftTopZ)));

        // Validates again because the slider points were appended after CoreMembers ran its own
        // check.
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

    /// <summary>
    /// Builds the vertical heel: the core members plus a vertical heel web and an inclined heel
    /// strut on each side, HWL/HWR and STL/STR.
    /// </summary>
    private static DoubleFinkGeometry FromVertical(
        CommonTrussOuterGeometry shared,
        CommonTrussParameters parameters,
        CommonTrussHeelPlan heel)
    {
        var peakX = shared.SpanInches / 2.0;
        var peakZ = Math.Tan(shared.PhiRadians) * peakX;
        // Copies the read-only core list into a List so the heel members can be appended.
        var members = new List<CommonTrussMemberProfile>(
            CoreMembers(
                shared.Members,
                shared.SpanInches,
                shared.ScarfTotalInches,
                peakX,
                peakZ,
                shared.BottomChordTopInches,
                shared.PhiRadians,
                parameters.WebDepthInches));
        // Recomputes the datums from the same inputs that CoreMembers used, so the strut targets
        // match the W4 outline already drawn.
        var d = CalculateDatums(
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
            d));
        // VerticalMembers does not validate its own output, so this is the only check on the heel
        // webs and struts.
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
    /// Builds the three shared chords plus the eight web outlines. Each left web follows a fixed
    /// point order around its outline, and its right twin mirrors every X through span minus X and
    /// negates the grain angle.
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
            span,
            scarfTotal,
            peakX,
            peakZ,
            bottomZ,
            phi,
            webDepth);

        // Capacity 11 is 3 shared chords plus 8 webs. Existing throws if BC, TCL or TCR is missing
        // from the shared members.
        var members = new List<CommonTrussMemberProfile>(11)
        {
            Existing(sharedMembers, "BC"),
            Existing(sharedMembers, "TCL"),
            Existing(sharedMembers, "TCR"),

            Profile(
                "W1L", d.Theta1,
                (peakX, peakZ),
                (peakX, d.W1y2),
                (d.W1x3, bottomZ),
                (d.X10, bottomZ),
                (d.X10, d.W1y5),
                (d.W1x6, d.W1y6)),

            Profile(
                "W1R", -d.Theta1,
                (peakX, peakZ),
                (peakX, d.W1y2),
                (span - d.W1x3, bottomZ),
                (d.X9, bottomZ),
                (d.X9, d.W1y5),
                (span - d.W1x6, d.W1y6)),

            Profile(
                "W2L", -d.Theta2,
                (d.X10, bottomZ),
                (d.W2x2, bottomZ),
                (d.X3, d.W2y3),
                (d.X3, d.Y3),
                (d.W2x5, d.W2y5),
                (d.X10, d.W2y6)),

            Profile(
                "W2R", d.Theta2,
                (d.X9, bottomZ),
                (span - d.W2x2, bottomZ),
                (span - d.X3, d.W2y3),
                (span - d.X3, d.Y3),
                (span - d.W2x5, d.W2y5),
                (d.X9, d.W2y6)),

            Profile(
                "W3L", d.Theta3,
                (d.X3, d.Y3),
                (d.X3, d.W3y2),
                (d.W3x3, bottomZ),
                (d.X11, bottomZ),
                (d.X11, d.W3y5),
                (d.W3x6, d.W3y6)),

            Profile(
                "W3R", -d.Theta3,
                (d.X5, d.Y3),
                (d.X5, d.W3y2),
                (span - d.W3x3, bottomZ),
                (d.X8, bottomZ),
                (d.X8, d.W3y5),
                (span - d.W3x6, d.W3y6)),

            Profile(
                "W4L", -d.Theta4,
                (d.X11, bottomZ),
                (d.W4x2, bottomZ),
                (d.W4x3, d.W4y3),
                (d.W4x4, d.W4y4),
                (d.X11, d.W4y5)),

            Profile(
                "W4R", d.Theta4,
                (d.X8, bottomZ),
                (span - d.W4x2, bottomZ),
                (span - d.W4x3, d.W4y3),
                (span - d.W4x4, d.W4y4),
                (d.X8, d.W4y5)),
        };

        // Validation here covers the standard heel fully. The other builders validate again after
        // appending their own members.
        ValidateProfiles(members);
        return members;
    }

    /// <summary>
    /// Builds the heel webs and heel struts for the vertical heel. hw is the full web depth and is
    /// used as the heel web width. half is used for the strut's face offsets.
    /// </summary>
    private static IReadOnlyList<CommonTrussMemberProfile> VerticalMembers(
        double span,
        double bottomZ,
        double phi,
        double webDepth,
        DoubleFinkDatums d)
    {
        var half = webDepth / 2.0;
        var hw = webDepth;
        // This is the top-chord datum height at X = webDepth on the line z = tan(phi)·x. It gives
        // the top corner of the heel web's inner edge.
        var heelWebTopZ = Math.Tan(phi) * webDepth;
        var rightX = span - hw;

        // Both heel webs use grain angle π/2, which is vertical, so the right one is not negated.
        // Each is a four-point outline from Z = 0 up to the heel web top at X = hw.
        var members = new List<CommonTrussMemberProfile>(4)
        {
            Profile("HWL", Math.PI / 2.0,
                (0.0, 0.0), (0.0, bottomZ), (hw, bottomZ), (hw, heelWebTopZ)),

            Profile("HWR", Math.PI / 2.0,
                (span, 0.0), (span, bottomZ), (rightX, bottomZ), (rightX, heelWebTopZ)),
        };

        // The heel strut runs from the heel web to the W4 top-chord point.
        var runX = d.W4x3;
        var runZ = d.W4y3;
        // The run is measured from the inner face of the heel web at X = hw to the W4 outer-face
        // point (W4x3, W4y3) on the top chord.
        var runDx = runX - hw;
        EnsureDenominator(runDx, "Double Fink heel-strut run");
        // The first estimate of the strut angle treats the line from (hw, bottomZ) to the run
        // point as the strut centerline.
        var stTheta = Math.Atan((runZ - bottomZ) / runDx);
        var deltaTheta = stTheta - phi;

        // Chooses between two outlines by how much steeper the strut is than the top chord. For
        // example, deltaTheta = 0.2 rad is about 11.5°, which takes the steep six-point branch,
        // while 0.15 rad, about 8.6°, takes the low-angle branch.
        if (((deltaTheta * 180.0) / Math.PI) > 10.0)
        {
            var cosTheta = Math.Cos(stTheta);
            var sinTheta = Math.Sin(stTheta);
            var sinDelta = Math.Sin(deltaTheta);
            // The angle between the strut and W4. Its cosine scales the offset of the inner point
            // along W4's face.
            var outerAngle = -(Math.PI / 2.0) + d.Theta4 + stTheta;
            var cosOuterAngle = Math.Cos(outerAngle);

            EnsureDenominator(cosTheta, "scarfed Double Fink strut cosine");
            EnsureDenominator(sinTheta, "scarfed Double Fink strut sine");
            EnsureDenominator(sinDelta, "scarfed Double Fink strut top-chord intersection");
            EnsureDenominator(cosOuterAngle, "scarfed Double Fink W4 intersection");

            // On a vertical line, a face offset half a depth from the centerline sits half/cos
            // above it. Along a horizontal line it sits half/sin to the side. This gives the
            // heel-face and bottom-face points.
            var heelFaceZ = bottomZ + (half / cosTheta);
            var bottomFaceX = hw + half / sinTheta;

            // The strut's upper face meets the top chord before the run point. The distance back
            // along the chord is half/sin(deltaTheta).
            var outerX = runX - Math.Cos(phi) * half / sinDelta;
            var outerZ = runZ - Math.Sin(phi) * half / sinDelta;
            // The inner point lies beyond the run point along W4's direction, toward the panel
            // point. This closes the strut outline against W4.
            var innerX = runX + Math.Cos(d.Theta4) * half / cosOuterAngle;
            var innerZ = runZ - Math.Sin(d.Theta4) * half / cosOuterAngle;

            members.Add(Profile(
                "STL",
                stTheta,
                (hw, bottomZ),
                (hw, heelFaceZ),
                (outerX, outerZ),
                (runX, runZ),
                (innerX, innerZ),
                (bottomFaceX, bottomZ)));
            members.Add(Profile(
                "STR",
                -stTheta,
                (span - hw, bottomZ),
                (span - hw, heelFaceZ),
                (span - outerX, outerZ),
                (span - runX, runZ),
                (span - innerX, innerZ),
                (span - bottomFaceX, bottomZ)));
        }
        else
        {
            // The low-angle strut is fitted so that its upper face, not its centerline, passes
            // through the run point.
            var cosTheta = Math.Cos(stTheta);
            EnsureDenominator(cosTheta, "Double Fink low-angle strut cosine");

            // The rise is reduced by the upper face's vertical offset half/cos(theta). Because
            // cos(theta) depends on the slope, the loop below repeats this update twice, giving
            // three evaluations in all. This converges toward a slope where the upper face from
            // (hw, heelFaceZ) ends at (runX, runZ).
            var refinedSlope = (runZ - bottomZ - half / cosTheta) / runDx;
            var refinedTheta = Math.Atan(refinedSlope);

            // Two further passes refine the low-angle strut slope.
            for (var i = 0; i < 2; i++)
            {
                var refinedCos = Math.Cos(refinedTheta);
                EnsureDenominator(refinedCos, "Double Fink low-angle refined strut cosine");
                refinedSlope = (runZ - bottomZ - half / refinedCos) / runDx;
                refinedTheta = Math.Atan(refinedSlope);
            }

            var cosRefined = Math.Cos(refinedTheta);
            var sinRefined = Math.Sin(refinedTheta);
            var stOffset = -(Math.PI / 2.0) + d.Theta4 + refinedTheta;
            var cosW4Cross = Math.Cos(stOffset);

            EnsureDenominator(cosRefined, "Double Fink low-angle strut cosine");
            EnsureDenominator(sinRefined, "Double Fink low-angle strut sine");
            EnsureDenominator(cosW4Cross, "Double Fink low-angle W4 intersection");

            // The heel-face and bottom-face points use the refined angle, so they agree with the
            // fitted upper face.
            var heelFaceZ = bottomZ + (half / cosRefined);
            var bottomFaceX = hw + half / sinRefined;
            // This branch offsets by the full web depth, while the steep branch offsets by half.
            // Both scale by the W4 intersection cosine cosW4Cross.
            var innerX = runX + Math.Cos(d.Theta4) * webDepth / cosW4Cross;
            var innerZ = runZ - Math.Sin(d.Theta4) * webDepth / cosW4Cross;

            // The low-angle outline has five points. The upper face ends directly at the run
            // point, so the separate top-chord point used by the steep branch is not needed.
            members.Add(Profile(
                "STL",
                refinedTheta,
                (hw, bottomZ),
                (hw, heelFaceZ),
                (runX, runZ),
                (innerX, innerZ),
                (bottomFaceX, bottomZ)));
            members.Add(Profile(
                "STR",
                -refinedTheta,
                (span - hw, bottomZ),
                (span - hw, heelFaceZ),
                (span - runX, runZ),
                (span - innerX, innerZ),
                (span - bottomFaceX, bottomZ)));
        }

        // Returned unvalidated. FromVertical validates after appending these members.
        return members;
    }

    /// <summary>
    /// Rebuilds the datums from the fields that Result stored. These hold the same span, scarf,
    /// peak, bottom-chord top, phi and web depth used to draw the members, so the datums match.
    /// </summary>
    internal static DoubleFinkDatums CalculateDatums(DoubleFinkGeometry geometry)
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
    /// Computes the panel and bottom-chord datums and the face points of the four webs. Every run,
    /// sine, cosine and chord-intersection value that is divided by is rejected first if it is zero
    /// or non-finite.
    /// </summary>
    internal static DoubleFinkDatums CalculateDatums(
        double span,
        double scarfTotal,
        double peakX,
        double peakZ,
        double bottomZ,
        double phi,
        double webDepth)
    {
        // The top-chord datum line is z = tan(phi)·x through the origin. All top-chord elevations
        // and intersections below are taken on this line.
        var tanPhi = Math.Tan(phi);
        var half = webDepth / 2.0;
        // The span between the two scarfs is divided by six for the top-chord panel points and by
        // five for the bottom-chord datums, so the two sets never coincide. For example, span 240
        // with scarfTotal 6 leaves 228, giving topPanel = 38 and bottomPanel = 45.6.
        var topPanel = (span - (2.0 * scarfTotal)) / 6.0;
        var bottomPanel = (span - (2.0 * scarfTotal)) / 5.0;

        // X datum stages along the span.
        var x2 = scarfTotal + topPanel;
        // With the example span of 240 and scarf of 6, x2 = 44 and x3 = 82. Their mirrors are x6 =
        // 196 and x5 = 158.
        var x3 = scarfTotal + (2.0 * topPanel);
        var x4 = peakX;
        var x5 = span - x3;
        var x6 = span - x2;
        // With the same example, x11 = 51.6 and x10 = 97.2. Their mirrors are x8 = 188.4 and x9 =
        // 142.8.
        var x11 = scarfTotal + bottomPanel;
        var x8 = span - x11;
        var x10 = scarfTotal + (2.0 * bottomPanel);
        var x9 = span - x10;

        // Top-chord elevations at the first two panel points.
        var y2 = tanPhi * x2;
        // At phi = atan(6/12), y2 = 22 and y3 = 41.
        var y3 = tanPhi * x3;

        // W1 runs from the peak down to the inner bottom-chord datum.
        var w1Run = x4 - x10;
        // W1 runs from the peak to x10. A zero run, meaning x10 reaches the peak, would make the
        // slope division blow up, so it is rejected here.
        EnsureDenominator(w1Run, "Double Fink W1 run");
        // The W1 centerline passes through (x10, bottomZ) and the peak. With the example numbers
        // the run is 120 - 97.2 = 22.8.
        var theta1 = Math.Atan((peakZ - bottomZ) / w1Run);
        var sin1 = Math.Sin(theta1);
        var cos1 = Math.Cos(theta1);
        var cut1 = Math.Sin(theta1 - phi);
        EnsureDenominator(sin1, "Double Fink W1 sine");
        EnsureDenominator(cos1, "Double Fink W1 cosine");
        EnsureDenominator(cut1, "Double Fink W1/top-chord intersection");
        // W1's lower face crosses X = peakX half/cos1 below the peak and meets the bottom chord
        // half/sin1 beyond x10. Its upper face crosses X = x10 half/cos1 above the bottom.
        var w1y2 = peakZ - (half / cos1);
        var w1x3 = x10 + (half / sin1);
        var w1y5 = bottomZ + (half / cos1);
        // W1's upper face meets the top chord at a distance of half/sin(theta1 - phi) from the
        // peak along the chord, which gives both coordinates.
        var w1x6 = x4 - (Math.Cos(phi) * half) / cut1;
        var w1y6 = peakZ - (Math.Sin(phi) * half) / cut1;

        // W2 rises from the inner bottom-chord datum to the second panel point.
        var w2Run = x10 - x3;
        EnsureDenominator(w2Run, "Double Fink W2 run");
        // W2 climbs from the inner bottom datum x10 back outward to panel point x3. Its run x10 - x3
        // must therefore stay positive for theta2 to point the right way.
        var theta2 = Math.Atan((y3 - bottomZ) / w2Run);
        var sin2 = Math.Sin(theta2);
        var cos2 = Math.Cos(theta2);
        // W2 leans opposite to the top chord, so the angle between them is theta2 + phi. This
        // cosine equals sin(theta2 + phi).
        var cut2 = Math.Cos((Math.PI / 2.0) - theta2 - phi);
        EnsureDenominator(sin2, "Double Fink W2 sine");
        EnsureDenominator(cos2, "Double Fink W2 cosine");
        EnsureDenominator(cut2, "Double Fink W2/top-chord intersection");
        // W2's outer face meets the bottom chord before x10 and crosses X = x3 below y3. W2x5 and
        // W2y5 lie up-slope along the top chord on the inner side.
        var w2x2 = x10 - (half / sin2);
        var w2y3 = y3 - (half / cos2);
        var w2x5 = x3 + (Math.Cos(phi) * half) / cut2;
        var w2y5 = y3 + (Math.Sin(phi) * half) / cut2;
        var w2y6 = bottomZ + (half / cos2);

        // W3 falls from the second panel point to the outer bottom-chord datum.
        var w3Run = x3 - x11;
        EnsureDenominator(w3Run, "Double Fink W3 run");
        // W3 runs from panel point x3 down to the outer bottom datum x11. With the example numbers
        // the run is 82 - 51.6 = 30.4.
        var theta3 = Math.Atan((y3 - bottomZ) / w3Run);
        var sin3 = Math.Sin(theta3);
        var cos3 = Math.Cos(theta3);
        // W3 leans the same way as the top chord, like W1, so the angle between them is theta3 -
        // phi.
        var cut3 = Math.Sin(theta3 - phi);
        EnsureDenominator(sin3, "Double Fink W3 sine");
        EnsureDenominator(cos3, "Double Fink W3 cosine");
        EnsureDenominator(cut3, "Double Fink W3/top-chord intersection");
        var w3y2 = y3 - (half / cos3);
        var w3x3 = x11 + (half / sin3);
        var w3y5 = bottomZ + (half / cos3);
        var w3x6 = x3 - (Math.Cos(phi) * half) / cut3;
        var w3y6 = y3 - (Math.Sin(phi) * half) / cut3;

        // W4 rises from the outer bottom-chord datum to the first panel point.
        var w4Run = x11 - x2;
        EnsureDenominator(w4Run, "Double Fink W4 run");
        // W4 runs from x11 back up to panel point x2. With the example numbers the run is only 51.6
        // - 44 = 7.6, so short spans or large scarfs reach the zero-run check here first.
        var theta4 = Math.Atan((y2 - bottomZ) / w4Run);
        var sin4 = Math.Sin(theta4);
        var cos4 = Math.Cos(theta4);
        // Like W2, W4 leans against the top chord, so this equals sin(theta4 + phi).
        var cut4 = Math.Cos((Math.PI / 2.0) - theta4 - phi);
        EnsureDenominator(sin4, "Double Fink W4 sine");
        EnsureDenominator(cos4, "Double Fink W4 cosine");
        EnsureDenominator(cut4, "Double Fink W4/top-chord intersection");
        var w4x2 = x11 - (half / sin4);
        // W4x3/W4y3 and W4x4/W4y4 are the two faces of W4 along the top chord, one on each side of
        // x2. The vertical heel strut uses the outer face as its target point.
        var w4x3 = x2 - (Math.Cos(phi) * half) / cut4;
        var w4y3 = y2 - (Math.Sin(phi) * half) / cut4;
        var w4x4 = x2 + (Math.Cos(phi) * half) / cut4;
        var w4y4 = y2 + (Math.Sin(phi) * half) / cut4;
        // W4's inner face crosses X = x11 at this height. It closes the five-point W4 outline.
        var w4y5 = bottomZ + (half / cos4);

        // The arguments follow the DoubleFinkDatums constructor's positional order: the shared X
        // and Y datums first, then each web's angle and face points in turn.
        return new DoubleFinkDatums(
            x2, y2, x3, y3, x4, x5, x6, x8, x9, x10, x11,
            theta1, w1y2, w1x3, w1y5, w1x6, w1y6,
            theta2, w2x2, w2y3, w2x5, w2y5, w2y6,
            theta3, w3y2, w3x3, w3y5, w3x6, w3y6,
            theta4, w4x2, w4x3, w4y3, w4x4, w4y4, w4y5);
    }

    /// <summary>
    /// Copies the inputs into a new geometry. HeelType is taken from the heel plan, and
    /// WebDepthInches and BottomChordDepthInches are taken from the parameters. WedgeDepth and
    /// SliderDepth stay null unless their builder supplies them.
    /// </summary>
    private static DoubleFinkGeometry Result(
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
        CommonTrussOuterGeometry? sharedOuter = null) =>
        new()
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
            SharedOuterGeometry = sharedOuter
                ?? throw new CommonTrussCalculationException(
                    "Shared Common outer geometry is required."),
        };

    /// <summary>
    /// Finds a shared member by exact, case-sensitive name. If several match, the first is used.
    /// LINQ First throws InvalidOperationException when none match.
    /// </summary>
    private static CommonTrussMemberProfile Existing(
        IReadOnlyList<CommonTrussMemberProfile> members,
        string name)
    {
        return members.First(member =>
            string.Equals(member.Name, name, StringComparison.Ordinal));
    }

    /// <summary>
    /// Wraps the (X, Z) tuples as CommonTrussPoint2 values in the order given. The point order
    /// defines the outline, and the grain angle is passed through unchanged.
    /// </summary>
    private static CommonTrussMemberProfile Profile(
        string name,
        double grainAngleRadians,
        params (double X, double Z)[] points) =>
        new(
            name,
            grainAngleRadians,
            points.Select(point => new CommonTrussPoint2(point.X, point.Z)).ToArray()
        );

    /// <summary>
    /// Guards values that are about to be divided by, or that must not collapse to zero. NaN,
    /// infinities and magnitudes of 1e-9 or less throw, with the given label naming the quantity.
    /// </summary>
    private static void EnsureDenominator(double value, string name)
    {
        if (!double.IsFinite(value) || Math.Abs(value) <= Epsilon)
        {
            throw new CommonTrussCalculationException(
                "The selected dimensions produce an invalid " + name + ".");
        }
    }

    /// <summary>
    /// Throws on the first member with fewer than three points or with any NaN or infinite
    /// coordinate. Members already checked are not reported again.
    /// </summary>
    private static void ValidateProfiles(IEnumerable<CommonTrussMemberProfile> members)
    {
        foreach (var member in members)
        {
            if (member.Points.Count < 3)
            {
                throw new CommonTrussCalculationException(
                    "Double Fink member " + member.Name + " does not contain a valid profile.");
            }

            foreach (var point in member.Points)
            {
                if (!double.IsFinite(point.X) || !double.IsFinite(point.Z))
                {
                    throw new CommonTrussCalculationException(
                        "Double Fink member " + member.Name + " contains a non-finite point.");
                }
            }
        }
    }
}
