/*
 * Places structural outlookers on a Common truss by turning the roof envelope and framing options
 * into a left and a right gable factor and slider position. Calculate returns the Disabled layout
 * unless all three switches are on. It then validates its inputs, takes the lumber section from
 * OutlookerDimensions and sets each side's factor from a half-up rounding of the scaled overhang.
 */
namespace BriroLor.Core.CommonTruss;

/// <summary>
/// Calculates the Ruby Advanced Common structural-outlooker placement.
/// </summary>
public static class CommonTrussStructuralOutlookerLayoutCalculator
{
    /// <summary>
    /// Below this size the envelope's cosine counts as zero, which keeps the vertical-offset
    /// division finite.
    /// </summary>
    private const double Epsilon = 1.0e-9;

    public static CommonTrussStructuralOutlookerLayout Calculate(
        CommonTrussParameters parameters,
        CommonTrussRoofEnvelopeResult envelope,
        CommonTrussEaveGableFramingOptions options)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(options);

        // Because this return comes before validation, a disabled layout never throws on bad
        // spacing, pitch or truss type.
        if (!options.AdvancedEnabled || !options.OutlookerEnabled || !options.StructuralOutlookers)
        {
            return CommonTrussStructuralOutlookerLayout.Disabled;
        }

        CommonTrussTypeGuard.RequireSupported(parameters, "Common structural-outlooker layout");
        if (!envelope.AdvancedEnabled)
        {
            throw new CommonTrussCalculationException(
                "Structural outlookers require an Advanced Common roof envelope.");
        }
        if (!double.IsFinite(options.OutlookerSpacingInches) ||
            options.OutlookerSpacingInches <= 0.0)
        {
            throw new CommonTrussCalculationException(
                "Outlooker spacing must be greater than zero.");
        }

        var sizing = OutlookerDimensions(options);
        double outlookerWidth = sizing.Width;
        double outlookerDepth = sizing.Depth;

        double cosPhi = envelope.CosPhi;
        // Every along-slope step is scaled into X by this cosine, and the depth is divided by it.
        if (!double.IsFinite(cosPhi) || Math.Abs(cosPhi) <= Epsilon)
        {
            throw new CommonTrussCalculationException(
                "The selected pitch cannot produce structural outlookers.");
        }

        double spacing = options.OutlookerSpacingInches;
        // Example: a 12 in overhang at 24 in spacing gives 0.625, which rounds to 1, plus one is
        // 2. The slider is then the left edge, minus half the width, plus 2 spacings, all times
        // the cosine.
        int leftFactor = RubyRoundPositive(parameters.OverhangLeftInches * 1.25 / spacing) + 1;
        double leftSlider = envelope.LeftEffectiveRoofEdge.X -
            0.5 * outlookerWidth * cosPhi + leftFactor * spacing * cosPhi;

        // A slider nearer X = 0 than half the overhang is corrected once: the gap in spacings is
        // rounded, added to the factor and the slider recomputed, with no second check.
        if (leftSlider < 0.5 * parameters.OverhangLeftInches)
        {
            double shortage = (parameters.OverhangLeftInches - leftSlider) / spacing;
            leftFactor += RubyRoundPositive(shortage);
            leftSlider = envelope.LeftEffectiveRoofEdge.X -
                0.5 * outlookerWidth * cosPhi + leftFactor * spacing * cosPhi;
        }

        int rightFactor = RubyRoundPositive(parameters.OverhangRightInches * 1.25 / spacing) + 1;
        double rightSlider = envelope.RightEffectiveRoofEdge.X +
            0.5 * outlookerWidth * cosPhi - rightFactor * spacing * cosPhi;

        // Mirrors the left check, measuring the slider's distance from the span end instead of
        // from zero.
        if (parameters.SpanInches - rightSlider < 0.5 * parameters.OverhangRightInches)
        {
            double shortage = (parameters.OverhangRightInches -
                (parameters.SpanInches - rightSlider)) / spacing;
            rightFactor += RubyRoundPositive(shortage);
            rightSlider = envelope.RightEffectiveRoofEdge.X +
                0.5 * outlookerWidth * cosPhi - rightFactor * spacing * cosPhi;
        }

        // The vertical offset is the depth over the cosine, so 3.5 in at 0.8 gives 4.375 in.
        return new CommonTrussStructuralOutlookerLayout
        {
            Active = true,
            Orientation = options.OutlookerOrientation,
            OutlookerWidthInches = outlookerWidth,
            OutlookerDepthInches = outlookerDepth,
            VerticalOffsetInches = outlookerDepth / cosPhi,
            GableFactorLeft = leftFactor,
            GableFactorRight = rightFactor,
            GableSliderLeftInches = leftSlider,
            GableSliderRightInches = rightSlider,
            LeftEffectiveEaveXInches = envelope.LeftEffectiveRoofEdge.X,
            RightEffectiveEaveXInches = envelope.RightEffectiveRoofEdge.X
        };
    }

    private static int RubyRoundPositive(double value)
    {
        if (!double.IsFinite(value) || value < 0.0)
        {
            throw new CommonTrussCalculationException(
                "Structural-outlooker rounding received an invalid value.");
        }

        // Halves round up, so 2.5 gives 3 and 2.4 gives 2. Negative or non-finite input throws,
        // which also rejects a negative overhang.
        return (int)Math.Floor(value + 0.5);
    }

    private static (double Width, double Depth) OutlookerDimensions(
        CommonTrussEaveGableFramingOptions options)
    {
        var nominal = options.OutlookerSize switch
        {
            "2X4" => (Width: 1.5, Depth: 3.5),
            "2X6" => (Width: 1.5, Depth: 5.5),
            _ => throw new CommonTrussCalculationException("Outlooker size must be 2X4 or 2X6.")
        };

        // Horizontal swaps the nominal pair, so a 2X4 becomes 3.5 wide and 1.5 deep. Only the
        // exact upper-case strings are accepted.
        return options.OutlookerOrientation switch
        {
            "HORIZONTAL" => (Width: nominal.Depth, Depth: nominal.Width),
            "VERTICAL" => (Width: nominal.Width, Depth: nominal.Depth),
            _ => throw new CommonTrussCalculationException(
                "Outlooker orientation must be HORIZONTAL or VERTICAL.")
        };
    }
}
