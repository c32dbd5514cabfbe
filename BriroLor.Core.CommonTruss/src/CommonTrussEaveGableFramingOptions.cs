/*
 * Turns the legacy advanced roof option strings into one immutable record of eave and gable
 * framing settings, with inch measurements and uppercase tokens. FromLegacy checks the
 * AdvancedRoofOptions flag first. It then reads the sub-fascia, rake-board and outlooker switches
 * at fixed array slots, and reads and validates a dependent value only when a feature that uses it
 * is on. Settings of features that are off stay 0 or "NONE". The private helpers build on one
 * another: ValueAt supplies fallbacks, RequiredString rejects blanks, RequiredFinite parses
 * numbers, and RequiredPositive or RequiredNonNegative set the bounds. Bad input throws
 * CommonTrussCalculationException with a label that names the slot.
 */
using System.Globalization;

namespace BriroLor.Core.CommonTruss;

/// <summary>
/// Eave and gable framing options for SubFascia, RakeBoard, Outlookers, and roof returns,
/// read from the legacy advanced roof option values.
/// </summary>
public sealed record CommonTrussEaveGableFramingOptions(
    bool AdvancedEnabled,
    bool SubFasciaEnabled,
    string RetainedFasciaType,
    double SubFasciaWidthInches,
    double SubFasciaDepthInches,
    bool RakeBoardEnabled,
    double FrontGableOverhangInches,
    double BackGableOverhangInches,
    double RakeBoardWidthInches,
    double RakeBoardDepthInches,
    bool OutlookerEnabled,
    double OutlookerSpacingInches,
    string OutlookerSize,
    bool StructuralOutlookers,
    string OutlookerOrientation,
    bool OutlookerAtPeak,
    bool RoofReturnEnabled)
{
    /// <summary>
    /// Zero-based slots in the Advanced array. The labels passed in FromLegacy quote these same
    /// numbers, so change both together if a slot moves.
    /// </summary>
    private const int SubFasciaOptionIndex = 3;
    private const int SubFasciaTypeIndex = 4;
    private const int SubFasciaWidthIndex = 5;
    private const int SubFasciaDepthIndex = 6;
    private const int RakeBoardOptionIndex = 7;
    private const int FrontGableOverhangIndex = 8;
    private const int RakeBoardWidthIndex = 9;
    private const int RakeBoardDepthIndex = 10;
    private const int OutlookerOptionIndex = 11;
    private const int OutlookerSpacingIndex = 12;
    private const int OutlookerSizeIndex = 13;
    private const int StructuralOutlookerIndex = 14;
    private const int OutlookerOrientationIndex = 15;
    private const int OutlookerPeakIndex = 16;
    private const int RoofReturnOptionIndex = 24;
    private const int BackGableOverhangIndex = 46;

    /// <summary>
    /// Shared instance returned when advanced options are off. It differs from FromLegacy's
    /// all-features-off result only in AdvancedEnabled being false.
    /// </summary>
    public static CommonTrussEaveGableFramingOptions Disabled { get; } = new(
        AdvancedEnabled: false,
        SubFasciaEnabled: false,
        RetainedFasciaType: "NONE",
        SubFasciaWidthInches: 0,
        SubFasciaDepthInches: 0,
        RakeBoardEnabled: false,
        FrontGableOverhangInches: 0,
        BackGableOverhangInches: 0,
        RakeBoardWidthInches: 0,
        RakeBoardDepthInches: 0,
        OutlookerEnabled: false,
        OutlookerSpacingInches: 0,
        OutlookerSize: "NONE",
        StructuralOutlookers: false,
        OutlookerOrientation: "NONE",
        OutlookerAtPeak: false,
        RoofReturnEnabled: false);

    public static CommonTrussEaveGableFramingOptions FromLegacy(
        CommonTrussParameters parameters,
        CommonTrussLegacySections legacySections)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(legacySections);

        // The flag must read YES or NO after trimming and upper-casing. Null or any other text
        // throws rather than counting as off.
        var advancedEnabled =
            NormalizeYesNo(parameters.AdvancedRoofOptions, nameof(parameters.AdvancedRoofOptions)) == "YES";
        if (!advancedEnabled)
        {
            return Disabled;
        }

        // A null Advanced section is read as empty, so all three switches fall back to NO and the
        // method returns the all-off record without throwing.
        var advanced = legacySections.Advanced ?? Array.Empty<string>();
        // A slot past the end or a null slot defaults to NO. A present but blank value trims to
        // empty and throws, as does any other text.
        var subFasciaEnabled = NormalizeYesNo(
            ValueAt(advanced, SubFasciaOptionIndex, "NO"),
            "Advanced[3] sub-fascia option") == "YES";
        var rakeBoardEnabled = NormalizeYesNo(
            ValueAt(advanced, RakeBoardOptionIndex, "NO"),
            "Advanced[7] rake-board option") == "YES";
        var outlookerEnabled = NormalizeYesNo(
            ValueAt(advanced, OutlookerOptionIndex, "NO"),
            "Advanced[11] outlooker option") == "YES";

        // No feature is on, so slot 24 is never read and RoofReturnEnabled stays false even if
        // that slot says YES.
        if (!subFasciaEnabled && !rakeBoardEnabled && !outlookerEnabled)
        {
            return new CommonTrussEaveGableFramingOptions(
                AdvancedEnabled: true,
                SubFasciaEnabled: false,
                RetainedFasciaType: "NONE",
                SubFasciaWidthInches: 0,
                SubFasciaDepthInches: 0,
                RakeBoardEnabled: false,
                FrontGableOverhangInches: 0,
                BackGableOverhangInches: 0,
                RakeBoardWidthInches: 0,
                RakeBoardDepthInches: 0,
                OutlookerEnabled: false,
                OutlookerSpacingInches: 0,
                OutlookerSize: "NONE",
                StructuralOutlookers: false,
                OutlookerOrientation: "NONE",
                OutlookerAtPeak: false,
                RoofReturnEnabled: false);
        }

        // Sub-fascia and rake boards share one fascia type, so it is required when either is on.
        var fasciaType = subFasciaEnabled || rakeBoardEnabled
            ? NormalizeFasciaType(RequiredString(advanced, SubFasciaTypeIndex, "Advanced[4] retained sub-fascia type"))
            : "NONE";
        var subFasciaWidth = subFasciaEnabled
            ? RequiredPositive(advanced, SubFasciaWidthIndex, "Advanced[5] sub-fascia width")
            : 0;
        var subFasciaDepth = subFasciaEnabled
            ? RequiredPositive(advanced, SubFasciaDepthIndex, "Advanced[6] sub-fascia depth")
            : 0;
        // Rake boards and outlookers share the gable overhangs. Zero is allowed here, unlike the
        // widths and depths.
        var frontGableOverhang = rakeBoardEnabled || outlookerEnabled
            ? RequiredNonNegative(advanced, FrontGableOverhangIndex, "Advanced[8] front gable overhang")
            : 0;
        var backGableOverhang = (rakeBoardEnabled || outlookerEnabled)
            ? RequiredNonNegative(advanced, BackGableOverhangIndex, "Advanced[46] back gable overhang")
            : 0;
        var rakeBoardWidth = rakeBoardEnabled
            ? RequiredPositive(advanced, RakeBoardWidthIndex, "Advanced[9] rake-board width")
            : 0;
        var rakeBoardDepth = rakeBoardEnabled
            ? RequiredPositive(advanced, RakeBoardDepthIndex, "Advanced[10] rake-board depth")
            : 0;
        var outlookerSpacing = outlookerEnabled
            ? RequiredPositive(advanced, OutlookerSpacingIndex, "Advanced[12] outlooker spacing")
            : 0;
        var outlookerSize = outlookerEnabled
            ? NormalizeOutlookerSize(RequiredString(advanced, OutlookerSizeIndex, "Advanced[13] outlooker size"))
            : "NONE";
        // With && the slot is read only when outlookers are on, so an invalid value in slot 14 or
        // 16 does not throw while they are off.
        var structuralOutlookers = outlookerEnabled &&
            NormalizeYesNo(ValueAt(advanced, StructuralOutlookerIndex, "NO"), "Advanced[14] structural outlookers option") == "YES";
        var outlookerOrientation = outlookerEnabled
            ? NormalizeOutlookerOrientation(RequiredString(advanced, OutlookerOrientationIndex, "Advanced[15] outlooker orientation"))
            : "NONE";
        var outlookerAtPeak = outlookerEnabled &&
            NormalizeYesNo(ValueAt(advanced, OutlookerPeakIndex, "NO"), "Advanced[16] outlooker-at-peak option") == "YES";
        // Slot 24 is read whenever at least one of the three features is on, whatever those
        // features are.
        var roofReturnEnabled =
            NormalizeYesNo(ValueAt(advanced, RoofReturnOptionIndex, "NO"), "Advanced[24] roof-return option") == "YES";

        return new CommonTrussEaveGableFramingOptions(
            AdvancedEnabled: true,
            SubFasciaEnabled: subFasciaEnabled,
            RetainedFasciaType: fasciaType,
            SubFasciaWidthInches: subFasciaWidth,
            SubFasciaDepthInches: subFasciaDepth,
            RakeBoardEnabled: rakeBoardEnabled,
            FrontGableOverhangInches: frontGableOverhang,
            BackGableOverhangInches: backGableOverhang,
            RakeBoardWidthInches: rakeBoardWidth,
            RakeBoardDepthInches: rakeBoardDepth,
            OutlookerEnabled: outlookerEnabled,
            OutlookerSpacingInches: outlookerSpacing,
            OutlookerSize: outlookerSize,
            StructuralOutlookers: structuralOutlookers,
            OutlookerOrientation: outlookerOrientation,
            OutlookerAtPeak: outlookerAtPeak,
            RoofReturnEnabled: roofReturnEnabled);
    }

    private static string NormalizeFasciaType(string value)
    {
        // Surrounding spaces and case are ignored: " bevel " becomes "BEVEL". Any other value
        // throws.
        return value.Trim().ToUpperInvariant() switch
        {
            "DROP" => "DROP",
            "BEVEL" => "BEVEL",
            "FLUSH" => "FLUSH",
            "SQUARE" => "SQUARE",
            _ => throw new CommonTrussCalculationException(
                "Advanced[4] retained sub-fascia type must be DROP, BEVEL, FLUSH, or SQUARE."),
        };
    }

    private static string NormalizeOutlookerSize(string value)
    {
        // Spaces are removed everywhere, not only at the ends, so "38 x 140" becomes "38X140" and
        // maps to "2X6". Metric sizes map to their nominal names.
        var normalized = value.Trim().ToUpperInvariant().Replace(" ", string.Empty, StringComparison.Ordinal);
        return normalized switch
        {
            "2X4" or "38X89" => "2X4",
            "2X6" or "38X140" => "2X6",
            _ => throw new CommonTrussCalculationException(
                "Advanced[13] outlooker size must be 2X4/38X89 or 2X6/38X140."),
        };
    }

    private static string NormalizeOutlookerOrientation(string value)
    {
        return value.Trim().ToUpperInvariant() switch
        {
            "HORIZONTAL" => "HORIZONTAL",
            "VERTICAL" => "VERTICAL",
            _ => throw new CommonTrussCalculationException(
                "Advanced[15] outlooker orientation must be HORIZONTAL or VERTICAL."),
        };
    }

    private static string NormalizeYesNo(string? value, string label)
    {
        // A null value reaches the default arm and throws with the caller's label.
        return (value?.Trim().ToUpperInvariant()) switch
        {
            "YES" => "YES",
            "NO" => "NO",
            _ => throw new CommonTrussCalculationException(label + " must be YES or NO."),
        };
    }

    private static string RequiredString(string[] values, int index, string label)
    {
        // A missing slot and a null slot both become empty, so both are reported as "Missing" with
        // the label.
        var value = ValueAt(values, index, string.Empty).Trim();
        if (value.Length == 0)
        {
            throw new CommonTrussCalculationException("Missing " + label + ".");
        }

        return value;
    }

    private static double RequiredPositive(string[] values, int index, string label)
    {
        var parsed = RequiredFinite(values, index, label);
        // Zero is rejected as well: "0" parses to 0 and throws here.
        if (parsed <= 0)
        {
            throw new CommonTrussCalculationException(label + " must be greater than zero.");
        }

        return parsed;
    }

    private static double RequiredNonNegative(string[] values, int index, string label)
    {
        var parsed = RequiredFinite(values, index, label);
        if (parsed < 0)
        {
            throw new CommonTrussCalculationException(label + " cannot be negative.");
        }

        return parsed;
    }

    private static double RequiredFinite(string[] values, int index, string label)
    {
        // Invariant culture with NumberStyles.Float accepts "1.5" and "1e2" but not "1,5", since
        // thousands separators are not allowed. IsFinite also rejects infinities and NaN that
        // parse successfully.
        if (!double.TryParse(RequiredString(values, index, label), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ||
            !double.IsFinite(parsed))
        {
            throw new CommonTrussCalculationException(label + " must be a finite value in canonical inches.");
        }

        return parsed;
    }

    private static string ValueAt(string[] values, int index, string fallback)
    {
        // A negative index or one past the end returns the fallback, and so does a null element.
        return index >= 0 && index < values.Length ? values[index] ?? fallback : fallback;
    }
}
