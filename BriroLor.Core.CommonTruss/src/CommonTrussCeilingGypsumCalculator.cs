/*
 * Builds solid specs for the ceiling gypsum board under a common truss, and optionally for battens
 * between the board and the heel's butt-cut datum. Calculate returns a disabled, empty plan when
 * the advanced or gypsum option is off. Otherwise it first checks that the parameters, array plan
 * and heel agree. The board spans the truss span less an inset on each side in X. In Y it runs
 * over the building-direction range from LongitudinalLimits. With battens on, the board drops by
 * the batten height so the battens fill the space above it.
 */
using System;
using System.Collections.Generic;

namespace BriroLor.Core.CommonTruss;

public static class CommonTrussCeilingGypsumCalculator
{
    /// <summary>
    /// Tolerance for the positive-extent checks and for the ply match between the array plan and
    /// the parameters.
    /// </summary>
    private const double Epsilon = 1e-9;

    public static CommonTrussCeilingGypsumPlan Calculate(
        CommonTrussParameters parameters,
        CommonTrussArrayPlan arrayPlan,
        CommonTrussHeelPlan heel,
        CommonTrussCeilingGypsumOptions options)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(arrayPlan);
        ArgumentNullException.ThrowIfNull(heel);
        ArgumentNullException.ThrowIfNull(options);

        // Returning here skips all validation; the empty plan has a null Gypsum.
        if (!options.AdvancedEnabled || !options.GypsumEnabled)
        {
            return Empty();
        }

        ValidateCompatible(parameters, arrayPlan, heel);
        double xMin = options.InsetInches;
        double xMax = parameters.SpanInches - options.InsetInches;
        // The negated comparison also fails a NaN width. Example: span 288 and inset 0.5 give X
        // from 0.5 to 287.5.
        if (!(xMax - xMin > Epsilon))
        {
            throw new CommonTrussCalculationException(
                "Ceiling gypsum has no valid spanwise width.");
        }

        (double yMin, double yMax) = LongitudinalLimits(arrayPlan, options.InsetInches);
        // Z runs downward from the datum at -ButtCut: the battens hang from there by their height,
        // and the board's top meets their bottom face.
        double topZ = -heel.ButtCutInches - (options.CeilingBattensEnabled ? options.BattenHeightInches : 0);
        var gypsum = new CommonTrussCeilingGypsumSolidSpec
        {
            Name = "GYPSUM_CEILING",
            Profile = RectangleProfile(xMin, xMax, topZ, topZ - options.ThicknessInches),
            YMinInches = yMin,
            YMaxInches = yMax,
            ThicknessInches = options.ThicknessInches,
            InsetInches = options.InsetInches,
        };

        if (!options.CeilingBattensEnabled)
        {
            return new CommonTrussCeilingGypsumPlan
            {
                Enabled = true,
                BattensEnabled = false,
                ThicknessInches = options.ThicknessInches,
                InsetInches = options.InsetInches,
                BattenHeightInches = options.BattenHeightInches,
                BattenWidthInches = options.BattenWidthInches,
                BattenSpacingInches = options.BattenSpacingInches,
                Gypsum = gypsum,
                Battens = Array.Empty<CommonTrussCeilingBattenSolidSpec>(),
            };
        }

