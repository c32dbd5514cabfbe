// Stand-in for RhinoCommon: Rhino.RhinoApp (the command-line output goes to standard output).
namespace Rhino; public static class RhinoApp { public static void WriteLine(string message) => Console.WriteLine(message); }
