// Stand-in for RhinoCommon: Rhino.Input (RhinoGet, GetResult), Rhino.Input.Custom (GetPoint,
// GetPointDrawEventArgs) and Rhino.Display (DisplayPipeline). Answers come from the host
// (Rhino.Hosting.HostInput), as a user at the command line would give them.
#nullable disable // like RhinoCommon, the API carries no nullable annotations
using System.Drawing;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Hosting;
using Rhino.Input.Custom;

namespace Rhino.Input
{
    public enum GetResult
    {
        NoResult = 0,
        Cancel = 1,
        Nothing = 2,
        Point = 8
    }

    public static class RhinoGet
    {
        /// <summary>Asks the host for one object: Success with a reference to it, or Cancel.</summary>
        public static Result GetOneObject(string prompt, bool acceptNothing, ObjectType filter, out ObjRef rhObject)
        {
            RhinoObject picked = HostInput.ObjectProvider?.Invoke(prompt ?? "");
            rhObject = picked is null ? null : new ObjRef(picked);
            return picked is null ? Result.Cancel : Result.Success;
        }
    }
}

namespace Rhino.Input.Custom
{
    public class GetPoint : IDisposable
    {
        private string _prompt = "";
        private Point3d _point = Point3d.Unset;

        public GetPoint() { }

        /// <summary>Raised while the point is being picked, here once with the picked point.</summary>
        public event EventHandler<GetPointDrawEventArgs> DynamicDraw;

        public void SetCommandPrompt(string prompt) => _prompt = prompt ?? "";

        public void SetBasePoint(Point3d basePoint, bool showDistanceInStatusBar) { }

        /// <summary>Asks the host for a point: GetResult.Point with the point, or Cancel.</summary>
        public GetResult Get()
        {
            Point3d? answer = HostInput.PointProvider?.Invoke(_prompt);
            if (answer is not Point3d point) return GetResult.Cancel;
            _point = point;
            DynamicDraw?.Invoke(this, new GetPointDrawEventArgs(new DisplayPipeline(), point));
            return GetResult.Point;
        }

        public Point3d Point() => _point;

        public void Dispose() { }
    }

    public class GetPointDrawEventArgs : EventArgs
    {
        internal GetPointDrawEventArgs(DisplayPipeline display, Point3d currentPoint)
        {
            Display = display;
            CurrentPoint = currentPoint;
        }

        public DisplayPipeline Display { get; }
        public Point3d CurrentPoint { get; }
    }
}

namespace Rhino.Display
{
    /// <summary>Draws into a viewport; there is none, so drawing shows nothing.</summary>
    public class DisplayPipeline
    {
        internal DisplayPipeline() { }

        public void DrawLine(Point3d from, Point3d to, Color color, int thickness) { }
    }
}
