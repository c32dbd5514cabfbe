/*
 * Builds the Howe truss member outlines, in inches, for one set of parameters. Calculate checks
 * the truss type, resolves a heel plan and the shared outer geometry, then picks a builder by heel
 * type. Every builder starts from CoreMembers, which copies the chords from the shared geometry
 * and places the king post, centre webs and side webs from CalculateDatums; it then adds its own
 * heel pieces. Each member is a named polygon with a grain angle, and right-hand members mirror
 * left ones as x -> span - x. Near-zero divisors and short or non-finite outlines raise
 * CommonTrussCalculationException.
 */
namespace BriroLor.Core.CommonTruss;

public static class HoweCalculator
{
    /// <summary>
    /// Smallest magnitude EnsureDenominator accepts: a divisor at or below 1e-9 in absolute value
    /// is rejected before a near-zero division can turn into huge or infinite coordinates.
    /// </summary>
    private const double Epsilon = 1.0e-9;

    public static HoweGeometry Calculate(CommonTrussParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        // The truss type check ignores case, so "howe" passes. The heel type switch below compares
        // exactly, so any other spelling falls to the default arm and throws.
        if (!string.Equals(parameters.TrussType, "Howe", StringComparison.OrdinalIgnoreCase))
        {
            throw new CommonTrussCalculationException("The Howe solver requires Truss Type = Howe.");
        }

        CommonTrussHeelPlan heel = CommonTrussHeelResolver.Resolve(parameters);
        CommonTrussOuterGeometry shared = CommonTrussOuterGeometryCalculator.Calculate(parameters);

        // The heel plan alone selects the builder; both the "SLIDER_2X4" and "SLIDER_2X6" heel
        // types share one slider builder, which reads its depth from the shared geometry.
        return heel.HeelType switch
        {
            "STANDARD" => FromStandard(shared, parameters, heel),
            "WEDGE" => FromWedge(shared, parameters, heel),
            "SLIDER_2X4" or "SLIDER_2X6" => FromSlider(shared, parameters, heel),
            "VERTICAL" => FromVertical(shared, parameters, heel),
            _ => throw new CommonTrussCalculationException(
                $"Unsupported Howe heel configuration: {heel.HeelType}.")
        };
    }

    /// <summary>
    /// A standard heel adds no pieces, so the core set is returned as is; CoreMembers has already
    /// validated it, and no wedge or slider depth is recorded.
    /// </summary>
    private static HoweGeometry FromStandard(
        CommonTrussOuterGeometry shared,
        CommonTrussParameters parameters,
        CommonTrussHeelPlan heel)
    {
        IReadOnlyList<CommonTrussMemberProfile> members = CoreMembers(
            shared.Members,
            shared.SpanInches,
            shared.ScarfTotalInches,
            shared.PeakXInches,
            shared.PeakZInches,
            shared.BottomChordTopInches,
            shared.PhiRadians,
            parameters.WebDepthInches);

        return Result(
            heel,
            shared.SpanInches,
            shared.PitchX12,
            shared.PhiRadians,
            shared.ButtCutInches,
            shared.HeelHeightInches,
            shared.ScarfTotalInches,
            shared.BottomChordTopInches,
            shared.PeakXInches,
            shared.PeakZInches,
            parameters,
            members,
            sharedOuter: shared);
    }

