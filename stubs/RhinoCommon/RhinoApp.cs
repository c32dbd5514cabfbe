namespace Rhino; public static class RhinoApp { public static void WriteLine(string message) => Console.WriteLine(message); }
