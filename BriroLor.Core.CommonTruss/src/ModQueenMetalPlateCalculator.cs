/*
 * Builds the list of metal connector plate specs for a Mod Queen truss from its geometry and the
 * datums that ModQueenCalculator.CalculateDatums derives from it. A switch on HeelType first adds
 * that heel's plates, including the web plates PL2 and PL6. Plates common to all heel types (PL4,
 * PL3, PL5, PL8, PL9, PL10) are then appended. Every plate is built through Plate, which rejects
 * non-finite values and non-positive sizes by throwing CommonTrussCalculationException, so the
 * caller gets either a complete list or an exception.
 */
using System;
using System.Collections.Generic;

namespace BriroLor.Core.CommonTruss;

public static class ModQueenMetalPlateCalculator
{
    /// <summary>
    /// Heel types are matched as exact, case-sensitive strings. The result holds 10 plates for
    /// STANDARD and WEDGE, and 12 for the slider types and VERTICAL.
    /// </summary>
    public static IReadOnlyList<CommonTrussMetalPlateSpec> Calculate(ModQueenGeometry geometry)
    {
        ArgumentNullException.ThrowIfNull(geometry);

        // The datums supply every web and chord joint position used below: X2, X3, X5, X6, X8,
        // X10, Y2, Y3, W4x3 and W4y3.
        ModQueenDatums datums = ModQueenCalculator.CalculateDatums(geometry);

        var plates = new List<CommonTrussMetalPlateSpec>();

        double span = geometry.SpanInches;

        double scarf = geometry.ScarfTotalInches;

        double baseTop = geometry.BottomChordTopInches;

        double phi = geometry.PhiRadians;

        // Angle of the web from X10 on the bottom chord up to X2, measured from vertical; it
        // is zero when X10 equals X2. If Y2 equals baseTop the division yields an infinity, Atan
        // returns plus or minus pi/2, and the value stays finite.
        double webAngle = Math.Atan(
            (datums.X10 - datums.X2) /
            (datums.Y2 - baseTop));

        switch (geometry.HeelType)
        {
            // Heel plates sit at half the scarf from each end and are mirrored about the span, so
            // with span 240 and scarf 6 they are centred at X 3 and 237.
            case "STANDARD":
                plates.Add(Plate(
                    "PL1",
                    scarf / 2.0,
                    baseTop / 2.0,
                    5.0,
                    3.0,
                    0.0));

                plates.Add(Plate(
                    "PL7",
                    span - scarf / 2.0,
                    baseTop / 2.0,
                    5.0,
                    3.0,
                    0.0));

                // PL2 and PL6 share height Y2 and take opposite web rotations. PL6 takes its X
                // from datums.X6 rather than from mirroring X2.
                plates.Add(Plate(
                    "PL2",
                    datums.X2,
                    datums.Y2,
                    2.0,
                    4.0,
                    -webAngle));

                plates.Add(Plate(
                    "PL6",
                    datums.X6,
                    datums.Y2,
                    2.0,
                    4.0,
                    webAngle));

                break;

            case "WEDGE":
                // A heel of exactly 5.0 inches gets the 4-inch plate, and one of 5.25 gets the
                // 5-inch plate.
                double wedgePlateHeight =
                    geometry.HeelHeightInches <= 5.0
                        ? 4.0
                        : 5.0;

                plates.Add(Plate(
                    "PLHL",
                    scarf / 2.0,
                    baseTop,
                    4.0,
                    wedgePlateHeight,
                    0.0));

                plates.Add(Plate(
                    "PLHR",
                    span - scarf / 2.0,
                    baseTop,
                    4.0,
                    wedgePlateHeight,
                    0.0));

                plates.Add(Plate(
                    "PL2",
                    datums.X2,
                    datums.Y2,
                    2.0,
                    4.0,
                    -webAngle));

                plates.Add(Plate(
                    "PL6",
                    datums.X6,
                    datums.Y2,
                    2.0,
                    4.0,
                    webAngle));

                break;

            case "SLIDER_2X4":
            case "SLIDER_2X6":
                // A null SliderDepthInches throws here, before any slider plate is built;
                // otherwise the value is bound to sliderDepth.
                if (geometry.SliderDepthInches is not double sliderDepth)
                {
                    throw new CommonTrussCalculationException(
                        "The Mod Queen slider plate geometry is incomplete.");
                }

                // Only the two slider cases reach this line, so any type other than SLIDER_2X4 is
                // SLIDER_2X6 and gets 7.
                double sliderJunctionPlateHeight =
                    geometry.HeelType == "SLIDER_2X4" ? 6.0 : 7.0;

                // For baseTop 3.5 and a pitch whose tangent is 5/12, this gives 1.75 + 0.625 =
                // 2.375.
                double sliderBirdsmouthZ =
                    baseTop / 2.0 +
                    1.5 * Math.Tan(phi);

                // The birdsmouth outside corner is fixed at one eighth of the span, for example 30
                // for a 240-inch span.
                double birdsmouthOutsideX = span / 8.0;

                double birdsmouthEndX =
                    birdsmouthOutsideX -
                    sliderDepth * Math.Sin(phi);

                // This is the top-chord line's height at the outside corner, tan(phi) times (x
                // minus scarf) plus baseTop, raised by the slider depth projected through
                // cos(phi).
                double birdsmouthEndZ =
                    Math.Tan(phi) *
                    (birdsmouthOutsideX - scarf) +
                    baseTop +
                    sliderDepth * Math.Cos(phi);

                // The chord-face point steps 2 inches back along the pitch direction (cos phi, sin
                // phi) from the birdsmouth end.
                double sliderChordFaceX =
                    birdsmouthEndX -
                    2.0 * Math.Cos(phi);

                double sliderChordFaceZ =
                    birdsmouthEndZ -
                    2.0 * Math.Sin(phi);

                // Both slider heel plates are given a quarter-turn rotation and share one Z; only
                // X is mirrored.
                plates.Add(Plate(
                    "PLHL",
                    scarf / 2.0,
                    sliderBirdsmouthZ,
                    sliderJunctionPlateHeight,
                    3.0,
                    Math.PI / 2.0));

                plates.Add(Plate(
                    "PLHR",
                    span - scarf / 2.0,
                    sliderBirdsmouthZ,
                    sliderJunctionPlateHeight,
                    3.0,
                    Math.PI / 2.0));

                plates.Add(Plate(
                    "PL2",
                    datums.X2,
                    datums.Y2,
                    2.0,
                    4.0,
                    -webAngle));

                plates.Add(Plate(
                    "PL6",
                    datums.X6,
                    datums.Y2,
                    2.0,
                    4.0,
                    webAngle));

                plates.Add(Plate(
                    "PLSL",
                    sliderChordFaceX,
                    sliderChordFaceZ,
                    4.0,
                    3.0,
                    -phi));

                // The right slider plate mirrors X about the span and flips the rotation sign.
                plates.Add(Plate(
                    "PLSR",
                    span - sliderChordFaceX,
                    sliderChordFaceZ,
                    4.0,
                    3.0,
                    phi));

                break;

            // Here the heel plates sit at the full scarf rather than half of it. The extra top
            // plates sit at half the scarf, at a height measured from zero rather than from
            // baseTop.
            case "VERTICAL":
                plates.Add(Plate(
                    "PLHL",
                    scarf,
                    baseTop,
                    5.0,
                    4.0,
                    0.0));

                plates.Add(Plate(
                    "PLHR",
                    span - scarf,
                    baseTop,
                    5.0,
                    4.0,
                    0.0));

                plates.Add(Plate(
                    "PLHLT",
                    scarf / 2.0,
                    (scarf / 2.0) * Math.Tan(phi),
                    4.0,
                    2.0,
                    Math.PI / 2.0));

                plates.Add(Plate(
                    "PLHRT",
                    span - scarf / 2.0,
                    (scarf / 2.0) * Math.Tan(phi),
                    4.0,
                    2.0,
                    Math.PI / 2.0));

                // In this case PL2 and PL6 use the W4 datums and the pitch angle, so webAngle is
                // not used.
                plates.Add(Plate(
                    "PL2",
                    datums.W4x3,
                    datums.W4y3,
                    5.0,
                    4.0,
                    -phi));

                plates.Add(Plate(
                    "PL6",
                    span - datums.W4x3,
                    datums.W4y3,
                    5.0,
                    4.0,
                    phi));

                break;

            // A null HeelType also falls to this branch, and it adds nothing to the message.
            default:
                throw new CommonTrussCalculationException(
                    "Unsupported Mod Queen heel type for metal plates: " +
                    geometry.HeelType +
                    ".");
        }

        // PL4 and PL9 share the peak's X. PL9 sits on the bottom chord and is twice as wide.
        plates.Add(Plate(
            "PL4",
            geometry.PeakXInches,
            geometry.PeakZInches,
            4.0,
            4.0,
            0.0));

        // PL3 and PL5 share height Y3 and take opposite pitch rotations.
        plates.Add(Plate(
            "PL3",
            datums.X3,
            datums.Y3,
            4.0,
            4.0,
            -phi));

        plates.Add(Plate(
            "PL5",
            datums.X5,
            datums.Y3,
            4.0,
            4.0,
            phi));

        plates.Add(Plate(
            "PL8",
            datums.X8,
            baseTop,
            4.0,
            4.0,
            0.0));

        plates.Add(Plate(
            "PL9",
            geometry.PeakXInches,
            baseTop,
            8.0,
            4.0,
            0.0));

        plates.Add(Plate(
            "PL10",
            datums.X10,
            baseTop,
            4.0,
            4.0,
            0.0));

        return plates;
    }

    /// <summary>
    /// Rotation may be any finite value. Only width and height must be strictly positive.
    /// </summary>
    private static CommonTrussMetalPlateSpec Plate(
        string name,
        double centerX,
        double centerZ,
        double width,
        double height,
        double rotation)
    {
        // A NaN web angle, which arises when X10 - X2 and Y2 - baseTop are both zero, fails the
        // IsFinite check here and names the plate in the exception.
        if (!double.IsFinite(centerX) ||
            !double.IsFinite(centerZ) ||
            !double.IsFinite(width) ||
            !double.IsFinite(height) ||
            !double.IsFinite(rotation) ||
            width <= 0.0 ||
            height <= 0.0)
        {
            throw new CommonTrussCalculationException(
                "Mod Queen metal connector plate " +
                name +
                " is invalid.");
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
