using BriroLor.Rhino;
using Xunit;

namespace BriroLor.Tests.Plugin;

/// <summary>
/// The loaded plug-in (BriroLorPlugIn.Instance), created over a fresh HOME so its licence trial,
/// settings.json and custom materials are the tests' own.
/// </summary>
public sealed class PlugInFixture : IDisposable
{
    private readonly FreshPlugIn _fresh = new();

    public BriroLorPlugIn PlugIn => _fresh.PlugIn;

    public void Dispose() => _fresh.Dispose();
}

/// <summary>Tests that need the plug-in run one after another (Instance and HOME are process-wide).</summary>
[CollectionDefinition(Name)]
public sealed class PlugInCollection : ICollectionFixture<PlugInFixture>
{
    public const string Name = "BriroLor plug-in";
}
