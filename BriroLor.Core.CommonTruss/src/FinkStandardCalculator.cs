/*
 * Builds the corner points of every member of a standard-heel Fink truss from span, pitch,
 * overhangs and member depths, in inches, with x along the span and z vertical. The origin sits
 * where the lower line of the left top chord, z = tanPhi * x, crosses x = 0. Calculate checks the
 * truss type and passes to CalculateSharedGeometry, which rejects a raised heel, validates every
 * input, then derives the pitch angle, scarf length, panel lengths, key joints and web angles in
 * that order, since each step feeds the next. It turns these into seven member polygons, building
 * right-hand points by mirroring left-hand x values as span - x, and returns everything in a
 * FinkStandardGeometry.
 */
using System.Linq;

namespace BriroLor.Core.CommonTruss;

/// <summary>
/// Standard-heel Fink geometry. The left-side members are built first and the
/// right-side members mirror them about the span.
/// </summary>
public static class FinkStandardCalculator
{
    /// <summary>
    /// EnsureDenominator rejects any divisor whose magnitude is at or below this tolerance.
    /// </summary>
    private const double Epsilon = 0.000000001;
    private const double StandardButtCutInches = 0.25;
    private const double StandardBearingInches = 3.5;
    /// <summary>
    /// The span left after both scarfs is divided into four top-chord panels and three bottom-chord
    /// panels.
    /// </summary>
    private const int TopChordPanelCount = 4;
    private const int BottomChordPanelCount = 3;

    /// <summary>
    /// Accepts "Fink" in any letter case. A null argument throws ArgumentNullException, and any
    /// other truss type throws before any geometry is computed.
    /// </summary>
    public static FinkStandardGeometry Calculate(CommonTrussParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);

        if (!string.Equals(
            parameters.TrussType,
            "Fink",
            StringComparison.OrdinalIgnoreCase))
        {
            throw new CommonTrussCalculationException(
                "The standard Fink solver requires Truss Type = Fink.");
        }

