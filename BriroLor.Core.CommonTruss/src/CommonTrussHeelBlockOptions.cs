/*
 * Turns the heel-block settings held in legacy string sections into an immutable options record.
 * FromLegacy applies the gates in order: the advanced-roof flag, then Advanced[17], then the
 * orientation and hole settings. A hole diameter that cannot be parsed is stored as NaN rather
 * than throwing. WithValidatedSimpleBlockHoleDiameter must be called afterwards to reject that
 * value, along with infinite, zero or negative diameters.
 */
using System.Globalization;

namespace BriroLor.Core.CommonTruss;

public sealed record CommonTrussHeelBlockOptions(
    bool AdvancedEnabled,
    bool Enabled,
    string Orientation,
    bool HolesEnabled,
    double HoleDiameterInches)
{
    /// <summary>
    /// AdvancedEnabled is false here, unlike the record FromLegacy builds when advanced options are
    /// on but heel blocks are off.
    /// </summary>
    public static CommonTrussHeelBlockOptions Disabled { get; } =
        new(AdvancedEnabled: false, Enabled: false, Orientation: "NONE", HolesEnabled: false, HoleDiameterInches: 0.0);

    /// <summary>
    /// Positions in the Advanced and HeelBlock sections read by FromLegacy.
    /// </summary>
    private const int HeelBlockOptionIndex = 17;
    private const int HeelBlockOrientationIndex = 18;
    private const int HoleOptionIndex = 0;
    private const int HoleDiameterIndex = 1;

    public static CommonTrussHeelBlockOptions FromLegacy(
        CommonTrussParameters parameters,
        CommonTrussLegacySections legacy)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(legacy);

        // Any value other than a case-insensitive "YES", including null, yields Disabled without
        // reading the legacy sections.
        if (!string.Equals(parameters.AdvancedRoofOptions, "YES", StringComparison.OrdinalIgnoreCase))
        {
            return Disabled;
        }

        // Null sections act as empty arrays, so every read falls back to its default through
        // ValueAt.
        string[] advanced = legacy.Advanced ?? Array.Empty<string>();
        string[] heelBlock = legacy.HeelBlock ?? Array.Empty<string>();
        // A missing Advanced[17] counts as NO, but a present value other than YES or NO throws.
        string optionYesNo = NormalizeYesNo(ValueAt(advanced, HeelBlockOptionIndex, "NO"), "Advanced[17] heel-block option");
        bool heelBlocksEnabled = optionYesNo == "YES";
        if (!heelBlocksEnabled)
        {
            return new CommonTrussHeelBlockOptions(
                AdvancedEnabled: true,
                Enabled: false,
                Orientation: "NONE",
                HolesEnabled: false,
                HoleDiameterInches: 0.0);
        }

        // Orientation is demanded only once heel blocks are enabled; blank throws "Missing …",
        // other text throws from NormalizeOrientation.
        string orientation = NormalizeOrientation(RequiredString(advanced, HeelBlockOrientationIndex, "Advanced[18] heel-block orientation"));
        // A missing HeelBlock[0] counts as YES, so holes are on unless explicitly turned off.
        string holeYesNo = NormalizeYesNo(ValueAt(heelBlock, HoleOptionIndex, "YES"), "HeelBlock[0] ventilation-hole option");
        bool holesEnabled = holeYesNo == "YES";
        // A blank HeelBlock[1] gives 2.0, "1.5" gives 1.5, and "abc" gives NaN for the validator
        // to reject.
        double holeDiameter = holesEnabled ? OptionalFinite(heelBlock, HoleDiameterIndex, 2.0) : 0.0;

        return new CommonTrussHeelBlockOptions(
            AdvancedEnabled: true,
            Enabled: true,
            Orientation: orientation,
            HolesEnabled: holesEnabled,
            HoleDiameterInches: holeDiameter);
    }

    public CommonTrussHeelBlockOptions WithValidatedSimpleBlockHoleDiameter()
    {
        // With holes off, any stored diameter is zeroed instead of checked.
        if (!HolesEnabled)
        {
            return this with { HoleDiameterInches = 0.0 };
        }

        if (!double.IsFinite(HoleDiameterInches) || HoleDiameterInches <= 0.0)
        {
            throw new CommonTrussCalculationException(
                "HeelBlock[1] vent-hole diameter must be a finite value greater than zero in canonical inches.");
        }

        return this;
    }

    private static string NormalizeOrientation(string value)
    {
        return value.Trim().ToUpperInvariant() switch
        {
            "VERTICAL" => "VERTICAL",
            "ANGLED" => "ANGLED",
            _ => throw new CommonTrussCalculationException("Advanced[18] heel-block orientation must be VERTICAL or ANGLED."),
        };
    }

    private static string NormalizeYesNo(string? value, string label)
    {
        // Null becomes empty and so throws; " yes " normalizes to "YES".
        string normalized = value?.Trim().ToUpperInvariant() ?? string.Empty;
        return normalized switch
        {
            "YES" => "YES",
            "NO" => "NO",
            _ => throw new CommonTrussCalculationException($"{label} must be YES or NO."),
        };
    }

    private static string RequiredString(string[] values, int index, string label)
    {
        string value = ValueAt(values, index, string.Empty).Trim();
        if (value.Length == 0)
        {
            throw new CommonTrussCalculationException($"Missing {label}.");
        }

        return value;
    }

    private static double OptionalFinite(string[] values, int index, double fallback)
    {
        string value = ValueAt(values, index, string.Empty).Trim();
        if (value.Length == 0)
        {
            return fallback;
        }

        // Invariant culture fixes '.' as the decimal point whatever the machine locale;
        // unparseable or infinite text returns NaN.
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) && double.IsFinite(parsed)
            ? parsed
            : double.NaN;
    }

    private static string ValueAt(string[] values, int index, string fallback)
    {
        // An out-of-range index and a null entry both return the fallback.
        return index >= 0 && index < values.Length ? values[index] ?? fallback : fallback;
    }
}
