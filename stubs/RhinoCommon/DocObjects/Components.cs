// Stand-in for RhinoCommon: Rhino.DocObjects model components and their settings (Layer, Material, Texture,
// TextureProjectionModes, TextureUvwWrapping, DimensionStyle, Font).
#nullable disable // like RhinoCommon, the API carries no nullable annotations
using System.Drawing;
using Rhino.Runtime;

namespace Rhino.DocObjects;

public class Layer
{
    public Layer() { }

    public string Name { get; set; } = "";

    /// <summary>The layer's full path; the stand-in has no nested layers, so it is the name.</summary>
    public string FullPath => Name;

    internal Layer Duplicate() => (Layer)MemberwiseClone();
}

public enum TextureProjectionModes
{
    Undefined = 0,
    MappingChannel = 1
}

public enum TextureUvwWrapping
{
    Repeat = 0,
    Clamp = 1
}

public class Texture : CommonObject
{
    public Texture() { }

    public string FileName { get; set; } = "";
    public bool Enabled { get; set; }
    public TextureProjectionModes ProjectionMode { get; set; }
    public TextureUvwWrapping WrapU { get; set; }
    public TextureUvwWrapping WrapV { get; set; }
    public TextureUvwWrapping WrapW { get; set; }

    internal Texture Duplicate() => (Texture)MemberwiseClone();
}

public class Material
{
    internal Texture Bitmap;
    internal List<Guid> Channels = []; // material channel n (1-based) is Channels[n - 1]

    public Material() { }

    public Guid Id { get; internal set; }
    public string Name { get; set; } = "";
    public Color DiffuseColor { get; set; } = Color.White;

    /// <summary>Uses the texture as the bitmap (diffuse) texture; false without a texture file name.</summary>
    public bool SetBitmapTexture(Texture texture)
    {
        if (texture is null || string.IsNullOrEmpty(texture.FileName)) return false;
        Bitmap = texture.Duplicate();
        return true;
    }

    /// <summary>The 1-based channel that refers to the material id (added when asked); -1 when absent.</summary>
    public int MaterialChannelIndexFromId(Guid material_channel_id, bool bAddIdIfNotPresent)
    {
        if (material_channel_id == Guid.Empty) return -1;
        int index = Channels.IndexOf(material_channel_id);
        if (index < 0 && bAddIdIfNotPresent)
        {
            Channels.Add(material_channel_id);
            index = Channels.Count - 1;
        }
        return index < 0 ? -1 : index + 1;
    }

    internal Material Duplicate()
    {
        var copy = (Material)MemberwiseClone();
        copy.Bitmap = Bitmap?.Duplicate();
        copy.Channels = [.. Channels];
        return copy;
    }
}

public class DimensionStyle
{
    internal DimensionStyle() { }
}

public sealed class Font
{
    internal string QuartetName = "";
    internal bool Bold, Italic;

    private Font() { }

    public static Font FromQuartetProperties(string quartetName, bool bold, bool italic)
        => new() { QuartetName = quartetName ?? "", Bold = bold, Italic = italic };
}
