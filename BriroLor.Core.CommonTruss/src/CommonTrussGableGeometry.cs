/*
 * Builds the framing for a gable end of a common or Fink truss. Each public Calculate overload
 * unpacks one geometry type into CalculateCore. CalculateCore copies the bottom chord, both top
 * chords and any heel members from the truss's normal members. It then adds a king post at the
 * peak and vertical studs stepping outward from the peak at the gable stud spacing. Studs past the
 * slider limits are lowered by a vertical offset that only the slider cases make nonzero.
 */
namespace BriroLor.Core.CommonTruss;

public sealed class CommonTrussGableGeometry
{
    public required string HeelType { get; init; }
    public required double SpanInches { get; init; }
    public required double PhiRadians { get; init; }
    public required double ScarfTotalInches { get; init; }
    public required double BottomChordTopInches { get; init; }
    public required double HeelHeightInches { get; init; }
    public required double PeakXInches { get; init; }
    public required double PeakZInches { get; init; }
    /// <summary>
    /// Ordered as BC, TCL, TCR, KP, then heel members, then left studs ST1..STn, then right studs
    /// continuing the same numbering.
    /// </summary>
    public required IReadOnlyList<CommonTrussMemberProfile> Members { get; init; }

    /// <summary>
    /// The name match is ordinal and case-sensitive; Enumerable.First throws
    /// InvalidOperationException when no member has this name.
    /// </summary>
    public CommonTrussMemberProfile Member(string name) =>
        Members.First(member => string.Equals(member.Name, name, StringComparison.Ordinal));
}

public static class CommonTrussGableCalculator
{
    public static CommonTrussGableGeometry Calculate(
        CommonTrussOuterGeometry geometry,
        CommonTrussParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(geometry);
        // An unrecognised heel type adds no heel members, but its string is still carried into the
        // result's HeelType.
        var heelMemberNames = geometry.HeelType switch
        {
            "WEDGE" => new[] { "WDGL", "WDGR" },
            "SLIDER_2X4" or "SLIDER_2X6" => new[] { "SLDRL", "SLDRR" },
            "VERTICAL" => new[] { "HWL", "HWR" },
            _ => Array.Empty<string>()
        };
        // Converts a depth measured square to the sloped chord into a vertical drop; for a 6/12
        // pitch (cos phi about 0.894) a 3.5 in depth gives about 3.91 in.
        var sliderOffset = geometry.HeelType is "SLIDER_2X4" or "SLIDER_2X6"
            ? geometry.SliderDepthInches / Math.Cos(geometry.PhiRadians)
            : 0;
        return CalculateCore(
            geometry.HeelType,
            geometry.SpanInches,
            geometry.PhiRadians,
            geometry.ScarfTotalInches,
            geometry.BottomChordTopInches,
            geometry.HeelHeightInches,
            geometry.PeakXInches,
            geometry.PeakZInches,
            geometry.Members,
            parameters,
            heelMemberNames,
            sliderOffset,
            geometry.SliderX5Inches,
            geometry.SliderX5RightInches);
    }

    public static CommonTrussGableGeometry Calculate(
        FinkStandardGeometry geometry,
        CommonTrussParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(geometry);
        // The infinite limits make both stud offset tests false, so no stud is lowered here.
        return CalculateCore(
            "STANDARD",
            geometry.SpanInches,
            geometry.PhiRadians,
            geometry.ScarfTotalInches,
            geometry.Y7Inches,
            geometry.HeelHeightInches,
            geometry.X3Inches,
            geometry.Y3Inches,
            geometry.NormalMembers,
            parameters,
            Array.Empty<string>(),
            0,
            double.NegativeInfinity,
            double.PositiveInfinity);
    }

