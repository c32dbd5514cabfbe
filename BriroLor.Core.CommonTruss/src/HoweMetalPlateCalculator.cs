/*
 * Builds the metal connector plates for a Howe geometry. Positions come from the geometry's
 * dimensions and from the datums that HoweCalculator.CalculateDatums derives from it. The
 * heel-type switch runs first, so an unknown heel type throws before any plate is made. After
 * that, one branch adds the heel and side-web plates for that heel type. Every type then gets the
 * same four plates: peak, two top-chord plates and the bottom-chord centre plate. Each spec passes
 * through Plate, which rejects non-finite values and non-positive sizes.
 */
namespace BriroLor.Core.CommonTruss;

public static class HoweMetalPlateCalculator
{
    public static IReadOnlyList<CommonTrussMetalPlateSpec> Calculate(HoweGeometry geometry)
    {
        ArgumentNullException.ThrowIfNull(geometry);

        var plates = new List<CommonTrussMetalPlateSpec>();
        var span = geometry.SpanInches;
        var scarf = geometry.ScarfTotalInches;
        var bottomTop = geometry.BottomChordTopInches;
        var peakX = geometry.PeakXInches;
        var peakZ = geometry.PeakZInches;
        var phi = geometry.PhiRadians;
        var halfWeb = geometry.WebDepthInches / 2;
        var datums = HoweCalculator.CalculateDatums(geometry);
        // The right side web mirrors the left datum across the span; for example, a span of 240
        // and an X2 of 60 put it at 180.
        var rightSideWebX = span - datums.X2;
        var leftSideWebX = datums.X2;

        // Checks the heel type up front. For WEDGE it picks the plate height: a heel of 5 inches
        // or less gets 4.0, and a taller heel, such as 6, gets 5.0. Slider types require
        // SliderDepthInches and throw without it.
        double? heelHeight = geometry.HeelType switch
        {
            "STANDARD" => null,
            "WEDGE" => geometry.HeelHeightInches <= 5 ? 4.0 : 5.0,
            "SLIDER_2X4" or "SLIDER_2X6" => geometry.SliderDepthInches ??
                throw new CommonTrussCalculationException("Howe slider plate geometry is incomplete."),
            "VERTICAL" => null,
            _ => throw new CommonTrussCalculationException(
                $"Unsupported Howe heel type for metal plates: {geometry.HeelType}.")
        };

        if (geometry.HeelType == "STANDARD")
        {
            // Standard heel plates sit half the scarf in from each end, halfway up the bottom
            // chord, unrotated.
            plates.Add(Plate("PL1", scarf / 2, bottomTop / 2, 5.0, 3.0, 0));
            plates.Add(Plate("PL5", span - scarf / 2, bottomTop / 2, 5.0, 3.0, 0));
            // A rotation of π/2 radians turns the plate a quarter turn at the side-web joint.
            plates.Add(Plate("PL6", rightSideWebX, bottomTop, 4.0, 2.0, Math.PI / 2));
            plates.Add(Plate("PL8", leftSideWebX, bottomTop, 4.0, 2.0, Math.PI / 2));
        }
        else if (geometry.HeelType is "WEDGE")
        {
            // The switch always gives WEDGE a non-null height, so .Value does not throw here.
            var height = heelHeight!.Value;
            plates.Add(Plate("PLHL", scarf / 2, bottomTop, 4.0, height, 0));
            plates.Add(Plate("PLHR", span - scarf / 2, bottomTop, 4.0, height, 0));
            plates.Add(Plate("PL6", rightSideWebX, bottomTop, 4.0, 2.0, Math.PI / 2));
            plates.Add(Plate("PL8", leftSideWebX, bottomTop, 4.0, 2.0, Math.PI / 2));
        }
        else if (geometry.HeelType is "SLIDER_2X4" or "SLIDER_2X6")
        {
            var depth = geometry.SliderDepthInches ??
                throw new CommonTrussCalculationException("Howe slider plate geometry is incomplete.");
            // A 2X4 slider gets a 6-inch plate and a 2X6 gets a 7-inch plate.
            var width = geometry.HeelType == "SLIDER_2X4" ? 6.0 : 7.0;
            // Raises the heel plate centre by 1.5 × tan(phi); when tan(phi) is 0.5, that adds 0.75
            // above half the bottom-chord top.
            var slopedBottomY = bottomTop / 2 + 1.5 * Math.Tan(phi);
            // The slider datum is one-eighth of the span; a 240-inch span puts it at 30.
            var sliderDatumX = span / 8;
            var sliderBaseX = sliderDatumX - depth * Math.Sin(phi);
            // Takes the chord line's height at the datum, tan(phi) × (datum − scarf) + bottomTop,
            // and lifts it by the slider depth's vertical part, depth × cos(phi).
            var sliderZ = Math.Tan(phi) * (sliderDatumX - scarf) +
                          bottomTop + depth * Math.Cos(phi);
            // Steps back 2 inches along the slope from the slider base to reach the plate centre.
            var sliderLeftX = sliderBaseX - 2 * Math.Cos(phi);
            var sliderLeftZ = sliderZ - 2 * Math.Sin(phi);

            plates.Add(Plate("PLHL", scarf / 2, slopedBottomY, width, 3.0, Math.PI / 2));
            plates.Add(Plate("PLHR", span - scarf / 2, slopedBottomY, width, 3.0, Math.PI / 2));
            plates.Add(Plate("PL6", rightSideWebX, bottomTop, 4.0, 2.0, Math.PI / 2));
            plates.Add(Plate("PL8", leftSideWebX, bottomTop, 4.0, 2.0, Math.PI / 2));
            plates.Add(Plate("PLSL", sliderLeftX, sliderLeftZ, 4.0, 3.0, -phi));
            // Mirrors the left slider plate across the span, with its rotation flipped to match
            // the opposite slope.
            plates.Add(Plate("PLSR", span - sliderLeftX, sliderLeftZ, 4.0, 3.0, phi));
        }
        else
        {
            // Only VERTICAL reaches this branch, because the switch throws for every other
            // unlisted type.
            var topPlateZ = Math.Tan(phi) * geometry.WebDepthInches;
            plates.Add(Plate("PLHL", scarf / 2, bottomTop, 4.0, 2.0, Math.PI / 2));
            plates.Add(Plate("PLHR", span - scarf / 2, bottomTop, 4.0, 2.0, Math.PI / 2));
            plates.Add(Plate("PLHLT", scarf, topPlateZ, 4.0, 3.0, -phi));
            plates.Add(Plate("PLHRT", span - scarf, topPlateZ, 4.0, 3.0, phi));
            // Offsets the bottom-chord plates by half the web depth, outward on each side, to the
            // heel-side face of each side web.
            plates.Add(Plate("PL6", rightSideWebX + halfWeb, bottomTop, 5.0, 3.0, 0));
            plates.Add(Plate("PL8", leftSideWebX - halfWeb, bottomTop, 5.0, 3.0, 0));
        }

        // These four plates are added for every heel type; PL2 and PL4 share a height and take
        // opposite slope rotations.
        plates.Add(Plate("PL3", peakX, peakZ, 4.0, 4.0, 0));
        plates.Add(Plate("PL2", datums.Swx2, datums.Swy3, 5.0, 3.0, -phi));
        plates.Add(Plate("PL4", datums.Swx2r, datums.Swy3, 5.0, 3.0, phi));
        plates.Add(Plate("PL7", peakX, bottomTop, 8.0, 4.0, 0));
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
        // A zero or negative size, or a non-finite value, fails with the plate's name in the
        // message.
        if (!double.IsFinite(centerX) ||
            !double.IsFinite(centerZ) ||
            !double.IsFinite(width) ||
            !double.IsFinite(height) ||
            !double.IsFinite(rotation) ||
            width <= 0 ||
            height <= 0)
        {
            throw new CommonTrussCalculationException(
                $"Howe metal connector plate {name} is invalid.");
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
