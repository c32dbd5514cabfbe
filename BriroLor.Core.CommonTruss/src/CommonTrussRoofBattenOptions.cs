/*
 * Reads roof-batten settings from the legacy string sections into an immutable record, and throws
 * CommonTrussCalculationException on any malformed value. FromLegacy has three outcomes: the
 * shared Disabled instance when AdvancedRoofOptions is NO, a copy with AdvancedEnabled set when
 * the Advanced[25] batten option is NO, and otherwise a fully validated record.
 * NormalizeLegacyForCommit is separate and writes into the caller's RoofBatten array. The private
 * helpers form one chain: ValueAt supplies a raw value or fallback, RequiredString rejects blanks,
 * and the Parse methods enforce numeric ranges.
 */
using System.Globalization;

namespace BriroLor.Core.CommonTruss;

public sealed record CommonTrussRoofBattenOptions
{
    /// <summary>
    /// These four indices address the Advanced array, while the block below addresses the
    /// RoofBatten array, so index 8 means different things in each.
    /// </summary>
    private const int RoofBattenOptionIndex = 25;
    private const int FrontGableOverhangIndex = 8;
    private const int RakeBoardWidthIndex = 9;
    private const int BackGableOverhangIndex = 46;

    private const int BattenTypeIndex = 0;
    private const int BattenHeightIndex = 1;
    private const int BattenWidthIndex = 2;
    private const int BattenSpacingIndex = 3;
    private const int BattenOffsetIndex = 4;
    private const int BattenPeakIndex = 5;
    private const int BattenPeakOffsetIndex = 6;
    private const int PeakToEaveIndex = 7;
    private const int CounterOptionIndex = 8;
    private const int CounterHeightIndex = 9;
    private const int CounterWidthIndex = 10;

    /// <summary>
    /// Shared instance returned for disabled input; FromLegacy derives its advanced-only variant
    /// through a with expression, so this object itself stays unchanged.
    /// </summary>
    public static CommonTrussRoofBattenOptions Disabled { get; } = new()
    {
        AdvancedEnabled = false,
        Enabled = false,
        BattenType = "Type A"
    };

    public bool AdvancedEnabled { get; init; }

    public bool Enabled { get; init; }

    public string BattenType { get; init; } = "Type A";

    public double BattenHeightInches { get; init; }

    public double BattenWidthInches { get; init; }

    public double BattenSpacingInches { get; init; }

    public double EaveOffsetInches { get; init; }

    public bool PeakRequested { get; init; }

    /// <summary>
    /// True when either the peak option or peak-to-eave is YES; PeakRequested keeps only the first
    /// flag.
    /// </summary>
    public bool PeakEffective { get; init; }

    public double PeakOffsetInches { get; init; }

    public bool PeakToEave { get; init; }

    public bool CounterEnabled { get; init; }

    public double CounterHeightInches { get; init; }

    public double CounterWidthInches { get; init; }

    /// <summary>
    /// The three raw values are parsed only when counter battens are enabled and are 0 otherwise.
    /// </summary>
    public double RawFrontGableOverhangInches { get; init; }

    public double RawBackGableOverhangInches { get; init; }

    public double RawRakeBoardWidthInches { get; init; }

    public static CommonTrussRoofBattenOptions FromLegacy(
        CommonTrussParameters parameters,
        CommonTrussLegacySections legacySections)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(legacySections);

        // NormalizeYesNo throws on null, blank or any other word, so a missing AdvancedRoofOptions
        // raises an error rather than disabling battens.
        if (NormalizeYesNo(parameters.AdvancedRoofOptions, "AdvancedRoofOptions") != "YES")
        {
            return Disabled;
        }

        // A null Advanced section is read as empty, so the batten option falls back to NO.
        string[] advanced = legacySections.Advanced ?? [];
        if (NormalizeYesNo(ValueAt(advanced, RoofBattenOptionIndex, "NO"), "Advanced[25] roof-batten option") != "YES")
        {
            return Disabled with { AdvancedEnabled = true };
        }

