/*
 * Builds the ceiling insulation plan for a row of common trusses. Calculate either returns a
 * disabled plan with no solids, or it validates the inputs, derives one cross-section profile from
 * span, pitch, heel and depth, and extrudes that profile along Y. Blown insulation gives one
 * continuous solid along the array, while batt gives one solid per bay between trusses plus a
 * front and a back end bay. Every solid is built through Solid, which rejects a non-finite or
 * non-positive length, so a bad layout throws CommonTrussCalculationException instead of giving an
 * inverted solid.
 */
namespace BriroLor.Core.CommonTruss;

public static class CommonTrussCeilingInsulationCalculator
{
    /// <summary>
    /// Tolerance for the length, slope, inset and ply comparisons below.
    /// </summary>
    private const double Epsilon = 1.0e-9;

    public static CommonTrussCeilingInsulationPlan Calculate(
        CommonTrussParameters parameters,
        CommonTrussArrayPlan arrayPlan,
        CommonTrussHeelPlan heel,
        CommonTrussCeilingInsulationOptions options)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(arrayPlan);
        ArgumentNullException.ThrowIfNull(heel);
        ArgumentNullException.ThrowIfNull(options);

        // The disabled checks run before validation, so a switched-off plan is returned even when
        // its geometry would fail validation.
        if (!options.AdvancedEnabled || !options.InsulationEnabled || options.InsulationType == "NONE")
        {
            return Empty(options, heel);
        }

        // Validation must come first, because InsulationProfile divides by the pitch slope and
        // compares depth against the heel height.
        ValidateCompatible(parameters, arrayPlan, heel);
        var profile = InsulationProfile(parameters, heel, options.DepthInches);
        // Any type other than "BLOWN" reaching this point is built as batt.
        var solids = options.InsulationType == "BLOWN"
            ? CalculateBlown(arrayPlan, options, profile)
            : CalculateBatt(arrayPlan, options, profile);

