/*
 * Tests LicensePersistence against a throwaway folder laid out by TempDataFolder. The first
 * LoadOrInitialize starts a trial and writes the anchor file. A later run whose settings file is
 * missing or undecodable gets an expired trial. A saved record loads back unchanged while other
 * settings in the same file survive.
 */
using System.Text.Json.Nodes;
using BriroLor.Core.Settings;
using BriroLor.Licensing;
using Xunit;

namespace BriroLor.Tests.Licensing;

/// <summary>A per-test data folder holding settings.json, license.json and the anchor file.</summary>
internal sealed class TempDataFolder : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory gives each instance its own uniquely named folder, so parallel tests
    /// never share files.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("brirolor-lic-").FullName;

    /// <summary>
    /// Settings and anchor sit under different subfolders of the same root. Each read builds a new
    /// TalbelixDataPaths, but the paths are always the same.
    /// </summary>
    public TalbelixDataPaths Paths => new(Path.Combine(_root, "data"), Path.Combine(_root, "prefs", "brirolor.anchor"));

    public void Dispose() => Directory.Delete(_root, true);
}

public class LicensePersistenceTests
{
    /// <summary>
    /// A fixed date keeps trial arithmetic independent of the real clock.
    /// </summary>
    private static readonly DateOnly Today = new(2026, 9, 1);

    [Fact]
    public void FirstRun_StartsAFreshTrial()
    {
        using var folder = new TempDataFolder();

        var record = new LicensePersistence(folder.Paths).LoadOrInitialize(Today);

        Assert.Equal(LicenseConstants.TrialSerial, record.PluginSerial);
        Assert.Equal(LicenseState.TrialValid, LicensePolicy.Authorize(record, LicenseConstants.ReleaseDate, Today).State);
        Assert.True(File.Exists(folder.Paths.AnchorFilePath));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    [InlineData("{ \"license\": { \"trialStartDate\": \"2026-09-01\", \"installedVersion\": null } }")]
    [InlineData("{ \"license\": { \"trialStartDate\": \"2026-09-01\", \"schemaVersion\": 99 } }")]
    public void LostOrUndecodableSettings_AfterAPreviousRun_GiveAnExpiredTrial(string? settingsText)
    {
        using var folder = new TempDataFolder();
        // The first run leaves the anchor file behind. After that, only settings.json is removed,
        // or replaced by the row's text: malformed JSON, a null installedVersion, or an unknown
        // schemaVersion.
        new LicensePersistence(folder.Paths).LoadOrInitialize(Today);
        File.Delete(folder.Paths.SettingsFilePath);
        if (settingsText is not null)
        {
            File.WriteAllText(folder.Paths.SettingsFilePath, settingsText);
        }

        var record = new LicensePersistence(folder.Paths).LoadOrInitialize(Today);

        Assert.Equal(LicenseState.BlockedTrialExpired, LicensePolicy.Authorize(record, LicenseConstants.ReleaseDate, Today).State);
    }

    [Fact]
    public void SavedRecord_LoadsBack_AndKeepsTheGlobalSettings()
    {
        using var folder = new TempDataFolder();
        var persistence = new LicensePersistence(folder.Paths);
        var saved = persistence.LoadOrInitialize(Today) with { PluginSerial = LicensePolicyTests.Permanent, PluginLicensee = "Jane Doe" };
        var store = new JsonGlobalSettingsStore(folder.Paths.SettingsFilePath);
        // The global settings are written before the license is saved. The later RoofPrefix check
        // shows that Save merges its section into the existing file rather than overwriting it.
        store.Save(new GlobalSettings { General = new GeneralSettings { RoofPrefix = "R" } });
        persistence.Save(saved);

        // Loading 40 days later still returns the saved record as it is.
        var loaded = new LicensePersistence(folder.Paths).LoadOrInitialize(Today.AddDays(40));

        // UpdatedAt is taken from the loaded record because Save stamps it; every other field must
        // round-trip exactly.
        Assert.Equal(saved with { UpdatedAt = loaded.UpdatedAt }, loaded);
        Assert.NotEqual(string.Empty, loaded.UpdatedAt);
        Assert.Equal("R", store.Load().General.RoofPrefix);
    }
}
