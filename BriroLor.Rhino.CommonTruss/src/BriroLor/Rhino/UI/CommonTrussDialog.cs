using System.Text.Json;
using BriroLor.Core.CommonTruss;
using BriroLor.Rhino.CommonTruss;
using Eto.Drawing;
using Eto.Forms;
using Rhino;

namespace BriroLor.Rhino.UI;

/// <summary>
/// The Common Truss parameter editor: a modeless form whose web view ("page") shows
/// Assets/CommonTrussDialog.html. The sections go to the page as the codec's pipe-separated text in
/// the document's units; the page's Apply and Cancel come back as brirolor:// navigations.
/// </summary>
internal sealed class CommonTrussDialog : Form
{
    /// <summary>The 17 fields ParseBasic reads: FormatBasic's output without "Common" and the display-only tail.</summary>
    private const int BasicFieldCount = 17;

    /// <summary>ParseAdvanced reads the 50 advanced fields, without the custom material lists.</summary>
    private const int AdvancedFieldCount = 50;

    /// <summary>Span and building length among the basic fields.</summary>
    private const int SpanField = 1, BuildingLengthField = 11;

    private readonly CommonTrussSession _session;
    private readonly CommonTrussHtmlCodec _codec;
    private readonly string _licenseMode;
    private readonly string _inputColor;
    private readonly WebView _page = new() { ID = "page" };

    public CommonTrussDialog(BriroLorPlugIn plugIn, CommonTrussSession session, UnitSystem units)
    {
        _session = session;
        _codec = new CommonTrussHtmlCodec(units);
        _licenseMode = plugIn.LicenseService.Authorize().LicenseType;
        _inputColor = plugIn.GlobalSettingsStore.Load().General.InputColor;

        Title = "BriroLor Common Truss";
        Resizable = true;
        Size = new Size(460, 820);
        Content = _page;
        _page.DocumentLoading += OnDocumentLoading;

        string pagePath = Path.Combine(
            Path.GetDirectoryName(typeof(CommonTrussDialog).Assembly.Location) ?? string.Empty, "Assets", "CommonTrussDialog.html");
        string html = File.ReadAllText(pagePath).Replace("/*SECTIONS*/", JsonSerializer.Serialize(FormatSections()));
        _page.LoadHtml(html, new Uri(pagePath));
    }

    /// <summary>Raised after each Apply that the session accepted.</summary>
    public event EventHandler? ApplySucceeded;

    /// <summary>Places the form against the right edge of its owner's screen, at the top of the working area.</summary>
    public void PositionAtRightOfOwnerScreen()
    {
        Screen screen = (Owner is { } owner ? Screen.FromRectangle(owner.Bounds) : null) ?? Screen.PrimaryScreen;
        RectangleF area = screen.WorkingArea;
        Location = new Point((int)(area.Right - Size.Width), (int)area.Top);
    }

    /// <summary>Closes the form once the command has finished, without requesting a cancel.</summary>
    public void CloseForCompletion() => Close();

    /// <summary>
    /// Sends the span and building length the placement set to those two basic fields of the page;
    /// the other fields keep what the user typed.
    /// </summary>
    public Task PushPlacementDimensionsAsync()
    {
        string[] basic = FormatBasic(_session.Working).Split('|');
        return Task.WhenAll(new[] { SpanField, BuildingLengthField }.Select(index =>
            _page.ExecuteScriptAsync($"setField(\"basic\", {index}, {JsonSerializer.Serialize(basic[index])})")));
    }

    private Dictionary<string, string> FormatSections()
    {
        CommonTrussLegacySections legacy = _session.WorkingLegacy;
        return new Dictionary<string, string>
        {
            ["basic"] = FormatBasic(_session.Working),
            ["advanced"] = string.Join('|', _codec.FormatAdvanced(legacy).Split('|').Take(AdvancedFieldCount)),
            ["heelblock"] = _codec.FormatHeelBlock(legacy),
            ["roofreturn"] = _codec.FormatRoofReturn(legacy),
            ["roofbatten"] = _codec.FormatRoofBatten(legacy),
            ["gypsum"] = _codec.FormatGypsum(legacy),
            ["soffit"] = _codec.FormatSoffit(legacy),
            ["gutter"] = _codec.FormatGutter(legacy),
            ["insulation"] = _codec.FormatInsulation(legacy)
        };
    }

    private string FormatBasic(CommonTrussParameters parameters) =>
        string.Join('|', _codec.FormatBasic(parameters, "en", _licenseMode, _inputColor).Split('|').Skip(1).Take(BasicFieldCount));

    /// <summary>The page's Apply and Cancel navigate to brirolor://apply?... and brirolor://cancel.</summary>
    private void OnDocumentLoading(object? sender, WebViewLoadingEventArgs e)
    {
        if (!string.Equals(e.Uri.Scheme, "brirolor", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        e.Cancel = true;
        if (string.Equals(e.Uri.Host, "apply", StringComparison.OrdinalIgnoreCase))
        {
            Apply(e.Uri);
        }
        else if (string.Equals(e.Uri.Host, "cancel", StringComparison.OrdinalIgnoreCase))
        {
            _session.RequestCancel();
            Close();
        }
    }

    private void Apply(Uri uri)
    {
        IReadOnlyList<string> messages;
        try
        {
            Dictionary<string, string> sections = uri.Query.TrimStart('?')
                .Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Select(pair => pair.Split('=', 2))
                .ToDictionary(pair => Uri.UnescapeDataString(pair[0]), pair => pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : string.Empty);
            string Section(string name) => sections.TryGetValue(name, out string? text)
                ? text : throw new InvalidDataException($"The page did not send the {name} section.");

            CommonTrussParameters working = _codec.ParseBasic(Section("basic"), _session.Working);
            CommonTrussLegacySections legacy = _codec.ParseAdvanced(Section("advanced"), _session.WorkingLegacy);
            legacy = _codec.ParseHeelBlock(Section("heelblock"), legacy);
            legacy = _codec.ParseRoofReturn(Section("roofreturn"), legacy);
            legacy = _codec.ParseRoofBatten(Section("roofbatten"), legacy);
            legacy = _codec.ParseGypsum(Section("gypsum"), legacy);
            legacy = _codec.ParseSoffit(Section("soffit"), legacy);
            legacy = _codec.ParseGutter(Section("gutter"), legacy);
            legacy = _codec.ParseInsulation(Section("insulation"), legacy);
            _session.ReplaceWorking(working);
            _session.ReplaceWorkingLegacy(legacy);
            // Span and length come from the picked points: they are required once there is a
            // placement, and always for an edit.
            messages = _session.Apply(_session.Placement is not null || _session.Mode == CommonTrussSessionMode.Edit);
        }
        catch (InvalidDataException ex)
        {
            messages = [ex.Message];
        }

        ShowMessages(messages);
        if (messages.Count == 0)
        {
            ApplySucceeded?.Invoke(this, EventArgs.Empty);
        }
    }

    private void ShowMessages(IReadOnlyList<string> messages)
    {
        string text = string.Join("\n", messages);
        _page.ExecuteScriptAsync($"showMessages({JsonSerializer.Serialize(text)})");
        if (messages.Count > 0)
        {
            RhinoApp.WriteLine("Common Truss parameters were not applied: " + string.Join(" ", messages));
        }
    }
}
