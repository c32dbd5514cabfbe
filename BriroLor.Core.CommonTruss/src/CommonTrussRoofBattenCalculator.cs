/*
 * Builds Type A roof-batten solids for both roof slopes of a Common/Fink truss run. Calculate
 * validates the inputs against the truss parameters and the shared array plan, then stacks the
 * support offsets: sheathing thickness, then counter height, then batten height. It calls
 * AppendSide once for LEFT and once for RIGHT, and the results go into one solids list in that
 * order. Each side emits an eave batten, evenly spaced regular battens from RegularMainDistances,
 * an optional peak batten, and optional counter battens placed in Y by CounterCenters. Every
 * cross-section profile passes through NormalizeProfile, so its points run counter-clockwise in
 * the X-Z plane.
 */
namespace BriroLor.Core.CommonTruss;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Calculates Common/Fink Type A roof battens and their aligned end/central counter supports.
/// </summary>
public static class CommonTrussRoofBattenCalculator
{
    /// <summary>
    /// Tolerance used for input-matching checks, degenerate lengths and areas, and the loop that
    /// stops adding regular battens.
    /// </summary>
    private const double Epsilon = 1.0e-9;

    /// <summary>
    /// Builds roof-batten solids for both roof slopes.
    /// </summary>
    /// <param name="parameters">Validated Common truss parameters.</param>
    /// <param name="arrayPlan">The same Y plan used by the roof sheathing.</param>
    /// <param name="roofEnvelope">The roof envelope the battens are placed on.</param>
    /// <param name="options">Roof-batten source and distribution values.</param>
    /// <param name="sheathingOptions">Roof-sheathing options; sheathing is optional in batten-only mode.</param>
    /// <returns>The main, peak-adjacent, and counter batten prism profiles.</returns>
    public static CommonTrussRoofBattenPlan Calculate(
        CommonTrussParameters parameters,
        CommonTrussArrayPlan arrayPlan,
        CommonTrussRoofEnvelopeResult roofEnvelope,
        CommonTrussRoofBattenOptions options,
        CommonTrussRoofSheathingOptions sheathingOptions)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(arrayPlan);
        ArgumentNullException.ThrowIfNull(roofEnvelope);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(sheathingOptions);
        CommonTrussTypeGuard.RequireSupported(parameters, "Common roof-batten calculator");

        // A disabled plan carries no solids and zero sizes. It still reports the sheathing
        // thickness as the covering support, so the roof covering can rest on bare sheathing; this
        // path skips the checks below.
        if (!options.Enabled)
        {
            return new CommonTrussRoofBattenPlan
            {
                AdvancedEnabled = options.AdvancedEnabled,
                Enabled = false,
                BattenType = options.BattenType,
                CounterEnabled = false,
                PeakRequested = false,
                PeakEffective = false,
                PeakToEave = false,
                BattenHeightInches = 0.0,
                BattenWidthInches = 0.0,
                BattenSpacingInches = 0.0,
                CounterHeightInches = 0.0,
                CounterWidthInches = 0.0,
                CoveringSupportOffsetInches = sheathingOptions.RoofSheathingEnabled
                    ? sheathingOptions.ThicknessInches
                    : 0.0,
                Solids = Array.Empty<CommonTrussRoofBattenSolidSpec>(),
            };
        }

        // These checks only run when battens are enabled. The array plan must describe the same
        // ply and building length as the parameters (within Epsilon), so counter positions line up
        // with the trusses.
        ValidatePositive(parameters.PlyThicknessInches, nameof(CommonTrussParameters.PlyThicknessInches));
        ValidatePositive(arrayPlan.ArrayLengthInches, nameof(CommonTrussArrayPlan.ArrayLengthInches));
        ValidatePositive(arrayPlan.SpacingInches, nameof(CommonTrussArrayPlan.SpacingInches));
        if (Math.Abs(parameters.PlyThicknessInches - arrayPlan.PlyInches) > Epsilon)
        {
            throw new CommonTrussCalculationException(
                "The roof-batten array plan ply does not match Common Truss parameters.");
        }

