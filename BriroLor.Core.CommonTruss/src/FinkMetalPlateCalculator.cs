/*
 * Builds the list of named connector plates for a Fink truss from an already solved geometry, with
 * one Calculate overload for each heel variant: standard, wedge, slider and vertical. Each
 * overload places its own heel and side-web plates and hands them to CommonTail. CommonTail
 * appends the peak plate PL3 and the two bottom-chord web plates PL6 and PL7, in that order. Every
 * plate passes through Plate, which rejects blank names, non-finite numbers and non-positive sizes
 * with CommonTrussCalculationException. Right-hand plates mirror left-hand ones: X becomes X5
 * minus X, and the rotation is negated.
 */
using System;
using System.Collections.Generic;

namespace BriroLor.Core.CommonTruss;

/// <summary>
/// Deterministic derived metal-plate layout for Fink members.
/// </summary>
public static class FinkMetalPlateCalculator
{
    /// <summary>
    /// Tolerance below which SideWebRotation treats the vertical rise between joints 2 and 7 as
    /// zero.
    /// </summary>
    private const double Epsilon = 1.0E-09;

    /// <summary>
    /// Standard heel: PL1 and PL5 sit half a scarf in from each end, at half of Y7 and unrotated.
    /// PL2 and PL4 sit at joints 2 and 4, 2 by 4, turned by the side-web angle, which is negative
    /// on the left.
    /// </summary>
    public static IReadOnlyList<CommonTrussMetalPlateSpec> Calculate(FinkStandardGeometry geometry)
    {
        ArgumentNullException.ThrowIfNull(geometry);

        // The rotation is computed before any plate is built, so an undefined side-web angle
        // throws first.
        var rotation = SideWebRotation(
            geometry.X2Inches,
            geometry.Y2Inches,
            geometry.X7Inches,
            geometry.Y7Inches);

        return CommonTail(new[]
        {
            Plate(
                "PL1",
                geometry.ScarfTotalInches / 2.0,
                geometry.Y7Inches / 2.0,
                5.0,
                3.0,
                0.0),
            Plate(
                "PL5",
                geometry.X5Inches - geometry.ScarfTotalInches / 2.0,
                geometry.Y7Inches / 2.0,
                5.0,
                3.0,
                0.0),
            Plate(
                "PL2",
                geometry.X2Inches,
                geometry.Y2Inches,
                2.0,
                4.0,
                -rotation),
            Plate(
                "PL4",
                geometry.X4Inches,
                geometry.Y4Inches,
                2.0,
                4.0,
                rotation)
        },
        geometry.X3Inches,
        geometry.Y3Inches,
        geometry.X6Inches,
        geometry.X7Inches,
        geometry.Y7Inches);
    }

    /// <summary>
    /// Wedge heel: the same layout as the standard overload, except that the heel plates PLHL and
    /// PLHR sit at the full Y7 height and use a width of 4 and a height that depends on the heel.
    /// </summary>
    public static IReadOnlyList<CommonTrussMetalPlateSpec> Calculate(FinkWedgeGeometry geometry)
    {
        ArgumentNullException.ThrowIfNull(geometry);

        var rotation = SideWebRotation(
            geometry.X2Inches,
            geometry.Y2Inches,
            geometry.X7Inches,
            geometry.Y7Inches);
        // Heel plates are 4 high for heel heights up to and including 5, and 5 high above that;
        // for example, 5.0 gives 4.0 and 5.25 gives 5.0.
        var heelPlateHeight = geometry.HeelHeightInches <= 5.0
            ? 4.0
            : 5.0;

        return CommonTail(new[]
        {
            Plate(
                "PLHL",
                geometry.ScarfTotalInches / 2.0,
                geometry.Y7Inches,
                4.0,
                heelPlateHeight,
                0.0),
            Plate(
                "PLHR",
                geometry.X5Inches - geometry.ScarfTotalInches / 2.0,
                geometry.Y7Inches,
                4.0,
                heelPlateHeight,
                0.0),
            Plate(
                "PL2",
                geometry.X2Inches,
                geometry.Y2Inches,
                2.0,
                4.0,
                -rotation),
            Plate(
                "PL4",
                geometry.X4Inches,
                geometry.Y4Inches,
                2.0,
                4.0,
                rotation)
        },
        geometry.X3Inches,
        geometry.Y3Inches,
        geometry.X6Inches,
        geometry.X7Inches,
        geometry.Y7Inches);
    }