        return CalculateSharedGeometry(parameters);
    }

    /// <summary>
    /// Skips the truss-type check, so internal callers can reuse the solver directly. Only
    /// RaisedHeel equal to "YES", in any case, is rejected; any other value, null included, passes.
    /// </summary>
    internal static FinkStandardGeometry CalculateSharedGeometry(
        CommonTrussParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);

        if (string.Equals(
            parameters.RaisedHeel,
            "YES",
            StringComparison.OrdinalIgnoreCase))
        {
            throw new CommonTrussCalculationException(
                "The standard Fink solver requires Raised Heel = NO.");
        }

        // Overhangs may be zero, while every other input must be strictly positive. NaN and
        // infinities fail both checks.
        ValidatePositive(parameters.SpanInches, nameof(CommonTrussParameters.SpanInches));
        ValidatePositive(parameters.PitchX12, nameof(CommonTrussParameters.PitchX12));
        ValidateNonNegative(
            parameters.OverhangLeftInches,
            nameof(CommonTrussParameters.OverhangLeftInches));
        ValidateNonNegative(
            parameters.OverhangRightInches,
            nameof(CommonTrussParameters.OverhangRightInches));
        ValidatePositive(
            parameters.TopChordDepthInches,
            nameof(CommonTrussParameters.TopChordDepthInches));
        ValidatePositive(
            parameters.BottomChordDepthInches,
            nameof(CommonTrussParameters.BottomChordDepthInches));
        ValidatePositive(
            parameters.WebDepthInches,
            nameof(CommonTrussParameters.WebDepthInches));
        ValidatePositive(
            parameters.PlyThicknessInches,
            nameof(CommonTrussParameters.PlyThicknessInches));

        double span = parameters.SpanInches;
        double pitchX12 = parameters.PitchX12;
        double overhangLeft = parameters.OverhangLeftInches;
        double overhangRight = parameters.OverhangRightInches;
        double topDepth = parameters.TopChordDepthInches;
        double bottomDepth = parameters.BottomChordDepthInches;
        double webDepth = parameters.WebDepthInches;

        // tanPhi is taken straight from the pitch rather than from Math.Tan(phi). For example, a
        // 6/12 pitch gives tanPhi = 0.5 and phi ≈ 26.57°.
        double phi = Math.Atan(pitchX12 / 12.0);
        double tanPhi = pitchX12 / 12.0;
        double cosPhi = Math.Cos(phi);
        double sinPhi = Math.Sin(phi);

        double buttCut = StandardButtCutInches;
        double bearing = StandardBearingInches;
        // This is the horizontal run over which the top chord's lower line climbs from z = 0 to
        // the bottom chord's top face at z = bottomDepth - buttCut. Example: a depth of 3.5 at
        // 6/12 gives scarfTotal = 3.25 / 0.5 = 6.5 and scarfAdjusted = 6.5 - 3.5 = 3.0.
        double scarfTotal = (bottomDepth - buttCut) / tanPhi;
        double scarfAdjusted = scarfTotal - bearing;

        // This is zero or negative only when the butt cut is at least the bottom-chord depth,
        // because tanPhi is already known to be positive.
        if (scarfTotal <= 0.0)
        {
            throw new CommonTrussCalculationException(
                "The standard butt cut must be less than the bottom-chord depth.");
        }

        // Keeps both panel lengths strictly positive.
        if (2.0 * scarfTotal >= span)
        {
            throw new CommonTrussCalculationException(
                "The span is too short for the selected pitch and chord depths.");
        }

        // Example: span 360 with scarfTotal 6.5 leaves 347, giving topPanel 86.75 and bottomPanel
        // ≈ 115.667. Then l12 = 93.25, l17 ≈ 122.167, y2 = 46.625, y3 = 90 and y7 = 3.25.
        double topPanel = (span - 2.0 * scarfTotal) / TopChordPanelCount;
        double bottomPanel = (span - 2.0 * scarfTotal) / BottomChordPanelCount;
        double l12 = topPanel + scarfTotal;
        double l17 = bottomPanel + scarfTotal;
        double x2 = l12;
        double y2 = tanPhi * x2;
        double halfSpan = span / 2.0;
        double y3 = tanPhi * halfSpan;
        double x7 = l17;
        double y7 = bottomDepth - buttCut;

        double x5 = span;
        double x4 = x5 - x2;
        double y4 = y2;
        double x6 = x5 - x7;
        double halfWeb = webDepth / 2.0;

        // Reused top-chord angle and perpendicular section offsets.
        double hypotenuse12 = Math.Sqrt(pitchX12 * pitchX12 + 144.0);
        // Height of the top chord's lower line at the left overhang tip. tclY6 adds the same
        // vertical thickness there.
        double tclY4 = -overhangLeft * tanPhi;
        // topDepth * hypotenuse12 / 12 equals topDepth / cos(phi), the vertical thickness of a chord of
        // that perpendicular depth.
        double tclY5 = y3 + topDepth * hypotenuse12 / 12.0;
        double tclY6 = tclY4 + topDepth * hypotenuse12 / 12.0;
        // The right top chord's lower line is z = tanPhi * (span - x), so at x = span +
        // overhangRight it sits at -overhangRight * tanPhi.
        double rightTopX4 = overhangRight + span;
        double rightTopY4 = -overhangRight * tanPhi;
        double rightTopY6 = rightTopY4 + topDepth * hypotenuse12 / 12.0;

        // Central webs run from the ridge down to the inner bottom-chord joints.
        double theta1 = Math.Atan((y3 - y7) / (halfSpan - x7));
        // With the example numbers, theta1 = atan(86.75 / 57.833) = atan(1.5) ≈ 56.31°.
        double sinT1 = Math.Sin(theta1);
        double cosT1 = Math.Cos(theta1);
        double sinT1MinusPhi = Math.Sin(theta1 - phi);
        // These sines and cosines are divisors below. sinT1MinusPhi is zero when the web runs
        // parallel to the top chord.
        EnsureDenominator(sinT1, "central-web theta sine");
        EnsureDenominator(cosT1, "central-web theta cosine");
        EnsureDenominator(sinT1MinusPhi, "central-web top intersection");

        // Each web face lies halfWeb from the centre line, so it is shifted halfWeb / cos(theta)
        // vertically and halfWeb / sin(theta) horizontally. These values give where the faces
        // cross x = halfSpan and z = y7.
        double cwLeftY2 = y3 - halfWeb / cosT1;
        double cwLeftX3 = x7 + halfWeb / sinT1;
        double cwLeftY5 = y7 + halfWeb / cosT1;
        // The web face meets the top chord's lower line halfWeb / sin(theta1 - phi) back along the
        // chord from the ridge. That distance is split into x and z by cosPhi and sinPhi.
        double cwLeftX6 = halfSpan - cosPhi * halfWeb / sinT1MinusPhi;
        double cwLeftY6 = y3 - sinPhi * halfWeb / sinT1MinusPhi;
        // The right web keeps the left z values and mirrors x about the span.
        double cwRightX3 = span - cwLeftX3;
        double cwRightX6 = span - cwLeftX6;

        // Side webs run from the lower central joints to the top chords.
        double theta2 = Math.Atan((y2 - y7) / (x7 - x2));
        // With the example numbers, theta2 = atan(43.375 / 28.917) = atan(1.5) ≈ 56.31°.
        double sinT2 = Math.Sin(theta2);
        double cosT2 = Math.Cos(theta2);
        // cos(90° - theta2 - phi) equals sin(theta2 + phi). swLeftX3/Y3 and swLeftX4/Y4 lie
        // halfWeb divided by this value on either side of (x2, y2), measured along the chord.
        double cosRight = Math.Cos(Math.PI / 2.0 - theta2 - phi);
        EnsureDenominator(sinT2, "side-web theta sine");
        EnsureDenominator(cosT2, "side-web theta cosine");
        EnsureDenominator(cosRight, "side-web top intersection");

        double swLeftX2 = x7 - halfWeb / sinT2;
        double swLeftX3 = x2 - cosPhi * halfWeb / cosRight;
        double swLeftY3 = y2 - sinPhi * halfWeb / cosRight;
        double swLeftX4 = x2 + cosPhi * halfWeb / cosRight;
        double swLeftY4 = y2 + sinPhi * halfWeb / cosRight;
        double swLeftY5 = y7 + halfWeb / cosT2;

        double swRightX2 = span - swLeftX2;
        double swRightX3 = span - swLeftX3;
        double swRightX4 = span - swLeftX4;

        // The heel ends run from z = 0 down to -buttCut. The top face at y7 is inset by scarfTotal
        // from each end, giving a six-point outline.
        var bottom = Profile(
            "BC",
            0.0,
            (0.0, 0.0),
            (0.0, -buttCut),
            (span, -buttCut),
            (span, 0.0),
            (span - scarfTotal, y7),
            (scarfTotal, y7));

        // Both top chords stop at halfSpan and share the ridge points (halfSpan, y3) and
        // (halfSpan, tclY5). The right chord's grain angle is negated.
        var topChordLeft = Profile(
            "TCL",
            phi,
            (-overhangLeft, tclY4),
            (halfSpan, y3),
            (halfSpan, tclY5),
            (-overhangLeft, tclY6));

        var topChordRight = Profile(
            "TCR",
            -phi,
            (rightTopX4, rightTopY4),
            (halfSpan, y3),
            (halfSpan, tclY5),
            (rightTopX4, rightTopY6));

        var centralWebsLeft = Profile(
            "CWL",
            theta1,
            (halfSpan, y3),
            (halfSpan, cwLeftY2),
            (cwLeftX3, y7),
            (x7, y7),
            (x7, cwLeftY5),
            (cwLeftX6, cwLeftY6));

        var centralWebsRight = Profile(
            "CWR",
            -theta1,
            (halfSpan, y3),
            (halfSpan, cwLeftY2),
            (cwRightX3, y7),
            (x6, y7),
            (x6, cwLeftY5),
            (cwRightX6, cwLeftY6));

        // The side webs lean opposite to the central webs, so the left one takes -theta2 and the
        // right one takes +theta2.
        var sideWebsLeft = Profile(
            "SWL",
            -theta2,
            (x7, y7),
            (swLeftX2, y7),
            (swLeftX3, swLeftY3),
            (swLeftX4, swLeftY4),
            (x7, swLeftY5));

        var sideWebsRight = Profile(
            "SWR",
            theta2,
            (x6, y7),
            (swRightX2, y7),
            (swRightX3, swLeftY3),
            (swRightX4, swLeftY4),
            (x6, swLeftY5));

        // Example: a top depth of 3.5 at 6/12 gives 3.5 / 0.8944 + 0.25 ≈ 4.163.
        double standardHeelHeight = topDepth / cosPhi + buttCut;

        return new FinkStandardGeometry
        {
            SpanInches = span,
            PitchX12 = pitchX12,
            PhiRadians = phi,
            BearingInches = bearing,
            TopChordPanelCount = TopChordPanelCount,
            BottomChordPanelCount = BottomChordPanelCount,
            ButtCutInches = buttCut,
            HeelHeightInches = standardHeelHeight,
            ScarfTotalInches = scarfTotal,
            ScarfAdjustedInches = scarfAdjusted,
            TopChordPanelLengthInches = topPanel,
            BottomChordPanelLengthInches = bottomPanel,
            L12Inches = l12,
            L17Inches = l17,
            X2Inches = x2,
            Y2Inches = y2,
            X3Inches = halfSpan,
            Y3Inches = y3,
            X4Inches = x4,
            Y4Inches = y4,
            X5Inches = x5,
            X6Inches = x6,
            X7Inches = x7,
            Y7Inches = y7,
            Theta1Radians = theta1,
            Theta2Radians = theta2,
            Hypotenuse12 = hypotenuse12,
            NormalMembers =
            [
                bottom,
                topChordLeft,
                topChordRight,
                centralWebsLeft,
                centralWebsRight,
                sideWebsLeft,
                sideWebsRight
            ]
        };
    }

    /// <summary>
    /// Converts the (X, Z) tuples in order without checking their count or duplicates.
    /// </summary>
    private static CommonTrussMemberProfile Profile(
        string name,
        double grainAngleRadians,
        params (double X, double Z)[] points)
    {
        return new CommonTrussMemberProfile(
            name,
            grainAngleRadians,
            points.Select(point => new CommonTrussPoint2(point.X, point.Z)).ToArray());
    }

    /// <summary>
    /// NaN, infinities, zero and negatives all throw.
    /// </summary>
    private static void ValidatePositive(double value, string name)
    {
        if (!double.IsFinite(value) || value <= 0.0)
        {
            throw new CommonTrussCalculationException(
                $"{name} must be a finite value greater than zero.");
        }
    }

    private static void ValidateNonNegative(double value, string name)
    {
        if (!double.IsFinite(value) || value < 0.0)
        {
            throw new CommonTrussCalculationException(
                $"{name} must be a finite value greater than or equal to zero.");
        }
    }

    /// <summary>
    /// Throws for a non-finite value or one whose magnitude is at most Epsilon, so the division
    /// that follows stays finite.
    /// </summary>
    private static void EnsureDenominator(double value, string description)
    {
        if (!double.IsFinite(value) || Math.Abs(value) <= Epsilon)
        {
            throw new CommonTrussCalculationException(
                $"The selected dimensions produce an invalid {description}.");
        }
    }
}

