using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using BriroLor.Core.Settings;

namespace BriroLor.Core.Materials;

/// <summary>
/// The user's custom materials, kept as a JSON array in "custom_materials.json" beside
/// settings.json. Texture images sit next to that file, named after the record id.
/// </summary>
public sealed class CustomMaterialLibrary
{
    public const string FileName = "custom_materials.json";

    /// <summary>
    /// Same naming as the settings store. Properties without a setter (IsTexture, ImageExtension,
    /// the parsed scales) are derived from the others, so they are left out of the file.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            Modifiers =
            {
                info =>
                {
                    for (var index = info.Properties.Count - 1; index >= 0; index--)
                    {
                        if (info.Properties[index].Set is null)
                        {
                            info.Properties.RemoveAt(index);
                        }
                    }
                }
            }
        }
    };

    private readonly string _path;

    private CustomMaterialLibrary(string path, List<CustomMaterialRecord> records)
    {
        _path = path;
        Records = records;
    }

    public List<CustomMaterialRecord> Records { get; }

    /// <summary>
    /// A missing, unreadable or malformed file gives an empty library, as the settings store gives
    /// defaults; the next Save replaces such a file.
    /// </summary>
    public static CustomMaterialLibrary Load(TalbelixDataPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        var path = Path.Combine(paths.UserDataDirectory, FileName);
        List<CustomMaterialRecord>? records = null;
        try
        {
            if (File.Exists(path))
            {
                records = JsonSerializer.Deserialize<List<CustomMaterialRecord>>(File.ReadAllText(path), Options);
            }
        }
        catch (IOException)
        {
        }
        catch (JsonException)
        {
        }
        return new CustomMaterialLibrary(path, records ?? []);
    }

    /// <summary>
    /// Ids are matched ignoring case, so "MDKMAT_Oak" finds "mdkmat_oak". Null when absent.
    /// </summary>
    public CustomMaterialRecord? Find(string id) =>
        Records.FirstOrDefault(record => string.Equals(record.Id, id, StringComparison.OrdinalIgnoreCase));

    public string TexturePath(CustomMaterialRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        return Path.Combine(Path.GetDirectoryName(_path)!, record.Id + record.ImageExtension);
    }

    /// <summary>
    /// Writes a side file and moves it over the target, so the file holds either the old or the
    /// new list, never a partly written one.
    /// </summary>
    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temporaryPath = _path + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(Records, Options) + Environment.NewLine);
        File.Move(temporaryPath, _path, overwrite: true);
    }
}