    /// <summary>
    /// Slider heel: adds the slider plates PLSL and PLSR to the heel and side-web plates, giving
    /// six branch plates before the three common ones.
    /// </summary>
    public static IReadOnlyList<CommonTrussMetalPlateSpec> Calculate(FinkSliderGeometry geometry)
    {
        ArgumentNullException.ThrowIfNull(geometry);

        var rotation = SideWebRotation(
            geometry.X2Inches,
            geometry.Y2Inches,
            geometry.X7Inches,
            geometry.Y7Inches);
        // Only the two slider heel types have plate widths. Any other value is rejected here
        // rather than producing a plate of zero width.
        var heelPlateWidth = geometry.HeelType switch
        {
            "SLIDER_2X4" => 6.0,
            "SLIDER_2X6" => 7.0,
            _ => throw new CommonTrussCalculationException(
                $"Unsupported Fink slider heel type for metal plates: {geometry.HeelType}.")
        };

        // Heel plates stand at half of Y7, raised by 1.5 times tan(phi); at pitch 6 (tan 0.5) that
        // is Y7/2 + 0.75.
        var heelCenterZ = geometry.Y7Inches / 2.0 +
                          1.5 * Math.Tan(geometry.PhiRadians);
        // The slider plate centre is slider point 5 moved 2 inches back along the pitch direction;
        // at pitch 6 (cos ≈ 0.894, sin ≈ 0.447) that is 1.79 to the left and 0.89 down.
        var sliderCenterX = geometry.SliderX5Inches -
                            2.0 * Math.Cos(geometry.PhiRadians);
        var sliderCenterZ = geometry.SliderY5Inches -
                            2.0 * Math.Sin(geometry.PhiRadians);

        // Heel plates are turned a quarter turn (π/2). PLSR mirrors PLSL about X5, with the pitch
        // angle negated.
        return CommonTail(new[]
        {
            Plate(
                "PLHL",
                geometry.ScarfTotalInches / 2.0,
                heelCenterZ,
                heelPlateWidth,
                3.0,
                Math.PI / 2.0),
            Plate(
                "PLHR",
                geometry.X5Inches - geometry.ScarfTotalInches / 2.0,
                heelCenterZ,
                heelPlateWidth,
                3.0,
                Math.PI / 2.0),
            Plate(
                "PL2",
                geometry.X2Inches,
                geometry.Y2Inches,
                2.0,
                4.0,
                -rotation),
            Plate(
                "PL4",
                geometry.X4Inches,
                geometry.Y4Inches,
                2.0,
                4.0,
                rotation),
            Plate(
                "PLSL",
                sliderCenterX,
                sliderCenterZ,
                4.0,
                3.0,
                -geometry.PhiRadians),
            Plate(
                "PLSR",
                geometry.X5Inches - sliderCenterX,
                sliderCenterZ,
                4.0,
                3.0,
                geometry.PhiRadians)
        },
        geometry.X3Inches,
        geometry.Y3Inches,
        geometry.X6Inches,
        geometry.X7Inches,
        geometry.Y7Inches);
    }

    /// <summary>
    /// Vertical heel: no side-web rotation is computed, so this overload does not throw for a level
    /// joint 2/joint 7 pair. PL2 and PL4 are 5 by 4 and turned by the pitch angle.
    /// </summary>
    public static IReadOnlyList<CommonTrussMetalPlateSpec> Calculate(
        FinkVerticalGeometry geometry)
    {
        ArgumentNullException.ThrowIfNull(geometry);

        // PL2 is placed at the strut point instead of at side-web joint 2, and PL4 at its mirror,
        // X5 − StrutX3.
        var bearingX3 = geometry.StrutX3Inches;
        var bearingY3 = geometry.StrutY3Inches;

        // Heel plates sit a full scarf in from each end at Y7. PLHLT and PLHRT sit half a scarf
        // in, at the height of the line z = x·tan(phi) for that x, and are turned a quarter turn.
        return CommonTail(new[]
        {
            Plate(
                "PLHL",
                geometry.ScarfTotalInches,
                geometry.Y7Inches,
                5.0,
                4.0,
                0.0),
            Plate(
                "PLHR",
                geometry.X5Inches - geometry.ScarfTotalInches,
                geometry.Y7Inches,
                5.0,
                4.0,
                0.0),
            Plate(
                "PLHLT",
                geometry.ScarfTotalInches / 2.0,
                geometry.ScarfTotalInches / 2.0 *
                Math.Tan(geometry.PhiRadians),
                4.0,
                2.0,
                Math.PI / 2.0),
            Plate(
                "PLHRT",
                geometry.X5Inches - geometry.ScarfTotalInches / 2.0,
                geometry.ScarfTotalInches / 2.0 *
                Math.Tan(geometry.PhiRadians),
                4.0,
                2.0,
                Math.PI / 2.0),
            Plate(
                "PL2",
                bearingX3,
                bearingY3,
                5.0,
                4.0,
                -geometry.PhiRadians),
            Plate(
                "PL4",
                geometry.X5Inches - bearingX3,
                bearingY3,
                5.0,
                4.0,
                geometry.PhiRadians)
        },
        geometry.X3Inches,
        geometry.Y3Inches,
        geometry.X6Inches,
        geometry.X7Inches,
        geometry.Y7Inches);
    }

