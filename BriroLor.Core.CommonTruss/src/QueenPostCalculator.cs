/*
 * Solves the member outlines of a Queen Post truss. After checking the truss type, it resolves the
 * heel plan and the shared outer geometry. It then builds the core members: bottom chord and top
 * chords are reused from the shared geometry, while the king post and two diagonal webs come from
 * the datums of CalculateDatums. Each heel type may add its own members before everything is
 * wrapped into a QueenPostGeometry. Divisors pass through EnsureDenominator first, and
 * ValidateProfiles requires each member to have at least three finite points. Each such failure is
 * raised as CommonTrussCalculationException.
 */
namespace BriroLor.Core.CommonTruss;

/// <summary>
/// Centerline/coordinate solver for Queen Post geometry.
/// </summary>
public static class QueenPostCalculator
{
    /// <summary>
    /// Any divisor whose magnitude is at or below this value is treated as zero.
    /// </summary>
    private const double Epsilon = 1.0e-9;

    public static QueenPostGeometry Calculate(CommonTrussParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        // The comparison ignores case, so "queen post" is accepted as well.
        if (!string.Equals(parameters.TrussType, "Queen Post", StringComparison.OrdinalIgnoreCase))
        {
            throw new CommonTrussCalculationException("The Queen Post solver requires Truss Type = Queen Post.");
        }

        var heel = CommonTrussHeelResolver.Resolve(parameters);
        var shared = CommonTrussOuterGeometryCalculator.Calculate(parameters);
        // Each heel type is matched by exact, case-sensitive string; "SLIDER_2X4" and "SLIDER_2X6"
        // share one builder.
        return heel.HeelType switch
        {
            "STANDARD" => FromStandard(shared, parameters, heel),
            "WEDGE" => FromWedge(shared, parameters, heel),
            "SLIDER_2X4" or "SLIDER_2X6" => FromSlider(shared, parameters, heel),
            "VERTICAL" => FromVertical(shared, parameters, heel),
            _ => throw new CommonTrussCalculationException($"Unsupported Queen Post heel configuration: {heel.HeelType}."),
        };
    }

    /// <summary>
    /// A standard heel adds nothing to the six core members.
    /// </summary>
    private static QueenPostGeometry FromStandard(CommonTrussOuterGeometry shared, CommonTrussParameters parameters, CommonTrussHeelPlan heel)
    {
        var members = CoreMembers(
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

    private static QueenPostGeometry FromWedge(CommonTrussOuterGeometry shared, CommonTrussParameters parameters, CommonTrussHeelPlan heel)
    {
        var members = CoreMembers(
            shared.Members,
            shared.SpanInches,
            shared.ScarfTotalInches,
            shared.PeakXInches,
            shared.PeakZInches,
            shared.BottomChordTopInches,
            shared.PhiRadians,
            parameters.WebDepthInches)
            .ToList();

        // The wedge top is the bottom-chord top raised by the wedge depth from the outer geometry.
        var bottomChordTop = shared.BottomChordTopInches;
        // A wedge heel takes its wedge depth from the outer geometry.
        var wedgeTop = bottomChordTop + shared.WedgeDepthInches;
        // Each wedge is a right triangle: along the bottom-chord top from the bottom-chord scarf
        // to the full scarf, then straight up to the wedge top. The right wedge mirrors it in x,
        // and both use a grain angle of 0.
        members.Add(Profile("WDGL", 0.0,
            (shared.ScarfBottomChordInches, bottomChordTop),
            (shared.ScarfTotalInches, bottomChordTop),
            (shared.ScarfTotalInches, wedgeTop)));
        members.Add(Profile("WDGR", 0.0,
            (shared.SpanInches - shared.ScarfBottomChordInches, bottomChordTop),
            (shared.SpanInches - shared.ScarfTotalInches, bottomChordTop),
            (shared.SpanInches - shared.ScarfTotalInches, wedgeTop)));
        // The whole list is validated again, so the core members are checked a second time
        // together with the wedges.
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
            wedgeDepth: shared.WedgeDepthInches,
            sharedOuter: shared);
    }

    private static QueenPostGeometry FromSlider(CommonTrussOuterGeometry shared, CommonTrussParameters parameters, CommonTrussHeelPlan heel)
    {
        var members = CoreMembers(
            shared.Members,
            shared.SpanInches,
            shared.ScarfTotalInches,
            shared.PeakXInches,
            shared.PeakZInches,
            shared.BottomChordTopInches,
            shared.PhiRadians,
            parameters.WebDepthInches)
            .ToList();

        var phi = shared.PhiRadians;
        var span = shared.SpanInches;
        var bottomTop = shared.BottomChordTopInches;
        var depth = shared.SliderDepthInches;
        // The slider's reference x is one eighth of the span; a 240-inch span puts it at 30
        // inches.
        var scarfCenterX = span / 8.0;
        // The start z lies on the line rising at phi from (scarf, bottomTop). The last slider
        // point steps back depth·sin(phi) in x and up depth·cos(phi) in z, along that line's
        // normal.
        var sliderStartX = scarfCenterX - depth * Math.Sin(phi);
        var sliderStartZ = Math.Tan(phi) * (scarfCenterX - shared.ScarfTotalInches) + bottomTop;
        var sliderEndZ = sliderStartZ + depth * Math.Cos(phi);

        // The left slider uses phi as its grain angle and the right uses -phi, mirroring about
        // mid-span.
        members.Add(Profile("SLDRL", phi,
            (0.0, 0.0),
            (0.0, bottomTop),
            (shared.ScarfTotalInches, bottomTop),
            (scarfCenterX, sliderStartZ),
            (sliderStartX, sliderEndZ)));
        members.Add(Profile("SLDRR", -phi,
            (span, 0.0),
            (span, bottomTop),
            (span - shared.ScarfTotalInches, bottomTop),
            (span - scarfCenterX, sliderStartZ),
            (span - sliderStartX, sliderEndZ)));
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
            sliderDepth: shared.SliderDepthInches,
            sharedOuter: shared);
    }

