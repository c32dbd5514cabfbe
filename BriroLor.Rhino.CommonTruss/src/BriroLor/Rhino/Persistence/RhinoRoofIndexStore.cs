using System.Globalization;
using BriroLor.Core.Settings;
using Rhino;

namespace BriroLor.Rhino.Persistence;

/// <summary>
/// The document's roof counter, kept in the document strings. The first roof of a document takes
/// GlobalSettings.General.RoofIndex; each committed roof moves the counter past its index.
/// </summary>
public static class RhinoRoofIndexStore
{
    private const string NextIndexKey = "talbelix_next_roof_index";

    /// <summary>
    /// The index the next roof will use. It only peeks: the counter moves on CommitUsedIndex, so a
    /// cancelled or failed run leaves the number free.
    /// </summary>
    public static int GetNextIndex(RhinoDoc doc)
    {
        if (int.TryParse(doc.Strings.GetValue(NextIndexKey), NumberStyles.Integer, CultureInfo.InvariantCulture, out int next))
        {
            return next;
        }
        GlobalSettings settings = BriroLorPlugIn.Instance?.GlobalSettingsStore.Load() ?? new GlobalSettings();
        return settings.General.RoofIndex;
    }

    /// <summary>Records that a roof was created with the index, so the next one takes the following number.</summary>
    public static void CommitUsedIndex(RhinoDoc doc, int index)
    {
        doc.Strings.SetString(NextIndexKey, (index + 1).ToString(CultureInfo.InvariantCulture));
    }
}
