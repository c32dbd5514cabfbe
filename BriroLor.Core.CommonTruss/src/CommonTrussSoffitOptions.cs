/*
 * Turns the Advanced Roof Options flag and the Advanced and Soffit string arrays into one
 * immutable record of structural fascia, rake-board, finish fascia, soffit and soffit-cut
 * settings. FromLegacy is the entry point. It returns the shared Disabled instance when the flag
 * is NO. Otherwise it reads array positions through ValueAt, and it checks the soffit cut and each
 * value group whose enabling flag is YES through the Required* and Normalize* helpers. Groups that
 * are off are filled with zeros or fixed defaults. A malformed checked value throws
 * CommonTrussCalculationException instead of falling back, and the computed gate properties
 * combine the stored flags for callers.
 */
using System;
using System.Globalization;

namespace BriroLor.Core.CommonTruss;

/// <summary>Source-backed finish, rake, and soffit controls projected from Advanced Roof Options.</summary>
public sealed record CommonTrussSoffitOptions(
    bool AdvancedEnabled,
    bool SubFasciaEnabled,
    string FasciaType,
    double FasciaWidthInches,
    double FasciaDepthInches,
    bool RakeBoardEnabled,
    double FrontGableOverhangInches,
    double BackGableOverhangInches,
    double RakeBoardDepthInches,
    bool FinishFasciaEnabled,
    double FinishFasciaThicknessInches,
    double FinishFasciaDepthInches,
    string FinishFasciaMaterialId,
    bool SoffitEnabled,
    string SoffitType,
    double SoffitThicknessInches,
    double SoffitWallOffsetInches,
    double SoffitBoxExtensionInches,
    string SoffitMaterialId,
    bool RoofReturnEnabled,
    string SoffitCutMode,
    double SoffitCutOffsetInches)
{
    /// <summary>
    /// Positions in the Advanced array; Soffit positions are written inline in FromLegacy.
    /// BackGableOverhangIndex sits at 46, well past the others, so with rake boards enabled an
    /// Advanced array of 46 or fewer entries fails with a Missing error for that value.
    /// </summary>
    private const int SubFasciaOptionIndex = 3;
    private const int FasciaTypeIndex = 4;
    private const int FasciaWidthIndex = 5;
    private const int FasciaDepthIndex = 6;
    private const int RakeBoardOptionIndex = 7;
    private const int FrontGableOverhangIndex = 8;
    private const int RakeDepthIndex = 10;
    private const int SoffitCutIndex = 23;
    private const int RoofReturnOptionIndex = 24;
    private const int BackGableOverhangIndex = 46;

    /// <summary>Gets the explicitly disabled Advanced Roof Options projection.</summary>
    public static CommonTrussSoffitOptions Disabled { get; } = new(
        false, false, "NONE", 0, 0, false, 0, 0, 0, false, 0, 0, "FASCIAWHITE",
        false, "BOX", 0, 0, 0, "SOFFITWHITE", false, "NO", 0);

    /// <summary>Whether the advanced source gate is enabled.</summary>
    public bool AdvancedEnabled { get; init; } = AdvancedEnabled;

    /// <summary>Whether the structural sub-fascia is generated.</summary>
    public bool SubFasciaEnabled { get; init; } = SubFasciaEnabled;

    /// <summary>Normalized structural fascia shape: DROP, BEVEL, FLUSH, or SQUARE.</summary>
    public string FasciaType { get; init; } = FasciaType;

    /// <summary>Structural fascia width in canonical inches.</summary>
    public double FasciaWidthInches { get; init; } = FasciaWidthInches;

    /// <summary>Structural fascia depth in canonical inches.</summary>
    public double FasciaDepthInches { get; init; } = FasciaDepthInches;

    /// <summary>Whether the rake-board workflow is enabled.</summary>
    public bool RakeBoardEnabled { get; init; } = RakeBoardEnabled;

    /// <summary>Front gable overhang in canonical inches.</summary>
    public double FrontGableOverhangInches { get; init; } = FrontGableOverhangInches;

    /// <summary>Back gable overhang in canonical inches.</summary>
    public double BackGableOverhangInches { get; init; } = BackGableOverhangInches;

    /// <summary>Rake-board depth in canonical inches.</summary>
    public double RakeBoardDepthInches { get; init; } = RakeBoardDepthInches;

    /// <summary>Whether a visible finish fascia is generated.</summary>
    public bool FinishFasciaEnabled { get; init; } = FinishFasciaEnabled;

    /// <summary>Visible finish fascia thickness in canonical inches.</summary>
    public double FinishFasciaThicknessInches { get; init; } = FinishFasciaThicknessInches;

    /// <summary>Visible finish fascia depth in canonical inches.</summary>
    public double FinishFasciaDepthInches { get; init; } = FinishFasciaDepthInches;

    /// <summary>Source or custom material identity for the visible finish fascia.</summary>
    public string FinishFasciaMaterialId { get; init; } = FinishFasciaMaterialId;

    /// <summary>Whether the soffit board is generated.</summary>
    public bool SoffitEnabled { get; init; } = SoffitEnabled;

    /// <summary>Normalized soffit profile: ANGLED, GABLE, or BOX.</summary>
    public string SoffitType { get; init; } = SoffitType;

    /// <summary>Finish soffit thickness in canonical inches.</summary>
    public double SoffitThicknessInches { get; init; } = SoffitThicknessInches;

    /// <summary>Wall offset enclosed by the soffit in canonical inches.</summary>
    public double SoffitWallOffsetInches { get; init; } = SoffitWallOffsetInches;

    /// <summary>Outboard box extension in canonical inches.</summary>
    public double SoffitBoxExtensionInches { get; init; } = SoffitBoxExtensionInches;

    /// <summary>Source or custom material identity for the soffit board.</summary>
    public string SoffitMaterialId { get; init; } = SoffitMaterialId;

    /// <summary>Whether roof-return members are generated.</summary>
    public bool RoofReturnEnabled { get; init; } = RoofReturnEnabled;

    /// <summary>Normalized sub-fascia soffit cut mode: NO, FLUSH, or OFFSET.</summary>
    public string SoffitCutMode { get; init; } = SoffitCutMode;

    /// <summary>Offset above the rake edge when <see cref="SoffitCutMode"/> is OFFSET.</summary>
    public double SoffitCutOffsetInches { get; init; } = SoffitCutOffsetInches;

    /// <summary>Whether a decoded structural fascia and rake-board workflow consumes the finish process.</summary>
    public bool FinishSystemActive => AdvancedEnabled && SubFasciaEnabled && RakeBoardEnabled && (FinishFasciaEnabled || SoffitEnabled);

    /// <summary>Whether the source sub-fascia workflow applies a top-chord soffit cut.</summary>
    public bool SoffitCutActive => AdvancedEnabled && SubFasciaEnabled && SoffitCutMode != "NO";

    /// <summary>Whether source AdvRoofModifySquareTails applies its top-chord tail correction.</summary>
    public bool SquareTailCorrectionActive => AdvancedEnabled && FasciaType == "SQUARE";

    /// <summary>Including both FAD tail corrections, this is the top-chord-family bind/gasket process gate.</summary>
    public bool TopChordTailModificationActive => SquareTailCorrectionActive || SoffitCutActive;

    /// <summary>
    /// Creates the source projection from the Advanced Roof Options record.
    /// It validates only enabled paths: disabled gates legitimately contain
    /// the decoded sentinels from FullAttic/Full_Vault fixtures.
    /// </summary>
    public static CommonTrussSoffitOptions FromLegacy(
        CommonTrussParameters parameters,
        CommonTrussLegacySections legacySections)
    {
        // Both arguments are dereferenced below, so nulls are rejected before any flag is read.
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(legacySections);

        // NormalizeYesNo throws on anything but YES or NO (case and surrounding spaces ignored),
        // including null, so a blank flag is an error rather than an implicit NO.
        if (NormalizeYesNo(parameters.AdvancedRoofOptions, nameof(parameters.AdvancedRoofOptions)) != "YES")
        {
            return Disabled;
        }

        // Null sections become empty arrays, so every ValueAt call then yields its fallback and
        // all option flags read as NO.
        string[] advanced = legacySections.Advanced ?? [];
        string[] soffit = legacySections.Soffit ?? [];

        // An absent entry falls back to "NO" and passes, but a present value such as "Y" throws.
        bool subFasciaEnabled = NormalizeYesNo(ValueAt(advanced, SubFasciaOptionIndex, "NO"), "Advanced[3] sub-fascia option") == "YES";
        bool rakeBoardEnabled = NormalizeYesNo(ValueAt(advanced, RakeBoardOptionIndex, "NO"), "Advanced[7] rake-board option") == "YES";
        bool roofReturnEnabled = NormalizeYesNo(ValueAt(advanced, RoofReturnOptionIndex, "NO"), "Advanced[24] roof-return option") == "YES";
        // The soffit cut is checked on every enabled path, whatever the sub-fascia flag says;
        // SoffitCutActive later ignores it unless sub-fascia is on.
        string soffitCutSource = ValueAt(advanced, SoffitCutIndex, "NO").Trim();
        string soffitCutMode;
        double soffitCutOffset = 0;
        if (soffitCutSource.Equals("NO", StringComparison.OrdinalIgnoreCase))
        {
            soffitCutMode = "NO";
        }
        else if (soffitCutSource.Equals("FLUSH", StringComparison.OrdinalIgnoreCase))
        {
            soffitCutMode = "FLUSH";
        }
        else
        {
            // YES is treated as an offset of zero: "YES" becomes "0", parses to 0, and the mode is
            // OFFSET, not FLUSH.
            if (soffitCutSource.Equals("YES", StringComparison.OrdinalIgnoreCase))
            {
                soffitCutSource = "0";
            }

            // For example "1.5" gives OFFSET with 1.5, while "abc" fails parsing and "Infinity"
            // parses but fails IsFinite, and both throw; no sign check is applied, so a negative
            // offset passes.
            if (!double.TryParse(soffitCutSource, NumberStyles.Float, CultureInfo.InvariantCulture, out soffitCutOffset) || !double.IsFinite(soffitCutOffset))
            {
                throw new CommonTrussCalculationException("Advanced[23] soffit cut must be NO, FLUSH, or a finite numeric offset.");
            }

            soffitCutMode = "OFFSET";
        }

        // Either flag requires fascia type and width; depth is read only for sub-fascia, and
        // overhangs and rake depth only for rake boards. With rake boards alone, fasciaDepth stays
        // 0.
        bool structuralFasciaPathRequired = subFasciaEnabled || rakeBoardEnabled;
        string fasciaSource = ValueAt(advanced, FasciaTypeIndex, string.Empty).Trim();
        string fasciaType;
        string structuralFasciaType;
        double fasciaWidth = 0;
        double fasciaDepth = 0;
        double frontGableOverhang = 0;
        double backGableOverhang = 0;
        double rakeBoardDepth = 0;
        if (structuralFasciaPathRequired)
        {
            // RequiredString throws on a blank entry before NormalizeFasciaType throws on text
            // outside the four shapes.
            fasciaType = NormalizeFasciaType(RequiredString(advanced, FasciaTypeIndex, "Advanced[4] sub-fascia type"));
            fasciaWidth = RequiredPositive(advanced, FasciaWidthIndex, "Advanced[5] sub-fascia width");
            fasciaDepth = subFasciaEnabled ? RequiredPositive(advanced, FasciaDepthIndex, "Advanced[6] sub-fascia depth") : 0;
            frontGableOverhang = rakeBoardEnabled ? RequiredNonNegative(advanced, FrontGableOverhangIndex, "Advanced[8] front gable overhang") : 0;
            backGableOverhang = rakeBoardEnabled ? RequiredNonNegative(advanced, BackGableOverhangIndex, "Advanced[46] back gable overhang") : 0;
            rakeBoardDepth = rakeBoardEnabled ? RequiredPositive(advanced, RakeDepthIndex, "Advanced[10] rake-board depth") : 0;
        }
        else
        {
            // Without the structural path, unrecognized or blank fascia text becomes "NONE"
            // instead of throwing, but a recognized SQUARE is still stored and still turns on
            // SquareTailCorrectionActive.
            fasciaType = TryNormalizeFasciaType(fasciaSource, out structuralFasciaType) ? structuralFasciaType : "NONE";
        }

        bool finishFasciaEnabled = NormalizeYesNo(ValueAt(soffit, 0, "NO"), "Soffit[0] finish fascia option") == "YES";
        bool soffitEnabled = NormalizeYesNo(ValueAt(soffit, 4, "NO"), "Soffit[4] soffit option") == "YES";
        // With both finish options off, no other Soffit entry is validated; the finish fields take
        // the same defaults as Disabled, but AdvancedEnabled is true and the structural,
        // roof-return and soffit-cut values are kept.
        if (!finishFasciaEnabled && !soffitEnabled)
        {
            return new CommonTrussSoffitOptions(
                true, subFasciaEnabled, fasciaType, fasciaWidth, fasciaDepth, rakeBoardEnabled,
                frontGableOverhang, backGableOverhang, rakeBoardDepth, false, 0, 0, "FASCIAWHITE",
                false, "BOX", 0, 0, 0, "SOFFITWHITE", roofReturnEnabled, soffitCutMode, soffitCutOffset);
        }

        // Once either finish option is on, all eight remaining Soffit entries are required. For
        // example, finish fascia on with soffit off still demands a valid Soffit[5] through
        // Soffit[9], and those values are stored next to SoffitEnabled = false.
        double finishFasciaThickness = RequiredPositive(soffit, 1, "Soffit[1] finish fascia thickness");
        double finishFasciaDepth = RequiredPositive(soffit, 2, "Soffit[2] finish fascia depth");
        string finishFasciaMaterial = NormalizeFinishMaterial(RequiredString(soffit, 3, "Soffit[3] finish fascia material"));
        string soffitType = NormalizeSoffitType(RequiredString(soffit, 5, "Soffit[5] soffit type"));
        double soffitThickness = RequiredPositive(soffit, 6, "Soffit[6] soffit thickness");
        // Wall offset and box extension only need to be finite, so zero and negative values pass,
        // unlike the thicknesses, which must be above zero.
        double soffitWallOffset = RequiredFinite(soffit, 7, "Soffit[7] soffit wall offset");
        double soffitBoxExtension = RequiredFinite(soffit, 8, "Soffit[8] soffit box extension");
        string soffitMaterial = NormalizeSoffitMaterial(RequiredString(soffit, 9, "Soffit[9] soffit material"));

        return new CommonTrussSoffitOptions(
            true, subFasciaEnabled, fasciaType, fasciaWidth, fasciaDepth, rakeBoardEnabled,
            frontGableOverhang, backGableOverhang, rakeBoardDepth, finishFasciaEnabled,
            finishFasciaThickness, finishFasciaDepth, finishFasciaMaterial, soffitEnabled, soffitType,
            soffitThickness, soffitWallOffset, soffitBoxExtension,
            soffitMaterial, roofReturnEnabled, soffitCutMode, soffitCutOffset);
    }

    /// <summary>
    /// Throwing wrapper over TryNormalizeFasciaType for the path where a structural fascia is
    /// mandatory.
    /// </summary>
    private static string NormalizeFasciaType(string value) =>
        TryNormalizeFasciaType(value, out string normalized)
            ? normalized
            : throw new CommonTrussCalculationException("Structural sub-fascia type must be DROP, BEVEL, FLUSH, or SQUARE.");

    private static bool TryNormalizeFasciaType(string value, out string normalized)
    {
        // Callers pass strings that ValueAt has already made non-null; the empty string marks an
        // unrecognized shape, which the length check turns into false.
        normalized = value.Trim().ToUpperInvariant() switch
        {
            "DROP" => "DROP",
            "BEVEL" => "BEVEL",
            "FLUSH" => "FLUSH",
            "SQUARE" => "SQUARE",
            _ => string.Empty
        };
        return normalized.Length > 0;
    }

    /// <summary>
    /// Accepts only the three profiles in any case and returns the uppercase form, so later
    /// comparisons can be exact.
    /// </summary>
    private static string NormalizeSoffitType(string value) =>
        value.Trim().ToUpperInvariant() switch
        {
            "ANGLED" => "ANGLED",
            "GABLE" => "GABLE",
            "BOX" => "BOX",
            _ => throw new CommonTrussCalculationException("Soffit type must be ANGLED, GABLE, or BOX.")
        };

    /// <summary>
    /// A custom material is matched by prefix without regard to case and returned trimmed with its
    /// original casing. Otherwise only FASCIAWHITE is accepted: " FasciaWhite " becomes
    /// "FASCIAWHITE", and "White" throws.
    /// </summary>
    private static string NormalizeFinishMaterial(string value)
    {
        string source = value.Trim();
        if (source.StartsWith("mdkmat_", StringComparison.OrdinalIgnoreCase))
        {
            return source;
        }

        string normalized = source.ToUpperInvariant();
        return normalized == "FASCIAWHITE"
            ? normalized
            : throw new CommonTrussCalculationException("Finish fascia material must be FASCIAWHITE or a flat mdkmat_* custom material.");
    }

    /// <summary>
    /// Same rule as NormalizeFinishMaterial, with SOFFITWHITE as the only non-custom value.
    /// </summary>
    private static string NormalizeSoffitMaterial(string value)
    {
        string source = value.Trim();
        if (source.StartsWith("mdkmat_", StringComparison.OrdinalIgnoreCase))
        {
            return source;
        }

        string normalized = source.ToUpperInvariant();
        return normalized == "SOFFITWHITE"
            ? normalized
            : throw new CommonTrussCalculationException("Soffit material must be SOFFITWHITE or a flat mdkmat_* custom material.");
    }

    /// <summary>
    /// The null-conditional makes a null input reach the discard arm, so null throws with the
    /// supplied label rather than a NullReferenceException.
    /// </summary>
    private static string NormalizeYesNo(string value, string label) =>
        value?.Trim().ToUpperInvariant() switch
        {
            "YES" => "YES",
            "NO" => "NO",
            _ => throw new CommonTrussCalculationException($"{label} must be YES or NO.")
        };

    /// <summary>
    /// Out-of-range, null and whitespace-only entries all count as missing, because ValueAt's empty
    /// fallback and Trim give the same zero-length result.
    /// </summary>
    private static string RequiredString(string[] values, int index, string label)
    {
        string value = ValueAt(values, index, string.Empty).Trim();
        return value.Length == 0 ? throw new CommonTrussCalculationException($"Missing {label}.") : value;
    }

    /// <summary>
    /// Invariant culture with NumberStyles.Float accepts "1.5" and "1e2" but rejects "1,5"; NaN and
    /// infinities parse but are then rejected by IsFinite.
    /// </summary>
    private static double RequiredFinite(string[] values, int index, string label)
    {
        string source = RequiredString(values, index, label);
        return double.TryParse(source, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && double.IsFinite(value)
            ? value
            : throw new CommonTrussCalculationException($"{label} must be a finite value in canonical inches.");
    }

    /// <summary>
    /// Zero is rejected here, unlike RequiredNonNegative; both build on RequiredFinite, so a
    /// missing or non-numeric entry fails before the sign check.
    /// </summary>
    private static double RequiredPositive(string[] values, int index, string label)
    {
        double value = RequiredFinite(values, index, label);
        return value > 0 ? value : throw new CommonTrussCalculationException($"{label} must be greater than zero.");
    }

    /// <summary>
    /// Zero passes, so a gable overhang may be absent in effect, but it must still be present as a
    /// numeric entry.
    /// </summary>
    private static double RequiredNonNegative(string[] values, int index, string label)
    {
        double value = RequiredFinite(values, index, label);
        return value >= 0 ? value : throw new CommonTrussCalculationException($"{label} cannot be negative.");
    }

    /// <summary>
    /// An index out of range or a null element yields the fallback instead of throwing; the array
    /// itself must be non-null, which FromLegacy ensures by replacing null sections with empty
    /// arrays.
    /// </summary>
    private static string ValueAt(string[] values, int index, string fallback) =>
        index >= 0 && index < values.Length ? values[index] ?? fallback : fallback;
}
