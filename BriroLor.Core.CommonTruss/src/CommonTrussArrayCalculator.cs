/*
 * Lays out the truss stations along a building from its length, truss spacing and ply thickness.
 * It also parses a comma-separated list of truss numbers to leave out. Calculate counts the
 * trusses that fit and places stations for one of three gable modes, skipping removed numbers. It
 * sorts the stations and returns them in a CommonTrussArrayPlan. The removed list is normalized
 * again inside Calculate, so any sequence of integers is accepted. Geometry that cannot hold a
 * valid array raises CommonTrussCalculationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BriroLor.Core.CommonTruss;

/// <summary>
/// Derives from ArgumentException, so callers catching ArgumentException also catch these failures.
/// </summary>
public sealed class CommonTrussCalculationException : ArgumentException
{
    public CommonTrussCalculationException(string message) : base(message) { }
}

public static class CommonTrussArrayCalculator
{
    /// <summary>
    /// Blank input or "empty" in any letter case gives no numbers. Each comma-separated token is
    /// read leniently, so "3, 1x, -2, 3" gives [1, 3]: zero, negative and unreadable tokens drop
    /// out, and the SortedSet removes duplicates and sorts ascending.
    /// </summary>
    public static IReadOnlyList<int> ParseRemovedTrussNumbers(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) ||
            string.Equals(value.Trim(), "empty", StringComparison.OrdinalIgnoreCase))
        {
            return Array.Empty<int>();
        }

        var found = new SortedSet<int>();
        foreach (string part in value.Split(','))
        {
            int parsed = ParseRubyToInteger(part);
            if (parsed > 0) found.Add(parsed);
        }

        return found.ToArray();
    }

    /// <summary>
    /// Skips leading whitespace and takes one optional sign. It then reads digits up to the first
    /// non-digit and ignores the rest. No digit after the sign yields 0, and values out of range
    /// saturate at int.MaxValue or int.MinValue instead of throwing.
    /// </summary>
    private static int ParseRubyToInteger(string? token)
    {
        if (string.IsNullOrEmpty(token))
        {
            return 0;
        }

        int index = 0;
        while (index < token.Length && char.IsWhiteSpace(token[index]))
        {
            index++;
        }

        int sign = 1;
        if (index < token.Length && (token[index] == '+' || token[index] == '-'))
        {
            if (token[index] == '-')
            {
                sign = -1;
            }

            index++;
        }

        if (index >= token.Length || !char.IsDigit(token[index]))
        {
            return 0;
        }

        long magnitude = 0;
        while (index < token.Length && char.IsDigit(token[index]))
        {
            // Capping at int.MaxValue + 1 stops the long overflowing on long digit runs while
            // still letting the negative branch reach int.MinValue.
            magnitude = Math.Min((long)int.MaxValue + 1, magnitude * 10 + (token[index] - '0'));
            index++;
        }

        if (sign > 0)
        {
            return magnitude > int.MaxValue ? int.MaxValue : (int)magnitude;
        }

        return magnitude < (long)int.MaxValue + 1 ? -(int)magnitude : int.MinValue;
    }

    public static CommonTrussArrayPlan Calculate(
        CommonTrussParameters parameters,
        IEnumerable<int>? removedTrussNumbers = null)
    {
        ArgumentNullException.ThrowIfNull(parameters);

        double length = parameters.BuildingLengthInches;
        double spacing = parameters.TrussSpacingInches;
        double ply = parameters.PlyThicknessInches;

        ValidatePositive(length, nameof(parameters.BuildingLengthInches));
        ValidatePositive(spacing, nameof(parameters.TrussSpacingInches));
        ValidatePositive(ply, nameof(parameters.PlyThicknessInches));

        // Spacing must leave at least 1.5 ply thicknesses of building length, or no numbered truss
        // fits.
        if (spacing > length - ply * 1.5)
        {
            throw new CommonTrussCalculationException(
                "Building length is too short for the selected truss spacing.");
        }

        // The count drops by one when the leftover after whole bays is under 1.5 plies. Example:
        // length 240, spacing 24 and ply 1.5 give floor 10 with leftover 0, so 9 trusses.
        int trussCount = (int)Math.Floor(length / spacing);
        if (length - (trussCount * spacing) < ply * 1.5)
        {
            trussCount -= 1;
        }

        if (trussCount < 1)
        {
            throw new CommonTrussCalculationException(
                "The selected building length does not allow a valid truss array.");
        }

        string gableMode = NormalizeGableMode(parameters.GableEndTrusses);
        IReadOnlyList<int> removedNumbers = NormalizeRemoved(removedTrussNumbers);
        var removedSet = new HashSet<int>(removedNumbers);
        var stations = new List<CommonTrussStation>();

        int arraySize;
        // Gable ends carry no number, so the removed list never drops them. Numbered trusses sit
        // half a ply before each spacing mark: in the example, 23.25 through 215.25, with gable 2
        // at 238.5.
        if (gableMode == "ON")
        {
            arraySize = trussCount;
            stations.Add(new CommonTrussStation(
                "TRUSS_GABLE_END_1", 0, "GABLE", null));
            stations.Add(new CommonTrussStation(
                "TRUSS_GABLE_END_2", length - ply, "GABLE", null));

            double first = spacing - ply / 2;
            for (int i = 1; i <= arraySize; i++)
            {
                if (!removedSet.Contains(i))
                {
                    double value = first + (i - 1) * spacing;
                    stations.Add(new CommonTrussStation(
                        "TRUSS_" + i, value, "NORMAL", i));
                }
            }
        }
        else if (gableMode == "FRONT")
        {
            arraySize = trussCount;
            stations.Add(new CommonTrussStation(
                "TRUSS_GABLE_END_1", 0, "GABLE", null));
            double first = spacing - ply / 2;
            for (int i = 1; i <= arraySize; i++)
            {
                if (!removedSet.Contains(i))
                {
                    double value = first + (i - 1) * spacing;
                    stations.Add(new CommonTrussStation(
                        "TRUSS_" + i, value, "NORMAL", i));
                }
            }
            // The terminal truss ignores the removed list and is added only when more than one
            // numbered position exists.
            if (arraySize > 1)
            {
                stations.Add(new CommonTrussStation(
                    "TRUSS_TERMINAL", length - ply, "NORMAL", null));
            }
        }
        else
        {
            // Both ends become numbered trusses 1 and trussCount + 2, so removing those numbers
            // removes an end truss. Example: 11 positions, at 0, then 23.25 through 215.25, then
            // 238.5.
            arraySize = trussCount + 2;
            for (int i = 1; i <= arraySize; i++)
            {
                if (!removedSet.Contains(i))
                {
                    double value;
                    if (i == 1) value = 0;
                    else if (i == arraySize) value = length - ply;
                    else value = (i - 1) * spacing - ply / 2;
                    stations.Add(new CommonTrussStation(
                        "TRUSS_" + i, value, "NORMAL", i));
                }
            }
        }

        // The ordinal name tie-break keeps the order fixed when two stations share a position.
        stations.Sort((a, b) =>
        {
            int result = a.StationInches.CompareTo(b.StationInches);
            return result != 0
                ? result
                : string.Compare(a.Name, b.Name, StringComparison.Ordinal);
        });

        // The removed flag is set for any positive requested number, even one above arraySize that
        // matched no station.
        return new CommonTrussArrayPlan(
            length,
            spacing,
            ply,
            gableMode,
            arraySize,
            removedNumbers.Count > 0,
            removedNumbers,
            stations);
    }

    /// <summary>
    /// "YES" is an alias for "ON"; null or any other text falls back to "OFF".
    /// </summary>
    private static string NormalizeGableMode(string? value) =>
        value?.Trim().ToUpperInvariant() switch
        {
            "YES" or "ON" => "ON",
            "FRONT" => "FRONT",
            _ => "OFF",
        };

    private static IReadOnlyList<int> NormalizeRemoved(IEnumerable<int>? values) =>
        values is null
            ? Array.Empty<int>()
            : values.Where(value => value > 0).Distinct().OrderBy(value => value).ToArray();

    private static void ValidatePositive(double value, string name)
    {
        // IsFinite also rejects NaN, which the <= 0 test alone lets through.
        if (!double.IsFinite(value) || value <= 0)
        {
            throw new CommonTrussCalculationException(
                name + " must be a finite value greater than zero.");
        }
    }
}
