/*
 * Builds the cross-section and the front-to-back extent of a common truss roof envelope from truss
 * parameters, an array plan and roof-envelope options. The legacy overload turns its sections into
 * typed options and forwards to the main overload. That overload validates every input and checks
 * that the parameters, plan and options agree with one another. It then derives the pitch
 * trigonometry, the tail, ridge and effective edge points in X–Z, and the covering's front and
 * back Y limits, and returns them in one result. Any failed check throws
 * CommonTrussCalculationException.
 */
using System;

namespace BriroLor.Core.CommonTruss;

public static class CommonTrussRoofEnvelopeCalculator
{
    /// <summary>
    /// Tolerance used to compare ply and length values, to reject a near-zero cosine, and to reject
    /// a zero-length extent.
    /// </summary>
    private const double Epsilon = 1e-9;

    public static CommonTrussRoofEnvelopeResult Calculate(
        CommonTrussParameters parameters,
        CommonTrussArrayPlan arrayPlan,
        CommonTrussLegacySections legacySections)
    {
        // Only builds typed options from the legacy sections; all validation and geometry happen
        // in the main overload.
        return Calculate(
            parameters,
            arrayPlan,
            CommonTrussRoofEnvelopeOptions.FromLegacy(parameters, legacySections));
    }

    public static CommonTrussRoofEnvelopeResult Calculate(
        CommonTrussParameters parameters,
        CommonTrussArrayPlan arrayPlan,
        CommonTrussRoofEnvelopeOptions options)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(arrayPlan);
        ArgumentNullException.ThrowIfNull(options);

        CommonTrussTypeGuard.RequireSupported(parameters, "Common roof-envelope calculator");
        ValidatePositive(parameters.SpanInches, nameof(parameters.SpanInches));
        ValidatePositive(parameters.PitchX12, nameof(parameters.PitchX12));
        ValidateNonNegative(parameters.OverhangLeftInches, nameof(parameters.OverhangLeftInches));
        ValidateNonNegative(parameters.OverhangRightInches, nameof(parameters.OverhangRightInches));
        ValidatePositive(parameters.TopChordDepthInches, nameof(parameters.TopChordDepthInches));
        ValidatePositive(arrayPlan.PlyInches, nameof(arrayPlan.PlyInches));
        ValidatePositive(arrayPlan.ArrayLengthInches, nameof(arrayPlan.ArrayLengthInches));

        // The ply and length must match within Epsilon, so 1.5 against 1.5000000001 passes, while
        // 1.5 against 1.75 throws.
        if (Math.Abs(parameters.PlyThicknessInches - arrayPlan.PlyInches) > Epsilon)
        {
            throw new CommonTrussCalculationException(
                "The roof-envelope array plan ply does not match Common Truss parameters.");
        }

        if (Math.Abs(parameters.BuildingLengthInches - arrayPlan.ArrayLengthInches) > Epsilon)
        {
            throw new CommonTrussCalculationException(
                "The roof-envelope array plan building length does not match Common Truss parameters.");
        }

        // Case-insensitive, so "yes" and "No" are accepted; a null value equals neither word and
        // throws below.
        var advancedEnabled = string.Equals(
            parameters.AdvancedRoofOptions,
            "YES",
            StringComparison.OrdinalIgnoreCase);
        if (!advancedEnabled && !string.Equals(
            parameters.AdvancedRoofOptions,
            "NO",
            StringComparison.OrdinalIgnoreCase))
        {
            throw new CommonTrussCalculationException(
                "Advanced Roof Options must be YES or NO.");
        }

        // The typed options must mirror the string flag, so the two sources cannot disagree about
        // whether the advanced features are active.
        if (advancedEnabled != options.AdvancedEnabled)
        {
            throw new CommonTrussCalculationException(
                "The typed roof-envelope options do not match the Common Truss Advanced Roof Options state.");
        }

        if (!options.AdvancedEnabled)
        {
            if (options.SubFasciaEnabled || options.RakeBoardEnabled)
            {
                throw new CommonTrussCalculationException(
                    "Inactive Advanced Roof Options cannot contain active roof-envelope child options.");
            }
        }

        // Unlike the advanced flag, the type pattern below is case-sensitive, so "drop" is
        // rejected; a disabled sub-fascia must carry exactly "NONE".
        var subFasciaType = options.SubFasciaType;
        if (options.SubFasciaEnabled)
        {
            if (subFasciaType is not ("DROP" or "BEVEL" or "FLUSH" or "SQUARE"))
            {
                throw new CommonTrussCalculationException(
                    "Structural sub-fascia type must be DROP, BEVEL, FLUSH, or SQUARE.");
            }

            ValidatePositive(options.SubFasciaWidthInches, nameof(options.SubFasciaWidthInches));
            ValidatePositive(options.SubFasciaDepthInches, nameof(options.SubFasciaDepthInches));
        }
        else if (!string.Equals(
            subFasciaType,
            "NONE",
            StringComparison.Ordinal))
        {
            throw new CommonTrussCalculationException(
                "Inactive structural sub-fascia must use type NONE in the typed roof-envelope options.");
        }

