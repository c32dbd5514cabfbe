/*
 * Solves Double Howe truss member outlines from the common truss parameters. Calculate checks the
 * truss type, resolves the heel plan and shared outer geometry, and hands off to one builder per
 * heel type. Each builder puts the peak at mid-span, builds the core members (shared chords,
 * kingpost and four mirrored web pairs) from CalculateDatums, and adds its heel members.
 * CalculateDatums splits the span between the scarfs into sixths to place the webs, and
 * EnsureDenominator guards each division, so bad dimensions throw CommonTrussCalculationException.
 * Right-side points mirror the left ones as span minus x.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace BriroLor.Core.CommonTruss;
public static class DoubleHoweCalculator
{
    /// <summary>
    /// A denominator whose magnitude is at or below this threshold is treated as zero by
    /// EnsureDenominator.
    /// </summary>
    private const double Epsilon = 0.000000001d;
    public static DoubleHoweGeometry Calculate(CommonTrussParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        // The truss type must be "Double Howe", compared ignoring case; any other value, including
        // null, throws before any geometry is computed.
        if (!string.Equals(parameters.TrussType, "Double Howe", StringComparison.OrdinalIgnoreCase))
            throw new CommonTrussCalculationException(
                "The Double Howe solver requires Truss Type = Double Howe.");
        CommonTrussHeelPlan heel = CommonTrussHeelResolver.Resolve(parameters);
        CommonTrussOuterGeometry shared = CommonTrussOuterGeometryCalculator.Calculate(parameters);
        // Heel types are matched exactly and case-sensitively; both slider sizes share one builder
        // and anything else throws.
        return heel.HeelType switch
        {
            "STANDARD" => FromStandard(shared, parameters, heel),
            "WEDGE" => FromWedge(shared, parameters, heel),
            "SLIDER_2X4" or "SLIDER_2X6" => FromSlider(shared, parameters, heel),
            "VERTICAL" => FromVertical(shared, parameters, heel),
            _ => throw new CommonTrussCalculationException(
                "Unsupported Double Howe heel configuration: " + heel.HeelType + ".")
        };
    }

    private static DoubleHoweGeometry FromStandard(CommonTrussOuterGeometry shared, CommonTrussParameters parameters, CommonTrussHeelPlan heel)
    {
        // The peak sits at mid-span on the line Z = tan(phi)·X through the origin, so a 240-inch
        // span with tan(phi) = 0.5 gives a peak at (120, 60).
        double peakX = shared.SpanInches / 2d;
        double peakZ = Math.Tan(shared.PhiRadians) * peakX;
        // CoreMembers already validates its profiles, so the standard heel needs no further check.
        IReadOnlyList<CommonTrussMemberProfile> members =
            CoreMembers(shared.Members, shared.SpanInches, shared.ScarfTotalInches,
                peakX, peakZ, shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches);
        return Result(heel, shared.SpanInches, shared.PitchX12, shared.PhiRadians,
            shared.ButtCutInches, shared.HeelHeightInches, shared.ScarfTotalInches,
            shared.BottomChordTopInches, peakX, peakZ, parameters, members, sharedOuter: shared);
    }

    private static DoubleHoweGeometry FromWedge(CommonTrussOuterGeometry shared, CommonTrussParameters parameters, CommonTrussHeelPlan heel)
    {
        double peakX = shared.SpanInches / 2d;
        double peakZ = Math.Tan(shared.PhiRadians) * peakX;
        // The core list is copied with ToList so the wedge members can be appended.
        List<CommonTrussMemberProfile> members =
            CoreMembers(shared.Members, shared.SpanInches, shared.ScarfTotalInches,
                peakX, peakZ, shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches).ToList();
        double bottomZ = shared.BottomChordTopInches;
        // The wedge top sits one wedge depth above the bottom-chord top.
        double topZ = bottomZ + shared.WedgeDepthInches;

        // Each wedge is a right triangle with zero grain angle: along the bottom chord from the
        // scarf bottom-chord point to the full scarf, then up by the wedge depth; WDGR mirrors it
        // about the span.
        members.Add(Profile("WDGL", 0d,
            (shared.ScarfBottomChordInches, bottomZ),
            (shared.ScarfTotalInches, bottomZ),
            (shared.ScarfTotalInches, topZ)));
        members.Add(Profile("WDGR", 0d,
            (shared.SpanInches - shared.ScarfBottomChordInches, bottomZ),
            (shared.SpanInches - shared.ScarfTotalInches, bottomZ),
            (shared.SpanInches - shared.ScarfTotalInches, topZ)));
        // The full list is validated again after the wedges are added.
        ValidateProfiles(members);

        return Result(heel, shared.SpanInches, shared.PitchX12, shared.PhiRadians,
            shared.ButtCutInches, shared.HeelHeightInches, shared.ScarfTotalInches,
            shared.BottomChordTopInches, peakX, peakZ, parameters, members,
            shared.WedgeDepthInches, sharedOuter: shared);
    }

    private static DoubleHoweGeometry FromSlider(CommonTrussOuterGeometry shared, CommonTrussParameters parameters, CommonTrussHeelPlan heel)
    {
        double peakX = shared.SpanInches / 2d;
        double peakZ = Math.Tan(shared.PhiRadians) * peakX;
        List<CommonTrussMemberProfile> members =
            CoreMembers(shared.Members, shared.SpanInches, shared.ScarfTotalInches,
                peakX, peakZ, shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches).ToList();
        double phi = shared.PhiRadians;
        double span = shared.SpanInches;
        double baseZ = shared.BottomChordTopInches;
        double depth = shared.SliderDepthInches;
        // The slider reaches one eighth of the span; lowerZ is the top-chord height there measured
        // from the scarf end, and the upper point steps back by the slider depth along the pitch
        // normal, for example 30 inches on a 240-inch span.
        double sliderX = span / 8d;
        double upperX = sliderX - depth * Math.Sin(phi);
        double lowerZ = Math.Tan(phi) * (sliderX - shared.ScarfTotalInches) + baseZ;
        double upperZ = lowerZ + depth * Math.Cos(phi);
        // The heel scarf is horizontal (required square-butt contact with the
        // horizontal parallel chord). The peak-side scarf still follows the
        // top-chord line. Do not tilt the support scarf: that would create a
        // non-square cut and leave the slider/chord connection in contact only
        // at the heel point.

        members.Add(Profile("SLDRL", phi,
            (0d, 0d), (0d, baseZ), (shared.ScarfTotalInches, baseZ),
            (sliderX, lowerZ), (upperX, upperZ)));
        // SLDRR mirrors SLDRL: each X becomes span minus X and the grain angle is negated.
        members.Add(Profile("SLDRR", -phi,
            (span, 0d), (span, baseZ), (span - shared.ScarfTotalInches, baseZ),
            (span - sliderX, lowerZ), (span - upperX, upperZ)));
        ValidateProfiles(members);

        return Result(heel, shared.SpanInches, shared.PitchX12, shared.PhiRadians,
            shared.ButtCutInches, shared.HeelHeightInches, shared.ScarfTotalInches,
            shared.BottomChordTopInches, peakX, peakZ, parameters, members,
            sliderDepth: depth, sharedOuter: shared);
    }

    private static DoubleHoweGeometry FromVertical(CommonTrussOuterGeometry shared, CommonTrussParameters parameters, CommonTrussHeelPlan heel)
    {
        double peakX = shared.SpanInches / 2d;
        double peakZ = Math.Tan(shared.PhiRadians) * peakX;
        List<CommonTrussMemberProfile> members =
            CoreMembers(shared.Members, shared.SpanInches, shared.ScarfTotalInches,
                peakX, peakZ, shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches).ToList();
        // The datums are computed again here because CoreMembers keeps its own copy private, and
        // VerticalMembers needs the W4 positions.
        DoubleHoweDatums d = CalculateDatums(shared.SpanInches, shared.ScarfTotalInches,
            peakX, peakZ, shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches);
        members.AddRange(VerticalMembers(shared.SpanInches, shared.BottomChordTopInches,
            shared.PhiRadians, parameters.WebDepthInches, d));
        ValidateProfiles(members);

        return Result(heel, shared.SpanInches, shared.PitchX12, shared.PhiRadians,
            shared.ButtCutInches, shared.HeelHeightInches, shared.ScarfTotalInches,
            shared.BottomChordTopInches, peakX, peakZ, parameters, members, sharedOuter: shared);
    }

    /// <summary>
    /// Takes BC, TCL and TCR unchanged from the shared outer members and adds the kingpost and the
    /// W1 to W4 pairs built from the datums. This gives twelve profiles in all, matching the
    /// initial list capacity. A missing shared chord name makes First throw
    /// InvalidOperationException.
    /// </summary>
    private static IReadOnlyList<CommonTrussMemberProfile> CoreMembers(
        IReadOnlyList<CommonTrussMemberProfile> sharedMembers,
        double span, double scarfTotal, double peakX, double peakZ,
        double bottomZ, double phi, double webDepth)
    {
        DoubleHoweDatums d = CalculateDatums(span, scarfTotal, peakX, peakZ,
            bottomZ, phi, webDepth);
        // The kingpost is a pentagon with its point at the peak; W1 and W3 are six-point diagonals
        // with opposite grain angles per side; W2 and W4 are four-point verticals standing on the
        // bottom chord.
        var members = new List<CommonTrussMemberProfile>(12)
        {
            Existing(sharedMembers, "BC"),
            Existing(sharedMembers, "TCL"),
            Existing(sharedMembers, "TCR"),
            Profile("KP", Math.PI / 2d,
                (d.Kpx1, bottomZ), (d.Kpx1, d.Kpy2), (peakX, peakZ),
                (d.Kpx4, d.Kpy2), (d.Kpx4, bottomZ)),
            Profile("W1L", -d.Theta1,
                (d.W1x1, bottomZ), (d.W1x1, d.W1y2), (d.W1x3, d.W1y3),
                (d.W1x4, d.W1y4), (d.W1x5, d.W1y5), (d.W1x6, bottomZ)),
            Profile("W1R", d.Theta1,
                (span - d.W1x1, bottomZ), (span - d.W1x1, d.W1y2), (span - d.W1x3, d.W1y3),
                (span - d.W1x4, d.W1y4), (span - d.W1x5, d.W1y5), (span - d.W1x6, bottomZ)),
            Profile("W2L", Math.PI / 2d,
                (d.W2x1, bottomZ), (d.W2x2, bottomZ), (d.W2x2, d.W2y3), (d.W2x1, d.W2y4)),
            Profile("W2R", Math.PI / 2d,
                (d.W2x1r, bottomZ), (d.W2x2r, bottomZ), (d.W2x2r, d.W2y3), (d.W2x1r, d.W2y4)),
            Profile("W3L", -d.Theta2,
                (d.W3x1, bottomZ), (d.W3x1, d.W3y2), (d.W3x3, d.W3y3),
                (d.W3x4, d.W3y4), (d.W3x5, d.W3y5), (d.W3x6, bottomZ)),
            Profile("W3R", d.Theta2,
                (span - d.W3x1, bottomZ), (span - d.W3x1, d.W3y2), (span - d.W3x3, d.W3y3),
                (span - d.W3x4, d.W3y4), (span - d.W3x5, d.W3y5), (span - d.W3x6, bottomZ)),
            Profile("W4L", Math.PI / 2d,
                (d.W4x1, bottomZ), (d.W4x2, bottomZ), (d.W4x2, d.W4y3), (d.W4x1, d.W4y4)),
            Profile("W4R", Math.PI / 2d,
                (d.W4x1r, bottomZ), (d.W4x2r, bottomZ), (d.W4x2r, d.W4y3), (d.W4x1r, d.W4y4))
        };
        ValidateProfiles(members);
        return members;
    }

    /// <summary>
    /// Builds the vertical-heel posts and struts. Each heel post is one web depth wide and reaches
    /// the top-chord line, and a strut runs from the W4 bottom point up to the heel post. The strut
    /// outline depends on how steep it is.
    /// </summary>
    private static IReadOnlyList<CommonTrussMemberProfile> VerticalMembers(
        double span, double bottomZ, double phi, double webDepth, DoubleHoweDatums d)
    {
        double halfWeb = webDepth * 0.5d;
        double heelWidth = webDepth;
        // The heel top is the height of the top-chord line at X = webDepth, so a 3.5-inch web with
        // tan(phi) = 0.5 gives 1.75.
        double heelTopZ = Math.Tan(phi) * webDepth;
        var members = new List<CommonTrussMemberProfile>(4)
        {
            Profile("HWL", Math.PI / 2d,
                (0d, 0d), (0d, bottomZ), (heelWidth, bottomZ), (heelWidth, heelTopZ)),
            Profile("HWR", Math.PI / 2d,
                (span, 0d), (span, bottomZ), (span - heelWidth, bottomZ), (span - heelWidth, heelTopZ))
        };

        double insideX = d.W4x1;
        double insideZ = bottomZ;
        // The strut run is measured from the inner face of the heel post to the W4 bottom point; a
        // zero run throws before the angle is taken.
        double insideRun = insideX - heelWidth;
        EnsureDenominator(insideRun, "Double Howe heel-strut run");
        double straightAngle = Math.Atan((heelTopZ - insideZ) / insideRun);
        // Struts steeper than 10 degrees get the scarfed six-point outline; shallower ones fall to
        // the low-angle five-point outline below.
        if (straightAngle * 180d / Math.PI > 10d)
        {
            double theta = straightAngle;
            double cos = Math.Cos(theta);
            double sin = Math.Sin(theta);
            double intersectionSin = Math.Sin(theta + phi);
            EnsureDenominator(cos, "scarfed Double Howe strut cosine");
            EnsureDenominator(sin, "scarfed Double Howe strut sine");
            EnsureDenominator(intersectionSin,
                "scarfed Double Howe strut top-chord intersection");
            double outerTopX = insideX;
            // Dividing the half web by cos turns a thickness measured square to the strut into a
            // vertical offset at a fixed X.
            double outerTopZ = insideZ + halfWeb / cos;
            double outerBottomX = heelWidth;
            double outerBottomZ = heelTopZ;
            double innerBottomX = heelWidth;
            double innerBottomZ = heelTopZ - halfWeb / cos;
            // The inner top corner lies where the strut's offset edge meets the top chord, half
            // the web divided by sin(theta + phi) along the chord direction.
            double innerTopX = heelWidth + Math.Cos(phi) * halfWeb / intersectionSin;
            double innerTopZ = heelTopZ + Math.Sin(phi) * halfWeb / intersectionSin;
            // The end-cut centre is shifted along the bottom chord by half the web divided by
            // sin(theta), where the strut's offset edge meets the bottom chord.
            double endCutCenterX = insideX - halfWeb / sin;
            double endCutCenterZ = insideZ;
            members.Add(Profile("STL", -theta,
                (insideX, insideZ), (outerTopX, outerTopZ),
                (innerTopX, innerTopZ), (outerBottomX, outerBottomZ),
                (innerBottomX, innerBottomZ), (endCutCenterX, endCutCenterZ)));
            members.Add(Profile("STR", theta,
                (span - insideX, insideZ), (span - outerTopX, outerTopZ),
                (span - innerTopX, innerTopZ), (span - outerBottomX, outerBottomZ),
                (span - innerBottomX, innerBottomZ), (span - endCutCenterX, endCutCenterZ)));
        }
        else
        {
            double perpendicularCos = Math.Cos(straightAngle);
            EnsureDenominator(perpendicularCos, "Double Howe low-angle strut cosine");
            // Here the angle depends on its own cosine through the half-web offset, so a first
            // guess uses the straight angle and the loop makes two more passes. That gives three
            // Atan evaluations in all.
            double theta = Math.Atan((heelTopZ - insideZ - halfWeb / perpendicularCos) / insideRun);
            for (int iteration = 0; iteration < 2; iteration++)
            {
                double refinedCos = Math.Cos(theta);
                EnsureDenominator(refinedCos,
                    "Double Howe low-angle refined strut cosine");
                theta = Math.Atan((heelTopZ - insideZ - halfWeb / refinedCos) / insideRun);
            }
            double cos = Math.Cos(theta);
            double intersectionSin = Math.Sin(theta + phi);
            EnsureDenominator(cos, "Double Howe low-angle strut cosine");
            EnsureDenominator(intersectionSin,
                "Double Howe low-angle strut top-chord intersection");
            double topX = insideX;
            // The top point of the low-angle strut rises a full web depth, heelWidth divided by
            // cos, above the inside point.
            double topZ = insideZ + heelWidth / cos;
            double chordX = Math.Cos(phi) * halfWeb / intersectionSin + heelWidth;
            double chordZ = Math.Sin(phi) * halfWeb / intersectionSin + heelTopZ;
            double outerBottomX = heelWidth;
            double outerBottomZ = heelTopZ;
            double innerBottomX = heelWidth;
            double innerBottomZ = heelTopZ - halfWeb / cos;
            members.Add(Profile("STL", -theta,
                (insideX, insideZ), (topX, topZ), (chordX, chordZ),
                (outerBottomX, outerBottomZ), (innerBottomX, innerBottomZ)));
            members.Add(Profile("STR", theta,
                (span - insideX, insideZ), (span - topX, topZ), (span - chordX, chordZ),
                (span - outerBottomX, outerBottomZ), (span - innerBottomX, innerBottomZ)));
        }
        return members;
    }

    internal static DoubleHoweDatums CalculateDatums(DoubleHoweGeometry geometry)
        => CalculateDatums(geometry.SpanInches, geometry.ScarfTotalInches,
            geometry.PeakXInches, geometry.PeakZInches, geometry.BottomChordTopInches,
            geometry.PhiRadians, geometry.WebDepthInches);

    /// <summary>
    /// Derives every web point from the span, scarf, peak, bottom-chord top, pitch and web depth.
    /// With span 240, scarf 6 and web 3.5, sixth = 38, so the W1 inner and outer stations are at 44
    /// and 82. The W1 run is then 120 - 82 - 3.5 = 34.5, and the W3 run is 82 - 44 - 3.5 = 34.5.
    /// </summary>
    internal static DoubleHoweDatums CalculateDatums(double span, double scarfTotal,
        double peakX, double peakZ, double bottomZ, double phi, double webDepth)
    {
        double tan = Math.Tan(phi), sin = Math.Sin(phi), cos = Math.Cos(phi);
        double centerHalf = webDepth * 0.5d;
        double sixth = (span - 2d * scarfTotal) / 6d;
        double w1InnerX = scarfTotal + sixth;
        double w1OuterX = scarfTotal + 2d * sixth;
        double kingpostX = peakX;
        double w3OuterX = span - w1OuterX;
        double w3InnerX = span - w1InnerX;

        // Station heights use the top-chord line through the origin, not the bottom-chord top.
        double w1InnerZ = tan * w1InnerX;
        double w1OuterZ = tan * w1OuterX;
        double kingpostInnerX = peakX + centerHalf;
        double kingpostOuterX = peakX - centerHalf;
        // The kingpost's high corners drop half a web times tan(phi) below the peak so they meet
        // the sloped chords.
        double kingpostHighZ = peakZ - centerHalf * tan;
        // The W2 faces sit half a web on either side of the W1 outer station, with heights shifted
        // along the chord slope by the same half web.
        double w2InnerFaceX = w1OuterX - centerHalf;
        double w2OuterFaceX = w1OuterX + centerHalf;
        double w2OuterFaceZ = w1OuterZ + centerHalf * tan;
        double w2InnerFaceZ = w1OuterZ - centerHalf * tan;
        // Mirroring swaps inner and outer: the right outer face is the mirror of the left inner
        // face.
        double w2OuterFaceRightX = span - w2InnerFaceX;
        double w2InnerFaceRightX = span - w2OuterFaceX;
        // W1 runs from the W2 outer face to the kingpost, minus one web depth. If the webs crowd
        // the peak, this run reaches zero and the dimensions are rejected.
        double w1Run = peakX - w1OuterX - webDepth;
        EnsureDenominator(w1Run, "Double Howe W1 run");
        // Theta1 is the rise of W1 from the bottom-chord top to the W2 outer-face top over the W1
        // run.
        double theta1 = Math.Atan((w2OuterFaceZ - bottomZ) / w1Run);
        double sinTheta1 = Math.Sin(theta1), cosTheta1 = Math.Cos(theta1), sinSum1 = Math.Sin(phi + theta1);
        EnsureDenominator(sinTheta1, "Double Howe W1 sine");
        EnsureDenominator(cosTheta1, "Double Howe W1 cosine");
        EnsureDenominator(sinSum1, "Double Howe W1/top-chord intersection");
        double w1OuterBottomX = kingpostOuterX;
        // Half the web divided by cos(theta1) gives the vertical offset of the W1 edge at a fixed
        // X.
        double w1OuterBottomZ = bottomZ + centerHalf / cosTheta1;
        // The W1 outer top lies on the top chord, half a web over sin(phi + theta1) along the
        // chord from the W2 outer face.
        double w1OuterTopX = w2OuterFaceX + cos * centerHalf / sinSum1;
        double w1OuterTopZ = w2OuterFaceZ + sin * centerHalf / sinSum1;
        double w1InnerTopX = w2OuterFaceX;
        double w1InnerTopZ = w2OuterFaceZ;
        double w1InnerBottomX = w2OuterFaceX;
        double w1InnerBottomZ = w2OuterFaceZ - centerHalf / cosTheta1;
        double w1UpperCutX = w1OuterBottomX - centerHalf / sinTheta1;

        // The W4 faces sit half a web on either side of the W1 inner station, mirroring how the W2
        // faces sit around the outer station.
        double w4InnerFaceX = w1InnerX - centerHalf;
        double w4OuterFaceX = w1InnerX + centerHalf;
        double w4OuterFaceZ = w1InnerZ + centerHalf * tan;
        double w4InnerFaceZ = w1InnerZ - centerHalf * tan;
        double w4OuterFaceRightX = span - w4InnerFaceX;
        double w4InnerFaceRightX = span - w4OuterFaceX;
        // W3 spans between the two web stations less one web depth, and theta2 follows from it in
        // the same way as theta1.
        double w3Run = w1OuterX - w1InnerX - webDepth;
        EnsureDenominator(w3Run, "Double Howe W3 run");
        double theta2 = Math.Atan((w4OuterFaceZ - bottomZ) / w3Run);
        double sinTheta2 = Math.Sin(theta2), cosTheta2 = Math.Cos(theta2), sinSum2 = Math.Sin(phi + theta2);
        EnsureDenominator(sinTheta2, "Double Howe W3 sine");
        EnsureDenominator(cosTheta2, "Double Howe W3 cosine");
        EnsureDenominator(sinSum2, "Double Howe W3/top-chord intersection");
        double w3OuterBottomX = w2InnerFaceX;
        double w3OuterBottomZ = bottomZ + centerHalf / cosTheta2;
        double w3OuterTopX = w4OuterFaceX + cos * centerHalf / sinSum2;
        double w3OuterTopZ = w4OuterFaceZ + sin * centerHalf / sinSum2;
        double w3InnerTopX = w4OuterFaceX;
        double w3InnerTopZ = w4OuterFaceZ;
        double w3InnerBottomX = w4OuterFaceX;
        double w3InnerBottomZ = w4OuterFaceZ - centerHalf / cosTheta2;
        double w3UpperCutX = w3OuterBottomX - centerHalf / sinTheta2;

        // The arguments are positional, so their order must match the DoubleHoweDatums
        // constructor; several entries are mirrored stations or values recomputed from sixth, and
        // peakX appears twice.
        return new DoubleHoweDatums(w1InnerX, w1InnerZ, w1OuterX, w1OuterZ, kingpostX,
            w3OuterX, w3InnerX, span - (scarfTotal + sixth), span - (scarfTotal + 2d * sixth),
            peakX, scarfTotal + 2d * sixth, scarfTotal + sixth,
            kingpostInnerX, kingpostOuterX, kingpostHighZ, w2InnerFaceX, w2OuterFaceX,
            w2OuterFaceZ, w2InnerFaceZ, w2OuterFaceRightX, w2InnerFaceRightX, theta1,
            w1OuterBottomX, w1OuterBottomZ, w1OuterTopX, w1OuterTopZ,
            w1InnerTopX, w1InnerTopZ, w1InnerBottomX, w1InnerBottomZ, w1UpperCutX,
            w4InnerFaceX, w4OuterFaceX, w4OuterFaceZ, w4InnerFaceZ,
            w4OuterFaceRightX, w4InnerFaceRightX, theta2, w3OuterBottomX,
            w3OuterBottomZ, w3OuterTopX, w3OuterTopZ, w3InnerTopX, w3InnerTopZ,
            w3InnerBottomX, w3InnerBottomZ, w3UpperCutX);
    }

    /// <summary>
    /// Packages the solved values; wedge and slider depths stay null unless given. A null shared
    /// outer geometry throws, although every builder passes one.
    /// </summary>
    private static DoubleHoweGeometry Result(CommonTrussHeelPlan heel, double span,
        double pitch, double phi, double buttCut, double heelHeight,
        double scarfTotal, double bottomChordTop, double peakX, double peakZ,
        CommonTrussParameters parameters,
        IReadOnlyList<CommonTrussMemberProfile> members,
        double? wedgeDepth = null, double? sliderDepth = null,
        CommonTrussOuterGeometry? sharedOuter = null) => new()
    {
        HeelType = heel.HeelType,
        HeelPlan = heel,
        SpanInches = span,
        PitchX12 = pitch,
        PhiRadians = phi,
        ButtCutInches = buttCut,
        HeelHeightInches = heelHeight,
        ScarfTotalInches = scarfTotal,
        BottomChordTopInches = bottomChordTop,
        PeakXInches = peakX,
        PeakZInches = peakZ,
        WebDepthInches = parameters.WebDepthInches,
        BottomChordDepthInches = parameters.BottomChordDepthInches,
        WedgeDepthInches = wedgeDepth,
        SliderDepthInches = sliderDepth,
        NormalMembers = members,
        SharedOuterGeometry = sharedOuter ?? throw new CommonTrussCalculationException(
            "Shared Common outer geometry is required.")
    };

    /// <summary>
    /// Looks up a shared member by exact, case-sensitive name; First throws if no member has that
    /// name.
    /// </summary>
    private static CommonTrussMemberProfile Existing(
        IReadOnlyList<CommonTrussMemberProfile> members, string name)
        => members.First(member => string.Equals(member.Name, name, StringComparison.Ordinal));

    /// <summary>
    /// Turns the (X, Z) tuples into CommonTrussPoint2 values in the given order, so the point order
    /// sets the outline order.
    /// </summary>
    private static CommonTrussMemberProfile Profile(
        string name, double grainAngleRadians, params (double X, double Z)[] points)
        => new(name, grainAngleRadians, points.Select(point => new CommonTrussPoint2(point.X, point.Z)).ToArray());

    /// <summary>
    /// Rejects NaN, infinity and any value within 1e-9 of zero, naming the quantity in the message
    /// so the failing dimension can be found.
    /// </summary>
    private static void EnsureDenominator(double value, string name)
    {
        if (!double.IsFinite(value) || Math.Abs(value) <= Epsilon)
        {
            throw new CommonTrussCalculationException(
                "The selected dimensions produce an invalid " + name + ".");
        }
    }

    /// <summary>
    /// Each profile needs at least three points and finite coordinates; the first bad member throws
    /// and ends the whole solve.
    /// </summary>
    private static void ValidateProfiles(IEnumerable<CommonTrussMemberProfile> members)
    {
        foreach (CommonTrussMemberProfile member in members)
        {
            if (member.Points.Count < 3) throw new CommonTrussCalculationException(
                "Double Howe member " + member.Name + " does not contain a valid profile.");
            foreach (CommonTrussPoint2 point in member.Points)
            {
                if (!double.IsFinite(point.X) || !double.IsFinite(point.Z))
                    throw new CommonTrussCalculationException(
                        "Double Howe member " + member.Name + " contains a non-finite point.");
            }
        }
    }
}
