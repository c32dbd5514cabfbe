/*
 * Defines the program's global settings as immutable objects with built-in defaults and stores
 * them as a "globalSettings" node inside a shared JSON file. Load reads the whole file, takes that
 * node and deserializes it with camelCase, case-insensitive options. Properties missing from the
 * JSON keep their initializer values. A missing node or malformed data gives all defaults, while a
 * node from a newer schema throws. Save re-reads the file first so other top-level nodes survive,
 * replaces only the settings node, and writes through a temporary file.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using BriroLor.Core.Product;

namespace BriroLor.Core.Settings;

/// <summary>
/// Root of the settings tree; every section is created by its initializer, so a plain new
/// GlobalSettings() is complete and is what Load returns for any missing or unreadable data.
/// </summary>
public sealed class GlobalSettings
{
    /// <summary>
    /// When stored JSON has no schemaVersion, this initializer supplies the current supported
    /// version, so the version check in Load passes for such data.
    /// </summary>
    public int SchemaVersion { get; init; } = ProductInfo.GlobalSettingsSchemaVersion;
    public GeneralSettings General { get; init; } = new();
    public LayerSettings Layers { get; init; } = new();
    public MaterialSettings Materials { get; init; } = new();
    public SheathingSettings Sheathing { get; init; } = new();
    public SoffitSettings Soffit { get; init; } = new();
    public GutterSettings Gutters { get; init; } = new();
}

/// <summary>
/// On/off choices are strings such as "YES"/"NO" or "ON"/"OFF", not booleans, so they round-trip as
/// the same words in the JSON.
/// </summary>
public sealed class GeneralSettings
{
    public string Language { get; init; } = "en";
    public string CheckForUpdates { get; init; } = "MONTHLY";
    public string PlatesOption { get; init; } = "OFF";
    public string PlateType { get; init; } = "METAL";
    public double PlateThicknessInches { get; init; } = 0.0575;
    public string TiesOption { get; init; } = "OFF";
    public string TieType { get; init; } = "H1";
    public double TieInsetInches { get; init; }
    public string GableTrussOption { get; init; } = "NO";
    public string AdvancedOption { get; init; } = "NO";
    public string RoofSlopeMode { get; init; } = "PITCH";
    public string Callout2dOption { get; init; } = "YES";
    public string Callout3dOption { get; init; } = "YES";
    public string RoofCalloutOption { get; init; } = "YES";
    public string RoofPrefix { get; init; } = "ROOF";
    public string FloorCalloutOption { get; init; } = "YES";
    public string FloorPrefix { get; init; } = "FLOOR";
    public string FrameCalloutOption { get; init; } = "NO";
    public int RoofIndex { get; init; } = 1;
    public int FloorIndex { get; init; } = 1;
    public string HtmlTextColor { get; init; } = "#000000";
    public string HtmlBackgroundColor { get; init; } = "#f2ede5";
    public string HtmlMenuColor { get; init; } = "#dbd3c7";
    public string ButtonTextColor { get; init; } = "#000000";
    public string InputColor { get; init; } = "#fadddb";
    public double AnnotationSize { get; init; } = 4.5;
    public string AnnotationFont { get; init; } = "Arial";
    public double AnnotationResolution { get; init; } = 0.5;
    public string LabelRotation { get; init; } = "0";
    public string ConstructionDimensions { get; init; } = "YES";
    public string ConstructionDimensionEndpoints { get; init; } = "CARROW";
    public int ConstructionDimensionTextSize { get; init; } = 14;
    public RgbColor ConstructionDimensionColor { get; init; } = new(68, 112, 136);
    public string CustomSubtraction { get; init; } = "NO";
}

/// <summary>
/// Default layer names, one per drawn element group, paired with a LayersOption switch that
/// defaults to "OFF".
/// </summary>
public sealed class LayerSettings
{
    public string LayersOption { get; init; } = "OFF";
    public string FloorTruss { get; init; } = "floor_truss";
    public string FloorJoist { get; init; } = "floor_joist";
    public string FloorFrame { get; init; } = "floor_frame";
    public string FloorSheath { get; init; } = "floor_sheath";
    public string WallFrame { get; init; } = "wall_frame";
    public string WallSheath { get; init; } = "wall_sheath";
    public string WallGypsum { get; init; } = "wall_gypsum";
    public string RoofTruss { get; init; } = "roof_truss";
    public string RoofRafter { get; init; } = "roof_rafter";
    public string RoofFrame { get; init; } = "roof_frame";
    public string RoofSheath { get; init; } = "roof_sheath";
    public string RoofMpc { get; init; } = "roof_mpc";
    public string RoofBatten { get; init; } = "roof_batten";
    public string RoofBolt { get; init; } = "roof_bolt";
    public string RoofClad { get; init; } = "roof_clad";
    public string WallClad { get; init; } = "wall_clad";
    public string RoofGutter { get; init; } = "roof_gutter";
    public string RoofSoffit { get; init; } = "roof_soffit";
    public string RoofInsul { get; init; } = "roof_insul";
    public string RoofDim { get; init; } = "roof_dim";
    public string RoofDim2 { get; init; } = "roof_dim2";
    public string RoofDim3 { get; init; } = "roof_dim3";
    public string Roof2d { get; init; } = "roof_2d";
    public string RoofCode { get; init; } = "roof_code";
    public string RoofEng { get; init; } = "roof_eng";
}

public sealed class MaterialSettings
{
    public string MaterialsOption { get; init; } = "OFF";
    public string TimberWasher { get; init; } = "F844";
    public string ManufacturerLogo { get; init; } = "ON";
    public string LumberTexture { get; init; } = "NO";
    public RgbColor LumberColor { get; init; } = new(255, 242, 204);
    public RgbColor PressureTreatedLumberColor { get; init; } = new(255, 229, 204);
    public RgbColor LabelColor { get; init; } = new(221, 0, 0);
    public RgbColor OutlineColor { get; init; } = new(100, 100, 209);
    public RgbColor GeometryColor { get; init; } = new(200, 200, 200);
}

/// <summary>
/// Each wall, floor and roof layer has a "YES"/"NO" switch, a material code and a thickness in
/// inches, e.g. roof sheathing defaults to OSB at 0.4375 in.
/// </summary>
public sealed class SheathingSettings
{
    public string WallSheathing { get; init; } = "YES";
    public string WallSheathingMaterial { get; init; } = "OSB";
    public double WallSheathingThicknessInches { get; init; } = 0.4375;
    public string WallCladding { get; init; } = "NO";
    public string WallCladdingMaterial { get; init; } = "HARDI_CM_HM";
    public double WallCladdingThicknessInches { get; init; } = 0.25;
    public string FloorSheathing { get; init; } = "NO";
    public string FloorSheathingMaterial { get; init; } = "OSB";
    public double FloorSheathingThicknessInches { get; init; } = 0.75;
    public string RoofSheathing { get; init; } = "YES";
    public string RoofSheathingMaterial { get; init; } = "OSB";
    public double RoofSheathingThicknessInches { get; init; } = 0.4375;
    public string RoofCladding { get; init; } = "NO";
    public string RoofCladdingMaterial { get; init; } = "WW";
    public double RoofCladdingThicknessInches { get; init; } = 0.25;
    public string RidgeCap { get; init; } = "NO";
    public double RidgeCapWidthInches { get; init; } = 6;
    public double RidgeCapThicknessInches { get; init; } = 0.5;
    public string Gypsum { get; init; } = "NO";
    public double GypsumThicknessInches { get; init; } = 0.5;
    public RgbColor GypsumColor { get; init; } = new(249, 249, 254);
}

public sealed class SoffitSettings
{
    public string Fascia { get; init; } = "NO";
    public double FasciaThicknessInches { get; init; } = 0.75;
    public double FasciaDepthInches { get; init; } = 7.25;
    public string FasciaMaterial { get; init; } = "FASCIAWHITE";
    public string Soffit { get; init; } = "NO";
    public string SoffitType { get; init; } = "BOX";
    public double SoffitBoxExtensionInches { get; init; }
    public double SoffitThicknessInches { get; init; } = 0.375;
    public double SoffitWallOffsetInches { get; init; } = 0.4375;
    public string SoffitMaterial { get; init; } = "SOFFITWHITE";
}

/// <summary>
/// Besides the general gutter and downspout values, dimensions are grouped by the prefixes K5, U6,
/// D5 and E7, and K5 is the default GutterStyle.
/// </summary>
public sealed class GutterSettings
{
    public string Gutter { get; init; } = "NO";
    public string GutterStyle { get; init; } = "K5";
    public string GutterMaterial { get; init; } = "FFFFFF";
    public double GutterExtensionInches { get; init; }
    public double GutterVerticalOffsetInches { get; init; }
    public string Downspout { get; init; } = "NO";
    public double DownspoutLengthInches { get; init; } = 108;
    public string DownspoutType { get; init; } = "RECTANGLE";
    public double DownspoutDepthInches { get; init; } = 2.25;
    public double DownspoutWidthInches { get; init; } = 3.125;
    public double DownspoutDiameterInches { get; init; } = 3;
    public double K5WidthInches { get; init; } = 5;
    public double K5DepthInches { get; init; } = 3.375;
    public double K5BackDepthInches { get; init; } = 3.625;
    public double K5Lip1Inches { get; init; } = 0.5625;
    public double K5Lip2Inches { get; init; } = 0.5625;
    public double K5RadiusInches { get; init; } = 1.5;
    public double U6Lip1Inches { get; init; } = 0.5;
    public double U6Lip2Inches { get; init; } = 0.5;
    public double U6RadiusInches { get; init; } = 3;
    public double D5LipInches { get; init; } = 0.375;
    public double D5WidthInches { get; init; } = 5;
    public double D5DepthInches { get; init; } = 3.25;
    public double D5ReturnInches { get; init; } = 0.5;
    public double D5RadiusInches { get; init; } = 1.75;
    public double E7LipInches { get; init; } = 0.375;
    public double E7WidthInches { get; init; } = 6.625;
    public double E7DepthInches { get; init; } = 6.25;
    public double E7ReturnInches { get; init; } = 0.625;
    public double E7EInches { get; init; } = 1.5;
}

/// <summary>
/// Reads and writes GlobalSettings inside one JSON document at the given path, leaving the
/// document's other top-level nodes in place.
/// </summary>
public sealed class JsonGlobalSettingsStore
{
    private const string GlobalSettingsNode = "globalSettings";
    private readonly string _path;
    /// <summary>
    /// Shared by reads and writes: camelCase turns General into "general" on output,
    /// case-insensitive matching still binds keys written in other casing, and indentation also
    /// formats the whole root in WriteRootAtomic.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    public JsonGlobalSettingsStore(string path)
    {
        _path = path;
    }

    /// <summary>
    /// Never throws for a missing, unreadable or malformed file, because ReadRoot already turns
    /// those cases into an empty object, which then lands in the null-node branch.
    /// </summary>
    public GlobalSettings Load()
    {
        var root = ReadRoot();
        var node = root[GlobalSettingsNode];
        // Covers both an absent key and an explicit JSON null value.
        if (node is null)
        {
            return new GlobalSettings();
        }
        try
        {
            var settings = node.Deserialize<GlobalSettings>(Options) ?? new GlobalSettings();
            // Only newer data is rejected; a stored version equal to or below the supported one is
            // returned as-is, with no migration. Example: stored 3 against supported 2 throws.
            if (settings.SchemaVersion > ProductInfo.GlobalSettingsSchemaVersion)
            {
                throw new NotSupportedException(
                    $"Global settings schema {settings.SchemaVersion} is newer than supported schema {ProductInfo.GlobalSettingsSchemaVersion}.");
            }
            return settings;
        }
        catch (JsonException)
        {
            // A type mismatch, such as text where a number is expected, discards the whole node
            // and returns defaults. The NotSupportedException above is not a JsonException, so it
            // reaches the caller.
            return new GlobalSettings();
        }
    }

    /// <summary>
    /// Reads the current root instead of starting fresh so that data stored beside the settings
    /// node is written back unchanged.
    /// </summary>
    public void Save(GlobalSettings settings)
    {
        var root = ReadRoot();
        // Sets the file-level schemaVersion to 1 only when the key is absent; an existing value is
        // left alone. This key is separate from the SchemaVersion inside the settings node.
        root["schemaVersion"] ??= 1;
        // Replaces the whole node, so keys in the old node that are not properties of
        // GlobalSettings are dropped.
        root[GlobalSettingsNode] = JsonSerializer.SerializeToNode(settings, Options);
        WriteRootAtomic(root);
    }

    /// <summary>
    /// Returns an empty object when the file does not exist, cannot be read, is not valid JSON, or
    /// has a non-object top level. A following Save then writes a file holding only schemaVersion
    /// and globalSettings.
    /// </summary>
    public JsonObject ReadRoot()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return new JsonObject();
            }
            // The "as JsonObject" cast maps a top-level array or scalar to an empty object.
            return JsonNode.Parse(File.ReadAllText(_path)) as JsonObject ?? new JsonObject();
        }
        catch (IOException)
        {
            return new JsonObject();
        }
        catch (JsonException)
        {
            return new JsonObject();
        }
    }

    /// <summary>
    /// Writes the full text to a sibling ".tmp" file and then moves it over the target, so the
    /// target is replaced in one step instead of being left half-written.
    /// </summary>
    public void WriteRootAtomic(JsonObject root)
    {
        // Creates any missing parent folders before the first write.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temporaryPath = _path + ".tmp";
        File.WriteAllText(temporaryPath, root.ToJsonString(Options) + Environment.NewLine);
        // overwrite: true replaces an existing settings file; a .tmp file left by an earlier
        // failed run is overwritten by the write above.
        File.Move(temporaryPath, _path, overwrite: true);
    }
}