        // Rake values are checked only when the rake board is enabled; otherwise they are copied
        // into the result unchecked.
        if (options.RakeBoardEnabled)
        {
            ValidateNonNegative(
                options.FrontGableOverhangInches,
                nameof(options.FrontGableOverhangInches));
            ValidateNonNegative(
                options.BackGableOverhangInches,
                nameof(options.BackGableOverhangInches));
            ValidatePositive(options.RakeBoardWidthInches, nameof(options.RakeBoardWidthInches));
            ValidatePositive(options.RakeBoardDepthInches, nameof(options.RakeBoardDepthInches));
        }

        // Trimmed and upper-cased first, so " front " is accepted; a null mode stays null and
        // fails the pattern.
        var gableMode = arrayPlan.GableMode?.Trim().ToUpperInvariant();
        if (gableMode is not ("ON" or "FRONT" or "OFF"))
        {
            throw new CommonTrussCalculationException(
                "The roof-envelope array plan must use normalized gable mode ON, FRONT, or OFF.");
        }

        // Pitch is rise per 12 of run: a pitch of 6 gives a tangent of 0.5, phi ≈ 0.4636 rad and
        // cos ≈ 0.8944. A very large pitch drives cos toward zero, and the check below rejects it.
        var tangent = parameters.PitchX12 / 12d;
        var phi = Math.Atan(tangent);
        var sin = Math.Sin(phi);
        var cos = Math.Cos(phi);
        if (!double.IsFinite(cos) || Math.Abs(cos) <= Epsilon)
        {
            throw new CommonTrussCalculationException(
                "The selected pitch cannot produce a valid Common/Fink roof envelope.");
        }

        var span = parameters.SpanInches;
        // Converts the chord depth measured square to the slope into a vertical offset: 3.5 /
        // 0.8944 ≈ 3.913.
        var normalChordDepth = parameters.TopChordDepthInches / cos;
        var halfSpan = span / 2d;
        // The lower roof line passes through X = 0, Z = 0, so a 288 span at 6/12 puts the lower
        // ridge at (144, 72).
        var ridgeRise = halfSpan * tangent;

        // Tails continue the lower roof line past each bearing, so a 12 left overhang at 6/12
        // gives (-12, -6).
        var leftLowerTail = new CommonTrussPoint2(
            -parameters.OverhangLeftInches,
            -parameters.OverhangLeftInches * tangent);
        var rightLowerTail = new CommonTrussPoint2(
            span + parameters.OverhangRightInches,
            -parameters.OverhangRightInches * tangent);
        // Upper tails sit straight above the lower tails, raised by the vertical chord depth.
        var leftStructuralUpperTail = new CommonTrussPoint2(
            leftLowerTail.X,
            leftLowerTail.Z + normalChordDepth);
        var rightStructuralUpperTail = new CommonTrussPoint2(
            rightLowerTail.X,
            rightLowerTail.Z + normalChordDepth);
        var lowerRidge = new CommonTrussPoint2(halfSpan, ridgeRise);
        var upperRoofRidge = new CommonTrussPoint2(halfSpan, ridgeRise + normalChordDepth);

        // Horizontal distance the effective roof edge extends beyond the structural tails. SQUARE
        // scales the width by cos, so 5.5 at 6/12 gives ≈ 4.919, and FLUSH adds nothing. The
        // default arm throws for any type and enabled combination not listed.
        var extension = subFasciaType switch
        {
            "DROP" or "BEVEL" when options.SubFasciaEnabled => options.SubFasciaWidthInches,
            "SQUARE" when options.SubFasciaEnabled => options.SubFasciaWidthInches * cos,
            "FLUSH" when options.SubFasciaEnabled => 0d,
            "NONE" when !options.SubFasciaEnabled => 0d,
            _ => throw new CommonTrussCalculationException(
                "The typed structural sub-fascia state is not valid for the roof envelope."),
        };

        // Edges stay on the upper roof line. With leftX = -12 - 5.5 = -17.5, the left edge's Z is
        // -8.75 + 3.913; the right side mirrors this through span - rightX.
        var leftX = leftStructuralUpperTail.X - extension;
        var rightX = rightStructuralUpperTail.X + extension;
        var leftEdge = new CommonTrussPoint2(
            leftX,
            leftX * tangent + normalChordDepth);
        var rightEdge = new CommonTrussPoint2(
            rightX,
            (span - rightX) * tangent + normalChordDepth);

