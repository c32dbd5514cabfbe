/*
 * Builds the advanced roof options (structural sub-fascia and rake board) from a YES/NO flag on
 * the parameters and a positional string array, validating each value as it is read. FromLegacy
 * returns the shared Disabled instance when the flag is NO. Otherwise it parses an option's
 * dependent fields only when that option is YES. The private helpers chain presence,
 * invariant-culture finite parsing and range checks, and any failure throws
 * CommonTrussCalculationException naming the array position.
 */
namespace BriroLor.Core.CommonTruss;

public sealed record CommonTrussRoofEnvelopeOptions(
    bool AdvancedEnabled,
    bool SubFasciaEnabled,
    string SubFasciaType,
    double SubFasciaWidthInches,
    double SubFasciaDepthInches,
    bool RakeBoardEnabled,
    double FrontGableOverhangInches,
    double BackGableOverhangInches,
    double RakeBoardWidthInches,
    double RakeBoardDepthInches)
{
    /// <summary>
    /// Positions in the Advanced array; the back gable overhang sits apart at 46 and, unlike the
    /// others, may be absent.
    /// </summary>
    private const int SubFasciaOptionIndex = 3;
    private const int SubFasciaTypeIndex = 4;
    private const int SubFasciaWidthIndex = 5;
    private const int SubFasciaDepthIndex = 6;
    private const int RakeBoardOptionIndex = 7;
    private const int FrontGableOverhangIndex = 8;
    private const int RakeBoardWidthIndex = 9;
    private const int RakeBoardDepthIndex = 10;
    private const int BackGableOverhangIndex = 46;

    /// <summary>
    /// Matching is case-exact, so the type is upper-cased before lookup, which makes input like
    /// "drop" valid.
    /// </summary>
    private static readonly HashSet<string> ValidSubFasciaTypes = new(StringComparer.Ordinal)
    {
        "DROP", "BEVEL", "FLUSH", "SQUARE"
    };

    /// <summary>
    /// One shared instance for the off case, with type NONE and every size zero, the same values
    /// FromLegacy leaves for a disabled option.
    /// </summary>
    public static CommonTrussRoofEnvelopeOptions Disabled { get; } = new(
        AdvancedEnabled: false,
        SubFasciaEnabled: false,
        SubFasciaType: "NONE",
        SubFasciaWidthInches: 0.0d,
        SubFasciaDepthInches: 0.0d,
        RakeBoardEnabled: false,
        FrontGableOverhangInches: 0.0d,
        BackGableOverhangInches: 0.0d,
        RakeBoardWidthInches: 0.0d,
        RakeBoardDepthInches: 0.0d);

    public static CommonTrussRoofEnvelopeOptions FromLegacy(
        CommonTrussParameters parameters,
        CommonTrussLegacySections legacySections)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(legacySections);

        // A null or blank flag is not read as NO; NormalizeYesNo throws for anything but YES or
        // NO.
        var enabled = NormalizeYesNo(parameters.AdvancedRoofOptions, nameof(parameters.AdvancedRoofOptions)) == "YES";
        if (!enabled)
        {
            return Disabled;
        }

        // A missing array reads as empty, so both options default to NO and the result is enabled
        // with nothing else switched on.
        var values = legacySections.Advanced ?? [];
        var subFasciaEnabled = NormalizeYesNo(ValueAt(values, SubFasciaOptionIndex, "NO"), "Advanced[3] structural sub-fascia option") == "YES";
        var rakeBoardEnabled = NormalizeYesNo(ValueAt(values, RakeBoardOptionIndex, "NO"), "Advanced[7] rake-board option") == "YES";

        var subFasciaType = "NONE";
        var subFasciaWidth = 0.0d;
        var subFasciaDepth = 0.0d;
        // A disabled option's fields are never read or validated, so leftover values there cannot
        // cause errors.
        if (subFasciaEnabled)
        {
            subFasciaType = RequiredString(values, SubFasciaTypeIndex, "Advanced[4] structural sub-fascia type").ToUpperInvariant();
            if (!ValidSubFasciaTypes.Contains(subFasciaType))
            {
                throw new CommonTrussCalculationException("Structural sub-fascia type must be DROP, BEVEL, FLUSH, or SQUARE.");
            }

            subFasciaWidth = RequiredPositive(values, SubFasciaWidthIndex, "Advanced[5] structural sub-fascia width");
            subFasciaDepth = RequiredPositive(values, SubFasciaDepthIndex, "Advanced[6] structural sub-fascia depth");
        }

        var frontOverhang = 0.0d;
        var backOverhang = 0.0d;
        var rakeWidth = 0.0d;
        var rakeDepth = 0.0d;
        if (rakeBoardEnabled)
        {
            frontOverhang = RequiredNonNegative(values, FrontGableOverhangIndex, "Advanced[8] front gable overhang");
            rakeWidth = RequiredPositive(values, RakeBoardWidthIndex, "Advanced[9] rake-board width");
            rakeDepth = RequiredPositive(values, RakeBoardDepthIndex, "Advanced[10] rake-board depth");
            // A missing, null or blank entry copies the front overhang, e.g. Advanced[8] = "12"
            // with nothing at 46 gives 12 for both; a present value must parse as non-negative.
            var rawBackOverhang = ValueAt(values, BackGableOverhangIndex, string.Empty);
            backOverhang = string.IsNullOrWhiteSpace(rawBackOverhang)
                ? frontOverhang
                : ParseNonNegative(rawBackOverhang, "Advanced[46] back gable overhang");
        }

        return new(true, subFasciaEnabled, subFasciaType, subFasciaWidth, subFasciaDepth, rakeBoardEnabled, frontOverhang, backOverhang, rakeWidth, rakeDepth);
    }

    /// <summary>
    /// Returns the canonical upper-case word so callers compare with plain equality; null falls to
    /// the default arm and throws.
    /// </summary>
    private static string NormalizeYesNo(string? value, string label)
    {
        return value?.Trim().ToUpperInvariant() switch
        {
            "YES" => "YES",
            "NO" => "NO",
            _ => throw new CommonTrussCalculationException($"{label} must be YES or NO.")
        };
    }

    private static string RequiredString(string[] values, int index, string label)
    {
        var text = ValueAt(values, index, string.Empty).Trim();
        if (text.Length == 0)
        {
            throw new CommonTrussCalculationException($"Missing {label}.");
        }
        return text;
    }

    private static double RequiredPositive(string[] values, int index, string label)
    {
        // Widths and depths must be above zero, while overhangs may be zero.
        var value = ParseFinite(RequiredString(values, index, label), label);
        if (value <= 0.0d)
        {
            throw new CommonTrussCalculationException($"{label} must be greater than zero.");
        }
        return value;
    }

    private static double RequiredNonNegative(string[] values, int index, string label) =>
        ParseNonNegative(RequiredString(values, index, label), label);

    private static double ParseNonNegative(string text, string label)
    {
        var value = ParseFinite(text, label);
        if (value < 0.0d)
        {
            throw new CommonTrussCalculationException($"{label} cannot be negative.");
        }
        return value;
    }

    private static double ParseFinite(string text, string label)
    {
        // IsFinite rejects text such as "Infinity" that parses successfully but is not a usable
        // size.
        if (!double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value))
        {
            throw new CommonTrussCalculationException($"{label} must be a finite numeric value in canonical inches.");
        }
        return value;
    }

    /// <summary>
    /// Out-of-range positions and null entries both give the fallback, so short arrays never throw
    /// here.
    /// </summary>
    private static string ValueAt(string[] values, int index, string fallback) =>
        index >= 0 && index < values.Length ? values[index] ?? fallback : fallback;
}
