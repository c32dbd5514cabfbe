/*
 * Turns positional string arrays captured from a legacy roof document into one validated, typed
 * roof-cladding option record. FromLegacy checks the top-level AdvancedRoofOptions flag first,
 * then reads the Advanced section by fixed index. It consults the RoofReturn section only when a
 * roof return is selected, and reads the Soffit finish-fascia values only when both sub-fascia and
 * rake board are selected. Small helpers fetch an index with a fallback, normalize YES/NO flags
 * and parse invariant-culture finite numbers, and they throw CommonTrussCalculationException with
 * a labelled message on bad input. Features that are not selected leave their numeric properties
 * at zero.
 */
using System.Globalization;
namespace BriroLor.Core.CommonTruss;
/// <summary>Typed roof-cladding authoring state derived from captured legacy inputs.</summary>
public sealed record CommonTrussRoofCladdingOptions
{
    /// <summary>
    /// The indices from here through the sub-fascia and rake-board entries are positions in
    /// legacySections.Advanced.
    /// </summary>
    private const int RoofCladdingOptionIndex = 19;
    private const int RoofCladdingExtensionIndex = 20;
    private const int RidgeCapOptionIndex = 21;
    private const int RoofReturnOptionIndex = 24;
    private const int RoofCladdingMaterialIndex = 31;
    private const int RoofCladdingThicknessIndex = 41;
    private const int FrontGableOverhangIndex = 8;
    private const int BackGableOverhangIndex = 46;
    private const int SubFasciaOptionIndex = 3;
    private const int RakeBoardOptionIndex = 7;
    /// <summary>
    /// This index is a position in the RoofReturn section, not in Advanced.
    /// </summary>
    private const int RoofReturnExtensionIndex = 2;
    /// <summary>
    /// These two indices are positions in the Soffit section.
    /// </summary>
    private const int FinishFasciaOptionIndex = 0;
    private const int FinishFasciaThicknessIndex = 1;
    /// <summary>
    /// Ordinal comparison makes lookups case-sensitive, so FromLegacy upper-cases non-custom names
    /// before checking; "ww" becomes "WW" and matches.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> BuiltInMaterialIds = new(
        System.StringComparer.Ordinal)
    {
        "DB", "WW", "DW", "EC", "HS", "AR", "DG", "DR", "CG",
        "FABRAL_5V_AB", "FABRAL_5V_BR", "FABRAL_5V_EG", "WOOD_SHINGLES"
    };
    /// <summary>Whether the captured advanced document selected Advanced Roof Options.</summary>
    public bool AdvancedEnabled { get; init; }
    /// <summary>Whether actual roof cladding is selected.</summary>
    public bool Enabled { get; init; }
    /// <summary>Whether legacy ridge-cap metadata is selected.</summary>
    public bool RidgeCapRequested { get; init; }
    /// <summary>Stored material id or supported custom material name.</summary>
    public string MaterialId { get; init; } = "WW";
    /// <summary>Positive cladding thickness in inches.</summary>
    public double ThicknessInches { get; init; }
    /// <summary>Outward normal extension in inches.</summary>
    public double ExtensionInches { get; init; }
    /// <summary>Whether legacy Advanced roof-return geometry is selected.</summary>
    public bool RoofReturnEnabled { get; init; }
    /// <summary>Roof-return extension in inches.</summary>
    public double ReturnExtensionInches { get; init; }
    /// <summary>Retained raw front gable overhang from Advanced index 8.</summary>
    public double RawFrontGableOverhangInches { get; init; }
    /// <summary>Retained raw back gable overhang from Advanced index 46.</summary>
    public double RawBackGableOverhangInches { get; init; }
    /// <summary>Whether finish fascia would replace the existing solid at the rake plane.</summary>
    public bool FinishFasciaRequested { get; init; }
    /// <summary>Soffit finish-fascia thickness in inches.</summary>
    public double FinishFasciaThicknessInches { get; init; }
    /// <summary>Disabled state when either document omits the advanced select.</summary>
    public static CommonTrussRoofCladdingOptions Disabled { get; } = new()
    {
        AdvancedEnabled = false,
        Enabled = false,
        RidgeCapRequested = false,
        MaterialId = "WW"
    };
    /// <summary>Extracts and validates the captured legacy options.</summary>
    public static CommonTrussRoofCladdingOptions FromLegacy(
        CommonTrussParameters parameters,
        CommonTrussLegacySections legacySections)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(legacySections);
        // A null or blank AdvancedRoofOptions throws here instead of yielding Disabled, because
        // NormalizeYesNo accepts only YES or NO.
        var advanced = NormalizeYesNo(parameters.AdvancedRoofOptions, "AdvancedRoofOptions");
        if (advanced != "YES")
        {
            // Every disabled result shares this one immutable instance.
            return Disabled;
        }

        // A null Advanced section behaves as empty, so every ValueAt call returns its fallback.
        var values = legacySections.Advanced ?? Array.Empty<string>();
        var claddingSelected = NormalizeYesNo(ValueAt(values, RoofCladdingOptionIndex, "NO"), "Advanced[19] roof-cladding option") == "YES";
        if (!claddingSelected)
        {
            // Unlike the cladding path, this read does not validate: any value other than a
            // trimmed, case-insensitive YES counts as false.
            var ridgeCapOnly = string.Equals(ValueAt(values, RidgeCapOptionIndex, "NO").Trim(), "YES", StringComparison.OrdinalIgnoreCase);
            return new CommonTrussRoofCladdingOptions
            {
                AdvancedEnabled = true,
                Enabled = false,
                RidgeCapRequested = ridgeCapOnly,
                MaterialId = "WW"
            };
        }

        var ridgeCapRequested = NormalizeYesNo(ValueAt(values, RidgeCapOptionIndex, "NO"), "Advanced[21] ridge-cap option") == "YES";
        // A material starting with "mdkmat_" is kept as written; any other value is upper-cased
        // and must be built in. For example, " dg " is trimmed to "dg", becomes "DG" and is
        // accepted, while "xyz" becomes "XYZ" and throws.
        var rawMaterial = RequiredString(values, RoofCladdingMaterialIndex, "Advanced[31] roof-cladding material");
        var material = rawMaterial.StartsWith("mdkmat_", StringComparison.OrdinalIgnoreCase)
            ? rawMaterial
            : rawMaterial.ToUpperInvariant();
        if (!material.StartsWith("mdkmat_", StringComparison.OrdinalIgnoreCase)
            && !BuiltInMaterialIds.Contains(material))
        {
            throw new CommonTrussCalculationException(
                $"Unsupported Common/Fink roof-cladding material '{material}'.");
        }

        // Thickness must be present and above zero. Extension defaults to 0 when absent, and only
        // its finiteness is checked, so a negative value passes.
        var thickness = RequiredPositive(values, RoofCladdingThicknessIndex, "Advanced[41] roof-cladding thickness");
        var extension = ParseFinite(ValueAt(values, RoofCladdingExtensionIndex, "0"), "Advanced[20] roof-cladding extension");
        var returnSelected = NormalizeYesNo(ValueAt(values, RoofReturnOptionIndex, "NO"), "Advanced[24] roof-return option") == "YES";
        var rakeBoardEnabled = NormalizeYesNo(ValueAt(values, RakeBoardOptionIndex, "NO"), "Advanced[7] rake-board option") == "YES";
        // Index 8 is read only when a roof return is selected, or when a ridge cap is requested
        // without a rake board. With return NO, ridge cap YES and rake board NO it is parsed; with
        // rake board YES it stays 0.
        var frontOverhang = returnSelected || (ridgeCapRequested && !rakeBoardEnabled)
            ? ParseNonNegative(ValueAt(values, FrontGableOverhangIndex, "0"), "Advanced[8] retained front gable overhang")
            : 0d;
        var backOverhang = 0d;
        var returnExtension = 0d;
        if (returnSelected)
        {
            // A blank back overhang copies the front value. For example, a blank index 46 with a
            // front of 12 gives a back of 12.
            var rawBack = ValueAt(values, BackGableOverhangIndex, string.Empty);
            backOverhang = string.IsNullOrWhiteSpace(rawBack)
                ? frontOverhang
                : ParseNonNegative(rawBack, "Advanced[46] retained back gable overhang");
            // When a return is selected, a null or short RoofReturn section throws the Missing
            // error.
            returnExtension = ParseNonNegative(
                RequiredString(legacySections.RoofReturn ?? Array.Empty<string>(), RoofReturnExtensionIndex, "RoofReturn[2] return extension"),
                "RoofReturn[2] return extension");
        }

        // This flag is validated whenever cladding is on, even if the rake board is off.
        var subFasciaEnabled = NormalizeYesNo(ValueAt(values, SubFasciaOptionIndex, "NO"), "Advanced[3] sub-fascia option") == "YES";
        var soffit = legacySections.Soffit ?? Array.Empty<string>();
        var finishFasciaRequested = false;
        var finishThickness = 0d;
        // Soffit values are ignored unless both sub-fascia and rake board are YES.
        if (subFasciaEnabled && rakeBoardEnabled)
        {
            finishFasciaRequested = NormalizeYesNo(ValueAt(soffit, FinishFasciaOptionIndex, "NO"), "Soffit[0] finish-fascia option") == "YES";
            if (finishFasciaRequested)
            {
                // Thickness is required only when finish fascia is requested; otherwise it stays
                // 0.
                finishThickness = RequiredPositive(soffit, FinishFasciaThicknessIndex, "Soffit[1] finish-fascia thickness");
            }
        }

        return new CommonTrussRoofCladdingOptions
        {
            AdvancedEnabled = true,
            Enabled = true,
            RidgeCapRequested = ridgeCapRequested,
            MaterialId = material,
            ThicknessInches = thickness,
            ExtensionInches = extension,
            RoofReturnEnabled = returnSelected,
            ReturnExtensionInches = returnExtension,
            RawFrontGableOverhangInches = frontOverhang,
            RawBackGableOverhangInches = backOverhang,
            FinishFasciaRequested = finishFasciaRequested,
            FinishFasciaThicknessInches = finishThickness
        };
    }

    /// <summary>
    /// Trims and upper-cases before matching, so " yes " gives "YES". A null value falls to the
    /// throwing arm.
    /// </summary>
    private static string NormalizeYesNo(string? value, string label) =>
        value?.Trim().ToUpperInvariant() switch
        {
            "YES" => "YES",
            "NO" => "NO",
            _ => throw new CommonTrussCalculationException($"{label} must be YES or NO.")
        };

    /// <summary>
    /// A missing index, a null entry and whitespace-only text all count as missing.
    /// </summary>
    private static string RequiredString(string[] values, int index, string label)
    {
        var value = ValueAt(values, index, string.Empty).Trim();
        if (value.Length == 0)
        {
            throw new CommonTrussCalculationException($"Missing {label}.");
        }

        return value;
    }

    private static double RequiredPositive(string[] values, int index, string label)
    {
        // The presence check runs before parsing, so an empty entry reports "Missing" rather than
        // the numeric-format message.
        var value = ParseFinite(RequiredString(values, index, label), label);
        if (value <= 0d)
        {
            throw new CommonTrussCalculationException($"{label} must be greater than zero.");
        }

        return value;
    }

    /// <summary>
    /// Zero is accepted; only values below zero are rejected.
    /// </summary>
    private static double ParseNonNegative(string text, string label)
    {
        var value = ParseFinite(text, label);
        if (value < 0d)
        {
            throw new CommonTrussCalculationException($"{label} cannot be negative.");
        }

        return value;
    }

    /// <summary>
    /// NumberStyles.Float allows surrounding whitespace, a sign, a decimal point and an exponent,
    /// but not thousands separators. The invariant culture means "1,5" fails. Parsed NaN or
    /// infinity is rejected by the finiteness check.
    /// </summary>
    private static double ParseFinite(string text, string label)
    {
        if (!double.TryParse(
            text,
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out var value)
            || !double.IsFinite(value))
        {
            throw new CommonTrussCalculationException($"{label} must be a finite numeric value in canonical inches.");
        }

        return value;
    }

    /// <summary>
    /// A negative or out-of-range index and a null array entry both yield the fallback.
    /// </summary>
    private static string ValueAt(string[] values, int index, string fallback) =>
        index >= 0 && index < values.Length ? values[index] ?? fallback : fallback;
}
