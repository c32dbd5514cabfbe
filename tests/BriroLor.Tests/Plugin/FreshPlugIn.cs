using BriroLor.Core.Settings;
using BriroLor.Licensing;
using BriroLor.Rhino;

namespace BriroLor.Tests.Plugin;

/// <summary>
/// A fresh HOME, so the licence record and settings.json of the BriroLorPlugIn created over it (or
/// of the host's) are its own; a given record is first written there by LicensePersistence's own Save. Dispose puts back the
/// environment and the previous BriroLorPlugIn.Instance. Users are in the plug-in collection: HOME
/// and Instance are process-wide.
/// </summary>
internal sealed class FreshPlugIn : IDisposable
{
    private static readonly string[] Variables = ["HOME", "XDG_CONFIG_HOME", "XDG_DATA_HOME"];
    private readonly Dictionary<string, string?> _saved = Variables.ToDictionary(v => v, Environment.GetEnvironmentVariable);
    private readonly BriroLorPlugIn? _previous = BriroLorPlugIn.Instance;
    private readonly string _home = Directory.CreateTempSubdirectory("brirolor-home-").FullName;

    public FreshPlugIn(LicenseRecord? stored = null, bool load = true)
    {
        // On Linux GetFolderPath gives "" for a folder that does not exist.
        Environment.SetEnvironmentVariable("HOME", _home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(_home, ".config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(_home, ".local", "share")).FullName);
        if (stored is not null)
        {
            new LicensePersistence(TalbelixDataPaths.ForCurrentUser()).Save(stored);
        }
        PlugIn = load ? new BriroLorPlugIn() : null!;
    }

    public BriroLorPlugIn PlugIn { get; }

    public void Dispose()
    {
        foreach (var (name, value) in _saved) Environment.SetEnvironmentVariable(name, value);
        typeof(BriroLorPlugIn).GetProperty(nameof(BriroLorPlugIn.Instance))!.SetValue(null, _previous);
        Directory.Delete(_home, true);
    }
}
