// Stand-in for RhinoCommon: Rhino.Geometry.GeometryBase and the curves (LineCurve, ArcCurve, PolylineCurve,
// NurbsCurve, Polyline). A curve keeps its points (an arc is sampled), so boxes and transforms are real.
#nullable disable // like RhinoCommon, the API carries no nullable annotations
using Rhino.Collections;
using Rhino.Runtime;
using Xform = Rhino.Geometry.Transform;

namespace Rhino.Geometry;

public abstract class GeometryBase : CommonObject
{
    private Dictionary<string, string> _userStrings = new();

    internal GeometryBase() { }

    public override bool IsValid
    {
        get
        {
            bool any = false;
            foreach (Point3d p in DefiningPoints())
            {
                if (!p.IsValid) return false;
                any = true;
            }
            return any;
        }
    }

    public BoundingBox GetBoundingBox(bool accurate) => BoxOf(Xform.Identity);

    public bool Transform(Transform xform)
    {
        Apply(xform);
        return true;
    }

    /// <summary>Stores a user string; a null value removes the key.</summary>
    public bool SetUserString(string key, string value)
    {
        if (key is null) return false;
        if (value is null) _userStrings.Remove(key);
        else _userStrings[key] = value;
        return true;
    }

    /// <summary>The user string for the key, or null when there is none.</summary>
    public string GetUserString(string key) => key is not null && _userStrings.TryGetValue(key, out string value) ? value : null;

    internal abstract IEnumerable<Point3d> DefiningPoints();

    internal abstract void Apply(Transform xform);

    internal virtual BoundingBox BoxOf(Transform xform)
        => BoundingBox.Of(DefiningPoints().Select(p => { p.Transform(xform); return p; }));

    /// <summary>A deep copy (documents keep copies of the geometry they are given, as Rhino does).</summary>
    internal GeometryBase Duplicate()
    {
        var copy = (GeometryBase)MemberwiseClone();
        copy._userStrings = new Dictionary<string, string>(_userStrings);
        copy.CopyOwnData();
        return copy;
    }

    internal virtual void CopyOwnData() { }

    internal static List<Point3d> Moved(IEnumerable<Point3d> points, Transform xform)
        => points.Select(p => { p.Transform(xform); return p; }).ToList();
}

public abstract class Curve : GeometryBase
{
    internal List<Point3d> Points;
    internal bool Straight; // made of straight segments only, so it reads back as a polyline

    internal Curve(IEnumerable<Point3d> points, bool straight)
    {
        Points = points.ToList();
        Straight = straight;
    }

    public bool IsClosed => Points.Count >= 4 && Points[0].DistanceTo(Points[^1]) <= RhinoMath.ZeroTolerance;

    public override bool IsValid
        => Points.Count >= 2 && base.IsValid && Points.Zip(Points.Skip(1), (a, b) => a.DistanceTo(b)).Sum() > 0.0;

    public NurbsCurve ToNurbsCurve() => IsValid ? new NurbsCurve(Points, Straight) : null;

    public Curve DuplicateCurve() => (Curve)Duplicate();

    /// <summary>True when every point lies within tolerance of one plane (a line lies in many; one is given).</summary>
    public bool TryGetPlane(out Plane plane, double tolerance) => Planes.TryFit(Points, tolerance, out plane);

    public bool TryGetPolyline(out Polyline polyline)
    {
        polyline = Straight && IsValid ? new Polyline(Points) : null;
        return polyline is not null;
    }

