/*
 * Converts Common Truss settings between the stored form, where every length is in inches, and
 * pipe-delimited strings whose lengths are in display units chosen from the Rhino document:
 * millimeters and meters when the document unit is metric, inches and feet otherwise. The Format
 * methods turn stored values into such strings, and the Parse methods read strings back into a
 * clone of the existing object. Each section has a table of the field positions that hold lengths,
 * and the same table drives both directions, so a value converts once each way. Wrong field counts
 * or non-numeric lengths raise InvalidDataException.
 */
using BriroLor.Core.CommonTruss;
using Rhino;
using System.Globalization;

namespace BriroLor.Rhino.CommonTruss;

internal sealed class CommonTrussHtmlCodec
{
    /// <summary>
    /// These positions in the advanced section get special handling in both directions; neither is
    /// in AdvancedLengthIndexes, so the generic length conversion never touches them.
    /// </summary>
    private const int AdvancedSoffitCutIndex = 23;
    private const int AdvancedValleySetCheckIndex = 43;

    public CommonTrussHtmlCodec(UnitSystem documentUnits)
    {
        // Only these five unit systems switch to metric; any other document unit, including feet
        // or an unset unit, uses the imperial display.
        Metric = documentUnits is UnitSystem.Microns or UnitSystem.Millimeters or UnitSystem.Centimeters or UnitSystem.Meters or UnitSystem.Decimeters;
    }

    public bool Metric { get; }

    public string TemplateUnits => Metric ? "mm" : "in.";

    public string MajorTemplateUnits => Metric ? "m" : "ft.";

    /// <summary>
    /// Produces 23 fields: a leading "Common" tag, then 17 truss values, then the fixed "NOCONNECT"
    /// marker, the caller's color, the minor-unit label, the language and the license mode.
    /// ParseBasic reads back only the 17 truss values, in the same order, starting at the truss
    /// type. Span and building length use major units, pitch is not converted, and the other
    /// lengths use minor units.
    /// </summary>
    public string FormatBasic(CommonTrussParameters p, string language, string licenseMode, string inputColor)
    {
        string[] fields =
        [
            "Common", p.TrussType, FormatMajorLength(p.SpanInches), N(p.PitchX12),
            FormatMinorLength(p.OverhangLeftInches), FormatMinorLength(p.OverhangRightInches),
            FormatMinorLength(p.TopChordDepthInches), FormatMinorLength(p.BottomChordDepthInches),
            FormatMinorLength(p.WebDepthInches), FormatMinorLength(p.PlyThicknessInches), p.RaisedHeel,
            FormatMinorLength(p.HeelHeightInches), FormatMajorLength(p.BuildingLengthInches),
            FormatMinorLength(p.TrussSpacingInches), p.GableEndTrusses,
            FormatMinorLength(p.GableStudSpacingInches), p.AdvancedRoofOptions, p.TrussName,
            "NOCONNECT", inputColor, TemplateUnits, language, licenseMode
        ];
        return string.Join('|', fields);
    }

    public CommonTrussParameters ParseBasic(string payload, CommonTrussParameters existing)
    {
        // Exactly 17 fields are required, otherwise InvalidDataException is thrown; properties not
        // assigned below keep whatever Clone carried over from existing.
        string[] f = Split(payload, 17, "Common Truss basic options");
        var p = existing.Clone();
        p.TrussType = f[0];
        p.SpanInches = ParseMajorLength(f[1], "Span");
        p.PitchX12 = ParseNumber(f[2], "Pitch");
        p.OverhangLeftInches = ParseMinorLength(f[3], "Left overhang");
        p.OverhangRightInches = ParseMinorLength(f[4], "Right overhang");
        p.TopChordDepthInches = ParseMinorLength(f[5], "Top chord depth");
        p.BottomChordDepthInches = ParseMinorLength(f[6], "Bottom chord depth");
        p.WebDepthInches = ParseMinorLength(f[7], "Web depth");
        p.PlyThicknessInches = ParseMinorLength(f[8], "Ply thickness");
        // Flag fields are stored upper-cased and the name trimmed, but none of them are checked
        // against allowed values.
        p.RaisedHeel = f[9].ToUpperInvariant();
        // A blank heel height keeps the existing value, while every other length here must be a
        // finite number.
        p.HeelHeightInches = ParseOptionalMinorLength(f[10], p.HeelHeightInches, "Heel height");
        p.BuildingLengthInches = ParseMajorLength(f[11], "Building length");
        p.TrussSpacingInches = ParseMinorLength(f[12], "Truss spacing");
        p.GableEndTrusses = f[13].ToUpperInvariant();
        p.GableStudSpacingInches = ParseMinorLength(f[14], "Gable stud spacing");
        p.AdvancedRoofOptions = f[15].ToUpperInvariant();
        p.TrussName = f[16].Trim();
        return p;
    }

