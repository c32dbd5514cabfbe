namespace BriroLor.Rhino.Infrastructure;

/// <summary>
/// Files shipped next to the plug-in assembly, under Assets/ (textures in Assets/Materials, family
/// images in Assets/Families).
/// </summary>
internal static class PluginAssets
{
    private static readonly string AssetsDirectory = Path.Combine(
        Path.GetDirectoryName(typeof(PluginAssets).Assembly.Location) ?? AppContext.BaseDirectory, "Assets");

    /// <summary>Full path of a bundled texture; the file itself is not checked here.</summary>
    public static string MaterialPath(string textureFileName) => Path.Combine(AssetsDirectory, "Materials", textureFileName);
}
