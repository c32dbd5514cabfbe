/*
 * Turns ceiling gypsum and batten settings from positional legacy string sections into a checked
 * options record, and defines the point and solid-spec records used to describe gypsum and batten
 * geometry. FromLegacy first checks the advanced-roof switch, then the gypsum flag at a fixed slot
 * in the Advanced section, and only then parses the Gypsum section by position. Text is trimmed
 * and numbers are parsed with the invariant culture. A missing, malformed, non-finite or
 * out-of-range value throws CommonTrussCalculationException with a label naming the section and
 * slot.
 */
using System.Globalization;

namespace BriroLor.Core.CommonTruss;

public sealed record CommonTrussCeilingGypsumOptions(
    bool AdvancedEnabled,
    bool GypsumEnabled,
    double ThicknessInches,
    double InsetInches,
    bool CeilingBattensEnabled,
    double BattenHeightInches,
    double BattenWidthInches,
    double BattenSpacingInches)
{
    /// <summary>
    /// Slot in the Advanced section that holds the ceiling gypsum YES/NO flag.
    /// </summary>
    private const int GypsumOptionIndex = 26;

    /// <summary>
    /// All-off result for when advanced roof options are off; every flag is false and every
    /// dimension is zero.
    /// </summary>
    public static CommonTrussCeilingGypsumOptions Disabled { get; } = new(
        AdvancedEnabled: false,
        GypsumEnabled: false,
        ThicknessInches: 0,
        InsetInches: 0,
        CeilingBattensEnabled: false,
        BattenHeightInches: 0,
        BattenWidthInches: 0,
        BattenSpacingInches: 0);

    public static CommonTrussCeilingGypsumOptions FromLegacy(
        CommonTrussParameters parameters,
        CommonTrussLegacySections legacySections)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(legacySections);

        // An unrecognised switch value throws here instead of being treated as off.
        if (NormalizeYesNo(parameters.AdvancedRoofOptions, nameof(parameters.AdvancedRoofOptions)) != "YES")
        {
            return Disabled;
        }

        // Missing sections become empty arrays, so ValueAt falls back instead of failing. With
        // fewer than 27 Advanced entries, the gypsum flag reads as NO.
        var advanced = legacySections.Advanced ?? Array.Empty<string>();
        var gypsum = legacySections.Gypsum ?? Array.Empty<string>();
        if (NormalizeYesNo(ValueAt(advanced, GypsumOptionIndex, "NO"), $"Advanced[{GypsumOptionIndex}] ceiling gypsum option") != "YES")
        {
            // Advanced is on but gypsum is off, so the Gypsum section is never read and may be
            // absent or malformed.
            return new CommonTrussCeilingGypsumOptions(
                AdvancedEnabled: true,
                GypsumEnabled: false,
                ThicknessInches: 0,
                InsetInches: 0,
                CeilingBattensEnabled: false,
                BattenHeightInches: 0,
                BattenWidthInches: 0,
                BattenSpacingInches: 0);
        }

        var thickness = RequiredPositive(gypsum, 0, "Gypsum[0] thickness");
        var inset = RequiredNonNegative(gypsum, 1, "Gypsum[1] exterior-wall inset");
        var battensEnabled = NormalizeYesNo(
            RequiredString(gypsum, 2, "Gypsum[2] ceiling battens option"),
            "Gypsum[2] ceiling battens option") == "YES";
        // All three batten dimensions must parse even when battens are off, but they only have to
        // be positive when battens are on. With battens NO, a height of 0 passes. With battens
        // YES, a height of 0 throws.
        var battenHeight = RequiredFinite(gypsum, 3, "Gypsum[3] batten height");
        var battenWidth = RequiredFinite(gypsum, 4, "Gypsum[4] batten width");
        var battenSpacing = RequiredFinite(gypsum, 5, "Gypsum[5] batten spacing");
        if (battensEnabled)
        {
            ValidatePositive(battenHeight, "Gypsum[3] batten height");
            ValidatePositive(battenWidth, "Gypsum[4] batten width");
            ValidatePositive(battenSpacing, "Gypsum[5] batten spacing");
        }

        return new CommonTrussCeilingGypsumOptions(
            AdvancedEnabled: true,
            GypsumEnabled: true,
            ThicknessInches: thickness,
            InsetInches: inset,
            CeilingBattensEnabled: battensEnabled,
            BattenHeightInches: battenHeight,
            BattenWidthInches: battenWidth,
            BattenSpacingInches: battenSpacing);
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces, and ON/OFF count as YES/NO. A null value
    /// passes through ?. as null and ends in the throwing arm.
    /// </summary>
    private static string NormalizeYesNo(string value, string label) => value?.Trim().ToUpperInvariant() switch
    {
        "YES" or "ON" => "YES",
        "NO" or "OFF" => "NO",
        _ => throw new CommonTrussCalculationException(label + " must be YES or NO.")
    };

    private static string RequiredString(string[] values, int index, string label)
    {
        // An index past the end yields an empty string, so it is reported as missing, just like a
        // blank entry.
        var text = ValueAt(values, index, string.Empty).Trim();
        if (text.Length == 0)
        {
            throw new CommonTrussCalculationException("Missing " + label + ".");
        }

        return text;
    }

    private static double RequiredFinite(string[] values, int index, string label)
    {
        // Float style with the invariant culture accepts "1.5" or "1e2" but rejects thousands
        // separators. "NaN" or "Infinity" may parse, but IsFinite rejects them.
        if (!double.TryParse(RequiredString(values, index, label), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value))
        {
            throw new CommonTrussCalculationException(label + " must be a finite value in canonical inches.");
        }

        return value;
    }

    private static double RequiredPositive(string[] values, int index, string label)
    {
        var value = RequiredFinite(values, index, label);
        ValidatePositive(value, label);
        return value;
    }

    private static double RequiredNonNegative(string[] values, int index, string label)
    {
        var value = RequiredFinite(values, index, label);
        if (value < 0)
        {
            throw new CommonTrussCalculationException(label + " cannot be negative.");
        }

        return value;
    }

    private static void ValidatePositive(double value, string label)
    {
        // The negated comparison rejects zero, negatives and NaN alike.
        if (!(value > 0))
        {
            throw new CommonTrussCalculationException(label + " must be greater than zero.");
        }
    }

    private static string ValueAt(string[] values, int index, string fallback)
    {
        // An out-of-range or negative index returns the fallback instead of throwing.
        return index >= 0 && index < values.Length ? values[index] : fallback;
    }
}

/// <summary>
/// Profile points lie in the X–Z plane, and the solid specs give the Y span separately as
/// YMinInches to YMaxInches.
/// </summary>
public readonly record struct CommonTrussCeilingPoint2(double X, double Z);

public sealed record CommonTrussCeilingGypsumSolidSpec
{
    public required string Name { get; init; }
    public required IReadOnlyList<CommonTrussCeilingPoint2> Profile { get; init; }
    public required double YMinInches { get; init; }
    public required double YMaxInches { get; init; }
    public required double ThicknessInches { get; init; }
    public required double InsetInches { get; init; }
}

/// <summary>
/// Besides the profile and Y span, it carries a location label, a station index and grain direction
/// data as free-form values.
/// </summary>
public sealed record CommonTrussCeilingBattenSolidSpec
{
    public required string Name { get; init; }
    public required string Location { get; init; }
    public required int StationIndex { get; init; }
    public required IReadOnlyList<CommonTrussCeilingPoint2> Profile { get; init; }
    public required double YMinInches { get; init; }
    public required double YMaxInches { get; init; }
    public required string GrainMode { get; init; }
    public required double GrainAngleRadians { get; init; }
}