    public static CommonTrussGableGeometry Calculate(
        FinkWedgeGeometry geometry,
        CommonTrussParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(geometry);
        return CalculateCore(
            "WEDGE",
            geometry.SpanInches,
            geometry.PhiRadians,
            geometry.ScarfTotalInches,
            geometry.Y7Inches,
            geometry.HeelHeightInches,
            geometry.X3Inches,
            geometry.Y3Inches,
            geometry.NormalMembers,
            parameters,
            ["WDGL", "WDGR"],
            0,
            double.NegativeInfinity,
            double.PositiveInfinity);
    }

    public static CommonTrussGableGeometry Calculate(
        FinkSliderGeometry geometry,
        CommonTrussParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(geometry);
        // Computed for every slider geometry, regardless of which slider HeelType it reports.
        var sliderOffset = geometry.SliderDepthInches / Math.Cos(geometry.PhiRadians);
        return CalculateCore(
            geometry.HeelType,
            geometry.SpanInches,
            geometry.PhiRadians,
            geometry.ScarfTotalInches,
            geometry.Y7Inches,
            geometry.HeelHeightInches,
            geometry.X3Inches,
            geometry.Y3Inches,
            geometry.NormalMembers,
            parameters,
            ["SLDRL", "SLDRR"],
            sliderOffset,
            geometry.SliderX5Inches,
            geometry.SliderX5RightInches);
    }

    public static CommonTrussGableGeometry Calculate(
        FinkVerticalGeometry geometry,
        CommonTrussParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(geometry);
        return CalculateCore(
            "VERTICAL",
            geometry.SpanInches,
            geometry.PhiRadians,
            geometry.ScarfTotalInches,
            geometry.Y7Inches,
            geometry.HeelHeightInches,
            geometry.X3Inches,
            geometry.Y3Inches,
            geometry.NormalMembers,
            parameters,
            ["HWL", "HWR"],
            0,
            double.NegativeInfinity,
            double.PositiveInfinity);
    }

    private static CommonTrussGableGeometry CalculateCore(
        string heelType,
        double span,
        double phi,
        double scarfTotal,
        double bottomChordTop,
        double heelHeight,
        double peakX,
        double peakZ,
        IReadOnlyList<CommonTrussMemberProfile> normalMembers,
        CommonTrussParameters parameters,
        IReadOnlyList<string> heelMemberNames,
        double sliderVerticalOffset,
        double sliderLeftLimit,
        double sliderRightLimit)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        // Any value other than NO, ignoring case, stops the calculation before any member is
        // built.
        if (!string.Equals(parameters.AdvancedRoofOptions, "NO", StringComparison.OrdinalIgnoreCase))
        {
            throw new CommonTrussCalculationException("Common/Fink gable framing requires Advanced Roof Options = NO.");
        }

        // The stud loops step by this spacing; zero, a negative value, NaN or infinity would keep
        // them from progressing toward the stop condition.
        if (!double.IsFinite(parameters.GableStudSpacingInches)
            || parameters.GableStudSpacingInches <= 0)
        {
            throw new CommonTrussCalculationException("Gable stud spacing must be greater than zero.");
        }

        var members = new List<CommonTrussMemberProfile>();
        var half = parameters.WebDepthInches / 2;
        var tan = Math.Tan(phi);
        // Existing throws if the normal members lack BC, TCL or TCR.
        members.Add(Existing(normalMembers, "BC"));
        members.Add(Existing(normalMembers, "TCL"));
        members.Add(Existing(normalMembers, "TCR"));

        // Height of the sloped top edges at half a web depth either side of the peak; with a 3.5
        // in web and tan 0.5 this is peakZ - 0.875.
        var ridgeZ = peakZ - (half * tan);
        // The five corners run bottom-right, top-right, peak, top-left, bottom-left, so the king
        // post closes to a point at the peak.
        members.Add(Profile("KP", Math.PI / 2,
            (peakX + half, bottomChordTop), (peakX + half, ridgeZ),
            (peakX, peakZ), (peakX - half, ridgeZ), (peakX - half, bottomChordTop)));