        string[] values = legacySections.RoofBatten ?? [];
        string battenType = RequiredString(values, BattenTypeIndex, "RoofBatten[0] batten type");
        // The type is matched case-insensitively, but the result always stores the literal "Type
        // A".
        if (!string.Equals(battenType, "Type A", StringComparison.OrdinalIgnoreCase))
        {
            throw new CommonTrussCalculationException("Only Type A Common/Fink roof battens are supported.");
        }

        // Height, width and spacing must be greater than zero, while the fascia offset may be
        // zero.
        double battenHeight = RequiredPositive(values, BattenHeightIndex, "RoofBatten[1] batten height");
        double battenWidth = RequiredPositive(values, BattenWidthIndex, "RoofBatten[2] batten width");
        double battenSpacing = RequiredPositive(values, BattenSpacingIndex, "RoofBatten[3] batten spacing");
        double eaveOffset = RequiredNonNegative(values, BattenOffsetIndex, "RoofBatten[4] offset from fascia");
        // Missing flags default to YES for the peak option and NO for peak-to-eave. For example, a
        // five-entry array gives peakEffective true, so the peak offset at index 6 is then
        // required and its absence throws.
        bool peakRequested = NormalizeYesNo(ValueAt(values, BattenPeakIndex, "YES"), "RoofBatten[5] batten-at-peak option") == "YES";
        bool peakToEave = NormalizeYesNo(ValueAt(values, PeakToEaveIndex, "NO"), "RoofBatten[7] peak-to-eave option") == "YES";
        bool peakEffective = peakRequested || peakToEave;
        double peakOffset = peakEffective
            ? RequiredNonNegative(values, BattenPeakOffsetIndex, "RoofBatten[6] peak-batten offset")
            : 0.0;

        bool counterEnabled = NormalizeYesNo(ValueAt(values, CounterOptionIndex, "NO"), "RoofBatten[8] counter-batten option") == "YES";
        double counterHeight = counterEnabled
            ? RequiredPositive(values, CounterHeightIndex, "RoofBatten[9] counter-batten height")
            : 0.0;
        double counterWidth = counterEnabled
            ? RequiredPositive(values, CounterWidthIndex, "RoofBatten[10] counter-batten width")
            : 0.0;

        double rawFrontOverhang = 0.0;
        double rawBackOverhang = 0.0;
        double rawRakeWidth = 0.0;
        if (counterEnabled)
        {
            rawFrontOverhang = ParseNonNegative(
                ValueAt(advanced, FrontGableOverhangIndex, "0"),
                "Advanced[8] retained front gable overhang");
            // A missing or blank back overhang copies the front value, so Advanced[8]="12" with
            // nothing at 46 gives 12 for both.
            string retainedBack = ValueAt(advanced, BackGableOverhangIndex, string.Empty);
            rawBackOverhang = string.IsNullOrWhiteSpace(retainedBack)
                ? rawFrontOverhang
                : ParseNonNegative(retainedBack, "Advanced[46] retained back gable overhang");
            // The rake width is required only when both overhangs are positive; if either is 0 it
            // stays 0. A missing Advanced[9] then fails ParseFinite on the empty string and
            // throws.
            if (rawFrontOverhang > 0.0 && rawBackOverhang > 0.0)
            {
                rawRakeWidth = ParsePositive(
                    ValueAt(advanced, RakeBoardWidthIndex, string.Empty),
                    "Advanced[9] retained rake-board width");
            }
        }