    /// <summary>
    /// Adds a triangular wedge at each heel, sitting on the bottom chord top and rising by the
    /// wedge depth; the depth is also stored on the result.
    /// </summary>
    private static HoweGeometry FromWedge(
        CommonTrussOuterGeometry shared,
        CommonTrussParameters parameters,
        CommonTrussHeelPlan heel)
    {
        List<CommonTrussMemberProfile> members = CoreMembers(
            shared.Members,
            shared.SpanInches,
            shared.ScarfTotalInches,
            shared.PeakXInches,
            shared.PeakZInches,
            shared.BottomChordTopInches,
            shared.PhiRadians,
            parameters.WebDepthInches).ToList();

        double bottomZ = shared.BottomChordTopInches;
        double topZ = bottomZ + shared.WedgeDepthInches;
        // Triangle corners: where the bottom chord scarf starts, the full scarf point, and
        // straight above it at topZ. The grain angle 0 marks horizontal grain.
        members.Add(Profile("WDGL", 0.0, (shared.ScarfBottomChordInches, bottomZ), (shared.ScarfTotalInches, bottomZ), (shared.ScarfTotalInches, topZ)));
        members.Add(Profile(
            "WDGR",
            0.0,
            (shared.SpanInches - shared.ScarfBottomChordInches, bottomZ),
            (shared.SpanInches - shared.ScarfTotalInches, bottomZ),
            (shared.SpanInches - shared.ScarfTotalInches, topZ)));
        ValidateProfiles(members);

        return Result(
            heel,
            shared.SpanInches,
            shared.PitchX12,
            shared.PhiRadians,
            shared.ButtCutInches,
            shared.HeelHeightInches,
            shared.ScarfTotalInches,
            bottomZ,
            shared.PeakXInches,
            shared.PeakZInches,
            parameters,
            members,
            wedgeDepth: shared.WedgeDepthInches,
            sharedOuter: shared);
    }