        // Base extent runs from -ply to length - ply, so ply 1.5 and length 480 give -1.5 and
        // 478.5.
        var baseFrontY = -arrayPlan.PlyInches;
        var baseBackY = arrayPlan.ArrayLengthInches - arrayPlan.PlyInches;
        var roofFrontY = baseFrontY;
        var roofBackY = baseBackY;

        // The rake board pushes the front out by the overhang plus the board width: overhang 12
        // and width 5.5 with ply 1.5 give -19. The back extends the same way unless the gable mode
        // is FRONT, which keeps the base back.
        if (options.AdvancedEnabled && options.RakeBoardEnabled)
        {
            roofFrontY = -options.FrontGableOverhangInches
                - options.RakeBoardWidthInches
                - arrayPlan.PlyInches;
            roofBackY = gableMode == "FRONT"
                ? baseBackY
                : arrayPlan.ArrayLengthInches
                    + options.BackGableOverhangInches
                    + options.RakeBoardWidthInches
                    - arrayPlan.PlyInches;
        }

        // Rejects a non-finite or zero-length covering extent along the building.
        if (!double.IsFinite(roofFrontY)
            || !double.IsFinite(roofBackY)
            || roofBackY - roofFrontY <= Epsilon)
        {
            throw new CommonTrussCalculationException(
                "The Common/Fink roof envelope has no valid longitudinal extent.");
        }

        // The tangent and normal vectors are unit length. Each tangent rises toward the ridge, and
        // each outward normal is perpendicular to it, pointing up and away from the ridge.
        // GableMode cannot be null here because the pattern check above rejected null.
        return new CommonTrussRoofEnvelopeResult
        {
            SpanInches = span,
            PitchX12 = parameters.PitchX12,
            PhiRadians = phi,
            SinPhi = sin,
            CosPhi = cos,
            TanPhi = tangent,
            TopChordDepthInches = parameters.TopChordDepthInches,
            TopChordNormalDepthInches = normalChordDepth,
            PlyInches = arrayPlan.PlyInches,
            BuildingLengthInches = arrayPlan.ArrayLengthInches,
            GableMode = gableMode!,
            LowerRidge = lowerRidge,
            UpperRoofRidge = upperRoofRidge,
            LeftLowerTail = leftLowerTail,
            RightLowerTail = rightLowerTail,
            LeftStructuralUpperTail = leftStructuralUpperTail,
            RightStructuralUpperTail = rightStructuralUpperTail,
            LeftRoofTangent = new CommonTrussRoofVector2(cos, sin),
            RightRoofTangent = new CommonTrussRoofVector2(-cos, sin),
            LeftOutwardNormal = new CommonTrussRoofVector2(-sin, cos),
            RightOutwardNormal = new CommonTrussRoofVector2(sin, cos),
            AdvancedEnabled = options.AdvancedEnabled,
            SubFasciaEnabled = options.SubFasciaEnabled,
            SubFasciaType = subFasciaType,
            SubFasciaWidthInches = options.SubFasciaWidthInches,
            SubFasciaDepthInches = options.SubFasciaDepthInches,
            FasciaHorizontalExtensionInches = extension,
            LeftEffectiveRoofEdge = leftEdge,
            RightEffectiveRoofEdge = rightEdge,
            RakeBoardEnabled = options.RakeBoardEnabled,
            FrontGableOverhangInches = options.FrontGableOverhangInches,
            BackGableOverhangInches = options.BackGableOverhangInches,
            RakeBoardWidthInches = options.RakeBoardWidthInches,
            RakeBoardDepthInches = options.RakeBoardDepthInches,
            BaseFrontYInches = baseFrontY,
            BaseBackYInches = baseBackY,
            RoofCoveringFrontYInches = roofFrontY,
            RoofCoveringBackYInches = roofBackY,
        };
    }

    /// <summary>
    /// Rejects NaN, both infinities, zero and negative values.
    /// </summary>
    private static void ValidatePositive(double value, string name)
    {
        if (!double.IsFinite(value) || value <= 0)
        {
            throw new CommonTrussCalculationException(
                $"{name} must be a finite value greater than zero.");
        }
    }

    /// <summary>
    /// Same as ValidatePositive except that zero is allowed, such as for an absent overhang.
    /// </summary>
    private static void ValidateNonNegative(double value, string name)
    {
        if (!double.IsFinite(value) || value < 0)
        {
            throw new CommonTrussCalculationException(
                $"{name} must be a finite value that is not negative.");
        }
    }
}
