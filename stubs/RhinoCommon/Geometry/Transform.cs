// Stand-in for RhinoCommon: Rhino.Geometry.Transform, a 4x4 matrix acting on column vectors (a * b applies b first).
using System.Runtime.CompilerServices;

namespace Rhino.Geometry;

public struct Transform
{
    [InlineArray(16)]
    private struct Cells { private double _first; }

    private Cells _m; // row-major: index = 4 * row + column

    /// <summary>
    /// This indexer is internal in this stub, while RhinoCommon's Transform exposes a public
    /// this[row, column] indexer, so code outside the stub cannot read or set cells by row and
    /// column here.
    /// </summary>
    internal double this[int row, int column]
    {
        readonly get => _m[4 * row + column];
        set => _m[4 * row + column] = value;
    }

    public double M00 { readonly get => _m[0]; set => _m[0] = value; }
    public double M01 { readonly get => _m[1]; set => _m[1] = value; }
    public double M02 { readonly get => _m[2]; set => _m[2] = value; }
    public double M03 { readonly get => _m[3]; set => _m[3] = value; }
    public double M10 { readonly get => _m[4]; set => _m[4] = value; }
    public double M11 { readonly get => _m[5]; set => _m[5] = value; }
    public double M12 { readonly get => _m[6]; set => _m[6] = value; }
    public double M13 { readonly get => _m[7]; set => _m[7] = value; }
    public double M20 { readonly get => _m[8]; set => _m[8] = value; }
    public double M21 { readonly get => _m[9]; set => _m[9] = value; }
    public double M22 { readonly get => _m[10]; set => _m[10] = value; }
    public double M23 { readonly get => _m[11]; set => _m[11] = value; }
    /// <summary>
    /// The bottom-row cells M30 to M33 are internal in this stub, unlike RhinoCommon, where they
    /// are public properties like the other twelve. Code outside the stub can only reach them
    /// through Identity and the factory methods.
    /// </summary>
    internal double M30 { readonly get => _m[12]; set => _m[12] = value; }
    internal double M31 { readonly get => _m[13]; set => _m[13] = value; }
    internal double M32 { readonly get => _m[14]; set => _m[14] = value; }
    internal double M33 { readonly get => _m[15]; set => _m[15] = value; }

    public static Transform Identity => new() { M00 = 1.0, M11 = 1.0, M22 = 1.0, M33 = 1.0 };

    public static Transform Translation(Vector3d motion) => Translation(motion.X, motion.Y, motion.Z);

    public static Transform Translation(double dx, double dy, double dz)
    {
        Transform t = Identity;
        t.M03 = dx; t.M13 = dy; t.M23 = dz;
        return t;
    }

    /// <summary>Rotation by the right-hand rule about the axis through the centre.</summary>
    public static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter)
    {
        Vector3d k = rotationAxis;
        if (!k.Unitize()) return Identity;
        double s = Snap(Math.Sin(angleRadians)), c = Snap(Math.Cos(angleRadians));
        double[] a = [k.X, k.Y, k.Z];
        return Linear((i, j) =>
        {
            double value = (1.0 - c) * a[i] * a[j] + (i == j ? c : 0.0);
            // R = c I + s [k]x + (1 - c) k k^T, with [k]x the cross-product matrix of the unit axis.
            return value + s * (i, j) switch
            {
                (0, 1) => -a[2], (0, 2) => a[1], (1, 0) => a[2],
                (1, 2) => -a[0], (2, 0) => -a[1], (2, 1) => a[0], _ => 0.0
            };
        }, rotationCenter, rotationCenter);
    }

    /// <summary>Non-uniform scale along the plane's axes about the plane's origin.</summary>
    public static Transform Scale(Plane plane, double xScaleFactor, double yScaleFactor, double zScaleFactor)
    {
        Vector3d[] axes = [plane.XAxis, plane.YAxis, plane.ZAxis];
        double[] factors = [xScaleFactor, yScaleFactor, zScaleFactor];
        return Linear((i, j) =>
        {
            double sum = 0.0;
            for (int k = 0; k < 3; k++) sum += factors[k] * Component(axes[k], i) * Component(axes[k], j);
            return sum;
        }, plane.Origin, plane.Origin);
    }

    /// <summary>Maps plane0's frame onto plane1's frame (origin to origin, axis to axis).</summary>
    public static Transform PlaneToPlane(Plane plane0, Plane plane1)
    {
        Vector3d[] from = [plane0.XAxis, plane0.YAxis, plane0.ZAxis];
        Vector3d[] to = [plane1.XAxis, plane1.YAxis, plane1.ZAxis];
        return Linear((i, j) =>
        {
            double sum = 0.0;
            for (int k = 0; k < 3; k++) sum += Component(to[k], i) * Component(from[k], j);
            return sum;
        }, plane0.Origin, plane1.Origin);
    }

    public static Transform operator *(Transform a, Transform b)
    {
        var product = new Transform();
        for (int i = 0; i < 4; i++)
            for (int j = 0; j < 4; j++)
            {
                double sum = 0.0;
                for (int k = 0; k < 4; k++) sum += a[i, k] * b[k, j];
                product[i, j] = sum;
            }
        return product;
    }

    // A 3x3 linear part m(i, j) with the translation that sends fixedFrom to fixedTo.
    private static Transform Linear(Func<int, int, double> m, Point3d fixedFrom, Point3d fixedTo)
    {
        Transform t = Identity;
        double[] from = [fixedFrom.X, fixedFrom.Y, fixedFrom.Z], to = [fixedTo.X, fixedTo.Y, fixedTo.Z];
        for (int i = 0; i < 3; i++)
        {
            double moved = 0.0;
            for (int j = 0; j < 3; j++)
            {
                t[i, j] = m(i, j);
                moved += t[i, j] * from[j];
            }
            t[i, 3] = to[i] - moved;
        }
        return t;
    }

    private static double Component(Vector3d v, int i) => i == 0 ? v.X : i == 1 ? v.Y : v.Z;

    // Rounds sine/cosine values within zero tolerance of 0 or +-1, so quarter turns are exact.
    private static double Snap(double x)
        => Math.Abs(x) < RhinoMath.ZeroTolerance ? 0.0 : Math.Abs(Math.Abs(x) - 1.0) < RhinoMath.ZeroTolerance ? Math.Sign(x) : x;
}
