using BriroLor.Rhino;
using Xunit;

namespace BriroLor.Tests.Plugin;

/// <summary>
/// The loaded plug-in (BriroLorPlugIn.Instance), created with HOME pointed at a fresh folder so its
/// licence trial, settings.json and custom materials are the tests' own. On Linux the per-user
/// folders come from XDG_CONFIG_HOME / XDG_DATA_HOME, and GetFolderPath gives "" for one that does
/// not exist, so both are made.
/// </summary>
public sealed class PlugInFixture : IDisposable
{
    private static readonly string[] Variables = ["HOME", "XDG_CONFIG_HOME", "XDG_DATA_HOME"];
    private readonly Dictionary<string, string?> _saved = Variables.ToDictionary(v => v, Environment.GetEnvironmentVariable);

    public PlugInFixture()
    {
        Home = Directory.CreateTempSubdirectory("brirolor-home-").FullName;
        string config = Directory.CreateDirectory(Path.Combine(Home, ".config")).FullName;
        string data = Directory.CreateDirectory(Path.Combine(Home, ".local", "share")).FullName;
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        PlugIn = new BriroLorPlugIn();
    }

    public string Home { get; }

    public BriroLorPlugIn PlugIn { get; }

    public void Dispose()
    {
        foreach (var (name, value) in _saved) Environment.SetEnvironmentVariable(name, value);
        Directory.Delete(Home, true);
    }
}

/// <summary>Tests that need the plug-in run one after another (Instance and HOME are process-wide).</summary>
[CollectionDefinition(Name)]
public sealed class PlugInCollection : ICollectionFixture<PlugInFixture>
{
    public const string Name = "BriroLor plug-in";
}