    public string FormatAdvanced(CommonTrussLegacySections sections) =>
        FormatAdvanced(sections, string.Empty, string.Empty);

    public string FormatAdvanced(
        CommonTrussLegacySections sections,
        string customMaterialNames,
        string customMaterialUsages)
    {
        // Works on a copy with the listed length positions converted to display units, so
        // sections.Advanced itself is not edited by the changes below.
        string[] values = FormatSection(sections.Advanced, AdvancedLengthIndexes);

        if (values.Length > 13)
        {
            // Metric display maps "2x6" to "38x140" and any other value to "38x89"; ParseAdvanced
            // reverses the pair.
            values[13] = Metric ? ToMetricLumber(values[13]) : values[13];
        }

        if (values.Length > AdvancedSoffitCutIndex)
        {
            values[AdvancedSoffitCutIndex] = FormatSoffitCut(values[AdvancedSoffitCutIndex]);
        }

        if (values.Length > AdvancedValleySetCheckIndex)
        {
            // Position 43 is always sent as "NO", whatever is stored.
            values[AdvancedValleySetCheckIndex] = "NO";
        }

        // The two custom material strings follow the section values, with null becoming empty, so
        // the output has two more fields than Advanced holds.
        string[] fields =
        [
            .. values,
            customMaterialNames ?? string.Empty,
            customMaterialUsages ?? string.Empty
        ];
        return string.Join("|", fields);
    }
    public string FormatHeelBlock(CommonTrussLegacySections s) =>
        FormatSectionString(s.HeelBlock, HeelBlockLengthIndexes);
    public string FormatRoofReturn(CommonTrussLegacySections s) =>
        FormatSectionString(s.RoofReturn, RoofReturnLengthIndexes);
    public string FormatRoofBatten(CommonTrussLegacySections s) =>
        FormatSectionString(s.RoofBatten, RoofBattenLengthIndexes);
    public string FormatGypsum(CommonTrussLegacySections s) =>
        FormatSectionString(s.Gypsum, GypsumLengthIndexes);
    public string FormatSoffit(CommonTrussLegacySections s) =>
        FormatSectionString(s.Soffit, SoffitLengthIndexes);
    public string FormatGutter(CommonTrussLegacySections s) =>
        FormatSectionString(s.Gutter, GutterLengthIndexes);
    public string FormatInsulation(CommonTrussLegacySections s) =>
        FormatSectionString(s.Insulation, InsulationLengthIndexes);

    public CommonTrussLegacySections ParseAdvanced(string payload, CommonTrussLegacySections existing)
    {
        var next = existing.Clone();
        // Exactly 50 fields are required; listed length positions are converted back to inches and
        // blank ones stay blank.
        next.Advanced = ParseSection(
            payload,
            50,
            AdvancedLengthIndexes,
            "advanced options");

        if (next.Advanced.Length > 13)
        {
            // Stored lumber is always imperial; a metric value other than "38x140" becomes "2x4",
            // while an imperial value is kept as sent.
            next.Advanced[13] = Metric ? ToImperialLumber(next.Advanced[13]) : next.Advanced[13];
        }

        if (next.Advanced.Length > AdvancedSoffitCutIndex)
        {
            next.Advanced[AdvancedSoffitCutIndex] = ParseSoffitCut(next.Advanced[AdvancedSoffitCutIndex]);
        }

        if (next.Advanced.Length > AdvancedValleySetCheckIndex)
        {
            // The stored value is forced to "NO" as well, so whatever arrives at this position is
            // discarded.
            next.Advanced[AdvancedValleySetCheckIndex] = "NO";
        }

        return next;
    }
    public CommonTrussLegacySections ParseHeelBlock(string payload, CommonTrussLegacySections s) =>
        Replace(s, x => x.HeelBlock = ParseSection(payload, 2, HeelBlockLengthIndexes, "heel block options"));
    public CommonTrussLegacySections ParseRoofReturn(string payload, CommonTrussLegacySections s) =>
        Replace(s, x => x.RoofReturn = ParseSection(payload, 4, RoofReturnLengthIndexes, "roof return options"));
    public CommonTrussLegacySections ParseRoofBatten(string payload, CommonTrussLegacySections s) =>
        Replace(s, x => x.RoofBatten = ParseSection(payload, 11, RoofBattenLengthIndexes, "roof batten options"));
    public CommonTrussLegacySections ParseGypsum(string payload, CommonTrussLegacySections s) =>
        Replace(s, x => x.Gypsum = ParseSection(payload, 6, GypsumLengthIndexes, "gypsum options"));
    public CommonTrussLegacySections ParseSoffit(string payload, CommonTrussLegacySections s) =>
        Replace(s, x => x.Soffit = ParseSection(payload, 10, SoffitLengthIndexes, "soffit/fascia options"));
    public CommonTrussLegacySections ParseGutter(string payload, CommonTrussLegacySections s)
    {
        string[] fields = ParseSection(
            payload,
            6,
            GutterLengthIndexes,
            "gutter options",
            allowExtra: true);

        // Gutter accepts six or more fields. With exactly six, a seventh is taken from the
        // existing gutter section, or "NO" when it has none; with seven or more, everything sent
        // is kept.
        if (fields.Length == 6)
        {
            fields = [.. fields, s.Gutter.Length > 6 ? s.Gutter[6] : "NO"];
        }

        return Replace(s, x => x.Gutter = fields);
    }
    public CommonTrussLegacySections ParseInsulation(string payload, CommonTrussLegacySections s) =>
        Replace(s, x => x.Insulation = ParseSection(payload, 3, InsulationLengthIndexes, "insulation options"));