        if (Math.Abs(parameters.BuildingLengthInches - arrayPlan.ArrayLengthInches) > Epsilon)
        {
            throw new CommonTrussCalculationException(
                "The roof-batten array plan building length does not match Common Truss parameters.");
        }

        // The type match ignores case, and the returned plan always states "Type A".
        if (!string.Equals(options.BattenType, "Type A", StringComparison.OrdinalIgnoreCase))
        {
            throw new CommonTrussCalculationException(
                "Only Type A Common/Fink roof battens are supported.");
        }

        // With sheathing off, the battens sit directly on the effective roof edge at offset zero.
        double sheathingOffset = sheathingOptions.RoofSheathingEnabled
            ? sheathingOptions.ThicknessInches
            : 0.0;
        if (sheathingOffset < 0.0 || !double.IsFinite(sheathingOffset))
        {
            throw new CommonTrussCalculationException(
                "Roof sheathing support offset is invalid for roof battens.");
        }

        // Offsets build up outward from the roof edge. For example, sheathing 0.5, counters 0.75
        // and battens 1.5 give main battens resting at 1.25 and the covering resting at 2.75. The
        // counter height counts only when counters are enabled.
        double counterHeight = options.CounterEnabled ? options.CounterHeightInches : 0.0;
        double mainSupportOffset = sheathingOffset + counterHeight;
        double coveringSupportOffset = mainSupportOffset + options.BattenHeightInches;
        // Main battens run the full front-to-back covering extent, so that extent must be finite
        // and longer than Epsilon.
        double yMin = roofEnvelope.RoofCoveringFrontYInches;
        double yMax = roofEnvelope.RoofCoveringBackYInches;
        if (!double.IsFinite(yMin) || !double.IsFinite(yMax) || yMax - yMin <= Epsilon)
        {
            throw new CommonTrussCalculationException(
                "Roof battens have no valid building-direction extent.");
        }

        // cosPhi is a divisor when the ridge points are raised in AppendSide, so it must be
        // non-zero.
        double phi = roofEnvelope.PhiRadians;
        double cosPhi = roofEnvelope.CosPhi;
        if (!double.IsFinite(phi) || !double.IsFinite(cosPhi) || Math.Abs(cosPhi) <= Epsilon)
        {
            throw new CommonTrussCalculationException(
                "The selected roof pitch cannot produce valid roof battens.");
        }

        var solids = new List<CommonTrussRoofBattenSolidSpec>();
        // Left then right: the solids list keeps this side order, and within each side the order
        // is eave, regular, peak, then counters.
        AppendSide(
            solids,
            "LEFT",
            roofEnvelope.LeftEffectiveRoofEdge,
            roofEnvelope.LeftRoofTangent,
            roofEnvelope.LeftOutwardNormal,
            roofEnvelope.UpperRoofRidge,
            yMin,
            yMax,
            arrayPlan,
            options,
            sheathingOffset,
            mainSupportOffset,
            phi,
            cosPhi);
        AppendSide(
            solids,
            "RIGHT",
            roofEnvelope.RightEffectiveRoofEdge,
            roofEnvelope.RightRoofTangent,
            roofEnvelope.RightOutwardNormal,
            roofEnvelope.UpperRoofRidge,
            yMin,
            yMax,
            arrayPlan,
            options,
            sheathingOffset,
            mainSupportOffset,
            phi,
            cosPhi);

