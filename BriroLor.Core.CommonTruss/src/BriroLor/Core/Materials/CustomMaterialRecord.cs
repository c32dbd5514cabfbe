/*
 * Stores one custom material as raw text fields and derives from them a texture flag, an image
 * extension and numeric inch scales. It also writes the fields in a fixed order as pipe- or
 * comma-delimited rows.
 */
using System.Globalization;

namespace BriroLor.Core.Materials;

public sealed record CustomMaterialRecord(
    string Id,
    string Name,
    string HorizontalScale,
    string VerticalScale,
    string Color,
    string Type,
    string? Status,
    string? Usage)
{
    public bool IsTexture => Type is "TJ" or "TP";
    public string ImageExtension => Type == "TP" ? ".png" : ".jpg";

    public double HorizontalScaleInches => ParseScale(HorizontalScale);
    public double VerticalScaleInches => ParseScale(VerticalScale);

    /// <summary>
    /// A null Status or Usage becomes an empty segment in the row.
    /// </summary>
    public string ToDatabaseRow() => string.Join('|', Id, Name, HorizontalScale, VerticalScale, Color, Type, Status, Usage);
    public string ToLegacyListEntry() => string.Join(',', Id, Name, HorizontalScale, VerticalScale, Color, Type, Status, Usage);

    /// <summary>
    /// Parsing uses the invariant culture and falls back to 0.0, so "1.5" gives 1.5 while "1,5" or
    /// empty text gives 0.0.
    /// </summary>
    private static double ParseScale(string value)
        => double.TryParse(value, NumberStyles.Float, Inv, out var parsed) ? parsed : 0.0;

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
}
