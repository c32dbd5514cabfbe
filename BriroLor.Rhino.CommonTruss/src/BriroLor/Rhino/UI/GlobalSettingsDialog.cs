using System.Text.Json;
using System.Text.Json.Nodes;
using BriroLor.Core.Settings;
using Eto.Drawing;
using Eto.Forms;
using Rhino;

namespace BriroLor.Rhino.UI;

/// <summary>
/// Modal editor of the global settings: a labelled text box per setting of each section, with the
/// ID "&lt;section&gt;.&lt;property&gt;" in the camel-case names of settings.json (e.g.
/// "general.roofPrefix"). OK saves through the plug-in's settings store; Cancel saves nothing.
/// </summary>
internal sealed class GlobalSettingsDialog : Dialog
{
    /// <summary>
    /// The naming of <see cref="JsonGlobalSettingsStore"/>. The settings are init-only, so the edited
    /// values go back through a JSON round trip.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    private readonly JsonGlobalSettingsStore _store;
    private readonly JsonObject _loaded;
    private readonly List<(string Section, string Property, TextBox Box)> _fields = [];
    private readonly Label _message = new() { ID = "message", TextColor = Colors.DarkRed };

    public GlobalSettingsDialog(BriroLorPlugIn plugIn, RhinoDoc doc)
    {
        Title = "BriroLor Global Settings";
        Resizable = true;
        _store = plugIn.GlobalSettingsStore;
        _loaded = JsonSerializer.SerializeToNode(_store.Load(), Options)!.AsObject();

        var table = new TableLayout { Spacing = new Size(6, 4), Padding = 6 };
        foreach ((string section, JsonNode? members) in _loaded)
        {
            // Only the sections are edited; the schema version is kept as loaded.
            if (members is not JsonObject settings)
            {
                continue;
            }

            table.Rows.Add(new TableRow(new Label { Text = section, Font = SystemFonts.Bold() }, null));
            foreach ((string property, JsonNode? value) in settings)
            {
                // Strings are shown as they are; numbers and colours as their JSON text.
                var box = new TextBox
                {
                    ID = $"{section}.{property}",
                    Text = value is JsonValue text && text.TryGetValue(out string? s) ? s : value?.ToJsonString() ?? string.Empty
                };
                _fields.Add((section, property, box));
                table.Rows.Add(new TableRow(new Label { Text = property, VerticalAlignment = VerticalAlignment.Center }, box));
            }
        }

        var ok = new Button { ID = "ok", Text = "OK" };
        ok.Click += (_, _) => Save();
        var cancel = new Button { ID = "cancel", Text = "Cancel" };
        cancel.Click += (_, _) => Close();
        DefaultButton = ok;
        AbortButton = cancel;
        Content = new TableLayout
        {
            Padding = 10,
            Spacing = new Size(6, 6),
            Rows =
            {
                new TableRow(new Scrollable { Content = table, Size = new Size(520, 600) }) { ScaleHeight = true },
                _message,
                new TableLayout(new TableRow(null, ok, cancel))
            }
        };
    }

    /// <summary>
    /// Reads every box back into its loaded type. A value that does not parse for its type shows the
    /// message and nothing is saved; otherwise the settings are saved and the dialog closes.
    /// </summary>
    private void Save()
    {
        var edited = _loaded.DeepClone().AsObject();
        GlobalSettings settings;
        try
        {
            foreach ((string section, string property, TextBox box) in _fields)
            {
                JsonNode? loaded = _loaded[section]![property];
                edited[section]![property] = loaded is JsonValue value && value.GetValueKind() == JsonValueKind.String
                    ? JsonValue.Create(box.Text)
                    : ParseValue(section, property, box.Text);
            }

            settings = edited.Deserialize<GlobalSettings>(Options)!;
        }
        catch (JsonException ex)
        {
            _message.Text = ex.Message;
            RhinoApp.WriteLine($"BriroLor settings were not saved: {ex.Message}");
            return;
        }

        _store.Save(settings);
        RhinoApp.WriteLine("BriroLor settings saved.");
        Close();
    }

    private static JsonNode? ParseValue(string section, string property, string text)
    {
        try
        {
            return JsonNode.Parse(text);
        }
        catch (JsonException)
        {
            throw new JsonException($"{section}.{property}: \"{text}\" is not a valid value.");
        }
    }
}
