// Stand-in for RhinoCommon: Rhino.RhinoMath and Rhino.UnitSystem (real constants, real unit factors).
namespace Rhino;

/// <summary>Model unit systems, with RhinoCommon's numeric values.</summary>
public enum UnitSystem
{
    None = 0,
    Microns = 1,
    Millimeters = 2,
    Centimeters = 3,
    Meters = 4,
    Kilometers = 5,
    Inches = 8,
    Feet = 9,
    Decimeters = 14
}

public static class RhinoMath
{
    public const double ZeroTolerance = 2.3283064365386963e-10;
    public const int UnsetIntIndex = -2147483647;
    internal const double UnsetValue = -1.23432101234321e+308;

    public static double ToRadians(double degrees) => degrees * (Math.PI / 180.0);

    /// <summary>Factor that converts a length in <paramref name="from"/> units to <paramref name="to"/> units.
    /// A unitless side keeps numbers as they are (1.0); an unknown unit gives NaN.</summary>
    public static double UnitScale(UnitSystem from, UnitSystem to)
    {
        if (from == to || from == UnitSystem.None || to == UnitSystem.None) return 1.0;
        (double a, bool aInch) = Size(from);
        (double b, bool bInch) = Size(to);
        if (aInch == bInch) return a / b;
        return aInch ? a * 25.4 / b : a / (b * 25.4);
    }

    internal static bool IsValidDouble(double x) => double.IsFinite(x) && x > UnsetValue;

    // Size of one unit: in inches for imperial units, in millimetres for metric ones (1 in = 25.4 mm).
    private static (double Size, bool Imperial) Size(UnitSystem unit) => unit switch
    {
        UnitSystem.Microns => (1.0e-3, false),
        UnitSystem.Millimeters => (1.0, false),
        UnitSystem.Centimeters => (10.0, false),
        UnitSystem.Decimeters => (100.0, false),
        UnitSystem.Meters => (1.0e3, false),
        UnitSystem.Kilometers => (1.0e6, false),
        UnitSystem.Inches => (1.0, true),
        UnitSystem.Feet => (12.0, true),
        _ => (double.NaN, false)
    };
}
