/*
 * Holds the finished dimensions of a Quad Fink truss and turns them into metal connector plate
 * placements. QuadFinkMetalPlateCalculator.Calculate asks QuadFinkCalculator.CalculateDatums for
 * joint coordinates. It adds heel and lower-web plates chosen by HeelType, then the same peak,
 * top-chord and bottom-chord plates whatever the heel. Each plate goes through Plate, so one
 * non-finite coordinate aborts the whole list with CommonTrussCalculationException. Right-hand
 * plates mirror the left ones, using span minus X or the opposite rotation sign.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BriroLor.Core.CommonTruss;

/// <summary>
/// Init-only snapshot of one truss. PhiRadians serves as the top chord slope angle in the plate
/// math below.
/// </summary>
public sealed class QuadFinkGeometry
{
    public required string HeelType { get; init; }
    public required CommonTrussHeelPlan HeelPlan { get; init; }
    public required double SpanInches { get; init; }
    public required double PitchX12 { get; init; }
    public required double PhiRadians { get; init; }
    public required double ButtCutInches { get; init; }
    public required double HeelHeightInches { get; init; }
    public required double ScarfTotalInches { get; init; }
    public required double BottomChordTopInches { get; init; }
    public required double PeakXInches { get; init; }
    public required double PeakZInches { get; init; }
    public required double WebDepthInches { get; init; }
    public required double BottomChordDepthInches { get; init; }
    public double? WedgeDepthInches { get; init; }
    /// <summary>
    /// Must be set for either slider heel type, or plate calculation throws. WedgeDepthInches is
    /// not read by the plate code.
    /// </summary>
    public double? SliderDepthInches { get; init; }
    public required IReadOnlyList<CommonTrussMemberProfile> NormalMembers { get; init; }
    public required CommonTrussOuterGeometry SharedOuterGeometry { get; init; }

    /// <summary>
    /// Matches names ordinally, so case must agree. With duplicate names the first wins, and with
    /// no match First throws InvalidOperationException.
    /// </summary>
    public CommonTrussMemberProfile Member(string name) =>
        NormalMembers.First(member => string.Equals(member.Name, name, StringComparison.Ordinal));

    /// <summary>
    /// Gable math works from the shared outer geometry, not from the member profiles.
    /// </summary>
    public CommonTrussGableGeometry CalculateSharedGable(CommonTrussParameters parameters) =>
        CommonTrussGableCalculator.Calculate(SharedOuterGeometry, parameters);
}

public static class QuadFinkMetalPlateCalculator
{
    public static IReadOnlyList<CommonTrussMetalPlateSpec> Calculate(QuadFinkGeometry geometry)
    {
        ArgumentNullException.ThrowIfNull(geometry);

        // Datums are computed once per call and reused by every plate below.
        var datums = QuadFinkCalculator.CalculateDatums(geometry);
        var plates = new List<CommonTrussMetalPlateSpec>();
        var span = geometry.SpanInches;
        var scarf = geometry.ScarfTotalInches;
        var bottom = geometry.BottomChordTopInches;
        var phi = geometry.PhiRadians;
        // Tilt of web W8 at PL2/PL10: horizontal offset from X2 to X19 over the rise
        // from the bottom chord top to Y2. If Y2 equals the bottom chord top the division gives
        // infinity and Atan returns a right angle rather than throwing.
        var vertAngle = Math.Atan((datums.X19 - datums.X2) / (datums.Y2 - bottom));

        // HeelType is matched as an exact, case-sensitive string, and any other value reaches the
        // default branch.
        switch (geometry.HeelType)
        {
            case "STANDARD":
                // Standard heel plates sit at the middle of the scarf run and half the bottom
                // chord top height.
                plates.Add(Plate("PL1", scarf / 2.0, bottom / 2.0, 6, 4, 0));
                plates.Add(Plate("PL11", span - scarf / 2.0, bottom / 2.0, 6, 4, 0));
                plates.Add(Plate("PL2", datums.X2, datums.Y2, 2, 4, -vertAngle));
                plates.Add(Plate("PL10", datums.X10, datums.Y2, 2, 4, vertAngle));
                break;
            case "WEDGE":
                // Heel height 5 gives a 4-high plate, and 5.25 gives 5.
                var heelPlateHeight = geometry.HeelHeightInches <= 5 ? 4.0 : 5.0;
                plates.Add(Plate("PLHL", scarf / 2.0, bottom, 4, heelPlateHeight, 0));
                plates.Add(Plate("PLHR", span - scarf / 2.0, bottom, 4, heelPlateHeight, 0));
                plates.Add(Plate("PL2", datums.X2, datums.Y2, 2, 4, -vertAngle));
                plates.Add(Plate("PL10", datums.X10, datums.Y2, 2, 4, vertAngle));
                break;
            case "SLIDER_2X4":
            case "SLIDER_2X6":
                // A null slider depth throws here, before any slider plate is built.
                var slider = geometry.SliderDepthInches ??
                    throw new CommonTrussCalculationException("The Quad Fink slider plate geometry is incomplete.");
                var heelPlateWidth = geometry.HeelType == "SLIDER_2X4" ? 6.0 : 7.0;
                // Lifts the heel plate centre by 1.5·tan(phi) above half the bottom chord height.
                var heelPlateCenterZ = bottom / 2.0 + 1.5 * Math.Tan(phi);
                // The slider ends a tenth of the way along the span, for example at 24 on a 240
                // span.
                var sliderEndX = span / 10.0;
                // Steps from the top chord line at that X, tan(phi)·(endX − scarf) + bottom, by
                // the slider depth along the slope's normal (−sin, cos).
                var sliderCornerX = sliderEndX - slider * Math.Sin(phi);
                var sliderCornerZ = Math.Tan(phi) * (sliderEndX - scarf) + bottom + slider * Math.Cos(phi);
                // Moves 2 back down the slope from the corner, half the plate's 4 width.
                var sliderPlateCenterX = sliderCornerX - 2.0 * Math.Cos(phi);
                var sliderPlateCenterZ = sliderCornerZ - 2.0 * Math.Sin(phi);
                // A quarter-turn rotation stands these heel plates on end.
                plates.Add(Plate("PLHL", scarf / 2.0, heelPlateCenterZ, heelPlateWidth, 3, 0.5 * Math.PI));
                plates.Add(Plate("PLHR", span - scarf / 2.0, heelPlateCenterZ, heelPlateWidth, 3, 0.5 * Math.PI));
                plates.Add(Plate("PL2", datums.X2, datums.Y2, 2, 4, -vertAngle));
                plates.Add(Plate("PL10", datums.X10, datums.Y2, 2, 4, vertAngle));
                plates.Add(Plate("PLSL", sliderPlateCenterX, sliderPlateCenterZ, 4, 3, -phi));
                plates.Add(Plate("PLSR", span - sliderPlateCenterX, sliderPlateCenterZ, 4, 3, phi));
                break;
            case "VERTICAL":
                plates.Add(Plate("PLHL", scarf, bottom, 5, 4, 0));
                plates.Add(Plate("PLHR", span - scarf, bottom, 5, 4, 0));
                // Top heel plates sit where a line of slope phi starting at height 0 at X 0 passes
                // half the scarf.
                plates.Add(Plate("PLHLT", scarf / 2.0, scarf / 2.0 * Math.Tan(phi), 4, 2, 0.5 * Math.PI));
                plates.Add(Plate("PLHRT", span - scarf / 2.0, scarf / 2.0 * Math.Tan(phi), 4, 2, 0.5 * Math.PI));
                // Vertical heels place PL2/PL10 on the W8 datum and tilt them with the chord angle
                // phi instead of vertAngle.
                plates.Add(Plate("PL2", datums.W8x3, datums.W8y3, 5, 4, -phi));
                plates.Add(Plate("PL10", span - datums.W8x3, datums.W8y3, 5, 4, phi));
                break;
            default:
                throw new CommonTrussCalculationException(
                    $"Unsupported Quad Fink heel type for metal plates: {geometry.HeelType}.");
        }

        plates.Add(Plate("PL6", datums.X6, geometry.PeakZInches, 4, 4, 0));
        // Top chord plates come in mirrored pairs that share a Z datum and flip the sign of phi.
        plates.Add(Plate("PL5", datums.X5, datums.Y5, 4, 4, -phi));
        plates.Add(Plate("PL7", datums.X7, datums.Y5, 4, 4, phi));
        plates.Add(Plate("PL4", datums.X4, datums.Y4, 4, 4, -phi));
        plates.Add(Plate("PL8", datums.X8, datums.Y4, 4, 4, phi));
        plates.Add(Plate("PL3", datums.X3, datums.Y3, 4, 4, -phi));
        plates.Add(Plate("PL9", datums.X9, datums.Y3, 4, 4, phi));
        // Bottom chord plates all sit at the chord's top height with no rotation.
        plates.Add(Plate("PL12", datums.X12, bottom, 4, 4, 0));
        plates.Add(Plate("PL13", datums.X13, bottom, 4, 4, 0));
        plates.Add(Plate("PL14", datums.X14, bottom, 4, 4, 0));
        plates.Add(Plate("PL15", datums.X15, bottom, 4, 4, 0));
        plates.Add(Plate("PL16", datums.X16, bottom, 4, 4, 0));
        plates.Add(Plate("PL17", datums.X17, bottom, 4, 4, 0));
        plates.Add(Plate("PL18", datums.X18, bottom, 4, 4, 0));
        plates.Add(Plate("PL19", datums.X19, bottom, 4, 4, 0));
        // Heel-specific plates come first in the list, followed by the shared plates in the order
        // added.
        return plates;
    }

    private static CommonTrussMetalPlateSpec Plate(
        string name,
        double centerX,
        double centerZ,
        double width,
        double height,
        double rotation)
    {
        // Catches NaN as well as infinity. If X19 equals X2 and Y2 equals the bottom chord top,
        // vertAngle is Atan(0/0) = NaN and fails here.
        if (!double.IsFinite(centerX) || !double.IsFinite(centerZ) || !double.IsFinite(width) ||
            !double.IsFinite(height) || !double.IsFinite(rotation) || width <= 0 || height <= 0)
        {
            throw new CommonTrussCalculationException($"Quad Fink metal connector plate {name} is invalid.");
        }

        return new CommonTrussMetalPlateSpec(name, centerX, centerZ, width, height, rotation);
    }
}
