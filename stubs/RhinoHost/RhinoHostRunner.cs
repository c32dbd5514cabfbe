// Stand-in for Rhino itself: one run of the host (document, plug-in, command line), callable in-process.
using System.Globalization;
using System.Reflection;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Hosting;
using Rhino.PlugIns;
using Command = Rhino.Commands.Command;

namespace RhinoHost;

/// <summary>How the host starts: the document's unit system and the plug-in assembly to load.</summary>
public sealed record HostOptions
{
    public UnitSystem Units { get; init; } = UnitSystem.Inches;
    public string PlugInAssembly { get; init; } = "BriroLor.Rhino.CommonTruss";

    public static bool TryParseUnits(string text, out UnitSystem units)
    {
        units = text.ToLowerInvariant() switch
        {
            "inches" => UnitSystem.Inches,
            "feet" => UnitSystem.Feet,
            "millimeters" => UnitSystem.Millimeters,
            "centimeters" => UnitSystem.Centimeters,
            "meters" => UnitSystem.Meters,
            _ => UnitSystem.None,
        };
        return units != UnitSystem.None;
    }
}

/// <summary>Runs a script as Rhino's command line would; 0, or 1 for a host error (reported on the output).</summary>
public sealed class RhinoHostRunner
{
    readonly ScriptReader _script;
    readonly RhinoDoc _doc;
    readonly Dictionary<string, Command> _commands = new(StringComparer.OrdinalIgnoreCase);
    readonly PageEmulator _page = new();
    string? _error;

    RhinoHostRunner(TextReader script, RhinoDoc doc)
    {
        _script = new ScriptReader(script);
        _doc = doc;
    }

    public static int Run(TextReader script, TextWriter output, HostOptions options) => Run(script, output, options, out _);

    /// <summary>As <see cref="Run(TextReader, TextWriter, HostOptions)"/>; <paramref name="document"/> is the run's document.</summary>
    public static int Run(TextReader script, TextWriter output, HostOptions options, out RhinoDoc document)
    {
        TextWriter console = Console.Out;
        Console.SetOut(output); // RhinoApp.WriteLine writes to Console
        HostUi.Initialize();
        EnsureProfileFolders();
        document = RhinoDoc.CreateHeadless(null);
        document.ModelUnitSystem = options.Units;
        RhinoDoc.ActiveDoc = document;
        var host = new RhinoHostRunner(script, document);
        HostUi.WindowShown = host.WindowShown;
        HostInput.PointProvider = host.GetPoint;
        HostInput.ObjectProvider = host.GetObject;
        try
        {
            try
            {
                host.LoadPlugIn(options.PlugInAssembly);
            }
            catch (Exception ex) when (ex is IOException or BadImageFormatException or InvalidOperationException or ReflectionTypeLoadException or TargetInvocationException)
            {
                host._error = $"the plug-in could not be loaded: {ex.Message}";
            }
            string? line;
            while (host._error is null && (line = host._script.Next()) is not null)
                host.Execute(line);
            if (host._error is null)
                return 0;
            Console.WriteLine($"Host error (line {host._script.LineNumber}): {host._error}");
            return 1;
        }
        finally
        {
            foreach (Window window in HostUi.OpenWindows.Reverse())
                window.Close();
            HostUi.WindowShown = null;
            HostInput.PointProvider = null;
            HostInput.ObjectProvider = null;
            Console.Out.Flush();
            Console.SetOut(console);
        }
    }

    // On Linux, GetFolderPath returns "" for a missing folder; the plug-in keeps its settings and licence there.
    static void EnsureProfileFolders()
    {
        foreach (var folder in new[] { Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData })
            if (Environment.GetFolderPath(folder, Environment.SpecialFolderOption.DoNotVerify) is { Length: > 0 } path)
                Directory.CreateDirectory(path);
    }

    // As Rhino does: create the plug-in class, load it, register its commands by English name.
    void LoadPlugIn(string assemblyName)
    {
        Assembly assembly = Assembly.Load(assemblyName);
        Type[] types = assembly.GetTypes();
        Type plugInType = types.Single(t => t.IsSubclassOf(typeof(PlugIn)) && !t.IsAbstract);
        var plugIn = (PlugIn)Activator.CreateInstance(plugInType, nonPublic: true)!;
        string message = "";
        LoadReturnCode code = HostCommands.LoadPlugIn(plugIn, ref message);
        if (code != LoadReturnCode.Success)
        {
            _error = $"plug-in {plugInType.Name} failed to load ({code}): {message}";
            return;
        }
        foreach (Type type in types.Where(t => t.IsPublic && !t.IsAbstract && t.IsSubclassOf(typeof(Command))))
        {
            var command = (Command)Activator.CreateInstance(type)!;
            _commands[command.EnglishName] = command;
        }
        Console.WriteLine($"Plug-in {plugInType.Name} loaded: {_commands.Count} commands.");
    }

