/*
 * Decodes ceiling insulation settings from legacy text sections into a validated options record,
 * or returns a disabled default when advanced roof options are off. FromLegacy checks the
 * advanced-options switch first, then reads Advanced[44] and Insulation[0..2], using a default for
 * any missing slot. Each value passes through a strict normalizer that throws
 * CommonTrussCalculationException on unrecognized text. A 2D point type and an immutable gypsum
 * plan record are defined alongside.
 */
using System.Globalization;

namespace BriroLor.Core.CommonTruss;

/// <summary>
/// Yes/No ceiling insulation operation decoded from Advanced option 44 and
/// Insulation[0..2].
/// </summary>
public sealed record CommonTrussCeilingInsulationOptions(
    bool AdvancedEnabled,
    bool InsulationEnabled,
    string InsulationType,
    string MaterialId,
    double DepthInches)
{
    private const int InsulationOptionIndex = 44;

    /// <summary>
    /// Returned when advanced roof options are off: both flags are false, but type, material and
    /// depth keep the same defaults that FromLegacy uses for missing slots.
    /// </summary>
    public static CommonTrussCeilingInsulationOptions Disabled { get; } =
        new(false, false, "BATT", "PFG", 12);

    public static CommonTrussCeilingInsulationOptions FromLegacy(
        CommonTrussParameters parameters,
        CommonTrussLegacySections legacySections)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(legacySections);

        // Only YES or ON goes on to decode the sections and NO or OFF returns Disabled, while any
        // other text, including null, throws instead of disabling.
        if (NormalizeYesNo(parameters.AdvancedRoofOptions, nameof(parameters.AdvancedRoofOptions)) != "YES")
        {
            return Disabled;
        }

        // Null sections are treated as empty arrays, so every slot read from them falls back to
        // its default.
        var advanced = legacySections.Advanced ?? [];
        var insulation = legacySections.Insulation ?? [];
        var enabled = NormalizeYesNo(
            ValueAt(advanced, InsulationOptionIndex, "NO"),
            "Advanced[44] ceiling insulation option") == "YES";
        var type = NormalizeType(ValueAt(insulation, 0, "BATT"));
        var material = NormalizeMaterial(ValueAt(insulation, 1, "PFG"));
        var depth = RequiredFinite(ValueAt(insulation, 2, "12"), "Insulation[2] depth");
        // A positive depth is required only when insulation is on and the type is not NONE, so
        // enabled BLOWN with "0" throws while disabled with "0" yields depth 0. Parsing runs
        // first, so non-numeric depth text throws even when insulation is disabled.
        if (enabled && type != "NONE" && depth <= 0d)
        {
            throw new CommonTrussCalculationException("Insulation[2] depth must be greater than zero.");
        }

        // AdvancedEnabled is always true on this path, which is what distinguishes a decoded
        // record from Disabled.
        return new CommonTrussCeilingInsulationOptions(
            true,
            enabled,
            type,
            material,
            depth);
    }

    private static string NormalizeType(string value)
    {
        return value?.Trim().ToUpperInvariant() switch
        {
            "BATT" => "BATT",
            "BLOWN" => "BLOWN",
            "NONE" => "NONE",
            _ => throw new CommonTrussCalculationException("Ceiling insulation type must be BATT, BLOWN, or NONE."),
        };
    }

    private static string NormalizeMaterial(string value)
    {
        var text = value?.Trim() ?? string.Empty;
        // Custom material ids are only trimmed and keep their casing, so " MDKMAT_foo " becomes
        // "MDKMAT_foo", while built-in codes are uppercased.
        if (text.StartsWith("mdkmat_", StringComparison.OrdinalIgnoreCase))
        {
            return text;
        }

        return text.ToUpperInvariant() switch
        {
            "PFG" => "PFG",
            "YFG" => "YFG",
            "BFG" => "BFG",
            "RKW" => "RKW",
            "CLL" => "CLL",
            _ => throw new CommonTrussCalculationException(
                "Ceiling insulation material must be PFG, YFG, BFG, RKW, CLL, or a flat mdkmat_* custom material."),
        };
    }

    private static string NormalizeYesNo(string value, string label)
    {
        return value?.Trim().ToUpperInvariant() switch
        {
            "YES" or "ON" => "YES",
            "NO" or "OFF" => "NO",
            _ => throw new CommonTrussCalculationException(label + " must be YES or NO."),
        };
    }

    private static double RequiredFinite(string text, string label)
    {
        // Invariant culture makes "12.5" parse the same under any locale, and NaN or infinity
        // parse successfully but are rejected here.
        if (!double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ||
            !double.IsFinite(value))
        {
            throw new CommonTrussCalculationException(label + " must be a finite value in canonical inches.");
        }

        return value;
    }

    private static string ValueAt(string[] values, int index, string fallback)
    {
        // Any out-of-range index, including a negative one, yields the fallback, while a present
        // null element is returned as is and left to the normalizers to reject.
        return index >= 0 && index < values.Length ? values[index] : fallback;
    }
}

/// <summary>
/// Two-dimensional point used for ceiling insulation. X is model X (the
/// horizontal axis), and Z is model height.
/// </summary>
public readonly record struct CommonTrussCeilingInsulationPoint2(double X, double Z);

/// <summary>
/// Immutable description of the ceiling gypsum layer and its optional battens, with every property
/// required when the record is created.
/// </summary>
public sealed record CommonTrussCeilingGypsumPlan
{
    public required bool Enabled { get; init; }

    public required bool BattensEnabled { get; init; }

    public required double ThicknessInches { get; init; }

    public required double InsetInches { get; init; }

    public required double BattenHeightInches { get; init; }

    public required double BattenWidthInches { get; init; }

    public required double BattenSpacingInches { get; init; }

    public required CommonTrussCeilingGypsumSolidSpec Gypsum { get; init; }

    public required IReadOnlyList<CommonTrussCeilingBattenSolidSpec> Battens { get; init; }
}
