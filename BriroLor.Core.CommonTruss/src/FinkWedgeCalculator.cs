/*
 * Computes the geometry of a Fink truss with a wedge raised heel. It validates the parameters,
 * asks CommonTrussHeelResolver for the heel plan and rejects anything but a WEDGE heel, then
 * derives scarf lengths, panel lengths, joint coordinates and web angles from span and pitch. Each
 * member is built as an outline through Profile, which merges repeated points and rejects outlines
 * with fewer than three points or no area. Any failed check throws
 * CommonTrussCalculationException. The x axis runs along the span from the left end, and z is zero
 * where the top-chord underside line crosses x = 0, which is butt-cut inches above the
 * bottom-chord underside.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BriroLor.Core.CommonTruss
{
    public static class FinkWedgeCalculator
    {
        /// <summary>
        /// One tolerance serves four checks: point coincidence, zero polygon area, near-zero
        /// denominators and a slightly negative bottom-chord scarf.
        /// </summary>
        private const double Epsilon = 1e-9;
        /// <summary>
        /// The bearing width is fixed and not taken from parameters. It only reduces ScarfTotal to
        /// ScarfAdjusted and does not move any member point.
        /// </summary>
        private const double StandardBearingInches = 3.5;
        /// <summary>
        /// The panel counts divide the clear length between the two scarfs into four top-chord
        /// panels and three bottom-chord panels.
        /// </summary>
        private const int TopChordPanelCount = 4;
        private const int BottomChordPanelCount = 3;

        /// <summary>
        /// This public entry point only adds the case-insensitive TrussType = Fink check before
        /// running the shared solve.
        /// </summary>
        public static FinkWedgeGeometry Calculate(CommonTrussParameters parameters)
        {
            ArgumentNullException.ThrowIfNull(parameters);
            if (!string.Equals(parameters.TrussType, "Fink", StringComparison.OrdinalIgnoreCase))
                throw new CommonTrussCalculationException("The wedge Fink solver requires Truss Type = Fink.");

            return CalculateSharedGeometry(parameters);
        }

        /// <summary>
        /// Being internal, this lets other code in the assembly reuse the wedge geometry without
        /// the truss-type check. It still enforces Raised Heel = YES, positive finite sizes and
        /// non-negative overhangs.
        /// </summary>
        internal static FinkWedgeGeometry CalculateSharedGeometry(CommonTrussParameters parameters)
        {
            ArgumentNullException.ThrowIfNull(parameters);
            if (!string.Equals(parameters.RaisedHeel, "YES", StringComparison.OrdinalIgnoreCase))
                throw new CommonTrussCalculationException("The wedge Fink solver requires Raised Heel = YES.");

            ValidatePositive(parameters.SpanInches, nameof(parameters.SpanInches));
            ValidatePositive(parameters.PitchX12, nameof(parameters.PitchX12));
            ValidateNonNegative(parameters.OverhangLeftInches, nameof(parameters.OverhangLeftInches));
            ValidateNonNegative(parameters.OverhangRightInches, nameof(parameters.OverhangRightInches));
            ValidatePositive(parameters.TopChordDepthInches, nameof(parameters.TopChordDepthInches));
            ValidatePositive(parameters.BottomChordDepthInches, nameof(parameters.BottomChordDepthInches));
            ValidatePositive(parameters.WebDepthInches, nameof(parameters.WebDepthInches));
            ValidatePositive(parameters.PlyThicknessInches, nameof(parameters.PlyThicknessInches));

            // The heel resolver picks the heel type from the parameters, and only a WEDGE plan
            // with a resolved wedge depth can proceed.
            CommonTrussHeelPlan heel = CommonTrussHeelResolver.Resolve(parameters);
            if (!string.Equals(heel.HeelType, "WEDGE", StringComparison.Ordinal))
            {
                throw new CommonTrussCalculationException(
                    $"The WEDGE Fink solver supports the WEDGE raised-heel configuration only; the entered heel height selects {heel.HeelType}.");
            }

            if (heel.WedgeDepthInches is not double wedgeDepth)
                throw new CommonTrussCalculationException("The WEDGE member depth could not be resolved.");

            double span = parameters.SpanInches;
            double pitchX12 = parameters.PitchX12;
            double overhangLeft = parameters.OverhangLeftInches;
            double overhangRight = parameters.OverhangRightInches;
            double topDepth = parameters.TopChordDepthInches;
            double bottomDepth = parameters.BottomChordDepthInches;
            double webDepth = parameters.WebDepthInches;
            double buttInches = heel.ButtCutInches;
            double bearing = StandardBearingInches;

            double phi = Math.Atan(pitchX12 / 12.0);
            double slope = pitchX12 / 12.0;
            double cosPhi = Math.Cos(phi);
            double sinPhi = Math.Sin(phi);

            // This is the horizontal run over which the top-chord underside rises by the wedge
            // depth. Example: pitch 6 gives slope 0.5, so a 3.5 in wedge gives wedgeMove = 7.
            double wedgeMove = wedgeDepth / slope;
            // This is the horizontal run over which the top-chord underside climbs from the butt
            // cut to the bottom-chord top. Example: depth 3.5 and butt 2 at slope 0.5 give 1.5 /
            // 0.5 = 3.
            double scarfBc = (bottomDepth - buttInches) / slope;
            if (scarfBc < -Epsilon)
                throw new CommonTrussCalculationException("The wedge butt cut cannot exceed the bottom-chord depth.");
            // Values only slightly below zero from rounding are clamped to zero. The solve is
            // rejected only when the butt cut is deeper than the chord by more than Epsilon.
            scarfBc = Math.Max(0.0, scarfBc);
            double scarfTotal = scarfBc + wedgeMove;
            double scarfAdjusted = scarfTotal - bearing;
            // Continuing the example, scarfTotal = 3 + 7 = 10 and scarfAdjusted = 6.5. This check
            // keeps the clear length span - 2 * scarfTotal positive, so every panel length is
            // positive.
            if (2.0 * scarfTotal >= span)
                throw new CommonTrussCalculationException("The span is too short for the selected WEDGE heel geometry.");

            // With span 240 the clear length is 220, giving a 55 in top panel and a bottom panel
            // of about 73.33, so L12 = 65 and L17 is about 83.33. L17 is always larger than L12,
            // because a third of a positive length exceeds a quarter of it.
            double topChordPanel = (span - 2.0 * scarfTotal) / TopChordPanelCount;
            double bottomChordPanel = (span - 2.0 * scarfTotal) / BottomChordPanelCount;
            double l12 = topChordPanel + scarfTotal;
            double l17 = bottomChordPanel + scarfTotal;
            // Joint 2 lies on the top-chord underside at L12, joint 3 is the peak at mid-span, and
            // joint 7 sits on the bottom-chord top at L17. Joints 4 and 6 mirror 2 and 7 about x5
            // = span. In the example, y2 = 32.5, y3 = 60 and y7 = 1.5.
            double x2 = l12;
            double y2 = slope * x2;
            double x3 = span / 2.0;
            double y3 = slope * x3;
            double x7 = l17;
            double y7 = bottomDepth - buttInches;
            double x5 = span;
            double x4 = x5 - x2;
            double y4 = y2;
            double x6 = x5 - x7;
            double halfWeb = webDepth / 2.0;
            // This is the slope length per 12 in of run, so topDepth * hypotenuse / 12 equals
            // topDepth / cos(phi), the vertical thickness of the top chord. At pitch 6 it is about
            // 13.42, so a 3.5 in chord is about 3.91 in tall measured vertically.
            double hypotenuse = Math.Sqrt(pitchX12 * pitchX12 + 144.0);

            // The overhang tails extend the top-chord underside beyond each end of the span,
            // dropping below z = 0.
            double leftTailZ = -overhangLeft * slope;
            double peakTopZ = y3 + topDepth * hypotenuse / 12.0;
            double leftTailTopZ = leftTailZ + topDepth * hypotenuse / 12.0;
            double rightTailX = overhangRight + x5;
            double rightTailZ = -overhangRight * slope;
            double rightTailTopZ = rightTailZ + topDepth * hypotenuse / 12.0;

            // The central web runs from joint 7 up to the peak. Its half-depth becomes a vertical
            // shift of halfWeb / cos and a horizontal shift of halfWeb / sin, and its meeting with
            // the sloped top chord divides by sin(theta1 - phi). Each divisor is checked before it
            // is used.
            double theta1 = Math.Atan((y3 - y7) / (x3 - x7));
            double sin1 = Math.Sin(theta1);
            double cos1 = Math.Cos(theta1);
            double sin1MinusPhi = Math.Sin(theta1 - phi);
            EnsureDenominator(sin1, "central-web theta sine");
            EnsureDenominator(cos1, "central-web theta cosine");
            EnsureDenominator(sin1MinusPhi, "central-web top intersection");
            double centralPeakZ = y3 - halfWeb / cos1;
            double centralBottomX = x7 + halfWeb / sin1;
            double centralHeelZ = y7 + halfWeb / cos1;
            double centralTopX = x3 - cosPhi * halfWeb / sin1MinusPhi;
            double centralTopZ = y3 - sinPhi * halfWeb / sin1MinusPhi;
            double centralBottomXRight = x5 - centralBottomX;
            double centralTopXRight = x5 - centralTopX;

            // The side web runs from joint 7 up and back to joint 2, and its run is positive
            // because x7 > x2. The cosine of (pi/2 - theta2 - phi) equals sin(theta2 + phi), the
            // sine of the angle between this web and the top chord, and it places the web edges on
            // either side of joint 2.
            double theta2 = Math.Atan((y2 - y7) / (x7 - x2));
            double sin2 = Math.Sin(theta2);
            double cos2 = Math.Cos(theta2);
            double sideWebChordSin = Math.Cos(Math.PI / 2.0 - theta2 - phi);
            EnsureDenominator(sin2, "side-web theta sine");
            EnsureDenominator(cos2, "side-web theta cosine");
            EnsureDenominator(sideWebChordSin, "side-web top intersection");
            double sideBottomX = x7 - halfWeb / sin2;
            double sideTopLowX = x2 - cosPhi * halfWeb / sideWebChordSin;
            double sideTopLowZ = y2 - sinPhi * halfWeb / sideWebChordSin;
            double sideTopHighX = x2 + cosPhi * halfWeb / sideWebChordSin;
            double sideTopHighZ = y2 + sinPhi * halfWeb / sideWebChordSin;
            double sideHeelZ = y7 + halfWeb / cos2;
            double sideBottomXRight = x5 - sideBottomX;
            double sideTopLowXRight = x5 - sideTopLowX;
            double sideTopHighXRight = x5 - sideTopHighX;

            // The wedge stands on the bottom-chord top and rises by its depth, reaching the
            // top-chord underside at x = scarfTotal.
            double wedgeTopZ = y7 + wedgeDepth;

            // There are nine outlines. Each right-side member maps every left-side x to x5 - x and
            // negates the grain angle, while the bottom chord is a single symmetric piece. The
            // side webs lean opposite to the central webs, which is why SWL uses -theta2. When
            // scarfBc is zero, y7 is zero as well, so the BC points at x5 and x5 - scarfBc merge
            // and the final (0, 0) is dropped as a repeat of the first point.
            var members = new[]
            {
                Profile("BC", 0.0,
                    (0.0, 0.0), (0.0, -buttInches), (x5, -buttInches), (x5, 0.0), (x5 - scarfBc, y7), (scarfBc, y7)),
                Profile("TCL", phi,
                    (-overhangLeft, leftTailZ), (x3, y3), (x3, peakTopZ), (-overhangLeft, leftTailTopZ)),
                Profile("TCR", -phi,
                    (rightTailX, rightTailZ), (x3, y3), (x3, peakTopZ), (rightTailX, rightTailTopZ)),
                Profile("CWL", theta1,
                    (x3, y3), (x3, centralPeakZ), (centralBottomX, y7), (x7, y7), (x7, centralHeelZ), (centralTopX, centralTopZ)),
                Profile("CWR", -theta1,
                    (x3, y3), (x3, centralPeakZ), (centralBottomXRight, y7), (x6, y7), (x6, centralHeelZ), (centralTopXRight, centralTopZ)),
                Profile("SWL", -theta2,
                    (x7, y7), (sideBottomX, y7), (sideTopLowX, sideTopLowZ), (sideTopHighX, sideTopHighZ), (x7, sideHeelZ)),
                Profile("SWR", theta2,
                    (x6, y7), (sideBottomXRight, y7), (sideTopLowXRight, sideTopLowZ), (sideTopHighXRight, sideTopHighZ), (x6, sideHeelZ)),
                Profile("WDGL", 0.0,
                    (scarfBc, y7), (scarfTotal, y7), (scarfTotal, wedgeTopZ)),
                Profile("WDGR", 0.0,
                    (x5 - scarfBc, y7), (x5 - scarfTotal, y7), (x5 - scarfTotal, wedgeTopZ)),
            };

            // Only these values and the outlines are returned. Web edge and tail points exist only
            // inside the outlines.
            return new FinkWedgeGeometry
            {
                SpanInches = span,
                PitchX12 = pitchX12,
                PhiRadians = phi,
                BearingInches = bearing,
                TopChordPanelCount = TopChordPanelCount,
                BottomChordPanelCount = BottomChordPanelCount,
                ButtCutInches = buttInches,
                HeelHeightInches = heel.HeelHeightInches,
                WedgeDepthInches = wedgeDepth,
                ScarfBottomChordInches = scarfBc,
                ScarfWedgeInches = wedgeMove,
                ScarfTotalInches = scarfTotal,
                ScarfAdjustedInches = scarfAdjusted,
                TopChordPanelLengthInches = topChordPanel,
                BottomChordPanelLengthInches = bottomChordPanel,
                L12Inches = l12,
                L17Inches = l17,
                X2Inches = x2,
                Y2Inches = y2,
                X3Inches = x3,
                Y3Inches = y3,
                X4Inches = x4,
                Y4Inches = y4,
                X5Inches = x5,
                X6Inches = x6,
                X7Inches = x7,
                Y7Inches = y7,
                Theta1Radians = theta1,
                Theta2Radians = theta2,
                Hypotenuse12 = hypotenuse,
                NormalMembers = members,
            };
        }

        /// <summary>
        /// Turns raw (x, z) pairs into a member outline, keeping the given order. Consecutive
        /// points within Epsilon are merged and a closing point equal to the first is dropped, so
        /// callers may list vertices loosely.
        /// </summary>
        private static CommonTrussMemberProfile Profile(
            string name,
            double grainAngleRadians,
            params (double X, double Z)[] rawPoints)
        {
            var points = new List<CommonTrussPoint2>(rawPoints.Length);
            foreach ((double x, double z) in rawPoints)
            {
                var point = new CommonTrussPoint2(x, z);
                if (points.Count == 0 || !Close(points[^1], point)) points.Add(point);
            }

            if (points.Count > 1 && Close(points[0], points[^1])) points.RemoveAt(points.Count - 1);
            if (points.Count < 3)
                throw new CommonTrussCalculationException($"Fink member {name} has fewer than three profile points.");
            // The absolute area is tested, so either winding order passes, while collinear or
            // collapsed outlines are rejected.
            if (Math.Abs(PolygonArea(points)) <= Epsilon)
                throw new CommonTrussCalculationException($"Fink member {name} produced a degenerate profile.");
            return new CommonTrussMemberProfile(name, grainAngleRadians, points.ToArray());
        }

        private static bool Close(CommonTrussPoint2 a, CommonTrussPoint2 b) =>
            Math.Abs(a.X - b.X) <= Epsilon && Math.Abs(a.Z - b.Z) <= Epsilon;

        /// <summary>
        /// Uses the shoelace formula, with the modulo wrapping the last vertex back to the first.
        /// The sign follows winding and is positive for counter-clockwise order in x-z.
        /// </summary>
        private static double PolygonArea(IReadOnlyList<CommonTrussPoint2> points)
        {
            double sum = 0.0;
            for (int i = 0; i < points.Count; i++)
            {
                CommonTrussPoint2 a = points[i];
                CommonTrussPoint2 b = points[(i + 1) % points.Count];
                sum += a.X * b.Z - b.X * a.Z;
            }

            return sum * 0.5;
        }

        private static void ValidatePositive(double value, string name)
        {
            // The finiteness test also catches NaN, which would otherwise slip through, because
            // every comparison with NaN is false.
            if (!double.IsFinite(value) || value <= 0)
                throw new CommonTrussCalculationException($"{name} must be a finite value greater than zero.");
        }

        private static void ValidateNonNegative(double value, string name)
        {
            if (!double.IsFinite(value) || value < 0)
                throw new CommonTrussCalculationException($"{name} must be a finite value greater than or equal to zero.");
        }

        private static void EnsureDenominator(double value, string description)
        {
            // A near-zero or non-finite divisor would push web points toward infinity, so it stops
            // the solve instead.
            if (!double.IsFinite(value) || Math.Abs(value) <= Epsilon)
                throw new CommonTrussCalculationException($"The selected dimensions produce an invalid {description}.");
        }
    }
}
