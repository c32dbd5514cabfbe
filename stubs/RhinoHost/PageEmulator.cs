// Stand-in for Rhino itself: the headless web view runs no JavaScript, so the host does what the truss
// dialog's page script would do (see notes on the page contract): it keeps the page's sections, applies the
// dialog's setField/showMessages calls, and navigates to brirolor://apply or brirolor://cancel.
using System.Runtime.CompilerServices;
using System.Text.Json;
using Eto.Forms;
using Rhino.Hosting;

namespace RhinoHost;

sealed class PageEmulator
{
    const string SectionsPrefix = "const sections = ";

    sealed class Page
    {
        public string? Html;
        public int ScriptsSeen;
        public OrderedDictionary<string, List<string>> Sections = [];
    }

    readonly ConditionalWeakTable<WebView, Page> _pages = [];

    /// <summary>Applies `page set section index value`, `page apply` or `page cancel`; an error message or null.</summary>
    public string? Apply(WebView view, string[] words, string line)
    {
        if (Sync(view) is not { } page)
            return "the page is not loaded";
        switch (words)
        {
            case ["page", "set", var name, var indexText, _, ..]:
                if (!page.Sections.TryGetValue(name, out List<string>? fields))
                    return $"the page has no section '{name}'";
                if (!int.TryParse(indexText, out int index) || index < 0 || index >= fields.Count)
                    return $"section '{name}' has no field {indexText} (0..{fields.Count - 1})";
                fields[index] = RhinoHostRunner.RestAfter(line, 4);
                return null;
            case ["page", "apply"]:
                string query = string.Join("&", page.Sections.Select(s => $"{s.Key}={Uri.EscapeDataString(string.Join("|", s.Value))}"));
                HostUi.Navigate(view, new Uri("brirolor://apply?" + query));
                Sync(view);
                return null;
            case ["page", "cancel"]:
                HostUi.Navigate(view, new Uri("brirolor://cancel"));
                Sync(view);
                return null;
            default:
                return $"bad page line '{line}'";
        }
    }

    // Takes the sections from a newly loaded page, then runs the dialog's scripts not yet seen.
    Page? Sync(WebView view)
    {
        Page page = _pages.GetOrCreateValue(view);
        string? html = HostUi.Html(view);
        if (html is null)
            return null;
        if (!ReferenceEquals(html, page.Html))
        {
            page.Html = html;
            page.Sections = [];
            string? line = html.Split('\n').FirstOrDefault(l => l.Contains(SectionsPrefix));
            if (line is not null)
            {
                string json = line[(line.IndexOf(SectionsPrefix) + SectionsPrefix.Length)..].Trim().TrimEnd(';');
                foreach (var (name, text) in JsonSerializer.Deserialize<OrderedDictionary<string, string>>(json) ?? [])
                    page.Sections[name] = [.. text.Split('|')];
            }
        }
        IReadOnlyList<string> scripts = HostUi.ExecutedScripts(view);
        for (; page.ScriptsSeen < scripts.Count; page.ScriptsSeen++)
            Run(page, scripts[page.ScriptsSeen]);
        return page;
    }

    // setField("name", index, "value") sets one field of a section; showMessages("text") shows the messages.
    static void Run(Page page, string script)
    {
        script = script.Trim().TrimEnd(';');
        int open = script.IndexOf('(');
        if (open < 0 || !script.EndsWith(')'))
            return;
        string function = script[..open].Trim();
        JsonElement[]? args = function is "setField" or "showMessages"
            ? JsonSerializer.Deserialize<JsonElement[]>("[" + script[(open + 1)..^1] + "]")
            : null;
        if (function == "setField" && args is [var name, var index, var value]
            && page.Sections.TryGetValue(name.GetString()!, out List<string>? fields))
            fields[index.GetInt32()] = value.GetString()!;
        else if (function == "showMessages" && args is [var messages] && messages.GetString() is { Length: > 0 } text)
            Console.WriteLine($"Page messages: {text}");
    }
}
