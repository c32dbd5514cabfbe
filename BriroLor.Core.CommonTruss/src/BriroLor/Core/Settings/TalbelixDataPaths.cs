using System.Runtime.InteropServices;

namespace BriroLor.Core.Settings;

/// <summary>Resolved per-user data directory roots.</summary>
public sealed record TalbelixDataPaths(
    string UserDataDirectory,
    string AnchorFilePath)
{
    public string SettingsFilePath => Path.Combine(UserDataDirectory, "settings.json");
    public string LicenseMirrorFilePath => Path.Combine(UserDataDirectory, "license.json");

    /// <summary>
    /// Rhino 8 for Mac vs Windows roots. On Windows this uses
    /// <see cref="Environment.SpecialFolder.ApplicationData"/> +
    /// <see cref="Environment.SpecialFolder.LocalApplicationData"/>; on macOS
    /// it uses <c>~/Library/Application Support</c> and
    /// <c>~/Library/Preferences</c> paths.
    /// </summary>
    public static TalbelixDataPaths ForCurrentUser()
    {
        // Only macOS gets its own layout. Every other platform, Linux included, falls through to
        // the Windows folders below.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string userData = Path.Combine(home, "Library", "Application Support", "Talbelix", "Rhino", "brirolor");
            // The anchor sits under Preferences, outside the user data directory, so removing that
            // directory leaves it in place.
            string anchor = Path.Combine(home, "Library", "Preferences", "Talbelix", "Rhino", "brirolor.anchor");
            return new TalbelixDataPaths(userData, anchor);
        }

        // Windows: %APPDATA%\Talbelix\Rhino\brirolor for user data,
        // %LOCALAPPDATA%\Talbelix\Rhino\brirolor.anchor for the anchor file.
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // The anchor goes in the local profile, not the roaming one, so it stays on this machine
        // while the ApplicationData settings can roam.
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return new TalbelixDataPaths(
            UserDataDirectory: Path.Combine(appData, "Talbelix", "Rhino", "brirolor"),
            AnchorFilePath: Path.Combine(localAppData, "Talbelix", "Rhino", "brirolor.anchor"));
    }
}