    private static QueenPostGeometry FromVertical(CommonTrussOuterGeometry shared, CommonTrussParameters parameters, CommonTrussHeelPlan heel)
    {
        var members = CoreMembers(
            shared.Members,
            shared.SpanInches,
            shared.ScarfTotalInches,
            shared.PeakXInches,
            shared.PeakZInches,
            shared.BottomChordTopInches,
            shared.PhiRadians,
            parameters.WebDepthInches)
            .ToList();

        // The datums are recomputed from the same inputs CoreMembers used, so the struts meet the
        // diagonal webs at the same corners.
        var d = CalculateDatums(
            shared.SpanInches,
            shared.ScarfTotalInches,
            shared.PeakXInches,
            shared.PeakZInches,
            shared.BottomChordTopInches,
            shared.PhiRadians,
            parameters.WebDepthInches);
        // The heel verticals and struts are appended after the six core members.
        members.AddRange(VerticalMembers(shared.SpanInches, shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches, d));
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
    /// Returns six members in a fixed order: BC, TCL and TCR come from the shared geometry; KP, CWL
    /// and CWR are built here.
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
        var d = CalculateDatums(span, scarfTotal, peakX, peakZ, bottomChordTop, phi, webDepth);

        // Existing throws when BC, TCL or TCR is missing from the shared members, so this list is
        // never short.
        var members = new List<CommonTrussMemberProfile>(6)
        {
            Existing(sharedMembers, "BC"),
            Existing(sharedMembers, "TCL"),
            Existing(sharedMembers, "TCR"),
            Profile("KP", Math.PI / 2.0,
                (d.Kpx1, bottomChordTop),
                (d.Kpx1, d.Kpy2),
                (peakX, peakZ),
                (d.Kpx4, d.Kpy2),
                (d.Kpx4, bottomChordTop)),
            Profile("CWL", -d.Theta1,
                (d.Kpx4, bottomChordTop),
                (d.Kpx4, d.Cwy2),
                (d.Cwx3, d.Cwy3),
                (d.Cwx4, d.Cwy4),
                (d.Cwx5, bottomChordTop)),
            Profile("CWR", d.Theta1,
                (span - d.Kpx4, bottomChordTop),
                (span - d.Kpx4, d.Cwy2),
                (span - d.Cwx3, d.Cwy3),
                (span - d.Cwx4, d.Cwy4),
                (span - d.Cwx5, bottomChordTop)),
        };
        ValidateProfiles(members);
        return members;
    }