        return new CommonTrussCeilingInsulationPlan
        {
            Enabled = true,
            InsulationType = options.InsulationType,
            MaterialId = options.MaterialId,
            DepthInches = options.DepthInches,
            HeelHeightInches = heel.HeelHeightInches,
            Solids = solids
        };
    }

    private static IReadOnlyList<CommonTrussCeilingInsulationSolidSpec> CalculateBlown(
        CommonTrussArrayPlan arrayPlan,
        CommonTrussCeilingInsulationOptions options,
        IReadOnlyList<CommonTrussCeilingInsulationPoint2> profile)
    {
        // The blown solid starts one ply before Y zero and spans the full array length: ply 1.5
        // and length 240 give Y from -1.5 to 238.5.
        return
        [
            Solid(
                "INSUL_CEILING",
                options,
                "CONTINUOUS",
                profile,
                -arrayPlan.PlyInches,
                -arrayPlan.PlyInches + arrayPlan.ArrayLengthInches)
        ];
    }

    private static IReadOnlyList<CommonTrussCeilingInsulationSolidSpec> CalculateBatt(
        CommonTrussArrayPlan arrayPlan,
        CommonTrussCeilingInsulationOptions options,
        IReadOnlyList<CommonTrussCeilingInsulationPoint2> profile)
    {
        var result = new List<CommonTrussCeilingInsulationSolidSpec>();
        var spacing = arrayPlan.SpacingInches;
        var ply = arrayPlan.PlyInches;
        // Interior bays start half a ply before each spacing mark and are one ply shorter than the
        // spacing. With spacing 24 and ply 1.5, INSUL1 runs from 23.25 to 45.75, a length of 22.5.
        var firstInteriorBayStart = spacing - (ply * 0.5);
        var interiorBayLength = spacing - ply;

        result.Add(Solid("INSUL1", options, "INTERIOR", profile, firstInteriorBayStart, firstInteriorBayStart + interiorBayLength));

        if (arrayPlan.TrussCount > 1)
        {
            // Gable mode "ON" or "FRONT" adds TrussCount - 2 more interior bays, and other modes
            // add TrussCount - 4. Math.Max turns a negative count into zero, which leaves only
            // INSUL1.
            var interiorBayCount = (arrayPlan.GableMode == "ON" || arrayPlan.GableMode == "FRONT")
                ? arrayPlan.TrussCount - 2
                : arrayPlan.TrussCount - 4;
            for (var index = 1; index <= Math.Max(interiorBayCount, 0); index++)
            {
                // Each later bay is INSUL1 shifted by whole spacings, so with the numbers above
                // INSUL2 runs from 47.25 to 69.75.
                var yMin = firstInteriorBayStart + (index * spacing);
                result.Add(Solid($"INSUL{index + 1}", options, "INTERIOR", profile, yMin, yMin + interiorBayLength));
            }
        }

        // The front bay starts at Y zero and is 1.5 plies shorter than the spacing: 24 - 2.25 =
        // 21.75.
        var frontLength = spacing - (ply * 1.5);
        result.Add(Solid("INSULF", options, "FRONT", profile, 0.0, frontLength));

        double backMin;
        double backLength;
        if (arrayPlan.GableMode == "ON" || arrayPlan.GableMode == "FRONT")
        {
            // The back bay starts half a ply before TrussCount spacings and ends 1.5 plies short
            // of the array length. If the array is too short for that, Solid throws.
            backMin = (arrayPlan.TrussCount * spacing) - (ply * 0.5);
            backLength = arrayPlan.ArrayLengthInches - (arrayPlan.TrussCount * spacing) - (ply * 1.5);
        }
        else
        {
            var backTrussOrdinal = arrayPlan.TrussCount - 2;
            // Modes other than "ON" and "FRONT" anchor the back bay two trusses earlier.
            backMin = (backTrussOrdinal * spacing) - (ply * 0.5);
            backLength = arrayPlan.ArrayLengthInches - (backTrussOrdinal * spacing) - (ply * 1.5);
        }

        result.Add(Solid("INSULB", options, "BACK", profile, backMin, backMin + backLength));
        return result;
    }

    private static CommonTrussCeilingInsulationSolidSpec Solid(
        string name,
        CommonTrussCeilingInsulationOptions options,
        string bayRole,
        IReadOnlyList<CommonTrussCeilingInsulationPoint2> profile,
        double yMin,
        double yMax)
    {
        // Zero-length, inverted, NaN or infinite extents are rejected, and the message names the
        // bay that failed.
        if (!double.IsFinite(yMin) || !double.IsFinite(yMax) || yMax - yMin <= Epsilon)
        {
            throw new CommonTrussCalculationException(name + " produced a non-positive ceiling-insulation length.");
        }

        return new CommonTrussCeilingInsulationSolidSpec
        {
            Name = name,
            InsulationType = options.InsulationType,
            MaterialId = options.MaterialId,
            BayRole = bayRole,
            Profile = profile,
            YMinInches = yMin,
            YMaxInches = yMax
        };
    }

    private static IReadOnlyList<CommonTrussCeilingInsulationPoint2> InsulationProfile(
        CommonTrussParameters parameters,
        CommonTrussHeelPlan heel,
        double depth)
    {
        const double left = 0.0;
        var right = parameters.SpanInches;
        // The profile's bottom edge lies ButtCutInches below Z zero, and its flat top lies depth
        // above that edge.
        var bottom = -heel.ButtCutInches;
        var flatTop = bottom + depth;

        // When the depth fits within the heel height, the section is a plain rectangle across the
        // span.
        if (depth <= heel.HeelHeightInches)
        {
            return
            [
                new(left, bottom),
                new(right, bottom),
                new(right, flatTop),
                new(left, flatTop)
            ];
        }

        // Taking Atan and then Tan gives back PitchX12 / 12, so pitch 6 gives a slope of 0.5.
        var pitchRadians = Math.Atan(parameters.PitchX12 / 12.0);
        var pitchSlope = Math.Tan(pitchRadians);
        if (!double.IsFinite(pitchSlope) || Math.Abs(pitchSlope) <= Epsilon)
        {
            throw new CommonTrussCalculationException("Roof pitch is invalid for ceiling insulation.");
        }

        // Above the heel the top is pulled in from each side by the run the roof needs to rise the
        // extra depth. Depth 12, heel 6 and slope 0.5 give a 12-inch inset per side.
        var horizontalPastHeel = (depth - heel.HeelHeightInches) / pitchSlope;
        var leftInset = left + horizontalPastHeel;
        var rightInset = right - horizontalPastHeel;
        // If the two insets meet or cross, no six-sided section can be formed.
        if (leftInset >= rightInset - Epsilon)
        {
            throw new CommonTrussCalculationException("Ceiling insulation depth is too large for the Common/Fink roof profile.");
        }

        var heelTop = bottom + heel.HeelHeightInches;
        // The points run counterclockwise from bottom-left, as in the rectangle, going up each
        // heel and then along the level top.
        return
        [
            new(left, bottom),
            new(right, bottom),
            new(right, heelTop),
            new(rightInset, flatTop),
            new(leftInset, flatTop),
            new(left, heelTop)
        ];
    }

    private static void ValidateCompatible(
        CommonTrussParameters parameters,
        CommonTrussArrayPlan arrayPlan,
        CommonTrussHeelPlan heel)
    {
        CommonTrussTypeGuard.RequireSupported(parameters, "Common ceiling-insulation calculator");
        ValidatePositive(parameters.SpanInches, nameof(parameters.SpanInches));
        ValidatePositive(parameters.PitchX12, nameof(parameters.PitchX12));
        ValidatePositive(arrayPlan.ArrayLengthInches, nameof(arrayPlan.ArrayLengthInches));
        ValidatePositive(arrayPlan.SpacingInches, nameof(arrayPlan.SpacingInches));
        // The bay offsets depend on spacing and ply being positive.
        ValidatePositive(arrayPlan.PlyInches, nameof(arrayPlan.PlyInches));
        if (arrayPlan.TrussCount < 1)
        {
            throw new CommonTrussCalculationException("Fink truss count must be positive for ceiling insulation.");
        }

        // Heel height must be strictly positive, while the butt cut only has to be finite and may
        // be zero or negative.
        if (!double.IsFinite(heel.HeelHeightInches) || heel.HeelHeightInches <= 0.0)
        {
            throw new CommonTrussCalculationException("Fink heel height must be positive for ceiling insulation.");
        }

        if (!double.IsFinite(heel.ButtCutInches))
        {
            throw new CommonTrussCalculationException("Fink butt-cut datum must be finite for ceiling insulation.");
        }

        // The bay offsets use the array's ply, so it must match the parameters' ply thickness
        // within Epsilon.
        if (Math.Abs(arrayPlan.PlyInches - parameters.PlyThicknessInches) > Epsilon)
        {
            throw new CommonTrussCalculationException("Fink array ply and Common parameters are inconsistent for ceiling insulation.");
        }
    }

    private static void ValidatePositive(double value, string label)
    {
        if (!double.IsFinite(value) || value <= 0.0)
        {
            throw new CommonTrussCalculationException(label + " must be a finite value greater than zero for ceiling insulation.");
        }
    }

    private static CommonTrussCeilingInsulationPlan Empty(
        CommonTrussCeilingInsulationOptions options,
        CommonTrussHeelPlan heel)
    {
        // The empty plan still reports the options and the heel height, with an empty solid list.
        return new CommonTrussCeilingInsulationPlan
        {
            Enabled = false,
            InsulationType = options.InsulationType,
            MaterialId = options.MaterialId,
            DepthInches = options.DepthInches,
            HeelHeightInches = heel.HeelHeightInches,
            Solids = Array.Empty<CommonTrussCeilingInsulationSolidSpec>()
        };
    }
}
