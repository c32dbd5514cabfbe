/*
 * Turns the legacy string sections of a common-truss input into validated gutter settings.
 * FromLegacy checks the AdvancedRoofOptions switch first, then the gutter flag in the Advanced
 * section, and only then reads the Gutter section. The private helpers trim and uppercase text,
 * parse invariant-culture numbers, and throw CommonTrussCalculationException on any value they
 * reject.
 */
namespace BriroLor.Core.CommonTruss;

using System.Globalization;

public sealed record CommonTrussGutterOptions(
    bool AdvancedEnabled,
    bool GutterEnabled,
    string Style,
    double VerticalOffsetInches,
    double ExtensionInches,
    bool DownspoutEnabled,
    double DownspoutLengthInches,
    string DownspoutType,
    string RoofReturnWrap)
{
    /// <summary>
    /// Position of the gutter on/off flag in the Advanced section; when the array is shorter,
    /// ValueAt supplies NO and the gutter stays off.
    /// </summary>
    private const int GutterOptionIndex = 27;

    /// <summary>
    /// Used when advanced roof options are off; it differs from the gutter-off result in FromLegacy
    /// only in having AdvancedEnabled false.
    /// </summary>
    public static CommonTrussGutterOptions Disabled { get; } = new(
        false,
        false,
        "K5",
        0,
        0,
        false,
        0,
        "RECTANGLE",
        "NO");

    public static CommonTrussGutterOptions FromLegacy(
        CommonTrussParameters parameters,
        CommonTrussLegacySections legacySections)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(legacySections);

        // A null or unrecognized switch value throws rather than counting as off, because
        // NormalizeYesNo has no fallback arm.
        if (NormalizeYesNo(parameters.AdvancedRoofOptions, "AdvancedRoofOptions") != "YES")
        {
            return Disabled;
        }

        // Null sections become empty arrays, so missing entries are reported through ValueAt
        // fallbacks or RequiredString errors instead of a null dereference.
        var advanced = legacySections.Advanced ?? [];
        var gutter = legacySections.Gutter ?? [];
        if (NormalizeYesNo(ValueAt(advanced, GutterOptionIndex, "NO"), "Advanced[27] gutter option") != "YES")
        {
            return new CommonTrussGutterOptions(
                true,
                false,
                "K5",
                0,
                0,
                false,
                0,
                "RECTANGLE",
                "NO");
        }

        var style = NormalizeStyle(RequiredString(gutter, 0, "Gutter[0] gutter style"));
        var offset = RequiredFinite(gutter, 1, "Gutter[1] vertical offset");
        var extension = RequiredFinite(gutter, 2, "Gutter[2] extension");
        var downspoutEnabled = NormalizeYesNo(
            RequiredString(gutter, 3, "Gutter[3] downspout option"),
            "Gutter[3] downspout option") == "YES";
        // Indices 4 and 5 are read only when the downspout is on, so they may be absent otherwise;
        // for example, Gutter ["k5","0","1.5","no"] gives style K5, offset 0, extension 1.5, no
        // downspout, type RECTANGLE and wrap NO.
        var downspoutLength = downspoutEnabled
            ? RequiredPositive(gutter, 4, "Gutter[4] downspout length")
            : 0;
        var downspoutType = downspoutEnabled
            ? NormalizeDownspoutType(RequiredString(gutter, 5, "Gutter[5] downspout type"))
            : "RECTANGLE";
        var wrap = NormalizeWrap(ValueAt(gutter, 6, "NO"));

        return new CommonTrussGutterOptions(
            true,
            true,
            style,
            offset,
            extension,
            downspoutEnabled,
            downspoutLength,
            downspoutType,
            wrap);
    }

    private static string NormalizeStyle(string value) => value.Trim().ToUpperInvariant() switch
    {
        "K5" => "K5",
        "U6" => "U6",
        "D5" => "D5",
        "E7" => "E7",
        _ => throw new CommonTrussCalculationException("Gutter style must be K5, U6, D5, or E7."),
    };

    private static string NormalizeDownspoutType(string value) => value.Trim().ToUpperInvariant() switch
    {
        "RECTANGLE" => "RECTANGLE",
        "ROUND" => "ROUND",
        _ => throw new CommonTrussCalculationException("Downspout type must be RECTANGLE or ROUND."),
    };

    /// <summary>
    /// A legacy YES maps to HALF, so " yes " becomes HALF, while ON and OFF are rejected here.
    /// </summary>
    private static string NormalizeWrap(string value) => value.Trim().ToUpperInvariant() switch
    {
        "YES" => "HALF",
        "NO" => "NO",
        "HALF" => "HALF",
        "FULL" => "FULL",
        _ => throw new CommonTrussCalculationException("Gutter roof-return wrap must be NO, HALF, or FULL."),
    };

    /// <summary>
    /// Accepts YES/ON and NO/OFF in any case and with surrounding spaces; null falls to the default
    /// arm and throws with the label.
    /// </summary>
    private static string NormalizeYesNo(string? value, string label) => value?.Trim().ToUpperInvariant() switch
    {
        "YES" or "ON" => "YES",
        "NO" or "OFF" => "NO",
        _ => throw new CommonTrussCalculationException($"{label} must be YES or NO."),
    };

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
        // Parsing uses the invariant culture with NumberStyles.Float, so "1.5" parses and "1,5"
        // fails; NaN and infinity strings parse but are then rejected by IsFinite.
        if (!double.TryParse(
                RequiredString(values, index, label),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var result) ||
            !double.IsFinite(result))
        {
            throw new CommonTrussCalculationException(
                $"{label} must be a finite value in canonical inches.");
        }
        return result;
    }

    private static double RequiredPositive(string[] values, int index, string label)
    {
        var value = RequiredFinite(values, index, label);
        // Zero is rejected, so a downspout length must be strictly positive.
        if (value <= 0)
        {
            throw new CommonTrussCalculationException($"{label} must be greater than zero.");
        }
        return value;
    }

    private static string ValueAt(string[] values, int index, string fallback)
    {
        // Out-of-range indices, including negative ones, return the fallback instead of throwing.
        return index < 0 || index >= values.Length ? fallback : values[index];
    }
}
