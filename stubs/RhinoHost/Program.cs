// Stand-in for Rhino itself: the host application that loads the plug-in. It creates a document, loads the
// plug-in and registers its commands as Rhino does, then reads a script as Rhino's command line would
// (grammar in README.md, "Script grammar").
using Rhino;
using RhinoHost;

var units = UnitSystem.Inches;
string? scriptPath = null;
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--units" && i + 1 < args.Length && HostOptions.TryParseUnits(args[i + 1], out units))
        i++;
    else if (!args[i].StartsWith("--", StringComparison.Ordinal) && scriptPath is null)
        scriptPath = args[i];
    else
    {
        Console.Error.WriteLine("usage: RhinoHost [--units inches|feet|millimeters|centimeters|meters] [script file]");
        return 2;
    }
}

using TextReader script = scriptPath is null ? Console.In : File.OpenText(scriptPath);
return RhinoHostRunner.Run(script, Console.Out, new HostOptions { Units = units });