    /// <summary>
    /// Heel verticals and struts for the vertical heel. Above a 10-degree scarf angle the strut
    /// follows its own angle; otherwise the strut angle is refined against the web depth.
    /// </summary>
    private static IReadOnlyList<CommonTrussMemberProfile> VerticalMembers(
        double span,
        double bottomZ,
        double phi,
        double webDepth,
        QueenPostDatums d)
    {
        // The heel vertical is one web depth wide, and its top is the rise of a phi slope over
        // that width.
        var half = webDepth * 0.5;
        var heelInnerX = webDepth;
        var heelTopZ = Math.Tan(phi) * webDepth;
        var vertX = heelInnerX;
        var vertZ = bottomZ;
        var cwx4 = d.Cwx4;
        var cwy4 = d.Cwy4;

        // Alpha is the angle from the heel vertical's inner bottom corner up to the lower
        // web/top-chord corner (Cwx4, Cwy4).
        var run = cwx4 - heelInnerX;
        EnsureDenominator(run, "Queen heel-strut run");
        var alpha = Math.Atan((cwy4 - bottomZ) / run);
        // The scarf angle is how much steeper the strut line is than the top chord.
        var scarfAngle = alpha - phi;

        double strutAngle;
        (double X, double Z)[] strutPoints;
        // With alpha 30° and phi 18° the scarf angle is 12°, so the strut keeps alpha and gets a
        // six-point outline that includes a cut along the top chord.
        if (scarfAngle * 180.0 / Math.PI > 10.0)
        {
            strutAngle = alpha;
            var cosAlpha = Math.Cos(strutAngle);
            var sinAlpha = Math.Sin(strutAngle);
            var sinScarfAngle = Math.Sin(scarfAngle);
            var cosCw = Math.Cos(-Math.PI / 2.0 + d.Theta1 + strutAngle);
            EnsureDenominator(cosAlpha, "scarfed Queen strut cosine");
            EnsureDenominator(sinAlpha, "scarfed Queen strut sine");
            EnsureDenominator(sinScarfAngle, "scarfed Queen strut top scarf");
            EnsureDenominator(cosCw, "scarfed Queen strut CW corner");

            // The top cut point steps back from (cwx4, cwy4) along the top-chord direction by
            // half/sin(scarfAngle). The point below it follows the diagonal web's direction,
            // offset by half/cosCw.
            strutPoints = new[]
            {
                (vertX, vertZ),
                (heelInnerX, bottomZ + half / cosAlpha),
                (cwx4 - Math.Cos(phi) * half / sinScarfAngle, cwy4 - Math.Sin(phi) * half / sinScarfAngle),
                (cwx4, cwy4),
                (cwx4 + Math.Cos(d.Theta1) * half / cosCw, cwy4 - Math.Sin(d.Theta1) * half / cosCw),
                (heelInnerX + half / sinAlpha, bottomZ),
            };
        }
        else
        {
            var cosAlpha = Math.Cos(alpha);
            EnsureDenominator(cosAlpha, "Queen strut alpha cosine");
            // This solves for the angle at which the strut's upper edge, raised half/cos(angle) at
            // the heel, reaches (cwx4, cwy4): one first guess plus two refinement passes. Example
            // with half 1.75, run 40, rise 20 and phi 20°: alpha is 26.57°, giving a first angle
            // of 24.28°, and the next pass gives 24.32°.
            strutAngle = Math.Atan((cwy4 - bottomZ - half / cosAlpha) / run);
            for (var i = 0; i < 2; i++)
            {
                var refinedCos = Math.Cos(strutAngle);
                EnsureDenominator(refinedCos, "Queen strut refinement cosine");
                strutAngle = Math.Atan((cwy4 - bottomZ - half / refinedCos) / run);
            }

            var cosStrut = Math.Cos(strutAngle);
            var sinStrut = Math.Sin(strutAngle);
            var cosCw = Math.Cos(-Math.PI / 2.0 + d.Theta1 + strutAngle);
            EnsureDenominator(cosStrut, "Queen strut cosine");
            EnsureDenominator(sinStrut, "Queen strut sine");
            EnsureDenominator(cosCw, "Queen strut CW corner");

            // This branch has no top cut, so the outline has five points. Its corner on the
            // diagonal web is offset by a full web depth rather than half.
            strutPoints = new[]
            {
                (vertX, vertZ),
                (heelInnerX, bottomZ + half / cosStrut),
                (cwx4, cwy4),
                (cwx4 + Math.Cos(d.Theta1) * webDepth / cosCw, cwy4 - Math.Sin(d.Theta1) * webDepth / cosCw),
                (heelInnerX + half / sinStrut, bottomZ),
            };
        }

        // The right strut mirrors each left point to span − X at the same Z, and its grain angle
        // is negated.
        var rightPoints = strutPoints.Select(point => new CommonTrussPoint2(span - point.X, point.Z)).ToArray();
        return new[]
        {
            Profile("HWL", Math.PI / 2.0, (0.0, 0.0), (0.0, bottomZ), (heelInnerX, bottomZ), (heelInnerX, heelTopZ)),
            Profile("HWR", Math.PI / 2.0, (span, 0.0), (span, bottomZ), (span - heelInnerX, bottomZ), (span - heelInnerX, heelTopZ)),
            new CommonTrussMemberProfile("STL", strutAngle, strutPoints.Select(point => new CommonTrussPoint2(point.X, point.Z)).ToArray()),
            new CommonTrussMemberProfile("STR", -strutAngle, rightPoints),
        };
    }

    /// <summary>
    /// Because Result stores parameters.WebDepthInches, this gives the same datums that solving
    /// produced for the same geometry.
    /// </summary>
    internal static QueenPostDatums CalculateDatums(QueenPostGeometry geometry)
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

