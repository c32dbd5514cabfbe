/*
 * Builds an immutable set of gable-wall sheathing settings from the roof parameters and a string
 * array of legacy "Advanced" values, each read at a fixed index. FromLegacy checks
 * AdvancedRoofOptions first and then the YES/NO flags for the two layers. It parses thickness,
 * offsets and materials only once a layer is on. The parsing helpers build on each other: ValueAt
 * returns a fallback for a missing slot, RequiredString rejects blanks, RequiredFinite parses
 * numbers and RequiredPositive adds a sign check. Every rejection throws
 * CommonTrussCalculationException with a label naming the slot.
 */
using System.Globalization;

namespace BriroLor.Core.CommonTruss;

public sealed record CommonTrussGableSheathingOptions(
    bool AdvancedEnabled,
    bool PrimaryEnabled,
    string PrimaryMaterialId,
    double PrimaryThicknessInches,
    double TopOffsetInches,
    double BottomOffsetInches,
    bool SecondaryEnabled,
    string SecondaryMaterialId,
    double SecondaryThicknessInches)
{
    /// <summary>
    /// Holds the built-in ids in upper case and compares them ordinally. Lookups upper-case their
    /// input first, so case is ignored only through that step.
    /// </summary>
    private static readonly HashSet<string> ValidMaterialIds = new(StringComparer.Ordinal)
    {
        "OSB",
        "OSB_HORZ",
        "OSB_VERT",
        "OSB_TYVEK",
        "OSB_FELT",
        "PLY",
        "PLY_HORZ",
        "PLY_VERT",
        "ZIP_716",
        "ZIP_716_VERT",
        "ZIP_12",
        "ZIP_12_VERT",
        "DENSGLASS",
        "XPS5",
        "XPS75",
        "XPS10",
        "ISO",
        "EPS",
        "GPS",
        "PU",
        "XPS",
        "XPSPNK",
        "XPSGRN",
        "XPSGRY"
    };

    /// <summary>
    /// These are positions in the Advanced array. The labels in FromLegacy repeat these numbers, so
    /// changing an index means updating its matching message too.
    /// </summary>
    private const int PrimaryOptionIndex = 2;
    private const int PrimaryMaterialIndex = 28;
    private const int PrimaryThicknessIndex = 32;
    private const int TopOffsetIndex = 34;
    private const int BottomOffsetIndex = 35;
    private const int SecondaryOptionIndex = 47;
    private const int SecondaryMaterialIndex = 48;
    private const int SecondaryThicknessIndex = 49;

    /// <summary>
    /// Shared result used when advanced roof options are off; "NONE" marks an unused material slot.
    /// </summary>
    public static CommonTrussGableSheathingOptions Disabled { get; } =
        new(
            AdvancedEnabled: false,
            PrimaryEnabled: false,
            PrimaryMaterialId: "NONE",
            PrimaryThicknessInches: 0.0,
            TopOffsetInches: 0.0,
            BottomOffsetInches: 0.0,
            SecondaryEnabled: false,
            SecondaryMaterialId: "NONE",
            SecondaryThicknessInches: 0.0);

    public static CommonTrussGableSheathingOptions FromLegacy(
        CommonTrussParameters parameters,
        CommonTrussLegacySections legacySections)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(legacySections);

        // NormalizeYesNo throws on anything but YES or NO, so a null or blank AdvancedRoofOptions
        // fails instead of disabling sheathing.
        if (NormalizeYesNo(parameters.AdvancedRoofOptions, "AdvancedRoofOptions") != "YES")
        {
            return Disabled;
        }

        // A null Advanced section is treated as empty. Every flag then falls back to "NO", and the
        // method returns the all-off result below with AdvancedEnabled set to true.
        var advanced = legacySections.Advanced ?? Array.Empty<string>();
        var primaryEnabled = NormalizeYesNo(ValueAt(advanced, PrimaryOptionIndex, "NO"), "Advanced[2] gable wall sheathing option") == "YES";
        var secondaryEnabled = NormalizeYesNo(ValueAt(advanced, SecondaryOptionIndex, "NO"), "Advanced[47] gable wall sheathing 2 option") == "YES";
        if (!primaryEnabled && !secondaryEnabled)
        {
            return new CommonTrussGableSheathingOptions(true, false, "NONE", 0.0, 0.0, 0.0, false, "NONE", 0.0);
        }

        // Slot 32 is parsed even when only the secondary layer is on, so it must then hold a
        // finite number. Zero or a negative value passes in that case, because the positive check
        // below applies only to an enabled primary layer.
        var primaryThickness = secondaryEnabled || primaryEnabled
            ? RequiredFinite(advanced, PrimaryThicknessIndex, "Advanced[32] wall sheathing thickness")
            : 0.0;
        if (primaryEnabled && primaryThickness <= 0)
        {
            throw new CommonTrussCalculationException("Advanced[32] wall sheathing thickness must be greater than zero when the primary gable-wall sheathing layer is enabled.");
        }

        var secondaryThickness = secondaryEnabled
            ? RequiredPositive(advanced, SecondaryThicknessIndex, "Advanced[49] wall sheathing 2 thickness")
            : 0.0;
        // The offsets are required whenever either layer is on, and they may be any finite value,
        // including zero or a negative number.
        var topOffset = RequiredFinite(advanced, TopOffsetIndex, "Advanced[34] wall sheathing top vertical offset");
        var bottomOffset = RequiredFinite(advanced, BottomOffsetIndex, "Advanced[35] wall sheathing bottom vertical offset");
        var primaryMaterial = primaryEnabled
            ? RequiredMaterial(advanced, PrimaryMaterialIndex, "Advanced[28] wall sheathing material")
            : "NONE";
        var secondaryMaterial = secondaryEnabled
            ? RequiredMaterial(advanced, SecondaryMaterialIndex, "Advanced[48] wall sheathing 2 material")
            : "NONE";
        return new CommonTrussGableSheathingOptions(
            AdvancedEnabled: true,
            PrimaryEnabled: primaryEnabled,
            PrimaryMaterialId: primaryMaterial,
            PrimaryThicknessInches: primaryThickness,
            TopOffsetInches: topOffset,
            BottomOffsetInches: bottomOffset,
            SecondaryEnabled: secondaryEnabled,
            SecondaryMaterialId: secondaryMaterial,
            SecondaryThicknessInches: secondaryThickness);
    }

    /// <summary>
    /// Trims and upper-cases the id before the lookup, so " osb " counts as supported. Unlike
    /// RequiredMaterial, it does not accept mdkmat_ ids.
    /// </summary>
    public static bool IsSupportedBuiltInMaterial(string materialId) =>
        ValidMaterialIds.Contains(materialId.Trim().ToUpperInvariant());

    private static string RequiredMaterial(string[] values, int index, string label)
    {
        var raw = RequiredString(values, index, label);
        // Ids with the mdkmat_ prefix, in any case, are returned as trimmed and are not checked
        // against the set. Other ids are upper-cased, so "ply_vert" becomes "PLY_VERT".
        if (raw.StartsWith("mdkmat_", StringComparison.OrdinalIgnoreCase))
        {
            return raw;
        }

        var normalized = raw.ToUpperInvariant();
        if (!ValidMaterialIds.Contains(normalized))
        {
            throw new CommonTrussCalculationException($"Unsupported built-in Common/Fink gable-wall sheathing material: {normalized}.");
        }

        return normalized;
    }

    private static string NormalizeYesNo(string value, string label)
    {
        // A null value stays null through ?. and falls to the throwing arm. A padded value such as
        // " yes " becomes "YES".
        var normalized = value?.Trim().ToUpperInvariant();
        return normalized switch
        {
            "YES" => "YES",
            "NO" => "NO",
            _ => throw new CommonTrussCalculationException($"{label} must be YES or NO.")
        };
    }

    private static string RequiredString(string[] values, int index, string label)
    {
        var value = ValueAt(values, index, string.Empty).Trim();
        if (value.Length == 0)
        {
            throw new CommonTrussCalculationException($"Missing {label}.");
        }

        return value;
    }

    private static double RequiredFinite(string[] values, int index, string label)
    {
        var raw = RequiredString(values, index, label);
        // Invariant culture with NumberStyles.Float accepts "0.5" or "1e-1" but not "0,5" or
        // thousands separators. NaN and infinity parse successfully but are rejected by IsFinite.
        if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value))
        {
            throw new CommonTrussCalculationException($"{label} must be a finite value in canonical inches.");
        }

        return value;
    }

    private static double RequiredPositive(string[] values, int index, string label)
    {
        var value = RequiredFinite(values, index, label);
        if (value <= 0)
        {
            throw new CommonTrussCalculationException($"{label} must be greater than zero.");
        }

        return value;
    }

    /// <summary>
    /// Casting to uint turns a negative index into a huge value, so one comparison checks both
    /// bounds. A null element also yields the fallback.
    /// </summary>
    private static string ValueAt(string[] values, int index, string fallback) =>
        (uint)index < (uint)values.Length ? values[index] ?? fallback : fallback;
}