    /// <summary>
    /// Multiplies by Rhino's unit scale; for example, 25.4 in a millimeter document gives 1.0 inch.
    /// </summary>
    public double DocumentLengthToInches(double documentLength, UnitSystem documentUnits) =>
        documentLength * RhinoMath.UnitScale(documentUnits, UnitSystem.Inches);

    public double InchesToDocumentLength(double inches, UnitSystem documentUnits) =>
        inches * RhinoMath.UnitScale(UnitSystem.Inches, documentUnits);

    /// <summary>
    /// Example: 240 inches gives "6.096" (meters) in metric and "20" (feet) in imperial.
    /// </summary>
    public string FormatMajorLength(double inches) => Metric
        ? N(inches * 0.0254)
        : N(inches / 12.0);

    /// <summary>
    /// Example: 3.5 inches gives "88.9" (millimeters) in metric and "3.5" in imperial.
    /// </summary>
    public string FormatMinorLength(double inches) => Metric
        ? N(inches * 25.4)
        : N(inches);

    /// <summary>
    /// Reverses FormatMajorLength: "6.096" in metric gives 6.096 / 0.0254, about 240 inches, and
    /// "20" in imperial gives 240.
    /// </summary>
    private double ParseMajorLength(string text, string label) => Metric
        ? ParseNumber(text, label) / 0.0254
        : ParseNumber(text, label) * 12.0;

    private double ParseMinorLength(string text, string label) => Metric
        ? ParseNumber(text, label) / 25.4
        : ParseNumber(text, label);

    private double ParseOptionalMinorLength(string text, double fallback, string label) =>
        string.IsNullOrWhiteSpace(text) ? fallback : ParseMinorLength(text, label);

    /// <summary>
    /// Positions in each section that hold minor lengths. Each table feeds both FormatSection and
    /// ParseSection, so editing one changes both directions.
    /// </summary>
    private static readonly int[] AdvancedLengthIndexes = [1, 5, 6, 8, 9, 10, 12, 20, 32, 33, 34, 35, 36, 37, 38, 39, 40, 41, 42, 46, 49];
    private static readonly int[] HeelBlockLengthIndexes = [1];
    private static readonly int[] RoofReturnLengthIndexes = [2, 3];
    private static readonly int[] RoofBattenLengthIndexes = [1, 2, 3, 4, 6, 9, 10];
    private static readonly int[] GypsumLengthIndexes = [0, 1, 3, 4, 5];
    private static readonly int[] SoffitLengthIndexes = [1, 2, 6, 7, 8];
    private static readonly int[] GutterLengthIndexes = [1, 2, 4];
    private static readonly int[] InsulationLengthIndexes = [2];