    /// <summary>
    /// Adds a slider plate at each heel, running from the truss corner along the top chord to one
    /// eighth of the span, with the slider depth stored on the result.
    /// </summary>
    private static HoweGeometry FromSlider(
        CommonTrussOuterGeometry shared,
        CommonTrussParameters parameters,
        CommonTrussHeelPlan heel)
    {
        List<CommonTrussMemberProfile> members = CoreMembers(
            shared.Members,
            shared.SpanInches,
            shared.ScarfTotalInches,
            shared.PeakXInches,
            shared.PeakZInches,
            shared.BottomChordTopInches,
            shared.PhiRadians,
            parameters.WebDepthInches).ToList();

        double phi = shared.PhiRadians;
        double span = shared.SpanInches;
        double bottomZ = shared.BottomChordTopInches;
        double depth = shared.SliderDepthInches;
        // Example: span 288, pitch 6/12 (sin phi 0.447, cos phi 0.894) and depth 3.5 give
        // divisionX 36 and innerX 34.435, because the inner edge is offset perpendicular to the
        // chord slope.
        double divisionX = span / 8.0;
        double innerX = divisionX - (depth * Math.Sin(phi));
        // The slider's outer edge rises from (scarfTotal, bottomZ) at slope tan phi. With
        // scarfTotal 6 and bottomZ 3.5, scarfZ = 0.5 * 30 + 3.5 = 18.5 and innerZ = 18.5 + 3.13 =
        // 21.63.
        double scarfZ = (Math.Tan(phi) * (divisionX - shared.ScarfTotalInches)) + bottomZ;
        double innerZ = scarfZ + (depth * Math.Cos(phi));

        members.Add(Profile(
            "SLDRL",
            phi,
            (0.0, 0.0),
            (0.0, bottomZ),
            (shared.ScarfTotalInches, bottomZ),
            (divisionX, scarfZ),
            (innerX, innerZ)));
        // Mirror of SLDRL with negated grain angle, so the right slider's grain follows the right
        // top chord.
        members.Add(Profile(
            "SLDRR",
            -phi,
            (span, 0.0),
            (span, bottomZ),
            (span - shared.ScarfTotalInches, bottomZ),
            (span - divisionX, scarfZ),
            (span - innerX, innerZ)));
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
            shared.PeakXInches,
            shared.PeakZInches,
            parameters,
            members,
            sliderDepth: depth,
            sharedOuter: shared);
    }

    /// <summary>
    /// Adds vertical heel posts and heel struts; these take their positions from the side-web
    /// datums.
    /// </summary>
    private static HoweGeometry FromVertical(
        CommonTrussOuterGeometry shared,
        CommonTrussParameters parameters,
        CommonTrussHeelPlan heel)
    {
        List<CommonTrussMemberProfile> members = CoreMembers(
            shared.Members,
            shared.SpanInches,
            shared.ScarfTotalInches,
            shared.PeakXInches,
            shared.PeakZInches,
            shared.BottomChordTopInches,
            shared.PhiRadians,
            parameters.WebDepthInches).ToList();

        // The datums are recomputed here because CoreMembers uses its own copy internally and
        // returns only profiles; identical inputs give identical datums.
        HoweDatums d = CalculateDatums(
            shared.SpanInches,
            shared.ScarfTotalInches,
            shared.PeakXInches,
            shared.PeakZInches,
            shared.BottomChordTopInches,
            shared.PhiRadians,
            parameters.WebDepthInches);

        members.AddRange(VerticalMembers(
            shared.SpanInches,
            shared.BottomChordTopInches,
            shared.PhiRadians,
            parameters.WebDepthInches,
            d));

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
            shared.PeakXInches,
            shared.PeakZInches,
            parameters,
            members,
            sharedOuter: shared);
    }

    /// <summary>
    /// Returns the seven members every Howe heel shares, validated. The three chords are taken
    /// unchanged from the shared geometry; the rest come from the datums.
    /// </summary>
    private static IReadOnlyList<CommonTrussMemberProfile> CoreMembers(
        IReadOnlyList<CommonTrussMemberProfile> sharedMembers,
        double span,
        double scarfTotal,
        double peakX,
        double peakZ,
        double bottomChordTop,
        double phi,
        double webDepth)
    {
        HoweDatums d = CalculateDatums(span, scarfTotal, peakX, peakZ, bottomChordTop, phi, webDepth);

        List<CommonTrussMemberProfile> members = new(8);
        // Existing uses LINQ First, so a shared member list lacking "BC", "TCL" or "TCR" ends in
        // InvalidOperationException rather than a calculation exception.
        members.Add(Existing(sharedMembers, "BC"));
        members.Add(Existing(sharedMembers, "TCL"));
        members.Add(Existing(sharedMembers, "TCR"));
        // King post: a vertical strip one web deep, centred on peakX, whose sides stop where they
        // meet the two top chord lines and whose tip is the peak itself.
        members.Add(Profile(
            "KP",
            Math.PI / 2.0,
            (d.Kpx1, bottomChordTop),
            (d.Kpx1, d.Kpy2),
            (peakX, peakZ),
            (d.Kpx4, d.Kpy2),
            (d.Kpx4, bottomChordTop)));
        // Left centre web: a six-point band sloping down at theta1 from the left side web's top to
        // the king post's left face, with its top cut along the top chord.
        members.Add(Profile(
            "CWL",
            -d.Theta1,
            (d.Cwx1, bottomChordTop),
            (d.Cwx1, d.Cwy2),
            (d.Cwx3, d.Cwy3),
            (d.Cwx4, d.Cwy4),
            (d.Cwx5, d.Cwy5),
            (d.Cwx6, bottomChordTop)));
        // Mirror of CWL about the span, with the grain angle sign flipped.
        members.Add(Profile(
            "CWR",
            d.Theta1,
            (span - d.Cwx1, bottomChordTop),
            (span - d.Cwx1, d.Cwy2),
            (span - d.Cwx3, d.Cwy3),
            (span - d.Cwx4, d.Cwy4),
            (span - d.Cwx5, d.Cwy5),
            (span - d.Cwx6, bottomChordTop)));
        // Left side web: a vertical strip one web deep, centred at the quarter point, with a top
        // corner on each side that follows the chord slope.
        members.Add(Profile(
            "SWL",
            Math.PI / 2.0,
            (d.Swx1, bottomChordTop),
            (d.Swx2, bottomChordTop),
            (d.Swx2, d.Swy3),
            (d.Swx1, d.Swy4)));
        // Right side web uses the mirrored x values; since swx2r < swx1r, its upper corner sits at
        // the edge nearer the centre.
        members.Add(Profile(
            "SWR",
            Math.PI / 2.0,
            (d.Swx1r, bottomChordTop),
            (d.Swx2r, bottomChordTop),
            (d.Swx2r, d.Swy3),
            (d.Swx1r, d.Swy4)));
        ValidateProfiles(members);
        return members;
    }

    /// <summary>
    /// Builds the heel posts HWL/HWR and struts STL/STR for a vertical heel. Each strut runs from
    /// the inner side-web foot at bottomZ to the heel post cap, and its angle is found in one of
    /// two ways, depending on how steep the line between those points is.
    /// </summary>
    private static IReadOnlyList<CommonTrussMemberProfile> VerticalMembers(
        double span,
        double bottomZ,
        double phi,
        double webDepth,
        HoweDatums d)
    {
        double half = webDepth * 0.5;
        double capWidth = webDepth;
        // Height of the top chord reference line at x = webDepth; the datums treat this line as
        // passing through the origin (innerZ = tan phi * innerX).
        double capTop = Math.Tan(phi) * webDepth;
        double heelX = d.Swx1;
        double heelUpperZ = bottomZ;
        double strutRun = heelX - capWidth;
        EnsureDenominator(strutRun, "Howe heel-strut run");
        // alpha is the direct angle from the strut foot (heelX, bottomZ) to the cap corner
        // (capWidth, capTop).
        double alpha = Math.Atan((capTop - heelUpperZ) / strutRun);

        double gamma;
        IReadOnlyList<CommonTrussPoint2> left;
        // Above 10 degrees the strut is steep enough to use alpha directly and be scarfed at its
        // foot. For example, rise/run 0.2 gives about 11.3 degrees and takes this branch, while
        // 0.15 gives about 8.5 degrees and takes the iterative one.
        if (alpha * (180.0 / Math.PI) > 10.0)
        {
            gamma = alpha;
            double cosGamma = Math.Cos(gamma);
            double sinGamma = Math.Sin(gamma);
            double sinTop = Math.Sin(gamma + phi);
            EnsureDenominator(cosGamma, "scarfed Howe strut cosine");
            EnsureDenominator(sinGamma, "scarfed Howe strut sine");
            EnsureDenominator(sinTop, "scarfed Howe strut top intersection");

            // Six-point strut: n1 and n3 offset vertically by half/cos gamma, n4 on the top chord
            // line, and n5 where the lower edge meets bottomZ, half/sin gamma inboard of heelX.
            double n1x = heelX;
            double n1y = heelUpperZ + (half / cosGamma);
            double n2x = capWidth;
            double n2y = capTop;
            double n3x = capWidth;
            double n3y = capTop - (half / cosGamma);
            double n4x = capWidth + (Math.Cos(phi) * half / sinTop);
            double n4y = capTop + (Math.Sin(phi) * half / sinTop);
            double n5x = heelX - (half / sinGamma);
            double n5y = heelUpperZ;
            left =
            [
                new CommonTrussPoint2(heelX, heelUpperZ),
                new CommonTrussPoint2(n1x, n1y),
                new CommonTrussPoint2(n4x, n4y),
                new CommonTrussPoint2(n2x, n2y),
                new CommonTrussPoint2(n3x, n3y),
                new CommonTrussPoint2(n5x, n5y)
            ];
        }
        else
        {
            double cosAlpha = Math.Cos(alpha);
            EnsureDenominator(cosAlpha, "Howe strut alpha cosine");
            // The first estimate uses alpha's cosine to reduce the rise by the strut's vertical
            // half-thickness; the loop below then refines gamma from that seed.
            gamma = Math.Atan((capTop - heelUpperZ - (half / cosAlpha)) / strutRun);
            // Two fixed-point passes of gamma = atan((capTop - heelUpperZ - half/cos gamma) /
            // strutRun); the iteration count is fixed, so the result is approximate rather than
            // converged to a tolerance.
            for (int iteration = 0; iteration < 2; iteration++)
            {
                double cosGamma = Math.Cos(gamma);
                EnsureDenominator(cosGamma, "Howe strut refinement cosine");
                gamma = Math.Atan((capTop - heelUpperZ - (half / cosGamma)) / strutRun);
            }

            double cosFinal = Math.Cos(gamma);
            double sinTop = Math.Sin(gamma + phi);
            EnsureDenominator(cosFinal, "Howe strut cosine");
            EnsureDenominator(sinTop, "Howe strut top intersection");

            // The five-point strut has no bottom foot point, and its heel side n1 is raised by
            // webDepth/cos gamma rather than half of it.
            double n1x = heelX;
            double n1y = heelUpperZ + (webDepth / cosFinal);
            double n2x = capWidth;
            double n2y = capTop;
            double n3x = capWidth;
            double n3y = capTop - (half / cosFinal);
            double n4x = capWidth + (Math.Cos(phi) * half / sinTop);
            double n4y = capTop + (Math.Sin(phi) * half / sinTop);
            left =
            [
                new CommonTrussPoint2(heelX, heelUpperZ),
                new CommonTrussPoint2(n1x, n1y),
                new CommonTrussPoint2(n4x, n4y),
                new CommonTrussPoint2(n2x, n2y),
                new CommonTrussPoint2(n3x, n3y)
            ];
        }

        // The right strut mirrors each left point as x -> span - x, in the same vertex order; its
        // grain angle is gamma instead of -gamma.
        CommonTrussPoint2[] right = left
            .Select(point => new CommonTrussPoint2(span - point.X, point.Z))
            .ToArray();

        // Heel posts are four-point outlines from the ground line up to capTop at capWidth. The
        // strut profiles are built directly because their points are already CommonTrussPoint2
        // values.
        return
        [
            Profile("HWL", Math.PI / 2.0, (0, 0), (0, bottomZ), (capWidth, bottomZ), (capWidth, capTop)),
            Profile("HWR", Math.PI / 2.0, (span, 0), (span, bottomZ), (span - capWidth, bottomZ), (span - capWidth, capTop)),
            new CommonTrussMemberProfile("STL", -gamma, left.ToArray()),
            new CommonTrussMemberProfile("STR", gamma, right)
        ];
    }

    /// <summary>
    /// Recomputes the datums from a finished HoweGeometry using the same seven inputs the builders
    /// passed, so callers see the same web corners.
    /// </summary>
    internal static HoweDatums CalculateDatums(HoweGeometry geometry) =>
        CalculateDatums(
            geometry.SpanInches,
            geometry.ScarfTotalInches,
            geometry.PeakXInches,
            geometry.PeakZInches,
            geometry.BottomChordTopInches,
            geometry.PhiRadians,
            geometry.WebDepthInches);

    /// <summary>
    /// Derives every web corner from the span, scarf, peak, bottom chord top, pitch angle and web
    /// depth. The right side web's x values mirror the left; the other right-hand members are
    /// mirrored by their callers.
    /// </summary>
    internal static HoweDatums CalculateDatums(
        double span,
        double scarfTotal,
        double peakX,
        double peakZ,
        double bottomZ,
        double phi,
        double webDepth)
    {
        double half = webDepth * 0.5;
        // innerX is the quarter point of the span between the scarfs. Example: span 288 and scarf
        // 6 give (288 - 12) / 4 + 6 = 75, and pitch 6/12 gives innerZ 37.5.
        double innerX = ((span - (2.0 * scarfTotal)) / 4.0) + scarfTotal;
        double innerZ = Math.Tan(phi) * innerX;

        double kpx1 = peakX + half;
        double kpx4 = peakX - half;
        // The king post corners sit half a web either side of the peak and drop by half * tan phi,
        // to where its edges meet the top chord.
        double kpy2 = peakZ - (half * Math.Tan(phi));

        double swx1 = innerX - half;
        double swx2 = innerX + half;
        // Side-web top corners follow the top chord slope: the outer edge (swx2) is half a web
        // higher and the inner edge (swx1) half a web lower than at the centreline.
        double swy3 = innerZ + (half * Math.Tan(phi));
        // With innerX 75, webDepth 3.5 and pitch 6/12: swx1 73.25, swx2 76.75, swy3 38.375, swy4
        // 36.625.
        double swy4 = innerZ - (half * Math.Tan(phi));

        double swx1r = span - swx1;
        double swx2r = span - swx2;

        double centreWebRun = peakX - innerX - webDepth;
        EnsureDenominator(centreWebRun, "Howe center-web run");
        // theta1 slopes the centre web from the side web's upper corner down to bottomZ across the
        // run between the webs. With peakX 144 and bottomZ 3.5, the run is 65.5 and theta1 =
        // atan(34.875 / 65.5), about 28 degrees.
        double theta1 = Math.Atan((swy3 - bottomZ) / centreWebRun);
        double cosTheta = Math.Cos(theta1);
        double sinTheta = Math.Sin(theta1);
        double sinTopIntersection = Math.Sin(phi + theta1);
        EnsureDenominator(cosTheta, "Howe center-web cosine");
        EnsureDenominator(sinTheta, "Howe center-web sine");
        EnsureDenominator(sinTopIntersection, "Howe top-chord/web intersection");

        // The centre web meets the king post's left face (kpx4). Its band is half/cos theta1 tall
        // vertically, its top corner cwx3/cwy3 lies on the top chord line, and its foot cwx6 is
        // half/sin theta1 left of the post.
        double cwx1 = kpx4;
        double cwy2 = bottomZ + (half / cosTheta);
        double cwx3 = swx2 + (Math.Cos(phi) * half / sinTopIntersection);
        double cwy3 = swy3 + (Math.Sin(phi) * half / sinTopIntersection);
        double cwx4 = swx2;
        double cwy4 = swy3;
        double cwx5 = swx2;
        double cwy5 = swy3 - (half / cosTheta);
        double cwx6 = cwx1 - (half / sinTheta);
        return new HoweDatums(
            innerX,
            innerZ,
            kpx1,
            kpx4,
            kpy2,
            swx1,
            swx2,
            swy3,
            swy4,
            swx1r,
            swx2r,
            theta1,
            cwx1,
            cwy2,
            cwx3,
            cwy3,
            cwx4,
            cwy4,
            cwx5,
            cwy5,
            cwx6);
    }

    /// <summary>
    /// Packs dimensions and members into a HoweGeometry. Wedge and slider depths stay null unless
    /// the caller passes them, and a missing shared outer geometry throws during initialization.
    /// </summary>
    private static HoweGeometry Result(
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
        SharedOuterGeometry = sharedOuter
            ?? throw new CommonTrussCalculationException("Shared Common outer geometry is required.")
    };

    /// <summary>
    /// Matches member names exactly and case-sensitively; if a name appears twice, the first match
    /// wins.
    /// </summary>
    private static CommonTrussMemberProfile Existing(
        IReadOnlyList<CommonTrussMemberProfile> members,
        string name) =>
        members.First(member => string.Equals(member.Name, name, StringComparison.Ordinal));

    /// <summary>
    /// Converts (X, Z) tuples into a new point array in the given order, so the vertex order is the
    /// polygon's order.
    /// </summary>
    private static CommonTrussMemberProfile Profile(
        string name,
        double grainAngleRadians,
        params (double X, double Z)[] points) =>
        new(name, grainAngleRadians, points.Select(point => new CommonTrussPoint2(point.X, point.Z)).ToArray());

    /// <summary>
    /// Guards each value that is later used as a divisor, or as a sine in a top-chord intersection.
    /// A NaN or infinite value fails too, and the message names the quantity.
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
    /// Rejects any member with fewer than three points or any NaN or infinite coordinate, naming
    /// the first offending member; members are checked in list order.
    /// </summary>
    private static void ValidateProfiles(IEnumerable<CommonTrussMemberProfile> members)
    {
        foreach (CommonTrussMemberProfile member in members)
        {
            if (member.Points.Count < 3)
            {
                throw new CommonTrussCalculationException(
                    $"Howe member {member.Name} does not contain a valid profile.");
            }

            foreach (CommonTrussPoint2 point in member.Points)
            {
                if (!double.IsFinite(point.X) || !double.IsFinite(point.Z))
                {
                    throw new CommonTrussCalculationException(
                        $"Howe member {member.Name} contains a non-finite point.");
                }
            }
        }
    }
}
