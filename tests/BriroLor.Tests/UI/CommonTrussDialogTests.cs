using System.Text.Json;
using System.Text.RegularExpressions;
using BriroLor.Core.CommonTruss;
using BriroLor.Core.Settings;
using BriroLor.Rhino.UI;
using BriroLor.Tests.Plugin;
using Eto.Forms;
using Rhino;
using Rhino.Hosting;
using Xunit;

namespace BriroLor.Tests.UI;

[Collection(PlugInCollection.Name)]
public class CommonTrussDialogTests
{
    private sealed record Outcome(CommonTrussSession Session, int Succeeded, IReadOnlyList<string> Scripts);

    /// <summary>
    /// Opens the dialog on a default session, then sends what its page would on Apply: every section
    /// as loaded, with field <paramref name="index"/> of basic set to <paramref name="value"/>.
    /// </summary>
    private static Outcome ApplyFromPage(CommonTrussSessionMode mode, int index, string value)
    {
        using var plugIn = new FreshPlugIn();
        HostUi.Initialize();
        var settings = new GlobalSettings();
        var session = new CommonTrussSession(mode, CommonTrussParameters.CreateDefaults(settings), CommonTrussLegacySections.CreateDefaults(settings));
        using var dialog = new CommonTrussDialog(plugIn.PlugIn, session, UnitSystem.Inches);
        int succeeded = 0;
        dialog.ApplySucceeded += (_, _) => succeeded++;
        dialog.Show();
        var page = dialog.FindChild<WebView>("page");

        // The page HTML holds a line "const sections = {...};" with one string per section; basic
        // is a pipe-separated list, so index picks one slot, for example index 1 set to "30".
        string json = Regex.Match(HostUi.Html(page)!, @"^\s*const sections = (.*);$", RegexOptions.Multiline).Groups[1].Value;
        var sections = JsonSerializer.Deserialize<Dictionary<string, string>>(json)!;
        string[] basic = sections["basic"].Split('|');
        basic[index] = value;
        sections["basic"] = string.Join('|', basic);
        // Every section is sent back URI-escaped as key=value, so only the one changed field
        // differs from what was loaded.
        var uri = new Uri("brirolor://apply?" + string.Join('&', sections.Select(s => s.Key + "=" + Uri.EscapeDataString(s.Value))));

        Assert.False(HostUi.Navigate(page, uri));
        dialog.Close();
        return new Outcome(session, succeeded, HostUi.ExecutedScripts(page));
    }

    [Fact]
    public void Apply_ParsesThePageSections_IntoTheSession_AndRaisesApplySucceeded()
    {
        // Basic field 1 is the span, in feet for an inch document; without a placement the
        // building length (still 0) is not required.
        var outcome = ApplyFromPage(CommonTrussSessionMode.Draw, 1, "30");

        // 30 feet in an inch document gives 360 inches, in both Working and Applied.
        Assert.Equal(360, outcome.Session.Working.SpanInches);
        Assert.Equal(360, outcome.Session.Applied.SpanInches);
        Assert.Equal(1, outcome.Succeeded);
    }

    [Theory]
    [InlineData(CommonTrussSessionMode.Draw, 2, "0", "Pitch must be greater than zero.")]
    [InlineData(CommonTrussSessionMode.Draw, 2, "steep", "Pitch must be a valid number.")]
    [InlineData(CommonTrussSessionMode.Edit, 1, "30", "Building length must be greater than zero.")]
    public void Apply_Refused_ShowsTheMessage_AndDoesNotRaiseApplySucceeded(CommonTrussSessionMode mode, int index, string value, string message)
    {
        var outcome = ApplyFromPage(mode, index, value);

        // The refusal reaches the page as a showMessages(...) script carrying the validation text.
        Assert.Contains(outcome.Scripts, script => script.StartsWith("showMessages(") && script.Contains(message));
        Assert.Equal(0, outcome.Succeeded);
        // AppliedRevision stays 0, so a refused Apply leaves the session unapplied.
        Assert.Equal(0, outcome.Session.AppliedRevision);
    }
}