        var battens = CalculateBattens(parameters, yMin, yMax, heel, options);
        return new CommonTrussCeilingGypsumPlan
        {
            Enabled = true,
            BattensEnabled = true,
            ThicknessInches = options.ThicknessInches,
            InsetInches = options.InsetInches,
            BattenHeightInches = options.BattenHeightInches,
            BattenWidthInches = options.BattenWidthInches,
            BattenSpacingInches = options.BattenSpacingInches,
            Gypsum = gypsum,
            Battens = battens,
        };
    }

    /// <summary>
    /// A left batten sits flush with the inset edge, and regular battens are centered at the inset
    /// plus each multiple of the spacing. A right batten sits flush with the far inset edge.
    /// Example: span 288, inset 0.5, spacing 24 and width 1.5 start remaining at 287 against 25.5.
    /// That gives 11 regular battens centered 24.5 to 264.5, then the right batten at 286.75 with
    /// station index 12.
    /// </summary>
    private static IReadOnlyList<CommonTrussCeilingBattenSolidSpec> CalculateBattens(
        CommonTrussParameters parameters,
        double yMin,
        double yMax,
        CommonTrussHeelPlan heel,
        CommonTrussCeilingGypsumOptions options)
    {
        var battens = new List<CommonTrussCeilingBattenSolidSpec>();
        double topZ = -heel.ButtCutInches;

        double leftCenter = options.InsetInches + options.BattenWidthInches / 2.0;
        battens.Add(Batten("CEILING_BATTEN_LEFT", "LEFT", 0, leftCenter, topZ, yMin, yMax, options));

        double remaining = parameters.SpanInches - options.InsetInches * 2.0;
        double minimumRegularWidth = options.BattenSpacingInches + options.BattenWidthInches;
        double offset = options.BattenSpacingInches;
        int index = 1;
        // Width left under one spacing plus one batten width goes to the right batten, so the last
        // gap can be narrower than the spacing; it is 22.25 in the example.
        while (remaining > minimumRegularWidth)
        {
            double centerX = options.InsetInches + offset;
            battens.Add(Batten($"CEILING_BATTEN_{index:000}", "REGULAR", index,
                centerX, topZ, yMin, yMax, options));
            offset += options.BattenSpacingInches;
            remaining -= options.BattenSpacingInches;
            index++;
        }

        double rightCenter = parameters.SpanInches - options.InsetInches -
            options.BattenWidthInches / 2.0;
        battens.Add(Batten("CEILING_BATTEN_RIGHT", "RIGHT", index, rightCenter,
            topZ, yMin, yMax, options));

        return battens;
    }

    /// <summary>
    /// The rectangle is centered on centerX, runs the full Y extent, and has its grain along Y.
    /// </summary>
    private static CommonTrussCeilingBattenSolidSpec Batten(
        string name,
        string location,
        int stationIndex,
        double centerX,
        double topZ,
        double yMin,
        double yMax,
        CommonTrussCeilingGypsumOptions options)
    {
        double half = options.BattenWidthInches / 2.0;
        return new CommonTrussCeilingBattenSolidSpec
        {
            Name = name,
            Location = location,
            StationIndex = stationIndex,
            Profile = RectangleProfile(centerX - half, centerX + half, topZ,
                topZ - options.BattenHeightInches),
            YMinInches = yMin,
            YMaxInches = yMax,
            GrainMode = "Y",
            GrainAngleRadians = 0.0,
        };
    }

    /// <summary>
    /// Corners go top-left, top-right, bottom-right, bottom-left in the X-Z plane; each spec
    /// carries its Y extent separately.
    /// </summary>
    private static IReadOnlyList<CommonTrussCeilingPoint2> RectangleProfile(
        double xMin,
        double xMax,
        double zTop,
        double zBottom) => new[]
        {
            new CommonTrussCeilingPoint2(xMin, zTop),
            new CommonTrussCeilingPoint2(xMax, zTop),
            new CommonTrussCeilingPoint2(xMax, zBottom),
            new CommonTrussCeilingPoint2(xMin, zBottom),
        };

    /// <summary>
    /// The range starts one ply before the inset. In FRONT mode, matched in any letter case, the
    /// far end keeps no inset. Example: array length 240, ply 1.5 and inset 0.5 give -1 to 238, or
    /// -1 to 238.5 for FRONT.
    /// </summary>
    private static (double Min, double Max) LongitudinalLimits(
        CommonTrussArrayPlan arrayPlan,
        double inset)
    {
        double min = inset - arrayPlan.PlyInches;
        double max = string.Equals(arrayPlan.GableMode, "FRONT", StringComparison.OrdinalIgnoreCase)
            ? arrayPlan.ArrayLengthInches - arrayPlan.PlyInches
            : arrayPlan.ArrayLengthInches - inset - arrayPlan.PlyInches;
        if (!(max - min > Epsilon))
        {
            throw new CommonTrussCalculationException(
                "Ceiling gypsum has no valid building-direction length.");
        }

        return (min, max);
    }

    private static void ValidateCompatible(
        CommonTrussParameters parameters,
        CommonTrussArrayPlan arrayPlan,
        CommonTrussHeelPlan heel)
    {
        // The truss-type check goes to CommonTrussTypeGuard, labeled with this calculator's name,
        // before the geometry checks.
        CommonTrussTypeGuard.RequireSupported(parameters, "Common ceiling-gypsum calculator");
        if (!double.IsFinite(parameters.SpanInches) || parameters.SpanInches <= 0)
        {
            throw new CommonTrussCalculationException(
                "Common truss span must be greater than zero for ceiling gypsum.");
        }
        if (!double.IsFinite(arrayPlan.ArrayLengthInches) || arrayPlan.ArrayLengthInches <= 0)
        {
            throw new CommonTrussCalculationException(
                "Fink array length must be greater than zero for ceiling gypsum.");
        }
        if (!double.IsFinite(arrayPlan.PlyInches) || arrayPlan.PlyInches <= 0)
        {
            throw new CommonTrussCalculationException(
                "Fink ply thickness must be greater than zero for ceiling gypsum.");
        }
        if (!double.IsFinite(heel.ButtCutInches))
        {
            throw new CommonTrussCalculationException(
                "Fink butt-cut datum must be finite for ceiling gypsum.");
        }
        // The array plan must have been built with the same ply thickness as these parameters,
        // within Epsilon.
        if (Math.Abs(arrayPlan.PlyInches - parameters.PlyThicknessInches) > Epsilon)
        {
            throw new CommonTrussCalculationException(
                "Fink array ply and Common parameters are inconsistent for ceiling gypsum.");
        }
    }

    /// <summary>
    /// All dimensions are zero, there is no gypsum solid, and the batten list is empty.
    /// </summary>
    private static CommonTrussCeilingGypsumPlan Empty() => new()
    {
        Enabled = false,
        BattensEnabled = false,
        ThicknessInches = 0,
        InsetInches = 0,
        BattenHeightInches = 0,
        BattenWidthInches = 0,
        BattenSpacingInches = 0,
        Gypsum = null,
        Battens = Array.Empty<CommonTrussCeilingBattenSolidSpec>(),
    };
}
