// Stand-in for RhinoCommon: Rhino.Render (render contents, materials and textures, the render material table,
// content undo, texture mappings). Nothing is rendered: contents keep the settings they are given.
#nullable disable // like RhinoCommon, the API carries no nullable annotations
using System.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Render;

public enum TextureProjectionMode
{
    MappingChannel = 0,
    View = 1,
    Wcs = 2
}

public abstract class RenderContent
{
    internal RenderContent() { }

    public enum ChangeContexts
    {
        UI = 0,
        Drop = 1,
        Program = 2
    }

    public string Name { get; set; } = "";

    public void BeginChange(ChangeContexts changeContext) { }

    public bool EndChange() => true;
}

public abstract class RenderMaterial : RenderContent
{
    internal Material Settings;
    internal RenderTexture DiffuseTexture;

    internal RenderMaterial() { }

    public enum StandardChildSlots
    {
        None = 0,
        Diffuse = 1
    }

    /// <summary>A basic render material made from the material's settings; a bitmap texture becomes its diffuse child.</summary>
    public static RenderMaterial CreateBasicMaterial(Material material, RhinoDoc doc)
    {
        Material settings = material?.Duplicate() ?? new Material();
        return new BasicRenderMaterial
        {
            Name = settings.Name,
            Settings = settings,
            DiffuseTexture = settings.Bitmap is null ? null : new BitmapRenderTexture { Name = Path.GetFileName(settings.Bitmap.FileName), FileName = settings.Bitmap.FileName }
        };
    }

    /// <summary>The texture in the slot, or null when the slot is empty.</summary>
    public RenderTexture GetTextureFromUsage(StandardChildSlots slot) => slot == StandardChildSlots.Diffuse ? DiffuseTexture : null;

    /// <summary>A document material with this content's name and settings (its diffuse bitmap included).</summary>
    public Material ToMaterial(RenderTexture.TextureGeneration tg)
    {
        Material material = Settings.Duplicate();
        material.Name = Name;
        material.Id = Guid.Empty;
        return material;
    }
}

public abstract class RenderTexture : RenderContent
{
    internal TextureProjectionMode ProjectionMode;
    internal int MappingChannel;
    internal bool RepeatLocked;
    internal Vector3d Repeat = new(1.0, 1.0, 1.0), Rotation;

    internal RenderTexture() { }

    public enum TextureGeneration
    {
        Allow = 0,
        Disallow = 1,
        Skip = 2
    }

    public void SetProjectionMode(TextureProjectionMode value, ChangeContexts cc) => ProjectionMode = value;
    public void SetMappingChannel(int value, ChangeContexts cc) => MappingChannel = value;
    public void SetRepeatLocked(bool value, ChangeContexts cc) => RepeatLocked = value;
    public void SetRepeat(Vector3d value, ChangeContexts cc) => Repeat = value;
    public void SetRotation(Vector3d value, ChangeContexts cc) => Rotation = value;
}

internal sealed class BasicRenderMaterial : RenderMaterial { }

internal sealed class BitmapRenderTexture : RenderTexture
{
    internal string FileName = "";
}

public sealed class RenderMaterialTable : IEnumerable<RenderMaterial>
{
    private readonly List<RenderMaterial> _materials = [];

    internal RenderMaterialTable() { }

    /// <summary>Adds the content to the document; false when it is null or already there.</summary>
    public bool Add(RenderMaterial c)
    {
        if (c is null || _materials.Contains(c)) return false;
        _materials.Add(c);
        return true;
    }

    public IEnumerator<RenderMaterial> GetEnumerator() => _materials.ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>Records content edits for undo; the stand-in has no undo, so it only accepts them.</summary>
public class ContentUndoHelper : IDisposable
{
    public ContentUndoHelper(RhinoDoc doc) { }

    public bool ModifyContent(RenderContent content) => content is not null;

    public void Dispose() { }
}

public class TextureMapping
{
    internal enum Kinds { Plane, Box }

    internal Kinds Kind;
    internal Plane Plane;
    internal Interval Dx, Dy, Dz;
    internal bool Capped;

    private TextureMapping() { }

    public static TextureMapping CreatePlaneMapping(Plane plane, Interval dx, Interval dy, Interval dz)
        => plane.IsValid ? new TextureMapping { Kind = Kinds.Plane, Plane = plane, Dx = dx, Dy = dy, Dz = dz } : null;

    public static TextureMapping CreateBoxMapping(Plane plane, Interval dx, Interval dy, Interval dz, bool capped)
        => plane.IsValid ? new TextureMapping { Kind = Kinds.Box, Plane = plane, Dx = dx, Dy = dy, Dz = dz, Capped = capped } : null;
}