        // A heel name missing from the normal members makes Existing throw.
        foreach (var heelName in heelMemberNames)
        {
            members.Add(Existing(normalMembers, heelName));
        }

        var spacing = parameters.GableStudSpacingInches;
        var minLengthX = peakX - scarfTotal;
        var studX = peakX - spacing;
        // The last stud must keep at least one spacing plus half a web depth of clearance.
        // Example: peakX 120, scarfTotal 10, spacing 16 gives 110, 94, 78, 62, 46 and 30, so there
        // are six studs per side.
        var minPointX = spacing + half;
        var index = 1;
        // Both loops run the same number of times: each step lowers minLengthX by one spacing
        // until it is no longer above spacing + half web depth. The stud count per side therefore
        // depends only on peakX - scarfTotal, not on studX.
        while (minLengthX > minPointX)
        {
            // The stud's top is cut to the slope through z = 0 at x = 0. In the example above with
            // tan 0.5, the first stud at x 104 has top corners at (102.25, 51.125) and (105.75,
            // 52.875).
            var centerZ = studX * tan;
            // Only studs left of the slider limit drop by the slider offset; the others reach the
            // full slope.
            var offset = studX < sliderLeftLimit ? sliderVerticalOffset : 0;
            members.Add(Profile($"ST{index}", Math.PI / 2,
                (studX - half, bottomChordTop),
                (studX + half, bottomChordTop),
                (studX + half, centerZ + (half * tan) - offset),
                (studX - half, centerZ - (half * tan) - offset)));
            minLengthX -= spacing;
            studX -= spacing;
            index++;
        }

        // Reset so the right side gets the same stud count; index is not reset, so right studs
        // continue the numbering.
        minLengthX = peakX - scarfTotal;
        studX = peakX + spacing;
        while (minLengthX > minPointX)
        {
            // Right-side heights are measured from the far end, (span - studX) * tan. With a 12 in
            // spacing, the first right stud sits at peakX + 12 and its centre height is (span -
            // peakX - 12) * tan.
            var centerZ = (span - studX) * tan;
            // Mirrors the left test: studs right of the right slider limit are lowered.
            var offset = studX > sliderRightLimit ? sliderVerticalOffset : 0;
            // The top corners swap their half*tan signs compared with the left side because the
            // right slope descends toward the span end.
            members.Add(Profile($"ST{index}", Math.PI / 2,
                (studX - half, bottomChordTop),
                (studX + half, bottomChordTop),
                (studX + half, centerZ - (half * tan) - offset),
                (studX - half, centerZ + (half * tan) - offset)));
            minLengthX -= spacing;
            studX += spacing;
            index++;
        }

        // The member list is handed over directly as the Members collection.
        return new CommonTrussGableGeometry
        {
            HeelType = heelType,
            SpanInches = span,
            PhiRadians = phi,
            ScarfTotalInches = scarfTotal,
            BottomChordTopInches = bottomChordTop,
            HeelHeightInches = heelHeight,
            PeakXInches = peakX,
            PeakZInches = peakZ,
            Members = members
        };
    }

    /// <summary>
    /// Returns the first profile whose name matches exactly; throws InvalidOperationException when
    /// none matches.
    /// </summary>
    private static CommonTrussMemberProfile Existing(
        IReadOnlyList<CommonTrussMemberProfile> members, string name) =>
        members.First(member => string.Equals(member.Name, name, StringComparison.Ordinal));

    /// <summary>
    /// Copies each (X, Z) pair into a new CommonTrussPoint2, keeping the given order; every caller
    /// here passes a grain angle of pi/2.
    /// </summary>
    private static CommonTrussMemberProfile Profile(
        string name,
        double grainAngleRadians,
        params (double X, double Z)[] points) =>
        new(name, grainAngleRadians,
            points.Select(point => new CommonTrussPoint2(point.X, point.Z)).ToArray());
}
