// Stand-in for RhinoCommon: Rhino.Commands (Command, Result, RunMode) and Rhino.PlugIns (PlugIn, LoadReturnCode).
// The host (Rhino.Hosting.HostCommands) runs commands and loads plug-ins as Rhino does.
#nullable disable // like RhinoCommon, the API carries no nullable annotations

namespace Rhino.Commands
{
    public enum Result
    {
        Success = 0,
        Cancel = 1,
        Nothing = 2,
        Failure = 3
    }

    public enum RunMode
    {
        Interactive = 0,
        Scripted = 1
    }

    public abstract class Command
    {
        protected Command() { }

        /// <summary>The name a user types at the command line.</summary>
        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);
    }
}

namespace Rhino.PlugIns
{
    public enum LoadReturnCode
    {
        Success = 1,
        ErrorShowDialog = 2,
        ErrorNoDialog = 3
    }

    public abstract class PlugIn
    {
        protected PlugIn() { }

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        internal LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);
    }
}
