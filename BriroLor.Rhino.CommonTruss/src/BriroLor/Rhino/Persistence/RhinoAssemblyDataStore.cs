using System.Text.Json;
using BriroLor.Core.Assemblies;
using Rhino;
using Rhino.DocObjects;

namespace BriroLor.Rhino.Persistence;

/// <summary>
/// Keeps an assembly's record on its placed object, as JSON (BriroLorPlugIn.JsonOptions) in one
/// user string of the object's attributes.
/// </summary>
public static class RhinoAssemblyDataStore
{
    private const string UserStringKey = "talbelix_assembly_data";

    /// <summary>
    /// False with a message when the object carries no record or one that cannot be read; the data
    /// is non-null only on true.
    /// </summary>
    public static bool TryRead(RhinoObject obj, out TalbelixAssemblyData? data, out string? error)
    {
        data = null;
        string? json = obj.Attributes.GetUserString(UserStringKey);
        if (string.IsNullOrWhiteSpace(json))
        {
            error = "The selected object is not a BriroLor assembly (it carries no assembly data).";
            return false;
        }
        try
        {
            data = JsonSerializer.Deserialize<TalbelixAssemblyData>(json, BriroLorPlugIn.JsonOptions);
        }
        catch (JsonException ex)
        {
            error = $"The BriroLor assembly data on the selected object could not be read: {ex.Message}";
            return false;
        }
        if (data is null)
        {
            error = "The BriroLor assembly data on the selected object is empty.";
            return false;
        }
        error = null;
        return true;
    }

    /// <summary>
    /// Replaces the record on the object and commits the changed attributes to the document; false
    /// when the document does not accept them.
    /// </summary>
    public static bool Write(RhinoDoc doc, RhinoObject obj, TalbelixAssemblyData data)
    {
        ObjectAttributes attributes = obj.Attributes.Duplicate();
        attributes.SetUserString(UserStringKey, JsonSerializer.Serialize(data, BriroLorPlugIn.JsonOptions));
        return doc.Objects.ModifyAttributes(obj, attributes, true);
    }
}
