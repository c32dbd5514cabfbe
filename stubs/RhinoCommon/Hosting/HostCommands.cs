// Stand-in for RhinoCommon: Rhino.Hosting is not part of RhinoCommon. It holds the entry points by which the host
// program (stubs/RhinoHost) and the tests do what Rhino does itself: run commands, load plug-ins, answer prompts.
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;

namespace Rhino.Hosting;

public static class HostCommands
{
    /// <summary>Runs the command on the document, which becomes the active document first.</summary>
    public static Result Run(Command command, RhinoDoc doc, RunMode mode)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(doc);
        RhinoDoc.ActiveDoc = doc;
        return command.Run(doc, mode);
    }

    /// <summary>Loads the plug-in (calls its OnLoad).</summary>
    public static LoadReturnCode LoadPlugIn(PlugIn plugIn, ref string errorMessage)
    {
        ArgumentNullException.ThrowIfNull(plugIn);
        return plugIn.Load(ref errorMessage);
    }
}

public static class HostInput
{
    /// <summary>Answers GetPoint.Get: given the prompt, a point, or null to cancel.</summary>
    public static Func<string, Point3d?>? PointProvider { get; set; }

    /// <summary>Answers RhinoGet.GetOneObject: given the prompt, an object, or null to cancel.</summary>
    public static Func<string, RhinoObject?>? ObjectProvider { get; set; }
}