    // A line at the command line.
    void Execute(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (IsWindowLine(words))
        {
            ApplyWindowLine(line, words, HostUi.OpenWindows.Reverse().ToList());
            return;
        }
        Console.WriteLine($"Command: {line}");
        // Rhino's List command asks for objects to be selected and prints their details; this host
        // asks for nothing and prints one summary line for each object in the document.
        if (words[0].Equals("List", StringComparison.OrdinalIgnoreCase) && words.Length == 1)
            List();
        else if (words[0].Equals("Line", StringComparison.OrdinalIgnoreCase) && words.Length == 3
                 && TryParsePoint(words[1], out Point3d from) && TryParsePoint(words[2], out Point3d to))
            Console.WriteLine($"Line added: {_doc.Objects.AddLine(from, to)}");
        else if (words.Length == 2 && words[0].Equals("Wait", StringComparison.OrdinalIgnoreCase) && double.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double wait) && wait is >= 0 and <= 60)
            Thread.Sleep(TimeSpan.FromSeconds(wait)); // as a user between commands: the plug-in names its blocks to the second
        else if (words.Length == 1 && _commands.TryGetValue(words[0], out Command? command))
            RunCommand(command);
        else
            _error = words.Length == 1 && !words[0].Contains(',') ? $"unknown command '{words[0]}'" : $"bad line '{line}'";
    }

    void RunCommand(Command command)
    {
        try
        {
            // Every command here runs in RunMode.Interactive. Rhino runs a command typed with a
            // leading hyphen in scripted mode, but here such a name is looked up as typed and is
            // reported as unknown.
            Result result = HostCommands.Run(command, _doc, RunMode.Interactive);
            if (result != Result.Success)
                Console.WriteLine($"{command.EnglishName}: {result}");
        }
        catch (Exception ex) // as Rhino, report a command's unhandled exception and go on
        {
            Console.WriteLine($"{command.EnglishName} failed with an unhandled exception: {ex.Message}");
        }
    }

    // Lists the document's objects, as Rhino's List/What commands show them.
    void List()
    {
        RhinoObject[] objects = [.. _doc.Objects];
        Console.WriteLine($"{objects.Length} object(s), units {_doc.ModelUnitSystem}:");
        for (int i = 0; i < objects.Length; i++)
        {
            RhinoObject obj = objects[i];
            string type = obj is InstanceObject ? "block instance" : obj.Geometry is Curve ? "curve" : obj.Geometry?.GetType().Name ?? "?";
            string layer = _doc.Layers[obj.Attributes.LayerIndex]?.FullPath ?? "?";
            string block = (obj as InstanceObject)?.InstanceDefinition?.Name ?? "-";
            BoundingBox box = obj.Geometry?.GetBoundingBox(true) ?? default;
            string bounds = box.IsValid ? $"{Format(box.Min)} to {Format(box.Max)}" : "empty";
            string name = string.IsNullOrEmpty(obj.Attributes.Name) ? "-" : obj.Attributes.Name;
            Console.WriteLine($"{i + 1}. {type} | layer {layer} | name {name} | block {block} | box {bounds} | id {obj.Id}");
        }
    }

    static string Format(Point3d p) => string.Create(CultureInfo.InvariantCulture, $"{p.X:0.###},{p.Y:0.###},{p.Z:0.###}");

    static bool TryParsePoint(string text, out Point3d point)
    {
        point = default;
        string[] parts = text.Split(',');
        var values = new double[3];
        if (parts.Length != 3)
            return false;
        for (int i = 0; i < 3; i++)
            if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
                return false;
        point = new Point3d(values[0], values[1], values[2]);
        return true;
    }

    // HostInput.PointProvider: the next line answers the prompt; window lines on the way are applied.
    Point3d? GetPoint(string prompt)
    {
        string? answer = Answer(prompt);
        if (answer is null)
            return null;
        if (TryParsePoint(answer, out Point3d point))
            return point;
        _error = $"'{answer}' is not a point x,y,z";
        return null;
    }

    // HostInput.ObjectProvider: last, an object id or the 1-based index of the listing.
    RhinoObject? GetObject(string prompt)
    {
        string? answer = Answer(prompt);
        if (answer is null)
            return null;
        RhinoObject[] objects = [.. _doc.Objects];
        RhinoObject? picked = answer.Equals("last", StringComparison.OrdinalIgnoreCase) ? objects.LastOrDefault()
            : Guid.TryParse(answer, out Guid id) ? _doc.Objects.FindId(id)
            : int.TryParse(answer, out int index) && index >= 1 && index <= objects.Length ? objects[index - 1]
            : null;
        if (picked is null)
            _error = $"no object '{answer}' to pick";
        return picked;
    }

    // The answer to a prompt, or null for Escape, the end of the script or a host error.
    string? Answer(string prompt)
    {
        while (_error is null)
        {
            string? line = _script.Next();
            if (line is null)
            {
                Console.WriteLine($"{prompt}: (end of script) Escape");
                return null;
            }
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (IsWindowLine(words))
            {
                ApplyWindowLine(line, words, HostUi.OpenWindows.Reverse().ToList());
                continue;
            }
            Console.WriteLine($"{prompt}: {line}");
            return line.Equals("Escape", StringComparison.OrdinalIgnoreCase) ? null : line;
        }
        return null;
    }

    // HostUi.WindowShown: a modal dialog takes the next lines until it closes; a form stays open.
    void WindowShown(Window window)
    {
        Console.WriteLine($"{(window is Dialog ? "Dialog" : "Window")} shown: {Title(window)}");
        if (window is not Dialog)
            return;
        while (_error is null && HostUi.OpenWindows.Contains(window))
        {
            string? line = _script.Next();
            if (line is null)
                return; // closed by the stand-in, as by its close box
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (IsWindowLine(words))
                ApplyWindowLine(line, words, [window]);
            else
                _error = $"'{line}' is not a line for the open dialog {Title(window)}";
        }
    }

    static string Title(Window window) => string.IsNullOrEmpty(window.Title) ? window.GetType().Name : window.Title;

    static bool IsWindowLine(string[] words)
        => words is ["set", _, _, ..] or ["click", _] or ["page", ..];

    // set <id> <value> | click <id> | page set <section> <index> <value> | page apply | page cancel
    void ApplyWindowLine(string line, string[] words, IReadOnlyList<Window> windows)
    {
        string id = words[0] == "page" ? "page" : words[1];
        (Window Window, Control Control)? target = windows
            .SelectMany(w => Controls(w).Where(c => c.ID == id).Select(c => (w, c)))
            .Cast<(Window, Control)?>().FirstOrDefault();
        if (target is not { } found)
        {
            _error = windows.Count == 0 ? $"no window is open for '{line}'" : $"no control '{id}' in the open window(s)";
            return;
        }
        Console.WriteLine($"{Title(found.Window)}: {line}");
        switch (words[0], found.Control)
        {
            case ("set", var control):
                Set(control, RestAfter(line, 2));
                break;
            case ("click", Button button):
                HostUi.Click(button);
                break;
            case ("page", WebView view):
                _error = _page.Apply(view, words, line);
                break;
            default:
                _error = $"'{words[0]}' does not apply to {found.Control.GetType().Name} '{id}'";
                break;
        }
    }

    void Set(Control control, string value)
    {
        switch (control)
        {
            case CheckBox check when bool.TryParse(value, out bool on):
                check.Checked = on;
                break;
            case TextControl text when text is not CheckBox:
                text.Text = value;
                break;
            case ListControl list:
                int index = list.DataStore?.Select((item, i) => (item, i))
                    .FirstOrDefault(x => value == list.ItemKeyBinding?.GetValue(x.item) || value == list.ItemTextBinding?.GetValue(x.item), (null!, -1)).i ?? -1;
                if (index < 0)
                    _error = $"'{value}' is no item of '{control.ID}'";
                else
                    list.SelectedIndex = index;
                break;
            default:
                _error = $"can't set {control.GetType().Name} '{control.ID}' to '{value}'";
                break;
        }
    }

    // The window's controls, with a dialog's button rows (not part of its content).
    static IEnumerable<Control> Controls(Window window)
    {
        IEnumerable<Control> controls = window.Children;
        if (window is Dialog dialog)
            controls = controls.Concat(dialog.PositiveButtons).Concat(dialog.NegativeButtons)
                .Concat(new[] { dialog.DefaultButton, dialog.AbortButton }.OfType<Control>());
        return controls;
    }

    // The text after the first n words.
    internal static string RestAfter(string line, int n)
    {
        string rest = line.TrimStart();
        for (int i = 0; i < n; i++)
            rest = rest[rest.IndexOf(' ')..].TrimStart();
        return rest;
    }
}

/// <summary>The script, line by line: blank lines and comments (from '#') are skipped.</summary>
sealed class ScriptReader(TextReader reader)
{
    public int LineNumber { get; private set; }

    public string? Next()
    {
        while (reader.ReadLine() is { } raw)
        {
            LineNumber++;
            int hash = raw.IndexOf('#');
            string line = (hash >= 0 ? raw[..hash] : raw).Trim();
            if (line.Length > 0)
                return line;
        }
        return null;
    }
}