        return new CommonTrussRoofBattenPlan
        {
            AdvancedEnabled = options.AdvancedEnabled,
            Enabled = true,
            BattenType = "Type A",
            CounterEnabled = options.CounterEnabled,
            PeakRequested = options.PeakRequested,
            PeakEffective = options.PeakEffective,
            PeakToEave = options.PeakToEave,
            BattenHeightInches = options.BattenHeightInches,
            BattenWidthInches = options.BattenWidthInches,
            BattenSpacingInches = options.BattenSpacingInches,
            CounterHeightInches = options.CounterHeightInches,
            CounterWidthInches = options.CounterWidthInches,
            CoveringSupportOffsetInches = coveringSupportOffset,
            Solids = solids,
        };
    }

    /// <summary>
    /// Builds one slope's solids. The eave supports are offset along the outward normal. The ridge
    /// supports stay on the ridge's X and move only vertically, so both slopes' offset surfaces
    /// still meet on the center line.
    /// </summary>
    private static void AppendSide(
        List<CommonTrussRoofBattenSolidSpec> solids,
        string side,
        CommonTrussPoint2 effectiveEave,
        CommonTrussRoofVector2 tangent,
        CommonTrussRoofVector2 normal,
        CommonTrussPoint2 upperRidge,
        double yMin,
        double yMax,
        CommonTrussArrayPlan arrayPlan,
        CommonTrussRoofBattenOptions options,
        double sheathingOffset,
        double mainSupportOffset,
        double phi,
        double cosPhi)
    {
        // The lower (sheathing-top) line carries the counter battens, and the main line sits above
        // the counters.
        var lowerEave = Add(effectiveEave, normal, sheathingOffset);
        // A perpendicular offset t of a line pitched at phi cuts a vertical line t / cos(phi)
        // higher. For example, t = 1 with cos(phi) = 0.8 raises the ridge point by 1.25.
        var lowerRidge = new CommonTrussPoint2(
            upperRidge.X,
            upperRidge.Z + sheathingOffset / cosPhi);
        var mainEave = Add(effectiveEave, normal, mainSupportOffset);
        var mainRidge = new CommonTrussPoint2(
            upperRidge.X,
            upperRidge.Z + mainSupportOffset / cosPhi);
        // Main-support slope length from eave to ridge. All batten stations are measured along it.
        double slopeRun = Distance(mainEave, mainRidge);
        // The negated comparison also rejects NaN, which fails every comparison.
        if (!(slopeRun > Epsilon) || !double.IsFinite(slopeRun))
        {
            throw new CommonTrussCalculationException(
                $"{side} roof has no valid batten slope run.");
        }

        // The distances are measured from the eave batten's lower edge, because MainProfile adds
        // the eave offset to each one.
        IReadOnlyList<double> distances = RegularMainDistances(
            slopeRun,
            options.BattenWidthInches,
            options.BattenSpacingInches,
            options.EaveOffsetInches,
            options.PeakOffsetInches,
            options.PeakEffective,
            options.PeakToEave);
        // The eave batten is placed at the eave offset and gets station index 0.
        solids.Add(
            MainSpec(
                $"ROOF_BATTEN_{side}_EAVE",
                side,
                "EAVE",
                0,
                MainProfile(
                    mainEave,
                    mainRidge,
                    tangent,
                    normal,
                    options.BattenWidthInches,
                    options.BattenHeightInches,
                    options.EaveOffsetInches,
                    null,
                    null),
                yMin,
                yMax));

        // Regular battens are numbered from 1 with three digits, giving names such as
        // ROOF_BATTEN_LEFT_001.
        for (int number = 0; number < distances.Count; number++)
        {
            solids.Add(
                MainSpec(
                    $"ROOF_BATTEN_{side}_{number + 1:000}",
                    side,
                    "REGULAR",
                    number + 1,
                    MainProfile(
                        mainEave,
                        mainRidge,
                        tangent,
                        normal,
                        options.BattenWidthInches,
                        options.BattenHeightInches,
                        options.EaveOffsetInches,
                        distances[number],
                        null),
                    yMin,
                    yMax));
        }

        // The peak batten is anchored from the ridge downward, not from the eave, so its position
        // does not depend on the regular spacing.
        if (options.PeakEffective)
        {
            solids.Add(
                MainSpec(
                    $"ROOF_BATTEN_{side}_PEAK",
                    side,
                    "PEAK",
                    0,
                    MainProfile(
                        mainEave,
                        mainRidge,
                        tangent,
                        normal,
                        options.BattenWidthInches,
                        options.BattenHeightInches,
                        options.EaveOffsetInches,
                        null,
                        options.PeakOffsetInches),
                    yMin,
                    yMax));
        }

        if (!options.CounterEnabled)
        {
            return;
        }

        // One profile, running from the lower eave to the lower ridge, is shared by every counter
        // batten on this side. Only their Y ranges differ.
        IReadOnlyList<CommonTrussPoint2> counterProfile = CounterProfile(
            lowerEave,
            lowerRidge,
            normal,
            options.CounterHeightInches);

        // The counter grain follows the slope in X-Z: phi on the left and pi minus phi on the
        // right, mirroring the direction.
        double xzAngle = side == "LEFT" ? phi : Math.PI - phi;
        foreach (CounterCenter center in CounterCenters(arrayPlan, options))
        {
            // Truss counters get their station number in the name, for example TRUSS_003, while
            // rake and gable counters use the location text.
            string locationName = center.Location == "TRUSS"
                ? $"TRUSS_{center.StationIndex:000}"
                : center.Location;
            // Each counter spans its counter width centered on the station's Y, unlike main
            // battens, which span the full covering extent.
            solids.Add(
                new CommonTrussRoofBattenSolidSpec
                {
                    Name = $"COUNTER_BATTEN_{side}_{locationName}",
                    Kind = "COUNTER",
                    Side = side,
                    Location = center.Location,
                    StationIndex = center.StationIndex,
                    Profile = counterProfile,
                    YMinInches = center.CenterInches - options.CounterWidthInches * 0.5,
                    YMaxInches = center.CenterInches + options.CounterWidthInches * 0.5,
                    GrainMode = "XZ",
                    GrainAngleRadians = xzAngle,
                });
        }
    }

    /// <summary>
    /// Main battens always use Y grain at angle 0 and run from yMin to yMax.
    /// </summary>
    private static CommonTrussRoofBattenSolidSpec MainSpec(
        string name,
        string side,
        string location,
        int stationIndex,
        IReadOnlyList<CommonTrussPoint2> profile,
        double yMin,
        double yMax)
        => new()
        {
            Name = name,
            Kind = "MAIN",
            Side = side,
            Location = location,
            StationIndex = stationIndex,
            Profile = profile,
            YMinInches = yMin,
            YMaxInches = yMax,
            GrainMode = "Y",
            GrainAngleRadians = 0.0,
        };

    /// <summary>
    /// Builds a rectangle in X-Z: an edge of batten width lying on the support line, pushed outward
    /// by the batten height along the normal. The tangent points from eave to ridge.
    /// </summary>
    private static IReadOnlyList<CommonTrussPoint2> MainProfile(
        CommonTrussPoint2 eaveSupport,
        CommonTrussPoint2 ridgeSupport,
        CommonTrussRoofVector2 tangent,
        CommonTrussRoofVector2 normal,
        double width,
        double height,
        double eaveOffset,
        double? stationDistance,
        double? peakOffset)
    {
        CommonTrussPoint2 inclinedRight;
        CommonTrussPoint2 inclinedLeft;
        // With a peak offset, the up-slope edge sits that far below the ridge support and the
        // batten extends width further down-slope.
        if (peakOffset is double offset)
        {
            inclinedRight = Add(ridgeSupport, tangent, -offset);
            inclinedLeft = Add(inclinedRight, tangent, -width);
        }
        else
        {
            // Eave battens pass no station, so they sit at the eave offset alone. Regular battens
            // add their station distance to it.
            double distance = eaveOffset + stationDistance.GetValueOrDefault();
            inclinedLeft = Add(eaveSupport, tangent, distance);
            inclinedRight = Add(inclinedLeft, tangent, width);
        }

        var topRight = Add(inclinedRight, normal, height);
        var topLeft = Add(inclinedLeft, normal, height);
        // Corner order follows the slope side; NormalizeProfile fixes the winding.
        return NormalizeProfile([inclinedLeft, inclinedRight, topRight, topLeft]);
    }

    /// <summary>
    /// The counter batten covers the whole lower support line from eave to ridge, at the counter
    /// height.
    /// </summary>
    private static IReadOnlyList<CommonTrussPoint2> CounterProfile(
        CommonTrussPoint2 lowerEave,
        CommonTrussPoint2 lowerRidge,
        CommonTrussRoofVector2 normal,
        double height)
    {
        var upperEave = Add(lowerEave, normal, height);
        var upperRidge = Add(lowerRidge, normal, height);
        return NormalizeProfile([lowerEave, lowerRidge, upperRidge, upperEave]);
    }

    /// <summary>
    /// Returns the distances of the regular battens from the eave batten, spaced at the nominal
    /// spacing, or at an evened-out spacing when peakToEave is set.
    /// </summary>
    private static IReadOnlyList<double> RegularMainDistances(
        double slopeRun,
        double width,
        double spacing,
        double eaveOffset,
        double peakOffset,
        bool peakEnabled,
        bool peakToEave)
    {
        double actualSpacing = spacing;
        if (peakToEave)
        {
            // With peakToEave, the run between the eave batten's lower edge and the peak batten's
            // lower edge is split evenly. For example, a run of 100, width 1.5, eave offset 2 and
            // peak offset 3 gives 93.5 available; spacing 24 gives floor(3.9) + 1 = 4 intervals of
            // 23.375.
            double available = slopeRun - width - eaveOffset - peakOffset;
            if (!(available > Epsilon))
            {
                throw new CommonTrussCalculationException(
                    "Peak-to-eave batten spacing has no usable roof run.");
            }

            // Adding one interval rounds up the count, so the actual spacing is never larger than
            // the requested spacing.
            int intervals = (int)Math.Floor(available / spacing) + 1;
            if (intervals < 1)
            {
                intervals = 1;
            }

            actualSpacing = available / intervals;
        }

        // Remaining run beyond the eave offset, minus the peak offset when a peak batten exists.
        double lastNominal = slopeRun - eaveOffset - (peakEnabled ? peakOffset : 0.0);
        // A batten at k times the spacing is kept only while the run left beyond it exceeds the
        // reserved width: one batten width, or two with a peak. In the example above, 95 minus
        // 23.375k stays above 3 for k = 1 to 3, giving 23.375, 46.75 and 70.125. The fourth
        // station, at 93.5, would meet the peak batten's lower edge, so it is left out.
        double threshold = actualSpacing + width * (peakEnabled ? 2.0 : 1.0);
        var distances = new List<double>();
        double nominal = actualSpacing;
        while (lastNominal > threshold + Epsilon)
        {
            distances.Add(nominal);
            nominal += actualSpacing;
            lastNominal -= actualSpacing;
        }

        return distances;
    }

    /// <summary>
    /// Lists counter-batten Y centers: one per truss station, then rake and gable counters chosen
    /// by the raw gable overhangs.
    /// </summary>
    private static IReadOnlyList<CounterCenter> CounterCenters(
        CommonTrussArrayPlan arrayPlan,
        CommonTrussRoofBattenOptions options)
    {
        // Only gable modes "ON" and "FRONT" keep every truss station. Any other mode drops two,
        // with a floor of zero.
        bool frontGable = arrayPlan.GableMode is "ON"
            or "FRONT";
        int trussCount = frontGable
            ? arrayPlan.TrussCount
            : Math.Max(0, arrayPlan.TrussCount - 2);
        // The extra capacity covers the most non-truss centers added below, which is four.
        var centers = new List<CounterCenter>(trussCount + 4);
        for (int station = 1; station <= trussCount; station++)
        {
            // Station k is centered at k times the spacing, minus one ply. For example, spacing 24
            // and ply 1.5 put station 1 at 22.5 and station 2 at 46.5.
            double trussY = station * arrayPlan.SpacingInches;
            centers.Add(
                new CounterCenter(
                    "TRUSS",
                    station,
                    trussY - arrayPlan.PlyInches));
        }

        double frontOverhang = options.RawFrontGableOverhangInches;
        double backOverhang = options.RawBackGableOverhangInches;
        // Rake counters are added only when both raw overhangs are positive. With either one zero
        // or negative, only the two gable counters are added.
        if (frontOverhang > 0.0 && backOverhang > 0.0)
        {
            // The front rake counter's outer face lands at the front overhang plus the rake board
            // width plus one ply in front of Y = 0. Half the counter width moves the center
            // inward.
            double rakeWidth = options.RawRakeBoardWidthInches;
            centers.Add(
                new CounterCenter(
                    "RAKE_FRONT",
                    0,
                    -frontOverhang - rakeWidth - arrayPlan.PlyInches
                        + options.CounterWidthInches * 0.5));
            // Mode "FRONT" skips the back rake counter, but both gable counters are still added.
            if (arrayPlan.GableMode != "FRONT")
            {
                centers.Add(
                    new CounterCenter(
                        "RAKE_BACK",
                        0,
                        arrayPlan.ArrayLengthInches + backOverhang + rakeWidth
                            - arrayPlan.PlyInches
                            - options.CounterWidthInches * 0.5));
            }

            // With overhangs, the gable counters are centered on ply-based positions and do not
            // use the counter width.
            centers.Add(
                new CounterCenter(
                    "GABLE_FRONT",
                    0,
                    -arrayPlan.PlyInches * 0.5));
            centers.Add(
                new CounterCenter(
                    "GABLE_BACK",
                    0,
                    arrayPlan.ArrayLengthInches - arrayPlan.PlyInches * 1.5));
        }
        else
        {
            // Without overhangs, each gable counter's outer face sits one ply outside the array
            // ends, and half the counter width moves the center inward.
            centers.Add(
                new CounterCenter(
                    "GABLE_FRONT",
                    0,
                    -arrayPlan.PlyInches + options.CounterWidthInches * 0.5));
            centers.Add(
                new CounterCenter(
                    "GABLE_BACK",
                    0,
                    arrayPlan.ArrayLengthInches - arrayPlan.PlyInches
                        - options.CounterWidthInches * 0.5));
        }

        return centers;
    }

    /// <summary>
    /// Returns a copy of the polygon with counter-clockwise (positive-area) winding in X-Z,
    /// reversing it if needed. It rejects fewer than three points, and zero or non-finite area,
    /// with a calculation exception.
    /// </summary>
    private static IReadOnlyList<CommonTrussPoint2> NormalizeProfile(
        IReadOnlyList<CommonTrussPoint2> profile)
    {
        if (profile.Count < 3)
        {
            throw new CommonTrussCalculationException("Roof batten produced an invalid profile.");
        }

        double signedArea = SignedArea(profile);
        if (!double.IsFinite(signedArea) || Math.Abs(signedArea) <= Epsilon)
        {
            throw new CommonTrussCalculationException(
                "Roof batten produced a degenerate profile.");
        }

        return signedArea > 0.0 ? profile.ToArray() : profile.Reverse().ToArray();
    }

    /// <summary>
    /// Shoelace formula over the closed polygon; the modulo joins the last point back to the first.
    /// For example, a unit square listed (0,0), (1,0), (1,1), (0,1) gives +1.
    /// </summary>
    private static double SignedArea(IReadOnlyList<CommonTrussPoint2> profile)
    {
        double area = 0.0;
        for (int index = 0; index < profile.Count; index++)
        {
            var first = profile[index];
            var second = profile[(index + 1) % profile.Count];
            area += first.X * second.Z - second.X * first.Z;
        }

        return area * 0.5;
    }

    /// <summary>
    /// Moves a point by scale times the vector. Callers use a negative scale to move against the
    /// tangent.
    /// </summary>
    private static CommonTrussPoint2 Add(
        CommonTrussPoint2 point,
        CommonTrussRoofVector2 vector,
        double scale)
        => new(point.X + vector.X * scale, point.Z + vector.Z * scale);

    private static double Distance(CommonTrussPoint2 a, CommonTrussPoint2 b)
        => Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Z - a.Z) * (b.Z - a.Z));

    /// <summary>
    /// Rejects NaN, infinities, zero and negative values.
    /// </summary>
    private static void ValidatePositive(double value, string label)
    {
        if (!double.IsFinite(value) || value <= 0.0)
        {
            throw new CommonTrussCalculationException(
                $"{label} must be a finite value greater than zero.");
        }
    }

    /// <summary>
    /// A counter-batten center along Y. StationIndex is the truss station number, and 0 for rake
    /// and gable counters.
    /// </summary>
    private sealed record CounterCenter(
        string Location,
        int StationIndex,
        double CenterInches);
}
