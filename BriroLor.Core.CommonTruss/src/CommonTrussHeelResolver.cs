/*
 * Chooses the heel detail for a common (Fink) truss from pitch, chord depths and the raised-heel
 * choice, and returns it as a CommonTrussHeelPlan along with the heights it was judged against.
 * Resolve validates the inputs and derives a standard heel height and three height limits from the
 * slope's cosine and tangent. A "NO" raised heel always yields a standard plan. A "YES" heel is
 * tested against the wedge, 2x4 slider and 2x6 slider limits in that order, and the first limit
 * not exceeded wins; a height above all three is vertical.
 */
namespace BriroLor.Core.CommonTruss;

public sealed class CommonTrussHeelPlan
{
    public required string HeelType { get; init; }
    public required double HeelHeightInches { get; init; }
    public required double ButtCutInches { get; init; }
    public required double StandardHeightInches { get; init; }
    public required double WedgeLimitInches { get; init; }
    public required double Slider2x4LimitInches { get; init; }
    public required double Slider2x6LimitInches { get; init; }
    /// <summary>
    /// Set only for WEDGE plans; SliderDepthInches is set only for the two slider plans, and both
    /// stay null for STANDARD and VERTICAL.
    /// </summary>
    public double? WedgeDepthInches { get; init; }
    public double? SliderDepthInches { get; init; }
}

public static class CommonTrussHeelResolver
{
    private const double StandardButtCutInches = 0.25;
    private const double ScarfMinimumInches = 4;
    private const double Slider2x4DepthInches = 3.5;
    private const double Slider2x6DepthInches = 5.5;

    public static CommonTrussHeelPlan Resolve(CommonTrussParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        CommonTrussTypeGuard.RequireSupported(parameters, "Common heel resolver");

        ValidatePositive(parameters.PitchX12, nameof(parameters.PitchX12));
        ValidatePositive(parameters.TopChordDepthInches, nameof(parameters.TopChordDepthInches));
        ValidatePositive(parameters.BottomChordDepthInches, nameof(parameters.BottomChordDepthInches));

        // Pitch is rise per 12 of run: 6/12 gives atan(0.5) ≈ 26.57°, cosine ≈ 0.894, so a 3.5 in.
        // top chord spans 3.5 / 0.894 ≈ 3.91 in. vertically.
        var angle = Math.Atan(parameters.PitchX12 / 12.0);
        var cosine = Math.Cos(angle);
        var tangent = Math.Tan(angle);
        // Every limit below divides by the cosine, so a near-zero or non-finite value is rejected
        // here before it can produce infinite heights.
        if (!double.IsFinite(cosine) || Math.Abs(cosine) <= 1e-9 || !double.IsFinite(tangent) || Math.Abs(tangent) <= 1e-9)
        {
            throw new CommonTrussCalculationException("The selected pitch cannot produce a valid Fink heel.");
        }

        // Continuing the 6/12 example, 3.91 + 0.25 ≈ 4.16 in.
        var standardHeight = parameters.TopChordDepthInches / cosine + StandardButtCutInches;
        var wedgeLimit = parameters.TopChordDepthInches / cosine + parameters.BottomChordDepthInches;
        // Adds the slider's vertical depth and the bottom chord, then subtracts the rise over the
        // 4 in. minimum scarf length.
        var slider2x4Limit = parameters.TopChordDepthInches / cosine + Slider2x4DepthInches / cosine - tangent * ScarfMinimumInches + parameters.BottomChordDepthInches;
        var slider2x6Limit = parameters.TopChordDepthInches / cosine + Slider2x6DepthInches / cosine - tangent * ScarfMinimumInches + parameters.BottomChordDepthInches;

        // Any value other than YES or NO, including null, falls through to the exception below.
        if (string.Equals(parameters.RaisedHeel, "NO", StringComparison.OrdinalIgnoreCase))
        {
            return new CommonTrussHeelPlan
            {
                HeelType = "STANDARD",
                HeelHeightInches = standardHeight,
                ButtCutInches = StandardButtCutInches,
                StandardHeightInches = standardHeight,
                WedgeLimitInches = wedgeLimit,
                Slider2x4LimitInches = slider2x4Limit,
                Slider2x6LimitInches = slider2x6Limit
            };
        }

        if (!string.Equals(parameters.RaisedHeel, "YES", StringComparison.OrdinalIgnoreCase))
        {
            throw new CommonTrussCalculationException("Raised Heel must be YES or NO.");
        }

        ValidatePositive(parameters.HeelHeightInches, nameof(parameters.HeelHeightInches));
        // The comparison is strict, so a height equal to the standard height is rejected rather
        // than treated as standard.
        if (parameters.HeelHeightInches <= standardHeight)
        {
            throw new CommonTrussCalculationException($"Entered heel height must be greater than the standard heel height ({standardHeight:0.####} in.).");
        }

        // Everything above the top chord's vertical depth counts as the butt cut.
        var buttCut = parameters.HeelHeightInches - parameters.TopChordDepthInches / cosine;

        CommonTrussHeelPlan Plan(string heelType, double? wedgeDepth, double? sliderDepth)
        {
            return new CommonTrussHeelPlan
            {
                HeelType = heelType,
                HeelHeightInches = parameters.HeelHeightInches,
                ButtCutInches = buttCut,
                StandardHeightInches = standardHeight,
                WedgeLimitInches = wedgeLimit,
                Slider2x4LimitInches = slider2x4Limit,
                Slider2x6LimitInches = slider2x6Limit,
                WedgeDepthInches = wedgeDepth,
                SliderDepthInches = sliderDepth
            };
        }

        // A height exactly equal to a limit takes the type being tested.
        if (parameters.HeelHeightInches <= wedgeLimit)
        {
            // Uses the deeper 5.5 in. wedge only when the butt cut exceeds half the bottom chord
            // depth and the slope is steeper than 30°.
            var wedgeDepth = buttCut > parameters.BottomChordDepthInches * 0.5 && angle * 180.0 / Math.PI > 30.0
                ? Slider2x6DepthInches
                : Slider2x4DepthInches;
            return Plan("WEDGE", wedgeDepth, null);
        }

        if (parameters.HeelHeightInches <= slider2x4Limit)
        {
            return Plan("SLIDER_2X4", null, Slider2x4DepthInches);
        }

        if (parameters.HeelHeightInches <= slider2x6Limit)
        {
            return Plan("SLIDER_2X6", null, Slider2x6DepthInches);
        }

        // Reached only when the height exceeds all three limits.
        return Plan("VERTICAL", null, null);
    }

    private static void ValidatePositive(double value, string name)
    {
        // Rejects NaN and infinities as well as zero and negatives.
        if (!double.IsFinite(value) || value <= 0)
        {
            throw new CommonTrussCalculationException($"{name} must be a finite value greater than zero.");
        }
    }
}
