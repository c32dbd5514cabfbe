using System.Text.Json;
using System.Text.Json.Nodes;

namespace BriroLor.Licensing;

/// <summary>
/// Keeps the licence record as a plain JSON object under "license" in the settings.json root, next
/// to "globalSettings".
/// </summary>
public static class LicenseAuthorityCodec
{
    private const string RecordNode = "license";

    /// <summary>
    /// A null where the record declares a string, or a value of the wrong type, fails to decode.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        RespectNullableAnnotations = true
    };

    /// <summary>
    /// Null when the record is absent, cannot be deserialized or carries another schema version.
    /// </summary>
    public static LicenseRecord? Decode(JsonObject settingsRoot)
    {
        if (settingsRoot[RecordNode] is not JsonObject node)
        {
            return null;
        }

        try
        {
            var record = node.Deserialize<LicenseRecord>(Options);
            return record?.SchemaVersion == LicenseConstants.LicenseSchemaVersion ? record : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static void EncodeInto(JsonObject settingsRoot, LicenseRecord record)
    {
        settingsRoot[RecordNode] = JsonSerializer.SerializeToNode(record, Options);
    }
}
