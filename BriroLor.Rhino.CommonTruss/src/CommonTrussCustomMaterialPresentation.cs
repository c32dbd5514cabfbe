using System.Drawing;
using System.Globalization;
using BriroLor.Core.Materials;
using Rhino;
using Rhino.DocObjects;

namespace BriroLor.Rhino.CommonTruss;

/// <summary>
/// Turns the user's custom materials ("mdkmat_" ids) into document materials, and tells the
/// mapping passes whether such a material is a texture and at what repeat size.
/// </summary>
internal static class CommonTrussCustomMaterialPresentation
{
    private const string CustomIdPrefix = "mdkmat_";

    /// <summary>
    /// What a custom id stands for. EffectiveId is the library's id for a known record, or the
    /// caller's fallback name for an unknown id; TexturePath and the repeat sizes (inches) are set
    /// only for texture records.
    /// </summary>
    internal sealed record Resolved(
        string? EffectiveId,
        bool IsTexture,
        string? TexturePath,
        double UInches,
        double VInches);

    /// <summary>
    /// The same rule as the option readers in Core: a custom id starts with "mdkmat_" in any case.
    /// </summary>
    public static bool IsCustomId(string id) =>
        id.StartsWith(CustomIdPrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Finds or creates the document material for a custom id and returns its index. A texture
    /// record becomes an image material on mappingChannel; a colour record, or an id
    /// the library does not know, becomes a solid material (the fallback name and colour for the
    /// unknown id).
    /// </summary>
    public static int EnsureMaterial(
        RhinoDoc doc,
        CustomMaterialLibrary library,
        string materialId,
        string fallbackName,
        Color fallbackColor,
        int mappingChannel = CommonTrussNativeTexturePresentation.PrimaryMappingChannel)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(library);
        Resolved resolved = Resolve(library, materialId, fallbackName, fallbackColor);
        string name = MaterialName(resolved.EffectiveId);
        if (resolved.IsTexture)
        {
            return CommonTrussNativeTexturePresentation.EnsureImageMaterialFromPath(
                doc,
                name,
                resolved.TexturePath!,
                mappingChannel);
        }

        CustomMaterialRecord? record = library.Find(materialId.Trim());
        Color color = record is not null && TryParseColor(record.Color, out Color recordColor)
            ? recordColor
            : fallbackColor;
        return EnsureSolidMaterial(doc, name, color);
    }

    /// <summary>
    /// Looks the id up in the library (ignoring case). An unknown id resolves to the fallback
    /// name as a plain colour, so the mapping passes skip it the same way Prepare colours it.
    /// </summary>
    public static Resolved Resolve(
        CustomMaterialLibrary library,
        string id,
        string fallbackName,
        Color fallbackColor)
    {
        ArgumentNullException.ThrowIfNull(library);
        CustomMaterialRecord? record = library.Find(id.Trim());
        if (record is null)
        {
            return new Resolved(fallbackName, false, null, 0.0, 0.0);
        }

        // The scales are the size of one texture tile in inches; colour records carry none.
        return record.IsTexture
            ? new Resolved(
                record.Id,
                true,
                library.TexturePath(record),
                record.HorizontalScaleInches,
                record.VerticalScaleInches)
            : new Resolved(record.Id, false, null, 0.0, 0.0);
    }

    /// <summary>
    /// The document material name: "talbelix_" plus the lower-cased custom id, so ids differing
    /// only in case share one material; any other name (a fallback) is used as it is.
    /// </summary>
    public static string MaterialName(string? effectiveId)
    {
        string id = effectiveId?.Trim() ?? string.Empty;
        return IsCustomId(id) ? "talbelix_" + id.ToLowerInvariant() : id;
    }

    /// <summary>
    /// Find-or-modify-or-add by name, so a changed colour refreshes the material in place and
    /// indices already stored on objects stay valid.
    /// </summary>
    private static int EnsureSolidMaterial(RhinoDoc doc, string name, Color color)
    {
        var material = new Material
        {
            Name = name,
            DiffuseColor = color
        };
        int existing = doc.Materials.Find(name, true);
        if (existing >= 0)
        {
            if (!doc.Materials.Modify(material, existing, true))
            {
                throw new InvalidOperationException($"Rhino could not refresh material '{name}'.");
            }
            return existing;
        }

        int created = doc.Materials.Add(material);
        if (created < 0)
        {
            throw new InvalidOperationException($"Rhino could not create material '{name}'.");
        }
        return created;
    }

    /// <summary>
    /// Reads "#RRGGBB" (the '#' is optional), e.g. "#AA8844" gives red 170, green 136, blue 68.
    /// Anything else is not a colour, and the caller keeps its fallback.
    /// </summary>
    private static bool TryParseColor(string? text, out Color color)
    {
        color = Color.Empty;
        string hex = (text ?? string.Empty).Trim().TrimStart('#');
        if (hex.Length != 6 ||
            !int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int value))
        {
            return false;
        }

        color = Color.FromArgb((value >> 16) & 0xff, (value >> 8) & 0xff, value & 0xff);
        return true;
    }
}
