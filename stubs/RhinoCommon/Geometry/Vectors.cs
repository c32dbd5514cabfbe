// Stand-in for RhinoCommon: Rhino.Geometry value types Point3d, Vector3d, Plane, Interval, BoundingBox and Arc.
using System.Globalization;

namespace Rhino.Geometry;

public struct Point3d
{
    public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }

    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }

    public static Point3d Origin => new(0.0, 0.0, 0.0);
    public static Point3d Unset => new(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
    public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);

    public double DistanceTo(Point3d other) => (this - other).Length;

    /// <summary>Applies the 4x4 transform in place (homogeneous, divided by w when w is not 0 or 1).</summary>
    public void Transform(Transform xform)
    {
        double x = X, y = Y, z = Z;
        double w = xform.M30 * x + xform.M31 * y + xform.M32 * z + xform.M33;
        if (w == 0.0) w = 1.0;
        X = (xform.M00 * x + xform.M01 * y + xform.M02 * z + xform.M03) / w;
        Y = (xform.M10 * x + xform.M11 * y + xform.M12 * z + xform.M13) / w;
        Z = (xform.M20 * x + xform.M21 * y + xform.M22 * z + xform.M23) / w;
    }

    public static Point3d operator +(Point3d p, Vector3d v) => new(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
    public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
}

public struct Vector3d
{
    public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }

    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }

    public static Vector3d XAxis => new(1.0, 0.0, 0.0);
    public static Vector3d YAxis => new(0.0, 1.0, 0.0);
    public static Vector3d ZAxis => new(0.0, 0.0, 1.0);
    public static Vector3d Zero => new(0.0, 0.0, 0.0);

    public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
    public double SquareLength => X * X + Y * Y + Z * Z;
    public double Length => Math.Sqrt(SquareLength);

    /// <summary>Scales the vector to length 1; false (vector unchanged) when it is zero or not finite.</summary>
    public bool Unitize()
    {
        double length = Length;
        if (!IsValid || !(length > 0.0) || !double.IsFinite(length)) return false;
        X /= length; Y /= length; Z /= length;
        return true;
    }

    public static Vector3d CrossProduct(Vector3d a, Vector3d b)
        => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

    public static double Multiply(Vector3d vector1, Vector3d vector2) => vector1 * vector2;

    public static Vector3d operator *(Vector3d v, double t) => new(v.X * t, v.Y * t, v.Z * t);
    public static Vector3d operator *(double t, Vector3d v) => v * t;
    public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3d operator -(Vector3d v) => new(-v.X, -v.Y, -v.Z);

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
}

/// <summary>A plane frame. The constructor orthonormalises: unit X, Y made perpendicular to X and unit, Z = X x Y.</summary>
public struct Plane
{
    /// <summary>
    /// Internal fields here, whereas RhinoCommon's Plane exposes Origin, XAxis, YAxis and ZAxis as
    /// public properties, so code outside this assembly cannot read a plane's frame.
    /// </summary>
    internal Point3d Origin;
    internal Vector3d XAxis, YAxis, ZAxis;

    public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
    {
        Origin = origin;
        Vector3d x = xDirection;
        if (!x.Unitize()) x = Vector3d.Zero;
        Vector3d y = yDirection - (yDirection * x) * x;
        if (!y.Unitize()) y = Vector3d.Zero;
        XAxis = x;
        YAxis = y;
        ZAxis = Vector3d.CrossProduct(x, y);
    }

    public bool IsValid
    {
        get
        {
            const double tolerance = 1e-8;
            return Origin.IsValid
                && Math.Abs(XAxis.Length - 1.0) <= tolerance && Math.Abs(YAxis.Length - 1.0) <= tolerance
                && Math.Abs(ZAxis.Length - 1.0) <= tolerance && Math.Abs(XAxis * YAxis) <= tolerance
                && Math.Abs(XAxis * ZAxis) <= tolerance && Math.Abs(YAxis * ZAxis) <= tolerance;
        }
    }

    internal Point3d PointAt(double x, double y, double z) => Origin + XAxis * x + YAxis * y + ZAxis * z;
}

public struct Interval
{
    /// <summary>
    /// Plain internal fields here; RhinoCommon's Interval exposes T0 and T1 as public properties
    /// and adds members such as Length, Min, Max and Mid, none of which this stub has.
    /// </summary>
    internal double T0, T1;

    public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
}

public struct BoundingBox
{
    /// <summary>
    /// Internal in this stub, unlike RhinoCommon, whose BoundingBox(min, max) constructor is
    /// public.
    /// </summary>
    internal BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }

    public Point3d Min { get; private set; }
    public Point3d Max { get; private set; }
    public Point3d Center => new(0.5 * (Min.X + Max.X), 0.5 * (Min.Y + Max.Y), 0.5 * (Min.Z + Max.Z));
    public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;

    /// <summary>The empty box (Min above Max, so not valid).</summary>
    internal static BoundingBox Empty => new(new Point3d(1.0, 0.0, 0.0), new Point3d(-1.0, 0.0, 0.0));

    internal static BoundingBox Of(IEnumerable<Point3d> points)
    {
        BoundingBox box = Empty;
        foreach (Point3d p in points) box = box.Union(new BoundingBox(p, p));
        return box;
    }

    internal BoundingBox Union(BoundingBox other)
    {
        if (!other.IsValid) return this;
        if (!IsValid) return other;
        return new BoundingBox(
            new Point3d(Math.Min(Min.X, other.Min.X), Math.Min(Min.Y, other.Min.Y), Math.Min(Min.Z, other.Min.Z)),
            new Point3d(Math.Max(Max.X, other.Max.X), Math.Max(Max.Y, other.Max.Y), Math.Max(Max.Z, other.Max.Z)));
    }

    public override string ToString() => $"{Min} - {Max}";
}

/// <summary>A circular arc through three points.</summary>
public struct Arc
{
    internal Point3d Start, Interior, End;

    /// <summary>
    /// Keeps the three points only; RhinoCommon's constructor works out the arc's plane, radius and
    /// angle, which this stub does not expose.
    /// </summary>
    public Arc(Point3d startPoint, Point3d pointOnInterior, Point3d endPoint)
    {
        Start = startPoint; Interior = pointOnInterior; End = endPoint;
    }

    /// <summary>Points along the arc from start through the interior point to end (a chord when the points are collinear).</summary>
    internal List<Point3d> Sample()
    {
        Vector3d u = Interior - Start, v = End - Start, w = Vector3d.CrossProduct(u, v);
        double ww = w.SquareLength;
        if (!(ww > 0.0) || !double.IsFinite(ww)) return [Start, End];
        Vector3d offset = (Vector3d.CrossProduct(w, u) * v.SquareLength + Vector3d.CrossProduct(v, w) * u.SquareLength) * (1.0 / (2.0 * ww));
        Point3d center = Start + offset;
        Vector3d normal = w;
        normal.Unitize();
        Vector3d radial = Start - center, end = End - center;
        Vector3d side = Vector3d.CrossProduct(normal, radial);
        double sweep = Math.Atan2(Vector3d.CrossProduct(radial, end) * normal, radial * end);
        if (sweep <= 0.0) sweep += 2.0 * Math.PI;
        int segments = Math.Max(4, (int)Math.Ceiling(sweep / (Math.PI / 24.0)));
        var points = new List<Point3d>(segments + 1) { Start };
        for (int i = 1; i < segments; i++)
        {
            double t = sweep * i / segments;
            points.Add(center + radial * Math.Cos(t) + side * Math.Sin(t));
        }
        points.Add(End);
        return points;
    }
}