    /// <summary>Joins the curves end to end into point chains. Pieces are taken in their own direction
    /// when they fit that way, else reversed (unless preserveDirection); a piece that touches no open chain
    /// starts another curve. A chain is closed when its two ends meet within the join tolerance.</summary>
    public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance, bool preserveDirection)
    {
        var pieces = inputCurves.Where(c => c is not null && c.Points.Count > 0).ToList();
        double tolerance = Math.Max(joinTolerance, RhinoMath.ZeroTolerance);
        bool Meets(Point3d a, Point3d b) => a.DistanceTo(b) <= tolerance;
        var joined = new List<Curve>();
        while (pieces.Count > 0)
        {
            var chain = new List<Point3d>(pieces[0].Points);
            bool straight = pieces[0].Straight;
            pieces.RemoveAt(0);
            while (true)
            {
                int pick = -1, how = -1;
                for (int pass = 0; pass < (preserveDirection ? 1 : 2) && how < 0; pass++)
                    for (int i = 0; i < pieces.Count && how < 0; i++)
                    {
                        List<Point3d> p = pieces[i].Points;
                        how = pass == 0
                            ? Meets(chain[^1], p[0]) ? 0 : Meets(p[^1], chain[0]) ? 1 : -1
                            : Meets(chain[^1], p[^1]) ? 2 : Meets(p[0], chain[0]) ? 3 : -1;
                        pick = i;
                    }
                if (how < 0 || (chain.Count >= 3 && Meets(chain[0], chain[^1]))) break;

                var points = new List<Point3d>(pieces[pick].Points);
                straight &= pieces[pick].Straight;
                pieces.RemoveAt(pick);
                if (how >= 2) points.Reverse();
                if (how == 0 || how == 2)
                    chain.AddRange(points.Skip(1));
                else
                    chain.InsertRange(0, points.Take(points.Count - 1));
            }

            if (chain.Count >= 4 && Meets(chain[0], chain[^1])) chain[^1] = chain[0];
            joined.Add(straight ? new PolylineCurve(chain) : new NurbsCurve(chain, false));
        }

        return [.. joined];
    }

    internal override IEnumerable<Point3d> DefiningPoints() => Points;

    internal override void Apply(Transform xform) => Points = Moved(Points, xform);

    internal override void CopyOwnData() => Points = new List<Point3d>(Points);
}

public class LineCurve : Curve
{
    public LineCurve(Point3d from, Point3d to) : base([from, to], true) { }
}

public class ArcCurve : Curve
{
    public ArcCurve(Arc arc) : base(arc.Sample(), false) { }
}

public class PolylineCurve : Curve
{
    public PolylineCurve(IEnumerable<Point3d> points) : base(points, true) { }
}

public class NurbsCurve : Curve
{
    internal NurbsCurve(IEnumerable<Point3d> points, bool straight) : base(points, straight) { }
}

public class Polyline : Point3dList
{
    public Polyline() { }
    public Polyline(int initialCapacity) : base(initialCapacity) { }
    internal Polyline(IEnumerable<Point3d> points) => Items.AddRange(points);

    public bool IsClosed => Count >= 4 && this[0].DistanceTo(this[Count - 1]) <= RhinoMath.ZeroTolerance;

    /// <summary>At least two points, all valid, and no point repeating the one before it.</summary>
    public bool IsValid
    {
        get
        {
            if (Count < 2 || !this[0].IsValid) return false;
            for (int i = 1; i < Count; i++)
                if (!this[i].IsValid || this[i].DistanceTo(this[i - 1]) <= 0.0) return false;
            return true;
        }
    }
}

/// <summary>Plane fitting shared by curves and planar faces.</summary>
internal static class Planes
{
    /// <summary>A plane through the first point whose normal is the Newell normal of the points (any plane
    /// through the line when they are collinear); true when every point lies within tolerance of it.</summary>
    internal static bool TryFit(IReadOnlyList<Point3d> points, double tolerance, out Plane plane)
    {
        plane = default;
        if (points.Count < 2 || points.Any(p => !p.IsValid)) return false;
        Vector3d normal = Normal(points);
        Vector3d x = Vector3d.Zero;
        foreach (Point3d p in points)
        {
            x = p - points[0];
            if (x.Unitize()) break;
        }
        if (x.Length == 0.0) return false;
        if (!normal.Unitize())
        {
            normal = Vector3d.CrossProduct(x, Math.Abs(x.Z) < 0.9 ? Vector3d.ZAxis : Vector3d.XAxis);
            normal.Unitize();
        }
        plane = new Plane(points[0], x, Vector3d.CrossProduct(normal, x));
        double limit = Math.Max(tolerance, RhinoMath.ZeroTolerance);
        Vector3d z = plane.ZAxis;
        return points.All(p => Math.Abs((p - points[0]) * z) <= limit);
    }

    /// <summary>Newell's normal: its length is twice the area enclosed by the loop.</summary>
    internal static Vector3d Normal(IReadOnlyList<Point3d> points)
    {
        double x = 0.0, y = 0.0, z = 0.0;
        for (int i = 0; i < points.Count; i++)
        {
            Point3d a = points[i], b = points[(i + 1) % points.Count];
            x += (a.Y - b.Y) * (a.Z + b.Z);
            y += (a.Z - b.Z) * (a.X + b.X);
            z += (a.X - b.X) * (a.Y + b.Y);
        }
        return new Vector3d(x, y, z);
    }
}
