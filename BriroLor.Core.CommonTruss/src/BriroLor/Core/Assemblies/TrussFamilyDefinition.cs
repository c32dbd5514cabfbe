namespace BriroLor.Core.Assemblies
{
    /// <summary>
    /// Identifies a truss family by key, with its display name and the asset filename used
    /// for image lookup.
    /// </summary>
    public sealed record TrussFamilyDefinition(
        string Id,
        string DisplayName,
        string ImageFile,
        bool Implemented = false);
}