    internal static QueenPostDatums CalculateDatums(
        double span,
        double scarfTotal,
        double peakX,
        double peakZ,
        double bottomZ,
        double phi,
        double webDepth)
    {
        var half = webDepth * 0.5;
        // The quarter point x2 (where PL2 sits) lies a quarter of the span between scarfs beyond
        // the scarf; with span 240 and scarf 12 that is 66 inches.
        var x2 = (span - 2.0 * scarfTotal) / 4.0 + scarfTotal;
        var y2 = Math.Tan(phi) * x2;

        var kpx1 = peakX + half;
        var kpx4 = peakX - half;
        // Kpy2 lowers the peak by half·tan(phi): the drop of a phi slope over half a web depth.
        var kpy2 = peakZ - half * Math.Tan(phi);
        // Diagonal web run from the quarter point to half a web left of the peak; a zero run is
        // rejected before dividing.
        var cwRun = kpx4 - x2;
        EnsureDenominator(cwRun, "Queen diagonal web run");

        // Theta1 is the diagonal web angle from the bottom chord top up to the top chord point
        // above the quarter point.
        var theta1 = Math.Atan((y2 - bottomZ) / cwRun);
        var cosTheta1 = Math.Cos(theta1);
        var sinTheta1 = Math.Sin(theta1);
        var phiPlusTheta1 = Math.Sin(phi + theta1);
        EnsureDenominator(cosTheta1, "Queen diagonal web cosine");
        EnsureDenominator(sinTheta1, "Queen diagonal web sine");
        EnsureDenominator(phiPlusTheta1, "Queen top-chord/web intersection");

        // A line offset half a web from a line at theta1 crosses a vertical half/cos(theta1)
        // higher, so this is where the web edge meets the king post.
        var cwy2 = bottomZ + half / cosTheta1;
        // The two web edges meet the top chord half/sin(phi + theta1) on either side of (x2, y2),
        // measured along the top-chord direction; the + side is Cwx3/Cwy3 and the − side is
        // Cwx4/Cwy4.
        var cwx3 = x2 + Math.Cos(phi) * half / phiPlusTheta1;
        var cwy3 = y2 + Math.Sin(phi) * half / phiPlusTheta1;
        var cwx4 = x2 - Math.Cos(phi) * half / phiPlusTheta1;
        var cwy4 = y2 - Math.Sin(phi) * half / phiPlusTheta1;
        // Along the bottom chord, a half-web offset from a line at theta1 shifts the crossing
        // half/sin(theta1) left of the king post edge.
        var cwx5 = kpx4 - half / sinTheta1;

        return new QueenPostDatums(x2, y2, kpx1, kpx4, kpy2, theta1, cwy2, cwx3, cwy3, cwx4, cwy4, cwx5);
    }

    private static QueenPostGeometry Result(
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
        // Depths not passed stay null, so only the wedge builder sets WedgeDepthInches and only
        // the slider builder sets SliderDepthInches.
        return new QueenPostGeometry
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
            SharedOuterGeometry = sharedOuter ?? throw new CommonTrussCalculationException("Shared Common outer geometry is required."),
        };
    }

    private static CommonTrussMemberProfile Existing(IReadOnlyList<CommonTrussMemberProfile> members, string name)
    {
        // The lookup is ordinal and case-sensitive; LINQ First throws InvalidOperationException
        // when no member has the name.
        return members.First(member => string.Equals(member.Name, name, StringComparison.Ordinal));
    }

    private static CommonTrussMemberProfile Profile(
        string name,
        double grainAngleRadians,
        params (double X, double Z)[] points)
    {
        return new CommonTrussMemberProfile(name, grainAngleRadians, points.Select(point => new CommonTrussPoint2(point.X, point.Z)).ToArray());
    }

    private static void EnsureDenominator(double value, string name)
    {
        // NaN and infinity fail here as well as near-zero values, so later divisions get a usable
        // denominator.
        if (!double.IsFinite(value) || Math.Abs(value) <= Epsilon)
        {
            throw new CommonTrussCalculationException($"The selected dimensions produce an invalid {name}.");
        }
    }

    private static void ValidateProfiles(IEnumerable<CommonTrussMemberProfile> members)
    {
        foreach (var member in members)
        {
            // Fewer than three points cannot form an outline with area, so such a member is
            // rejected along with any non-finite coordinate.
            if (member.Points.Count < 3)
            {
                throw new CommonTrussCalculationException($"Queen Post member {member.Name} does not contain a valid profile.");
            }

            foreach (var point in member.Points)
            {
                if (!double.IsFinite(point.X) || !double.IsFinite(point.Z))
                {
                    throw new CommonTrussCalculationException($"Queen Post member {member.Name} contains a non-finite point.");
                }
            }
        }
    }
}
