/*
 * Keeps a license record on disk in three forms: encoded inside the shared settings file, as an
 * indented snake_case JSON mirror, and as an anchor file holding a fixed marker. LoadOrInitialize
 * uses which of these files exist to pick a fresh trial, an expired trial or the decoded record.
 * Save stamps the record and writes it to all three places in turn. Every write goes through a
 * temp file that is then moved over the target.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using BriroLor.Core.Settings;

namespace BriroLor.Licensing;

public sealed class LicensePersistence
{
    public const string AnchorText = "BRIROLOR";

    private static readonly JsonSerializerOptions MirrorOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = true
    };

    private readonly TalbelixDataPaths _paths;
    private readonly JsonGlobalSettingsStore _settingsStore;

    public LicensePersistence(TalbelixDataPaths paths)
    {
        _paths = paths;
        _settingsStore = new JsonGlobalSettingsStore(paths.SettingsFilePath);
    }

    /// <summary>
    /// A fresh trial is granted only when neither the settings file nor the anchor exists. If the
    /// settings file is present but does not decode, or only the anchor exists, the caller gets an
    /// expired trial instead.
    /// </summary>
    public LicenseRecord LoadOrInitialize(DateOnly today)
    {
        var settingsExisted = File.Exists(_paths.SettingsFilePath);
        var anchorExisted = File.Exists(_paths.AnchorFilePath);
        var root = _settingsStore.ReadRoot();
        var firstRun = !settingsExisted && !anchorExisted;

        var decoded = settingsExisted ? LicenseAuthorityCodec.Decode(root) : null;
        var record = firstRun
            ? LicenseRecord.FreshTrial(today)
            : decoded is null
                ? LicenseRecord.ExpiredTrial(today)
                : decoded;

        // A record that was not decoded from disk is written out in full. A decoded record only
        // has its mirror and anchor repaired.
        if (decoded is null)
        {
            Save(record);
        }
        else
        {
            EnsureMirror(record);
            if (!AnchorValid())
            {
                WriteAnchor();
            }
        }

        return record;
    }

    public void Save(LicenseRecord record)
    {
        // The UTC timestamp uses the "O" round-trip format. The record is encoded into the root
        // read back from the store, not into a new object.
        var stamped = record with { UpdatedAt = DateTimeOffset.UtcNow.ToString("O") };
        var root = _settingsStore.ReadRoot();
        LicenseAuthorityCodec.EncodeInto(root, stamped);
        _settingsStore.WriteRootAtomic(root);
        WriteMirror(stamped);
        WriteAnchor();
    }

    private void EnsureMirror(LicenseRecord record)
    {
        try
        {
            var existing = File.Exists(_paths.LicenseMirrorFilePath)
                ? File.ReadAllText(_paths.LicenseMirrorFilePath)
                : string.Empty;
            var desired = JsonSerializer.Serialize(record, MirrorOptions) + Environment.NewLine;
            // An ordinal comparison against the serialized text, trailing newline included, skips
            // needless rewrites when the mirror already matches.
            if (!string.Equals(existing, desired, StringComparison.Ordinal))
            {
                WriteTextAtomic(_paths.LicenseMirrorFilePath, desired);
            }
        }
        catch (IOException)
        {
            // Any I/O failure while reading or comparing falls back to writing the mirror
            // unconditionally.
            WriteMirror(record);
        }
    }

    private void WriteMirror(LicenseRecord record)
    {
        WriteTextAtomic(_paths.LicenseMirrorFilePath, JsonSerializer.Serialize(record, MirrorOptions) + Environment.NewLine);
    }

    private bool AnchorValid()
    {
        try
        {
            // A missing file raises FileNotFoundException, which derives from IOException, so it
            // reports false.
            return File.ReadAllText(_paths.AnchorFilePath) == AnchorText;
        }
        catch (IOException)
        {
            return false;
        }
    }

    private void WriteAnchor() => WriteTextAtomic(_paths.AnchorFilePath, AnchorText);

    private static void WriteTextAtomic(string path, string contents)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temp file sits beside the target, so the overwriting move replaces it in one step
        // and never leaves a half-written file.
        var tempPath = path + ".tmp";
        File.WriteAllText(tempPath, contents);
        File.Move(tempPath, path, true);
    }
}
