/*
 * Builds a validated gable-wall cladding settings record from a truss's parameters and a
 * positional array of advanced-section strings. FromLegacy first checks two YES/NO flags and
 * returns the shared Disabled record, possibly marked AdvancedEnabled, when either is NO.
 * Otherwise it reads fixed indexes through ValueAt, RequiredString, RequiredFinite and
 * RequiredPositive, which treat absent entries as empty and throw CommonTrussCalculationException
 * on bad input. A material identifier either passes through with an "mdkmat_" prefix or must be in
 * the built-in set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BriroLor.Core.CommonTruss;

public sealed record CommonTrussGableCladdingOptions(
    bool AdvancedEnabled,
    bool Enabled,
    string MaterialId,
    double ThicknessInches,
    double TopOffsetInches,
    double BottomOffsetInches,
    double GapInches,
    double MaterialVerticalOffsetInches,
    double MaterialHorizontalOffsetInches,
    bool PrimarySheathingEnabled,
    double PrimarySheathingThicknessInches,
    bool SecondarySheathingEnabled,
    double SecondarySheathingThicknessInches,
    double WallLayerOffsetInches)
{
    /// <summary>
    /// Fixed positions in legacySections.Advanced. Each index is also written into the matching
    /// error label in FromLegacy, so changing one means changing both.
    /// </summary>
    private const int PrimarySheathingOptionIndex = 2;
    private const int CladdingOptionIndex = 22;
    private const int MaterialIndex = 29;
    private const int PrimarySheathingThicknessIndex = 32;
    private const int CladdingThicknessIndex = 33;
    private const int TopOffsetIndex = 36;
    private const int BottomOffsetIndex = 37;
    private const int GapIndex = 38;
    private const int MaterialVerticalOffsetIndex = 39;
    private const int MaterialHorizontalOffsetIndex = 40;
    private const int SecondarySheathingOptionIndex = 47;
    private const int SecondarySheathingThicknessIndex = 49;

    /// <summary>
    /// Ordinal comparison is case-sensitive, so callers upper-case an id before looking it up;
    /// every entry is upper-case.
    /// </summary>
    private static readonly HashSet<string> ValidMaterialIds = new(StringComparer.Ordinal)
    {
        "HARDI_CM_HM",
        "HARDI_CM_KB",
        "HARDI_CM_CR",
        "HARDI_CM_BB",
        "HARDI_CM_NG",
        "HARDI_CM_SB",
        "BRICK_RED",
        "WOOD_SHINGLES",
        "STUCCO_LIGHT_TAN"
    };

    /// <summary>
    /// Every flag is false, MaterialId is "NONE" and all sizes are zero; FromLegacy returns this
    /// instance as-is when advanced roof options are off.
    /// </summary>
    public static CommonTrussGableCladdingOptions Disabled { get; } = new(
        AdvancedEnabled: false,
        Enabled: false,
        MaterialId: "NONE",
        ThicknessInches: 0.0,
        TopOffsetInches: 0.0,
        BottomOffsetInches: 0.0,
        GapInches: 0.0,
        MaterialVerticalOffsetInches: 0.0,
        MaterialHorizontalOffsetInches: 0.0,
        PrimarySheathingEnabled: false,
        PrimarySheathingThicknessInches: 0.0,
        SecondarySheathingEnabled: false,
        SecondarySheathingThicknessInches: 0.0,
        WallLayerOffsetInches: 0.0);

    public static CommonTrussGableCladdingOptions FromLegacy(
        CommonTrussParameters parameters,
        CommonTrussLegacySections legacySections)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(legacySections);

        // A null value or any text other than yes/no (case and surrounding spaces ignored) throws,
        // so a missing flag is an error rather than an implied NO.
        string advancedRoof = NormalizeYesNo(parameters.AdvancedRoofOptions, "AdvancedRoofOptions");
        if (advancedRoof != "YES")
        {
            return Disabled;
        }

        // A null section is treated as empty, so ValueAt falls back to "NO" and cladding comes out
        // disabled.
        string[] advanced = legacySections.Advanced ?? Array.Empty<string>();
        string claddingOption = NormalizeYesNo(ValueAt(advanced, CladdingOptionIndex, "NO"), "Advanced[22] gable wall cladding option");
        if (claddingOption != "YES")
        {
            // The with-expression copies Disabled and changes only AdvancedEnabled.
            return Disabled with { AdvancedEnabled = true };
        }

        bool primarySheathingEnabled = NormalizeYesNo(ValueAt(advanced, PrimarySheathingOptionIndex, "NO"), "Advanced[2] gable wall sheathing option") == "YES";
        bool secondarySheathingEnabled = NormalizeYesNo(ValueAt(advanced, SecondarySheathingOptionIndex, "NO"), "Advanced[47] gable wall sheathing 2 option") == "YES";
        // Primary thickness is read whenever either layer is on because the secondary stack offset
        // adds it; only finiteness is enforced here, so zero or a negative value passes when just
        // the secondary layer is enabled.
        double primaryThickness = primarySheathingEnabled || secondarySheathingEnabled
            ? RequiredFinite(advanced, PrimarySheathingThicknessIndex, "Advanced[32] wall sheathing thickness")
            : 0.0;
        if (primarySheathingEnabled && primaryThickness <= 0.0)
        {
            throw new CommonTrussCalculationException("Advanced[32] wall sheathing thickness must be greater than zero when the primary gable-wall sheathing layer is enabled.");
        }

        double secondaryThickness = secondarySheathingEnabled
            ? RequiredPositive(advanced, SecondarySheathingThicknessIndex, "Advanced[49] wall sheathing 2 thickness")
            : 0.0;
        // Example: primary 0.5 and secondary 0.25 both on gives 0.75; only primary on gives 0.5;
        // only secondary on with index 32 at 0 gives 0.25.
        double sheathingStackOffset = secondarySheathingEnabled
            ? primaryThickness + secondaryThickness
            : primarySheathingEnabled
                ? primaryThickness
                : 0.0;
        // Adding two finite doubles can still overflow to infinity when both are very large.
        if (!double.IsFinite(sheathingStackOffset))
        {
            throw new CommonTrussCalculationException("The gable-wall sheathing stack offset must be finite.");
        }

        string materialId = RequiredMaterial(advanced, MaterialIndex, "Advanced[29] wall cladding material");
        double thickness = RequiredPositive(advanced, CladdingThicknessIndex, "Advanced[33] wall cladding thickness");
        double topOffset = RequiredFinite(advanced, TopOffsetIndex, "Advanced[36] wall cladding top vertical offset");
        double bottomOffset = RequiredFinite(advanced, BottomOffsetIndex, "Advanced[37] wall cladding bottom vertical offset");
        double gap = RequiredFinite(advanced, GapIndex, "Advanced[38] wall cladding gap");
        double materialVerticalOffset = RequiredFinite(advanced, MaterialVerticalOffsetIndex, "Advanced[39] wall cladding material vertical offset");
        double materialHorizontalOffset = RequiredFinite(advanced, MaterialHorizontalOffsetIndex, "Advanced[40] wall cladding material horizontal offset");

        // The sheathing stack offset is stored as WallLayerOffsetInches.
        return new CommonTrussGableCladdingOptions(
            AdvancedEnabled: true,
            Enabled: true,
            materialId,
            thickness,
            topOffset,
            bottomOffset,
            gap,
            materialVerticalOffset,
            materialHorizontalOffset,
            primarySheathingEnabled,
            primaryThickness,
            secondarySheathingEnabled,
            secondaryThickness,
            sheathingStackOffset);
    }

    /// <summary>
    /// Prefixed "mdkmat_" ids return false here, unlike in RequiredMaterial, which accepts them.
    /// </summary>
    public static bool IsSupportedBuiltInMaterial(string materialId)
    {
        return ValidMaterialIds.Contains(materialId.Trim().ToUpperInvariant());
    }

    private static string RequiredMaterial(string[] values, int index, string label)
    {
        string value = RequiredString(values, index, label);
        // A prefixed id is returned trimmed but with its original case and is not checked against
        // the built-in set.
        if (value.StartsWith("mdkmat_", StringComparison.OrdinalIgnoreCase))
        {
            return value;
        }
        string normalized = value.ToUpperInvariant();
        if (!ValidMaterialIds.Contains(normalized))
        {
            throw new CommonTrussCalculationException(
                $"Unsupported built-in Common/Fink gable-wall cladding material: {normalized}.");
        }

        return normalized;
    }

    private static string NormalizeYesNo(string value, string label)
    {
        // With a null value the null-conditional yields null, which fails the pattern and throws.
        string normalized = value?.Trim().ToUpperInvariant();
        return normalized is "YES" or "NO"
            ? normalized
            : throw new CommonTrussCalculationException($"{label} must be YES or NO.");
    }

    private static string RequiredString(string[] values, int index, string label)
    {
        // A missing index, a null entry and a whitespace-only entry all become empty and are
        // reported as missing.
        string value = ValueAt(values, index, string.Empty).Trim();
        return value.Length != 0
            ? value
            : throw new CommonTrussCalculationException($"Missing {label}.");
    }

    private static double RequiredFinite(string[] values, int index, string label)
    {
        string value = RequiredString(values, index, label);
        // Invariant culture requires "." as the decimal mark, and Float allows a sign, an exponent
        // and surrounding spaces but no thousands separators; "NaN" or "Infinity" may parse but
        // are rejected by IsFinite.
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) && double.IsFinite(parsed)
            ? parsed
            : throw new CommonTrussCalculationException($"{label} must be a finite value in canonical inches.");
    }

    private static double RequiredPositive(string[] values, int index, string label)
    {
        double value = RequiredFinite(values, index, label);
        // Zero is rejected along with negatives: "0" throws, while "0.5" returns 0.5.
        return value > 0.0
            ? value
            : throw new CommonTrussCalculationException($"{label} must be greater than zero.");
    }

    private static string ValueAt(string[] values, int index, string fallback)
    {
        // The negative-index check keeps a bad index on the fallback path rather than throwing
        // IndexOutOfRangeException.
        return index >= 0 && index < values.Length
            ? values[index] ?? fallback
            : fallback;
    }
}