/// <summary>
/// A named polygon with a grain angle. The two-argument constructor sets the angle to 0.
/// </summary>
public sealed class CommonTrussMemberProfile
{
    public CommonTrussMemberProfile(string name, params CommonTrussPoint2[] points)
        : this(name, 0.0, points)
    {
    }

    public CommonTrussMemberProfile(
        string name,
        double grainAngleRadians,
        params CommonTrussPoint2[] points)
    {
        Name = name;
        GrainAngleRadians = grainAngleRadians;
        Points = points;
    }

    public string Name { get; }

    public double GrainAngleRadians { get; }

    public IReadOnlyList<CommonTrussPoint2> Points { get; }
}

/// <summary>
/// Every property is required and init-only, so an object initializer that leaves any of them unset
/// does not compile.
/// </summary>
public sealed class FinkStandardGeometry
{
    public required double SpanInches { get; init; }

    public required double PitchX12 { get; init; }

    public required double PhiRadians { get; init; }

    public required double BearingInches { get; init; }

    public required int TopChordPanelCount { get; init; }

    public required int BottomChordPanelCount { get; init; }

    public required double ButtCutInches { get; init; }

    /// <summary>
    /// Top chord depth divided by cos(phi), plus the 0.25in butt cut.
    /// Reported separately; x=0 and x=span both remain at z=0.
    /// </summary>
    public required double HeelHeightInches { get; init; }

