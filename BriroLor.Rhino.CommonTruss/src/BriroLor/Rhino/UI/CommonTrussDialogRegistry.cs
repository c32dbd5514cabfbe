namespace BriroLor.Rhino.UI;

/// <summary>
/// The open Common Truss edit dialogs, one per assembly. Holding them here keeps a modeless dialog
/// alive after its command has returned.
/// </summary>
internal static class CommonTrussDialogRegistry
{
    private static readonly Dictionary<Guid, CommonTrussDialog> OpenDialogs = [];

    /// <summary>
    /// Shows <paramref name="dialog"/> modeless for the assembly. When that assembly already has an
    /// open edit dialog, that one is brought forward and the new one is disposed.
    /// </summary>
    public static void ShowEdit(Guid assemblyId, CommonTrussDialog dialog)
    {
        if (OpenDialogs.TryGetValue(assemblyId, out CommonTrussDialog? open))
        {
            open.BringToFront();
            open.Focus();
            dialog.Dispose();
            return;
        }

        OpenDialogs[assemblyId] = dialog;
        dialog.Closed += (_, _) => OpenDialogs.Remove(assemblyId);
        dialog.Show();
    }
}
