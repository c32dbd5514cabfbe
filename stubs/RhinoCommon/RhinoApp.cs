// Stand-in for RhinoCommon: Rhino.RhinoApp (the command-line output goes to standard output; the version is Rhino 8's).
namespace Rhino; public static class RhinoApp { public static Version Version { get; } = new(8, 0); public static void WriteLine(string message) => Console.WriteLine(message); }
