/*
 * Rebuilds a common-truss gable geometry so that its top chords carry structural outlookers. When
 * the layout is active, Apply first validates its inputs. It then splits each base top chord into
 * two pieces: a short square-cut piece ending at the gable slider position, and an outlooker piece
 * lowered by the layout's vertical offset. It also replaces the king post and regenerates studs at
 * the gable stud spacing. Other members are copied through, with HWL and HWR lowered only for a
 * VERTICAL heel under VERTICAL orientation. The result keeps every scalar field of the input and
 * lists the rebuilt pieces first, then the kept members, then the studs.
 */
namespace BriroLor.Core.CommonTruss;

public static class CommonTrussStructuralOutlookerGableModifier
{
    private const double Epsilon = 1e-9;

    public static CommonTrussGableGeometry Apply(
        CommonTrussGableGeometry baseGeometry,
        CommonTrussParameters parameters,
        CommonTrussHeelPlan heelPlan,
        CommonTrussStructuralOutlookerLayout layout)
    {
        ArgumentNullException.ThrowIfNull(baseGeometry);
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(heelPlan);
        ArgumentNullException.ThrowIfNull(layout);
        // An inactive layout returns the same instance before any heel, spacing or pitch check
        // runs.
        if (!layout.Active)
        {
            return baseGeometry;
        }

        // This is an ordinal, case-sensitive match; the heel type chooses both the
        // vertical-orientation feet and the slider handling below.
        if (!string.Equals(baseGeometry.HeelType, heelPlan.HeelType, StringComparison.Ordinal))
        {
            throw new CommonTrussCalculationException("The structural-outlooker heel plan does not match the base gable geometry.");
        }

        // This rejects NaN, infinities, zero and negatives; a zero spacing would never shrink
        // remainingSpanX, so the stud loops below would not end.
        if (!double.IsFinite(parameters.GableStudSpacingInches) || parameters.GableStudSpacingInches <= 0)
        {
            throw new CommonTrussCalculationException("Gable stud spacing must be greater than zero.");
        }

        var phi = baseGeometry.PhiRadians;
        var sinPhi = Math.Sin(phi);
        var cosPhi = Math.Cos(phi);
        var tanPhi = Math.Tan(phi);
        // The shapes below divide by both sine and cosine, so a flat or plumb pitch is rejected
        // instead of yielding infinite coordinates.
        if (Math.Min(Math.Abs(sinPhi), Math.Abs(cosPhi)) <= Epsilon)
        {
            throw new CommonTrussCalculationException("The selected pitch cannot produce structural outlookers.");
        }

        var outlookerDepth = layout.OutlookerDepthInches;
        var outlookerOffset = layout.VerticalOffsetInches;
        var topChordDepth = parameters.TopChordDepthInches;
        var bottomChordDepth = parameters.BottomChordDepthInches;
        // Half the web depth is the half-width of the king post and of each stud about its centre
        // line.
        var webHalfDepth = parameters.WebDepthInches * 0.5;
        var span = baseGeometry.SpanInches;
        var peakX = baseGeometry.PeakXInches;
        var peakZ = baseGeometry.PeakZInches;
        var bottomTop = baseGeometry.BottomChordTopInches;

        // This is the plumb height of the chord's top edge at the peak, since depth measured
        // square to the slope becomes depth/cos vertically; at a 5/12 pitch (cos = 12/13), a
        // 3.5-inch chord gives about 3.79 inches.
        var verticalPeakZ = peakZ + topChordDepth / cosPhi;

        var baseLeftTop = baseGeometry.Member("TCL");
        var baseRightTop = baseGeometry.Member("TCR");
        var baseBottom = baseGeometry.Member("BC");
        // Only corner points 0 and 3 of each base top chord are reused, so exactly four points are
        // required.
        if (baseLeftTop.Points.Count != 4 || baseRightTop.Points.Count != 4)
        {
            throw new CommonTrussCalculationException("Structural outlookers require four-point base gable top chords.");
        }

        // Both slider values are absolute X positions from the left end; the right side takes its
        // pitch height from span - X.
        var leftSlider = layout.GableSliderLeftInches;
        var rightSlider = layout.GableSliderRightInches;
        var leftNominalX = leftSlider;
        // This is the top-edge height at the left slider: the pitch-line height plus the plumb
        // chord depth.
        var leftOuterTopZ = leftNominalX * tanPhi + topChordDepth / cosPhi;
        // Stepping from that top point square to the slope by the chord depth, along (sin, -cos),
        // lands on the pitch line z = x·tan; this gives the inner corner of a square cut.
        var leftInteriorX = leftNominalX + topChordDepth * sinPhi;
        var leftInteriorZ = leftInteriorX * tanPhi;
        var rightNominalX = rightSlider;
        // This mirrors the left side, with heights measured back from the span end and the
        // square-cut offset subtracted from X.
        var rightOuterTopZ = (span - rightNominalX) * tanPhi + topChordDepth / cosPhi;
        var rightInteriorX = rightNominalX - topChordDepth * sinPhi;
        var rightInteriorZ = (span - rightInteriorX) * tanPhi;

        // The kept piece runs from the base chord's first corner to the square cut at the slider,
        // then back to the base chord's last corner.
        var topLeftBase = Profile(
            "TCL1",
            phi,
            baseLeftTop.Points[0],
            new CommonTrussPoint2(leftInteriorX, leftInteriorZ),
            new CommonTrussPoint2(leftNominalX, leftOuterTopZ),
            baseLeftTop.Points[3]);
        // Mirrored, with a negative grain angle.
        var topRightBase = Profile(
            "TCR1",
            -phi,
            baseRightTop.Points[0],
            new CommonTrussPoint2(rightInteriorX, rightInteriorZ),
            new CommonTrussPoint2(rightNominalX, rightOuterTopZ),
            baseRightTop.Points[3]);

        CommonTrussMemberProfile topLeftOutlooker;
        CommonTrussMemberProfile topRightOutlooker;
        // These defaults serve the horizontal orientation: the stud field starts inside the scarf,
        // and studs outboard of each slider get no bearing drop. The vertical branch overrides
        // them.
        double outlookerExtension = baseGeometry.ScarfTotalInches;
        double outlookerBearingStart = leftSlider;
        double outlookerBearingEnd = rightSlider;
        // The slider drop stays zero and its bounds stay null unless a horizontal layout meets a
        // slider heel.
        double sliderDepthZ = 0;
        double? sliderStartX = null;
        double? sliderEndX = null;
        if (layout.Orientation == "HORIZONTAL")
        {
            // The outlooker lies below the kept piece, offset square to the slope by the outlooker
            // depth, and runs to a plumb cut at the peak lowered by the vertical offset.
            topLeftOutlooker = Profile(
                "TCL2",
                phi,
                new CommonTrussPoint2(leftInteriorX + outlookerDepth * sinPhi, leftInteriorZ - outlookerDepth * cosPhi),
                new CommonTrussPoint2(peakX, peakZ - outlookerOffset),
                new CommonTrussPoint2(peakX, verticalPeakZ - outlookerOffset),
                new CommonTrussPoint2(leftNominalX + outlookerDepth * sinPhi, leftOuterTopZ - outlookerDepth * cosPhi));
            topRightOutlooker = Profile(
                "TCR2",
                -phi,
                new CommonTrussPoint2(rightInteriorX - outlookerDepth * sinPhi, rightInteriorZ - outlookerDepth * cosPhi),
                new CommonTrussPoint2(peakX, peakZ - outlookerOffset),
                new CommonTrussPoint2(peakX, verticalPeakZ - outlookerOffset),
                new CommonTrussPoint2(rightNominalX - outlookerDepth * sinPhi, rightOuterTopZ - outlookerDepth * cosPhi));
            // With a slider heel here, studs outboard of the square-cut inner corners are
            // shortened by the slider depth.
            if (heelPlan.HeelType is "SLIDER_2X4" or "SLIDER_2X6")
            {
                // Converts the slider depth, measured square to the chord, into a plumb drop; a
                // null depth counts as zero.
                sliderDepthZ = heelPlan.SliderDepthInches.GetValueOrDefault() / cosPhi;
                sliderStartX = leftInteriorX;
                sliderEndX = rightInteriorX;
            }
        }
        else if (layout.Orientation == "VERTICAL")
        {
            // Adds the chord's level width, depth/sin, so studs stay clear of the outlooker foot;
            // at a 5/12 pitch, a 3.5-inch chord adds 9.1 inches.
            outlookerExtension = baseGeometry.ScarfTotalInches + topChordDepth / sinPhi;
            // With bounds of 0 and 100000, every stud at X from 0 to 100000 gets the offset drop
            // on both sides.
            outlookerBearingStart = 0;
            outlookerBearingEnd = 100000;
            CommonTrussPoint2 topLeftInteriorStart;
            CommonTrussPoint2 topLeftInteriorEnd;
            CommonTrussPoint2 topRightInteriorStart;
            CommonTrussPoint2 topRightInteriorEnd;
            // Each heel case sets where the outlooker foot meets the heel, on the bottom chord top
            // except for the VERTICAL heel.
            switch (heelPlan.HeelType)
            {
                case "STANDARD":
                    // The foot spans the chord's level width just inside the scarf.
                    var scarf = baseGeometry.ScarfTotalInches;
                    topLeftInteriorStart = new CommonTrussPoint2(scarf + topChordDepth / sinPhi, bottomTop);
                    topLeftInteriorEnd = new CommonTrussPoint2(scarf, bottomTop);
                    topRightInteriorStart = new CommonTrussPoint2(span - scarf - topChordDepth / sinPhi, bottomTop);
                    topRightInteriorEnd = new CommonTrussPoint2(span - scarf, bottomTop);
                    break;
                case "WEDGE":
                    // The left foot starts at the X of the base bottom chord's last point,
                    // mirrored about the span for the right.
                    var wedgeX = baseBottom.Points[^1].X;
                    topLeftInteriorStart = new CommonTrussPoint2(wedgeX + topChordDepth / sinPhi, bottomTop);
                    topLeftInteriorEnd = new CommonTrussPoint2(wedgeX, bottomTop);
                    topRightInteriorStart = new CommonTrussPoint2(span - wedgeX - topChordDepth / sinPhi, bottomTop);
                    topRightInteriorEnd = new CommonTrussPoint2(span - wedgeX, bottomTop);
                    break;
                case "SLIDER_2X4":
                case "SLIDER_2X6":
                    // This foot length along the bottom chord top comes from the chord depth and
                    // the part of the butt cut beyond the bottom chord depth; the foot starts at X
                    // = 0.
                    var sliderX = (topChordDepth - cosPhi * (heelPlan.ButtCutInches - bottomChordDepth)) / sinPhi;
                    topLeftInteriorStart = new CommonTrussPoint2(0, bottomTop);
                    topLeftInteriorEnd = new CommonTrussPoint2(sliderX, bottomTop);
                    topRightInteriorStart = new CommonTrussPoint2(span, bottomTop);
                    topRightInteriorEnd = new CommonTrussPoint2(span - sliderX, bottomTop);
                    // Slider shortening of studs applies only to the horizontal orientation.
                    sliderDepthZ = 0;
                    break;
                case "VERTICAL":
                    // The foot is a plumb edge at the span end, reaching down from the pitch line
                    // by the plumb chord depth.
                    topLeftInteriorStart = new CommonTrussPoint2(0, -topChordDepth / cosPhi);
                    topLeftInteriorEnd = new CommonTrussPoint2(0, 0);
                    topRightInteriorStart = new CommonTrussPoint2(span, -topChordDepth / cosPhi);
                    topRightInteriorEnd = new CommonTrussPoint2(span, 0);
                    break;
                // An unknown heel type fails here, only once the layout is active and oriented
                // VERTICAL.
                default:
                    throw new CommonTrussCalculationException(
                        "Unsupported structural-outlooker heel type: " + heelPlan.HeelType + ".");
            }

            if (heelPlan.HeelType is "SLIDER_2X4" or "SLIDER_2X6")
            {
                // Slider heels get a five-point outlooker that closes back to the heel corner at
                // (0, 0) or (span, 0).
                topLeftOutlooker = Profile(
                    "TCL2",
                    phi,
                    topLeftInteriorStart,
                    topLeftInteriorEnd,
                    new CommonTrussPoint2(peakX, peakZ - outlookerOffset),
                    new CommonTrussPoint2(peakX, verticalPeakZ - outlookerOffset),
                    new CommonTrussPoint2(0, 0));
                topRightOutlooker = Profile(
                    "TCR2",
                    -phi,
                    topRightInteriorStart,
                    topRightInteriorEnd,
                    new CommonTrussPoint2(peakX, peakZ - outlookerOffset),
                    new CommonTrussPoint2(peakX, verticalPeakZ - outlookerOffset),
                    new CommonTrussPoint2(span, 0));
            }
            else
            {
                // Other heels give four points: the foot start, the lowered peak cut, then the
                // foot end.
                topLeftOutlooker = Profile(
                    "TCL2",
                    phi,
                    topLeftInteriorStart,
                    new CommonTrussPoint2(peakX, peakZ - outlookerOffset),
                    new CommonTrussPoint2(peakX, verticalPeakZ - outlookerOffset),
                    topLeftInteriorEnd);
                topRightOutlooker = Profile(
                    "TCR2",
                    -phi,
                    topRightInteriorStart,
                    new CommonTrussPoint2(peakX, peakZ - outlookerOffset),
                    new CommonTrussPoint2(peakX, verticalPeakZ - outlookerOffset),
                    topRightInteriorEnd);
            }
        }
        else
        {
            // Only these two exact ordinal strings are accepted.
            throw new CommonTrussCalculationException("Structural outlooker orientation must be HORIZONTAL or VERTICAL.");
        }

        // The shoulders sit where the lowered chord undersides cross the post faces,
        // webHalfDepth·tan below the lowered apex.
        var kingPostShoulderZ = peakZ - webHalfDepth * tanPhi - outlookerOffset;
        // This replaces the base king post with a pointed post running from the bottom chord top
        // to the lowered peak.
        var kingPost = Profile(
            "KP",
            Math.PI / 2,
            new CommonTrussPoint2(peakX + webHalfDepth, bottomTop),
            new CommonTrussPoint2(peakX + webHalfDepth, kingPostShoulderZ),
            new CommonTrussPoint2(peakX, peakZ - outlookerOffset),
            new CommonTrussPoint2(peakX - webHalfDepth, kingPostShoulderZ),
            new CommonTrussPoint2(peakX - webHalfDepth, bottomTop));

        // Rebuilt members and old studs are dropped; everything else is kept by reference.
        var members = new List<CommonTrussMemberProfile>();
        foreach (var member in baseGeometry.Members)
        {
            if (member.Name is "BC" or "TCL" or "TCR" or "KP" || IsStud(member.Name))
            {
                continue;
            }

            // The `or` pattern applies to the name only, so both VERTICAL conditions must hold.
            if (heelPlan.HeelType == "VERTICAL"
                && layout.Orientation == "VERTICAL"
                && member.Name is "HWL" or "HWR")
            {
                // Copies the points so the base member stays unchanged; only the first and last
                // points are lowered by the offset.
                var points = member.Points.ToArray();
                points[0] = new CommonTrussPoint2(points[0].X, points[0].Z - outlookerOffset);
                points[^1] = new CommonTrussPoint2(points[^1].X, points[^1].Z - outlookerOffset);
                members.Add(Profile(member.Name, member.GrainAngleRadians, points));
            }
            else
            {
                members.Add(member);
            }
        }

        // Studs are regenerated outward from the peak one spacing at a time, left side first.
        var studs = new List<CommonTrussMemberProfile>();
        var studSpacing = parameters.GableStudSpacingInches;
        // For example, with peakX 120, extension 10, spacing 24 and webHalfDepth 1.75, the
        // clearance is 25.75. The run then goes 110, 86, 62, 38, 14, placing left studs at 96, 72,
        // 48 and 24.
        var remainingSpanX = peakX - outlookerExtension;
        var nextStudX = peakX - studSpacing;
        var outerClearance = studSpacing + webHalfDepth;
        var studIndex = 1;
        while (remainingSpanX > outerClearance)
        {
            // A horizontal layout leaves studs outboard of the left slider at full height; a
            // vertical one lowers studs at non-negative X.
            var bearingDrop = nextStudX < outlookerBearingStart ? 0 : outlookerOffset;
            var sliderDrop = sliderStartX.HasValue && nextStudX < sliderStartX.Value ? sliderDepthZ : 0;
            // The stud top follows the pitch line, rising by webHalfDepth·tan on the peak side.
            var pitchLineZ = nextStudX * tanPhi;
            // Corners run bottom-left, bottom-right, top-right, top-left, and numbering continues
            // across both sides.
            studs.Add(Profile(
                $"ST{studIndex}",
                Math.PI / 2,
                new CommonTrussPoint2(nextStudX - webHalfDepth, bottomTop),
                new CommonTrussPoint2(nextStudX + webHalfDepth, bottomTop),
                new CommonTrussPoint2(nextStudX + webHalfDepth, pitchLineZ + webHalfDepth * tanPhi - bearingDrop - sliderDrop),
                new CommonTrussPoint2(nextStudX - webHalfDepth, pitchLineZ - webHalfDepth * tanPhi - bearingDrop - sliderDrop)));
            remainingSpanX -= studSpacing;
            nextStudX -= studSpacing;
            studIndex++;
        }

        // The right side restarts from the same run, so it gets as many studs as the left,
        // mirrored about peakX.
        remainingSpanX = peakX - outlookerExtension;
        nextStudX = peakX + studSpacing;
        while (remainingSpanX > outerClearance)
        {
            var bearingDrop = nextStudX > outlookerBearingEnd ? 0 : outlookerOffset;
            var sliderDrop = sliderEndX.HasValue && nextStudX > sliderEndX.Value ? sliderDepthZ : 0;
            // Height is measured from the right end, so the top slopes down toward the right.
            var pitchLineZ = (span - nextStudX) * tanPhi;
            studs.Add(Profile(
                $"ST{studIndex}",
                Math.PI / 2,
                new CommonTrussPoint2(nextStudX - webHalfDepth, bottomTop),
                new CommonTrussPoint2(nextStudX + webHalfDepth, bottomTop),
                new CommonTrussPoint2(nextStudX + webHalfDepth, pitchLineZ - webHalfDepth * tanPhi - bearingDrop - sliderDrop),
                new CommonTrussPoint2(nextStudX - webHalfDepth, pitchLineZ + webHalfDepth * tanPhi - bearingDrop - sliderDrop)));
            remainingSpanX -= studSpacing;
            nextStudX += studSpacing;
            studIndex++;
        }

        // The first six entries keep a fixed order: bottom chord, left kept piece, left outlooker,
        // right kept piece, right outlooker, king post.
        var all = new List<CommonTrussMemberProfile>(6 + members.Count + studs.Count)
        {
            baseBottom,
            topLeftBase,
            topLeftOutlooker,
            topRightBase,
            topRightOutlooker,
            kingPost,
        };
        all.AddRange(members);
        all.AddRange(studs);

        // Every scalar field is copied unchanged; only the member list differs from the input.
        return new CommonTrussGableGeometry
        {
            HeelType = baseGeometry.HeelType,
            SpanInches = baseGeometry.SpanInches,
            PhiRadians = baseGeometry.PhiRadians,
            ScarfTotalInches = baseGeometry.ScarfTotalInches,
            BottomChordTopInches = baseGeometry.BottomChordTopInches,
            HeelHeightInches = baseGeometry.HeelHeightInches,
            PeakXInches = baseGeometry.PeakXInches,
            PeakZInches = baseGeometry.PeakZInches,
            Members = all,
        };
    }

    /// <summary>
    /// True only for "ST" followed by text int.TryParse accepts, such as "ST12"; "ST" alone or
    /// "STX" do not count as studs.
    /// </summary>
    private static bool IsStud(string name)
    {
        return name.StartsWith("ST", StringComparison.Ordinal)
            && int.TryParse(name.AsSpan(2), out _);
    }

    /// <summary>
    /// Lets callers list any number of corner points inline.
    /// </summary>
    private static CommonTrussMemberProfile Profile(
        string name,
        double grainAngleRadians,
        params CommonTrussPoint2[] points)
    {
        return new CommonTrussMemberProfile(name, grainAngleRadians, points);
    }
}
