/*
 * Turns legacy option strings into validated roof sheathing settings. FromLegacy checks the
 * advanced-roof flag first, then reads positional entries from the Advanced array by fixed index.
 * Each gate returns early with a fully disabled or sheathing-off result, so later entries are only
 * read and validated when earlier ones say YES. The helpers normalize YES/NO, require non-blank
 * strings and positive finite numbers, and substitute fallbacks for missing entries. Invalid input
 * throws CommonTrussCalculationException.
 */
using System.Globalization;

namespace BriroLor.Core.CommonTruss;

public sealed record CommonTrussRoofSheathingOptions(
    bool AdvancedEnabled,
    bool RoofSheathingEnabled,
    double ThicknessInches,
    string MaterialId,
    bool RoofReturnEnabled)
{
    private const int RoofSheathingOptionIndex = 0;
    private const int RoofSheathingThicknessIndex = 1;
    private const int RoofReturnOptionIndex = 24;
    private const int RoofSheathingMaterialIndex = 30;
    private static readonly HashSet<string> ValidMaterialIds =
        new(StringComparer.Ordinal) { "OSB", "OSB_HORZ", "PLY", "PLY_HORZ" };

    /// <summary>
    /// AdvancedEnabled is false here, unlike the sheathing-off result, which keeps it true.
    /// </summary>
    public static CommonTrussRoofSheathingOptions Disabled { get; } = new(
        false,
        false,
        0,
        "NONE",
        false);

    public static CommonTrussRoofSheathingOptions FromLegacy(
        CommonTrussParameters parameters,
        CommonTrussLegacySections legacySections)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(legacySections);

        // A null or unrecognised flag throws rather than counting as NO, because NormalizeYesNo
        // accepts only YES or NO.
        if (NormalizeYesNo(parameters.AdvancedRoofOptions, nameof(parameters.AdvancedRoofOptions)) != "YES")
        {
            return Disabled;
        }

        // A null Advanced section acts as empty, so the option index falls back to NO and
        // sheathing is off.
        var values = legacySections.Advanced ?? [];
        if (NormalizeYesNo(
                ValueAt(values, RoofSheathingOptionIndex, "NO"),
                "Advanced[0] roof sheathing option") != "YES")
        {
            return new CommonTrussRoofSheathingOptions(true, false, 0, "NONE", false);
        }

        var thickness = RequiredPositive(
            values,
            RoofSheathingThicknessIndex,
            "Advanced[1] roof sheathing thickness");
        var materialRaw = RequiredString(
            values,
            RoofSheathingMaterialIndex,
            "Advanced[30] roof sheathing material");
        // Names starting with mdkmat_ (prefix matched ignoring case) keep their case, while other
        // names are uppercased, so "osb" becomes "OSB" before the set lookup.
        var material = materialRaw.StartsWith("mdkmat_", StringComparison.OrdinalIgnoreCase)
            ? materialRaw
            : materialRaw.ToUpperInvariant();

        if (!material.StartsWith("mdkmat_", StringComparison.OrdinalIgnoreCase)
            && !ValidMaterialIds.Contains(material))
        {
            throw new CommonTrussCalculationException(
                "Roof sheathing material must be OSB, OSB_HORZ, PLY, PLY_HORZ, or a flat mdkmat_* custom material.");
        }

        // A missing return entry defaults to NO, so a short array leaves roof return off.
        var roofReturn = NormalizeYesNo(
            ValueAt(values, RoofReturnOptionIndex, "NO"),
            "Advanced[24] roof return option") == "YES";
        return new CommonTrussRoofSheathingOptions(
            true,
            true,
            thickness,
            material,
            roofReturn);
    }

    private static string NormalizeYesNo(string value, string label)
    {
        // Trimming and uppercasing let " yes " match, while null stays null and reaches the
        // throwing arm.
        var normalized = value?.Trim().ToUpperInvariant();
        return normalized switch
        {
            "YES" => "YES",
            "NO" => "NO",
            _ => throw new CommonTrussCalculationException(label + " must be YES or NO.")
        };
    }

    private static string RequiredString(string[] values, int index, string label)
    {
        var value = ValueAt(values, index, string.Empty).Trim();
        return value.Length == 0
            ? throw new CommonTrussCalculationException("Missing " + label + ".")
            : value;
    }

    private static double RequiredPositive(string[] values, int index, string label)
    {
        // The invariant culture reads "0.5" with a dot in any locale, and NaN, infinity, zero and
        // negative values all throw.
        if (!double.TryParse(
                RequiredString(values, index, label),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var result)
            || !double.IsFinite(result)
            || result <= 0.0)
        {
            throw new CommonTrussCalculationException(
                label + " must be a finite value greater than zero in canonical inches.");
        }

        return result;
    }

    private static string ValueAt(string[] values, int index, string fallback)
    {
        // An index outside the array or a null entry yields the fallback, for example index 30 on
        // a 25-element array.
        return index < 0 || index >= values.Length
            ? fallback
            : values[index] ?? fallback;
    }
}