    /// <summary>
    /// Copies the branch plates in their given order, then appends PL3 at the peak and PL6 and PL7,
    /// both at bottomChordWebZ. Callers pass X6 as the right x and X7 as the left x. The list is
    /// sized for exactly three extra entries.
    /// </summary>
    private static IReadOnlyList<CommonTrussMetalPlateSpec> CommonTail(
        IReadOnlyList<CommonTrussMetalPlateSpec> branchPlates,
        double peakX,
        double peakZ,
        double bottomChordWebRightX,
        double bottomChordWebLeftX,
        double bottomChordWebZ)
    {
        var plates = new List<CommonTrussMetalPlateSpec>(branchPlates.Count + 3);

        plates.AddRange(branchPlates);
        plates.Add(Plate("PL3", peakX, peakZ, 4.0, 4.0, 0.0));
        plates.Add(Plate(
            "PL6",
            bottomChordWebRightX,
            bottomChordWebZ,
            4.0,
            4.0,
            0.0));
        plates.Add(Plate(
            "PL7",
            bottomChordWebLeftX,
            bottomChordWebZ,
            4.0,
            4.0,
            0.0));

        return plates;
    }

    /// <summary>
    /// Returns atan((x7 − x2)/(y2 − y7)), the angle of the line from joint 2 to joint 7 measured
    /// from vertical. Example: x2 = 66.15, y2 = 33.07, x7 = 84.10 and y7 = 0 give atan(17.95/33.07)
    /// ≈ 0.497 rad.
    /// </summary>
    private static double SideWebRotation(
        double x2,
        double y2,
        double x7,
        double y7)
    {
        var denominator = y2 - y7;

        // A rise within Epsilon of zero would divide by zero, and a NaN or infinite rise would
        // propagate, so both are rejected.
        if (!double.IsFinite(denominator) ||
            Math.Abs(denominator) <= Epsilon)
        {
            throw new CommonTrussCalculationException(
                "The Fink side-web metal-plate rotation is undefined.");
        }

        var rotation = Math.Atan((x7 - x2) / denominator);

        // Catches a NaN result, for example one coming from a NaN x2 or x7.
        if (!double.IsFinite(rotation))
        {
            throw new CommonTrussCalculationException(
                "The Fink side-web metal-plate rotation is invalid.");
        }

        return rotation;
    }

    /// <summary>
    /// Validates and wraps one plate. Width and height must be strictly positive and every number
    /// finite, and the plate name is quoted in any error. Rotation is in radians, as the callers
    /// pass it.
    /// </summary>
    private static CommonTrussMetalPlateSpec Plate(
        string name,
        double centerX,
        double centerZ,
        double width,
        double height,
        double rotation)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new CommonTrussCalculationException(
                "A Fink metal connector plate must have a name.");
        }

        if (!double.IsFinite(centerX) ||
            !double.IsFinite(centerZ) ||
            !double.IsFinite(width) ||
            !double.IsFinite(height) ||
            !double.IsFinite(rotation))
        {
            throw new CommonTrussCalculationException(
                $"Fink metal connector plate {name} contains a non-finite value.");
        }

        if (width <= 0.0 || height <= 0.0)
        {
            throw new CommonTrussCalculationException(
                $"Fink metal connector plate {name} must have positive dimensions.");
        }

        return new CommonTrussMetalPlateSpec(
            name,
            centerX,
            centerZ,
            width,
            height,
            rotation);
    }
}
