/*
 * Checks the global settings dialog end to end. EditAndClickOk hooks HostUi.WindowShown so that,
 * once the modal dialog is up, it fills text boxes by id, clicks OK and captures the message
 * label. The tests then load the settings again to see what OK saved.
 */
using BriroLor.Rhino.UI;
using BriroLor.Tests.Plugin;
using Eto.Forms;
using Rhino;
using Rhino.Hosting;
using Xunit;

namespace BriroLor.Tests.UI;

[Collection(PlugInCollection.Name)]
public class GlobalSettingsDialogTests
{
    /// <summary>Shows the dialog, sets the boxes and clicks OK while it is open; returns the message it then shows.</summary>
    private static string EditAndClickOk(FreshPlugIn plugIn, params (string Id, string Text)[] edits)
    {
        string message = "";
        HostUi.Initialize();
        // The edits run inside WindowShown because ShowModal does not return until the dialog
        // closes.
        HostUi.WindowShown = window =>
        {
            foreach (var (id, text) in edits) window.FindChild<TextBox>(id).Text = text;
            HostUi.Click(window.FindChild<Button>("ok"));
            message = window.FindChild<Label>("message").Text;
        };
        try
        {
            using var dialog = new GlobalSettingsDialog(plugIn.PlugIn, RhinoDoc.CreateHeadless(null!));
            dialog.ShowModal();
        }
        finally
        {
            // WindowShown is cleared in finally so the handler cannot fire for windows shown by
            // later tests in the collection.
            HostUi.WindowShown = null;
        }
        return message;
    }

    [Fact]
    public void Ok_SavesTheChangedValue_ThatTheNextLoadReturns()
    {
        using var plugIn = new FreshPlugIn();

        EditAndClickOk(plugIn, ("general.roofPrefix", "HOUSE"));

        Assert.Equal("HOUSE", plugIn.PlugIn.GlobalSettingsStore.Load().General.RoofPrefix);
    }

    [Fact]
    public void Ok_WithAValueThatDoesNotParseForItsType_ShowsTheMessage_AndSavesNothing()
    {
        using var plugIn = new FreshPlugIn();

        string message = EditAndClickOk(plugIn, ("general.roofPrefix", "HOUSE"), ("general.roofIndex", "two"));

        Assert.Contains("general.roofIndex", message);
        // One bad field saves nothing: the valid roofPrefix edit is lost too, and the default ROOF
        // is loaded.
        Assert.Equal("ROOF", plugIn.PlugIn.GlobalSettingsStore.Load().General.RoofPrefix);
    }
}
