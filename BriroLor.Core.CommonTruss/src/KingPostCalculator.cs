/*
 * Builds the member outlines of a King Post common truss from its parameters. Calculate checks the
 * truss type, then resolves the heel plan and the shared outer geometry, and uses the heel type to
 * pick one builder. Every builder starts from BaseMembers, which takes the bottom chord and both
 * top chords from the shared geometry and adds a centred king post. The builder then appends its
 * own heel members (none for a standard heel; wedges, sliders, or heel webs and struts for the
 * others), validates the outlines and hands everything to Result. Right-hand members mirror the
 * left ones, with x' = span - x and heights unchanged.
 */
namespace BriroLor.Core.CommonTruss;

public static class KingPostCalculator
{
    /// <summary>
    /// Smallest magnitude EnsureDenominator accepts; anything closer to zero than this counts as
    /// zero when used as a divisor.
    /// </summary>
    private const double Epsilon = 1e-9;

    public static KingPostGeometry Calculate(CommonTrussParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        // The type check ignores case, so "king post" also passes; the heel-type switch below
        // matches its strings case-sensitively.
        if (!string.Equals(parameters.TrussType, "King Post", StringComparison.OrdinalIgnoreCase))
        {
            throw new CommonTrussCalculationException(
                "The King Post solver requires Truss Type = King Post.");
        }

        // The heel plan only chooses the builder, while every coordinate used below comes from the
        // shared outer geometry.
        var heel = CommonTrussHeelResolver.Resolve(parameters);
        var shared = CommonTrussOuterGeometryCalculator.Calculate(parameters);
        // Only the five heel strings listed are accepted; any other value throws instead of
        // falling back to a default shape.
        return heel.HeelType switch
        {
            "STANDARD" => FromStandard(shared, parameters, heel),
            "WEDGE" => FromWedge(shared, parameters, heel),
            "SLIDER_2X4" or "SLIDER_2X6" => FromSlider(shared, parameters, heel),
            "VERTICAL" => FromVertical(shared, parameters, heel),
            _ => throw new CommonTrussCalculationException(
                "Unsupported King Post heel configuration: " + heel.HeelType + "."),
        };
    }