        return new CommonTrussRoofBattenOptions
        {
            AdvancedEnabled = true,
            Enabled = true,
            BattenType = "Type A",
            BattenHeightInches = battenHeight,
            BattenWidthInches = battenWidth,
            BattenSpacingInches = battenSpacing,
            EaveOffsetInches = eaveOffset,
            PeakRequested = peakRequested,
            PeakEffective = peakEffective,
            PeakOffsetInches = peakOffset,
            PeakToEave = peakToEave,
            CounterEnabled = counterEnabled,
            CounterHeightInches = counterHeight,
            CounterWidthInches = counterWidth,
            RawFrontGableOverhangInches = rawFrontOverhang,
            RawBackGableOverhangInches = rawBackOverhang,
            RawRakeBoardWidthInches = rawRakeWidth,
        };
    }

    /// <summary>
    /// Returns true only when it changed the array, setting the peak flag to YES where peak-to-eave
    /// is YES and the peak flag is not. Comparisons ignore case but do not trim, so " YES" is
    /// treated as not YES and the method returns false.
    /// </summary>
    public static bool NormalizeLegacyForCommit(
        CommonTrussParameters parameters,
        CommonTrussLegacySections legacySections)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(legacySections);

        if (!string.Equals(parameters.AdvancedRoofOptions, "YES", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!string.Equals(
                ValueAt(legacySections.Advanced ?? [], RoofBattenOptionIndex, "NO"),
                "YES",
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        string[] values = legacySections.RoofBatten ?? [];
        // An empty fallback array fails this check, so any later write targets the caller's own
        // RoofBatten array.
        if (values.Length <= PeakToEaveIndex)
        {
            return false;
        }

        if (!string.Equals(ValueAt(values, PeakToEaveIndex, "NO"), "YES", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Nothing changes when the peak flag is already YES.
        if (string.Equals(ValueAt(values, BattenPeakIndex, "YES"), "YES", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (values.Length <= BattenPeakIndex)
        {
            return false;
        }

        values[BattenPeakIndex] = "YES";
        return true;
    }

    /// <summary>
    /// Trims and upper-cases before matching, so " yes " yields "YES".
    /// </summary>
    private static string NormalizeYesNo(string value, string label)
    {
        return (value?.Trim().ToUpperInvariant()) switch
        {
            "YES" => "YES",
            "NO" => "NO",
            _ => throw new CommonTrussCalculationException(label + " must be YES or NO."),
        };
    }

    /// <summary>
    /// Out-of-range and null entries become empty here and are reported as missing, so they never
    /// reach the parsers.
    /// </summary>
    private static string RequiredString(string[] values, int index, string label)
    {
        string value = ValueAt(values, index, string.Empty).Trim();
        if (value.Length == 0)
        {
            throw new CommonTrussCalculationException("Missing " + label + ".");
        }

        return value;
    }

    private static double RequiredPositive(string[] values, int index, string label)
    {
        return ParsePositive(RequiredString(values, index, label), label);
    }

    private static double RequiredNonNegative(string[] values, int index, string label)
    {
        return ParseNonNegative(RequiredString(values, index, label), label);
    }

    private static double ParsePositive(string text, string label)
    {
        double value = ParseFinite(text, label);
        if (value <= 0.0)
        {
            throw new CommonTrussCalculationException(label + " must be greater than zero.");
        }

        return value;
    }

    /// <summary>
    /// Zero passes this check, while ParsePositive rejects it.
    /// </summary>
    private static double ParseNonNegative(string text, string label)
    {
        double value = ParseFinite(text, label);
        if (value < 0.0)
        {
            throw new CommonTrussCalculationException(label + " cannot be negative.");
        }

        return value;
    }

    /// <summary>
    /// Invariant culture with NumberStyles.Float accepts signs, decimals, exponents and surrounding
    /// spaces but no group separators, so "1,5" is rejected. "NaN" and "Infinity" parse but fail
    /// IsFinite.
    /// </summary>
    private static double ParseFinite(string text, string label)
    {
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
            || !double.IsFinite(value))
        {
            throw new CommonTrussCalculationException(label + " must be a finite numeric value in canonical inches.");
        }

        return value;
    }

    /// <summary>
    /// Returns the fallback for a negative or too-large index or a null entry, and does not trim
    /// the value.
    /// </summary>
    private static string ValueAt(string[] values, int index, string fallback)
    {
        return index >= 0 && index < values.Length
            ? values[index] ?? fallback
            : fallback;
    }
}