    public required double ScarfTotalInches { get; init; }

    public required double ScarfAdjustedInches { get; init; }

    public required double TopChordPanelLengthInches { get; init; }

    public required double BottomChordPanelLengthInches { get; init; }

    public required double L12Inches { get; init; }

    public required double L17Inches { get; init; }

    public required double X2Inches { get; init; }

    public required double Y2Inches { get; init; }

    public required double X3Inches { get; init; }

    public required double Y3Inches { get; init; }

    public required double X4Inches { get; init; }

    public required double Y4Inches { get; init; }

    public required double X5Inches { get; init; }

    public required double X6Inches { get; init; }

    public required double X7Inches { get; init; }

    public required double Y7Inches { get; init; }

    public required double Theta1Radians { get; init; }

    public required double Theta2Radians { get; init; }

    public required double Hypotenuse12 { get; init; }

    public required IReadOnlyList<CommonTrussMemberProfile> NormalMembers { get; init; }

    /// <summary>
    /// Matches names ordinally and case-sensitively. A missing name throws
    /// InvalidOperationException from First, and with duplicate names the earliest in NormalMembers
    /// wins.
    /// </summary>
    public CommonTrussMemberProfile Member(string name)
    {
        return NormalMembers.First(member =>
            string.Equals(member.Name, name, StringComparison.Ordinal));
    }
}