    private static KingPostGeometry FromStandard(
        CommonTrussOuterGeometry shared,
        CommonTrussParameters parameters,
        CommonTrussHeelPlan heel)
    {
        // A standard heel adds no members of its own, and BaseMembers has already validated the
        // four members it returns.
        var members = BaseMembers(
            shared.Members,
            shared.PeakXInches,
            shared.PeakZInches,
            shared.BottomChordTopInches,
            parameters);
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

    private static KingPostGeometry FromWedge(
        CommonTrussOuterGeometry shared,
        CommonTrussParameters parameters,
        CommonTrussHeelPlan heel)
    {
        // ToList makes a mutable copy, so the heel members can be appended after the base members.
        var members = BaseMembers(
            shared.Members,
            shared.PeakXInches,
            shared.PeakZInches,
            shared.BottomChordTopInches,
            parameters).ToList();
        var bottomZ = shared.BottomChordTopInches;
        var wedgeTopZ = bottomZ + shared.WedgeDepthInches;
        // Each wedge is a right triangle on the bottom chord top. Its base runs from
        // ScarfBottomChordInches to ScarfTotalInches, and its vertical leg at ScarfTotalInches
        // rises WedgeDepthInches. A grain angle of 0 runs along x.
        members.Add(Profile(
            "WDGL",
            0.0,
            (shared.ScarfBottomChordInches, bottomZ),
            (shared.ScarfTotalInches, bottomZ),
            (shared.ScarfTotalInches, wedgeTopZ)));
        members.Add(Profile(
            "WDGR",
            0.0,
            (shared.SpanInches - shared.ScarfBottomChordInches, bottomZ),
            (shared.SpanInches - shared.ScarfTotalInches, bottomZ),
            (shared.SpanInches - shared.ScarfTotalInches, wedgeTopZ)));
        // Validation runs again over the full list so that the wedge outlines are checked as well
        // as the base members.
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

    private static KingPostGeometry FromSlider(
        CommonTrussOuterGeometry shared,
        CommonTrussParameters parameters,
        CommonTrussHeelPlan heel)
    {
        var members = BaseMembers(
            shared.Members,
            shared.PeakXInches,
            shared.PeakZInches,
            shared.BottomChordTopInches,
            parameters).ToList();
        var phi = shared.PhiRadians;
        var span = shared.SpanInches;
        var bottomZ = shared.BottomChordTopInches;
        var depth = shared.SliderDepthInches;
        // An eighth of the span; the slider's inner end sits there.
        // Example: 288 in span gives 36 in.
        var sliderEndX = span / 8.0;
        // innerTopX and innerTopZ step from (sliderEndX, innerBottomZ) by depth along the unit
        // normal (-sin phi, cos phi) of the sloped chord, so the slider's inner end is cut square
        // to the slope. Example: phi 0.4636 rad and depth 3.5 in give a step of about -1.57 in x
        // and +3.13 in z.
        var innerTopX = sliderEndX - depth * Math.Sin(phi);
        // Height of the sloped top-chord underside at x = sliderEndX, rising from the scarf point at
        // tan(phi) per inch.
        var innerBottomZ = Math.Tan(phi) * (sliderEndX - shared.ScarfTotalInches) + bottomZ;
        var innerTopZ = innerBottomZ + depth * Math.Cos(phi);

        // Grain angle phi follows the left top chord's slope; the right slider mirrors it with
        // -phi.
        members.Add(Profile(
            "SLDRL",
            phi,
            (0.0, 0.0),
            (0.0, bottomZ),
            (shared.ScarfTotalInches, bottomZ),
            (sliderEndX, innerBottomZ),
            (innerTopX, innerTopZ)));
        // Same five points as SLDRL with x mirrored about the span; the heights are shared
        // unchanged.
        members.Add(Profile(
            "SLDRR",
            -phi,
            (span, 0.0),
            (span, bottomZ),
            (span - shared.ScarfTotalInches, bottomZ),
            (span - sliderEndX, innerBottomZ),
            (span - innerTopX, innerTopZ)));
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

    private static KingPostGeometry FromVertical(
        CommonTrussOuterGeometry shared,
        CommonTrussParameters parameters,
        CommonTrussHeelPlan heel)
    {
        var members = BaseMembers(
            shared.Members,
            shared.PeakXInches,
            shared.PeakZInches,
            shared.BottomChordTopInches,
            parameters).ToList();
        // The vertical heel adds two heel webs and two struts, sized from the web depth and phi.
        members.AddRange(VerticalMembers(
            shared.SpanInches,
            shared.PeakXInches,
            shared.BottomChordTopInches,
            shared.PhiRadians,
            parameters.WebDepthInches));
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

    private static IReadOnlyList<CommonTrussMemberProfile> BaseMembers(
        IReadOnlyList<CommonTrussMemberProfile> sharedMembers,
        double peakX,
        double peakZ,
        double bottomChordTop,
        CommonTrussParameters parameters)
    {
        var halfDepth = parameters.WebDepthInches * 0.5;
        // The top chord drops pitch/12 per inch of run, so each king post side face, halfDepth
        // from the peak, meets it that much lower. Example: web depth 3.5 in and pitch 6 give
        // halfDepth 1.75 and sideTopZ = peakZ - 0.875.
        var sideTopZ = peakZ - halfDepth * (parameters.PitchX12 / 12.0);
        // Capacity 4 holds the three shared chords plus KP. KP is a pentagon centred on peakX: it
        // rises from the bottom chord top up both side faces to a point at the peak, with vertical
        // grain (pi/2).
        var members = new List<CommonTrussMemberProfile>(4)
        {
            Existing(sharedMembers, "BC"),
            Existing(sharedMembers, "TCL"),
            Existing(sharedMembers, "TCR"),
            Profile(
                "KP",
                Math.PI / 2.0,
                (peakX + halfDepth, bottomChordTop),
                (peakX + halfDepth, sideTopZ),
                (peakX, peakZ),
                (peakX - halfDepth, sideTopZ),
                (peakX - halfDepth, bottomChordTop))
        };
        ValidateProfiles(members);
        return members;
    }

    private static IReadOnlyList<CommonTrussMemberProfile> VerticalMembers(
        double span,
        double peakX,
        double bottomZ,
        double phi,
        double webDepth)
    {
        var halfDepth = webDepth * 0.5;
        var heelWebWidth = webDepth;
        // Rise of slope phi over one web depth. The heel web's inner top corner and the strut's
        // upper end both use this height, and the plate calculator's closure repeats the same
        // formula.
        var heelWebTopZ = Math.Tan(phi) * webDepth;
        var baseX = peakX - halfDepth;
        var baseZ = bottomZ;
        // Horizontal gap between the heel web's inner face (x = webDepth) and the king post's left
        // face (baseX). EnsureDenominator rejects a gap within Epsilon of zero before it is used
        // as a divisor.
        var inboardNormalRun = baseX - heelWebWidth;
        EnsureDenominator(inboardNormalRun, "King heel-strut run");
        // alpha is the angle of the line from the king post foot up to the heel web's top corner.
        // It comes out negative when heelWebTopZ lies below the bottom chord top.
        var alpha = Math.Atan((heelWebTopZ - baseZ) / inboardNormalRun);
        double cosine;
        double topDenominator;
        CommonTrussPoint2[] strutLeft;
        // Converts alpha to degrees. Above 10 degrees the strut gets the six-point scarfed
        // outline; otherwise it gets the refined five-point one. Example: alpha 0.2 rad is about
        // 11.5 degrees, so the first branch runs.
        if (alpha * 180.0 / Math.PI > 10.0)
        {
            cosine = Math.Cos(alpha);
            var perpendicularSine = Math.Sin(alpha);
            var topAxisSine = Math.Sin(alpha + phi);
            EnsureDenominator(cosine, "scarfed King strut cosine");
            EnsureDenominator(perpendicularSine, "scarfed King strut sine");
            EnsureDenominator(topAxisSine, "scarfed King strut top intersection");
            var inboardX = baseX;
            // halfDepth / cos(alpha) is the vertical gap between the strut's axis line and a
            // parallel edge halfDepth away from it. inboardZ applies it at the foot and outerTopZ
            // at the heel web.
            var inboardZ = baseZ + halfDepth / cosine;
            var inboardTopX = heelWebWidth;
            var inboardTopZ = heelWebTopZ;
            var outerTopX = heelWebWidth;
            var outerTopZ = heelWebTopZ - halfDepth / cosine;
            // Moving a distance t along the top chord direction (cos phi, sin phi) from the heel
            // web top changes the perpendicular distance to the strut line by t * sin(alpha +
            // phi). So t = halfDepth / sin(alpha + phi) lands on the edge halfDepth off that line.
            var steepTopX = heelWebWidth + Math.Cos(phi) * halfDepth / topAxisSine;
            var steepTopZ = heelWebTopZ + Math.Sin(phi) * halfDepth / topAxisSine;
            // Along the horizontal bottom chord top, the perpendicular distance to the strut line
            // grows by sin(alpha) per inch, so stepping halfDepth / sin(alpha) left of the foot
            // reaches the offset edge.
            var outerX = baseX - halfDepth / perpendicularSine;
            var outerZ = baseZ;

            strutLeft = new[]
            {
                new CommonTrussPoint2(baseX, baseZ),
                new CommonTrussPoint2(inboardX, inboardZ),
                new CommonTrussPoint2(steepTopX, steepTopZ),
                new CommonTrussPoint2(inboardTopX, inboardTopZ),
                new CommonTrussPoint2(outerTopX, outerTopZ),
                new CommonTrussPoint2(outerX, outerZ)
            };
        }
        else
        {
            var cosAlpha = Math.Cos(alpha);
            EnsureDenominator(cosAlpha, "King strut alpha cosine");
            // For a shallow strut the rise is reduced by the edge offset halfDepth / cos(alpha),
            // which itself depends on alpha. So alpha is re-solved from its own cosine: one pass
            // here and two more in the loop, always a fixed count of passes.
            alpha = Math.Atan((heelWebTopZ - baseZ - halfDepth / cosAlpha) / inboardNormalRun);
            for (var i = 0; i < 2; i++)
            {
                var refinedCosine = Math.Cos(alpha);
                EnsureDenominator(refinedCosine, "King strut refinement cosine");
                alpha = Math.Atan((heelWebTopZ - baseZ - halfDepth / refinedCosine) / inboardNormalRun);
            }

            cosine = Math.Cos(alpha);
            topDenominator = Math.Sin(alpha + phi);
            EnsureDenominator(cosine, "King strut cosine");
            EnsureDenominator(topDenominator, "King strut top intersection");
            var inboardX = baseX;
            // In this branch the foot's inboard corner sits a full web depth (webDepth / cos
            // alpha) above the bottom chord top. The outer edge ends on the heel web's inner face,
            // below its top corner.
            var inboardZ = baseZ + webDepth / cosine;
            var steepTopX = heelWebWidth + Math.Cos(phi) * halfDepth / topDenominator;
            var steepTopZ = heelWebTopZ + Math.Sin(phi) * halfDepth / topDenominator;
            var outerTopX = heelWebWidth;
            var outerTopZ = heelWebTopZ;
            var outerX = heelWebWidth;
            var outerZ = heelWebTopZ - halfDepth / cosine;

            strutLeft = new[]
            {
                new CommonTrussPoint2(baseX, baseZ),
                new CommonTrussPoint2(inboardX, inboardZ),
                new CommonTrussPoint2(steepTopX, steepTopZ),
                new CommonTrussPoint2(outerTopX, outerTopZ),
                new CommonTrussPoint2(outerX, outerZ)
            };
        }

        // The right strut copies the left outline point by point with x mirrored to span - x. Its
        // grain angle is +alpha, against -alpha on the left.
        var strutRight = strutLeft.Select(point => new CommonTrussPoint2(span - point.X, point.Z)).ToArray();

        // Each heel web is a quadrilateral with vertical grain. It runs from z = 0 up the truss
        // end to bottomZ, across one web depth, then up to heelWebTopZ.
        return new[]
        {
            Profile(
                "HWL",
                Math.PI / 2.0,
                (0.0, 0.0),
                (0.0, bottomZ),
                (heelWebWidth, bottomZ),
                (heelWebWidth, heelWebTopZ)),
            Profile(
                "HWR",
                Math.PI / 2.0,
                (span, 0.0),
                (span, bottomZ),
                (span - heelWebWidth, bottomZ),
                (span - heelWebWidth, heelWebTopZ)),
            new CommonTrussMemberProfile("STL", -alpha, strutLeft),
            new CommonTrussMemberProfile("STR", alpha, strutRight)
        };
    }

    private static KingPostGeometry Result(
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
        // WedgeDepthInches and SliderDepthInches stay null unless a caller passes them.
        // SharedOuterGeometry is non-nullable, so a null sharedOuter throws rather than being
        // stored.
        return new KingPostGeometry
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
    }

    private static CommonTrussMemberProfile Existing(
        IReadOnlyList<CommonTrussMemberProfile> members,
        string name)
    {
        // Exact, case-sensitive name match; First throws InvalidOperationException when no shared
        // member has that name.
        return members.First(member => string.Equals(member.Name, name, StringComparison.Ordinal));
    }

    private static CommonTrussMemberProfile Profile(
        string name,
        double grainAngleRadians,
        params (double X, double Z)[] points)
    {
        // Points keep the order given, and the grain angle is stored as passed, in radians.
        return new CommonTrussMemberProfile(
            name,
            grainAngleRadians,
            points.Select(point => new CommonTrussPoint2(point.X, point.Z)).ToArray());
    }

    private static void EnsureDenominator(double value, string name)
    {
        // NaN and infinities fail IsFinite. A finite value also fails when it lies within Epsilon
        // (1e-9) on either side of zero.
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
            // Fewer than three points cannot bound an area. Every point must also be finite, which
            // catches NaN or infinity coming out of the trigonometry above.
            if (member.Points.Count < 3)
            {
                throw new CommonTrussCalculationException(
                    "King Post member " + member.Name + " does not contain a valid profile.");
            }

            foreach (var point in member.Points)
            {
                if (!double.IsFinite(point.X) || !double.IsFinite(point.Z))
                {
                    throw new CommonTrussCalculationException(
                        "King Post member " + member.Name + " contains a non-finite point.");
                }
            }
        }
    }
}