    /// <summary>
    /// Fields past the end of source or not parsable as invariant-culture numbers pass through
    /// unchanged, so text at a listed position survives.
    /// </summary>
    private string[] FormatSection(string[] source, int[] lengthIndexes)
    {
        string[] f = [.. source];
        foreach (int i in lengthIndexes)
        {
            if (i < f.Length &&
                double.TryParse(f[i], NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
            {
                f[i] = FormatMinorLength(v);
            }
        }
        return f;
    }

    private string FormatSectionString(string[] source, int[] lengthIndexes) =>
        string.Join('|', FormatSection(source, lengthIndexes));

    private string[] ParseSection(
        string payload,
        int minimumCount,
        int[] lengthIndexes,
        string label,
        bool allowExtra = false)
    {
        string[] f = payload.Split('|');
        // Without allowExtra the count must match exactly; with it, minimumCount is a lower bound.
        if ((!allowExtra && f.Length != minimumCount) || (allowExtra && f.Length < minimumCount))
        {
            throw new InvalidDataException(
                $"Common Truss {label} returned {f.Length} values; expected {(allowExtra ? "at least " : string.Empty)}{minimumCount}.");
        }
        foreach (int i in lengthIndexes)
        {
            if (i < f.Length && !string.IsNullOrWhiteSpace(f[i]))
            {
                // A non-blank length that is not a finite number throws from ParseNumber. The
                // result is stored through N, so 38.1 mm, which divides to about
                // 1.4999999999999998, is stored as "1.5".
                f[i] = N(ParseMinorLength(f[i], "Common Truss " + label));
            }
        }
        return f;
    }

    /// <summary>
    /// "NO" and "FLUSH" pass through upper-cased, "YES" becomes "0", a finite number is converted
    /// to display units, and any other text is sent unchanged.
    /// </summary>
    private string FormatSoffitCut(string value)
    {
        string normalized = value.Trim();
        if (normalized.Equals("NO", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("FLUSH", StringComparison.OrdinalIgnoreCase))
        {
            return normalized.ToUpperInvariant();
        }
        if (normalized.Equals("YES", StringComparison.OrdinalIgnoreCase))
        {
            return "0";
        }
        return double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out double inches) &&
               double.IsFinite(inches)
            ? FormatMinorLength(inches)
            : normalized;
    }

    /// <summary>
    /// Uses the same keywords as FormatSoffitCut, but any other text must be a number and is
    /// converted to inches, so non-numeric text throws here instead of passing through.
    /// </summary>
    private string ParseSoffitCut(string value)
    {
        string normalized = value.Trim();
        if (normalized.Equals("NO", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("FLUSH", StringComparison.OrdinalIgnoreCase))
        {
            return normalized.ToUpperInvariant();
        }
        if (normalized.Equals("YES", StringComparison.OrdinalIgnoreCase))
        {
            return "0";
        }
        return N(ParseMinorLength(normalized, "Soffit cut"));
    }

    /// <summary>
    /// Applies one section assignment to the object Clone returns and returns that object, so the
    /// argument is never assigned to.
    /// </summary>
    private static CommonTrussLegacySections Replace(
        CommonTrussLegacySections source,
        Action<CommonTrussLegacySections> replace)
    {
        CommonTrussLegacySections next = source.Clone();
        replace(next);
        return next;
    }

    /// <summary>
    /// Fixed-count split used by ParseBasic; unlike ParseSection, its error message has no "Common
    /// Truss" prefix.
    /// </summary>
    private static string[] Split(string payload, int expectedCount, string label)
    {
        string[] f = payload.Split('|');
        if (f.Length != expectedCount)
        {
            throw new InvalidDataException(label + " returned " + f.Length + " values; expected " + expectedCount + ".");
        }
        return f;
    }

    private static double ParseNumber(string text, string label)
    {
        // Surrounding whitespace is trimmed and the invariant culture is used; NaN and infinities
        // are rejected along with unparsable text.
        if (!double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) || !double.IsFinite(v))
        {
            throw new InvalidDataException(label + " must be a valid number.");
        }
        return v;
    }

    private static string ToMetricLumber(string value)
    {
        return value.Equals("2x6", StringComparison.OrdinalIgnoreCase) ? "38x140" : "38x89";
    }

    private static string ToImperialLumber(string value)
    {
        return value.Equals("38x140", StringComparison.OrdinalIgnoreCase) ? "2x6" : "2x4";
    }

    /// <summary>
    /// Invariant culture with up to six decimals and no trailing zeros: 1.4999999999999998 becomes
    /// "1.5" and 20.0 becomes "20".
    /// </summary>
    private static string N(double value) => value.ToString("0.######", CultureInfo.InvariantCulture);
}
