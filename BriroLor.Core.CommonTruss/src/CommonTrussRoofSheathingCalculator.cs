/*
 * Builds a two-slab roof sheathing plan in the XZ cross-section, with each slab spanning the
 * covering's front-to-back Y range. The legacy overload first derives the roof envelope and
 * sheathing options, then delegates to the core overload. The core overload checks that the
 * envelope, options and optional Roof Return plan agree, then validates thickness, material and
 * longitudinal extent. It either returns a disabled plan with no solids or a left and a right
 * solid. Each solid is a quadrilateral lifted off the roof plane along that side's outward normal.
 */
using System;

namespace BriroLor.Core.CommonTruss;

/// <summary>
/// Pure XZ slab plan for direct Common/Fink Advanced roof sheathing.
/// </summary>
public static class CommonTrussRoofSheathingCalculator
{
    /// <summary>
    /// Tolerance for the thickness and extent checks, so near-zero values count as empty.
    /// </summary>
    private const double Epsilon = 1e-9;

    public static CommonTrussRoofSheathingPlan Calculate(
        CommonTrussParameters parameters,
        CommonTrussArrayPlan arrayPlan,
        CommonTrussLegacySections legacySections)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(arrayPlan);
        ArgumentNullException.ThrowIfNull(legacySections);

        // The envelope and the options are both derived from the same legacy inputs, so their
        // Advanced states start out aligned for the check in the core overload.
        CommonTrussRoofEnvelopeResult envelope = CommonTrussRoofEnvelopeCalculator.Calculate(
            parameters,
            arrayPlan,
            legacySections);
        CommonTrussRoofSheathingOptions options = CommonTrussRoofSheathingOptions.FromLegacy(parameters, legacySections);
        return Calculate(
            envelope,
            options);
    }

    /// <summary>
    /// Without a Roof Return plan, options with Roof Returns enabled always throw below.
    /// </summary>
    public static CommonTrussRoofSheathingPlan Calculate(
        CommonTrussRoofEnvelopeResult envelope,
        CommonTrussRoofSheathingOptions options)
        => Calculate(envelope, options, roofReturnPlan: null);

    public static CommonTrussRoofSheathingPlan Calculate(
        CommonTrussRoofEnvelopeResult envelope,
        CommonTrussRoofSheathingOptions options,
        CommonTrussRoofReturnPlan? roofReturnPlan)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(options);

        if (envelope.AdvancedEnabled != options.AdvancedEnabled)
        {
            throw new CommonTrussCalculationException(
                "The roof-sheathing options do not match the Common/Fink roof-envelope Advanced state.");
        }

        // Built before any validation so that every early exit returns the same empty result,
        // still carrying the envelope's Y extents.
        CommonTrussRoofSheathingPlan disabledPlan = new()
        {
            AdvancedEnabled = options.AdvancedEnabled,
            Enabled = false,
            ThicknessInches = 0.0,
            MaterialId = "NONE",
            FrontYInches = envelope.RoofCoveringFrontYInches,
            BackYInches = envelope.RoofCoveringBackYInches,
            Solids = Array.Empty<CommonTrussRoofSheathingSolidSpec>()
        };

        if (!options.AdvancedEnabled || !options.RoofSheathingEnabled)
        {
            return disabledPlan;
        }

        if (options.RoofReturnEnabled)
        {
            // Roof Returns enabled requires an enabled plan; a null or disabled plan is rejected
            // rather than ignored.
            if (roofReturnPlan is not { Enabled: true })
            {
                throw new CommonTrussCalculationException(
                    "Direct Common/Fink roof sheathing with Roof Returns = YES remains deferred without the shared active Roof Return plan.");
            }
            // When the main roof needs shaping, the plain quadrilateral slabs built below would
            // not fit, so sheathing is skipped instead of failing.
            if (roofReturnPlan.MainRoofRequiresShaping)
            {
                return disabledPlan;
            }
        }
        else if (roofReturnPlan is { Enabled: true })
        {
            // The reverse mismatch also fails: an enabled return plan with Roof Returns disabled
            // in the options.
            throw new CommonTrussCalculationException(
                "An active Roof Return plan does not match the roof-sheathing options state.");
        }

        // Written with IsFinite first so NaN and infinities fail too, since a plain comparison
        // with NaN would be false.
        if (!double.IsFinite(options.ThicknessInches) || options.ThicknessInches <= Epsilon)
        {
            throw new CommonTrussCalculationException("Roof sheathing thickness must be greater than zero.");
        }
        // The prefix test ignores case, but the four fixed names must match exactly, so "osb" is
        // rejected.
        if (!options.MaterialId.StartsWith("mdkmat_", StringComparison.OrdinalIgnoreCase)
            && options.MaterialId is not ("OSB" or "OSB_HORZ" or "PLY" or "PLY_HORZ"))
        {
            throw new CommonTrussCalculationException("Unsupported Common/Fink roof sheathing material.");
        }
        // For example, front 0 and back 240 pass, while equal values or a back below the front
        // throw.
        if (!double.IsFinite(envelope.RoofCoveringFrontYInches)
            || !double.IsFinite(envelope.RoofCoveringBackYInches)
            || envelope.RoofCoveringBackYInches - envelope.RoofCoveringFrontYInches <= Epsilon)
        {
            throw new CommonTrussCalculationException(
                "The Common/Fink roof sheathing has no valid longitudinal extent.");
        }

        // Both slabs share the ridge point as their upper inner corner and differ only in the eave
        // edge and normal.
        CommonTrussRoofSheathingSolidSpec left = BuildSolid(
            "LEFT",
            "SHEATHING_LEFT",
            envelope.LeftEffectiveRoofEdge,
            envelope.UpperRoofRidge,
            envelope.LeftOutwardNormal,
            envelope,
            options);
        CommonTrussRoofSheathingSolidSpec right = BuildSolid(
            "RIGHT",
            "SHEATHING_RIGHT",
            envelope.RightEffectiveRoofEdge,
            envelope.UpperRoofRidge,
            envelope.RightOutwardNormal,
            envelope,
            options);

        return new CommonTrussRoofSheathingPlan
        {
            AdvancedEnabled = true,
            Enabled = true,
            ThicknessInches = options.ThicknessInches,
            MaterialId = options.MaterialId,
            FrontYInches = envelope.RoofCoveringFrontYInches,
            BackYInches = envelope.RoofCoveringBackYInches,
            Solids = [left, right]
        };
    }

    private static CommonTrussRoofSheathingSolidSpec BuildSolid(
        string side,
        string name,
        CommonTrussPoint2 lowerEave,
        CommonTrussPoint2 lowerRidge,
        CommonTrussRoofVector2 normal,
        CommonTrussRoofEnvelopeResult envelope,
        CommonTrussRoofSheathingOptions options)
    {
        // The lower edge lies on the envelope's roof line, and the upper edge is that line pushed
        // outward by the thickness, giving the four XZ corners.
        CommonTrussPoint2 upperEave = Offset(lowerEave, normal, options.ThicknessInches);
        CommonTrussPoint2 upperRidge = Offset(lowerRidge, normal, options.ThicknessInches);
        return new CommonTrussRoofSheathingSolidSpec
        {
            Name = name,
            Side = side,
            LowerEave = lowerEave,
            UpperEave = upperEave,
            UpperRidge = upperRidge,
            LowerRidge = lowerRidge,
            OutwardNormal = normal,
            FrontYInches = envelope.RoofCoveringFrontYInches,
            BackYInches = envelope.RoofCoveringBackYInches,
            ThicknessInches = options.ThicknessInches,
            MaterialId = options.MaterialId
        };
    }

    /// <summary>
    /// The direction is not normalized, so the offset equals the distance only for a unit vector.
    /// For example, (10, 50) moved along (-0.6, 0.8) by 0.5 gives (9.7, 50.4).
    /// </summary>
    private static CommonTrussPoint2 Offset(
        CommonTrussPoint2 point,
        CommonTrussRoofVector2 direction,
        double distance)
        => new(point.X + (direction.X * distance), point.Z + (direction.Z * distance));
}
