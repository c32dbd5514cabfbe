/*
 * Builds the 3D text tags placed on the two slopes of a common truss roof: a name tag per slope
 * and, when enabled, a framing callout showing pitch and gross sheathing area. Calculate reads
 * YES/NO switches from the general settings, works out one shared Y position and a vertical finish
 * offset, then has MainLabel and FramingLabel place each tag on the upper roof plane through
 * RoofUpperZ. Callout areas come from the return-sheathing polygons when the main roof needs
 * shaping, otherwise from the rectangular sheathing solids. Tags are added right before left, and
 * name tags before callouts.
 */
using System.Globalization;
using BriroLor.Core.Settings;

namespace BriroLor.Core.CommonTruss;

public static class CommonTrussRoofLabelCalculator
{
    /// <summary>
    /// Added to every tag's height so the text sits a quarter inch above the computed finished roof
    /// surface.
    /// </summary>
    private const double SurfaceLiftInches = 0.25;
    private const double MainTextScale = 2.0;
    private const double FramingTextScale = 1.11111111;
    /// <summary>
    /// About 3.389; multiplied by the annotation size it gives the along-slope distance a callout
    /// moves from its name tag, e.g. size 9 gives 30.5 inches.
    /// </summary>
    private const double FramingOffsetScale = 61.0 / 18.0;
    /// <summary>
    /// Exact factor, since one inch is 0.0254 m and 0.0254 squared is 0.00064516.
    /// </summary>
    private const double SquareInchesToSquareMeters = 0.00064516;

    /// <summary>
    /// Returns a plan whose label list holds zero, two or four tags; any null argument throws
    /// ArgumentNullException before any settings are read.
    /// </summary>
    public static CommonTrussRoofLabelPlan Calculate(
        CommonTrussParameters parameters,
        CommonTrussRoofEnvelopeResult envelope,
        CommonTrussRoofSheathingPlan sheathingPlan,
        CommonTrussRoofReturnSheathingPlan returnSheathingPlan,
        CommonTrussRoofBattenPlan roofBattenPlan,
        CommonTrussRoofCladdingPlan roofCladdingPlan,
        GeneralSettings settings,
        bool metric)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(sheathingPlan);
        ArgumentNullException.ThrowIfNull(returnSheathingPlan);
        ArgumentNullException.ThrowIfNull(roofBattenPlan);
        ArgumentNullException.ThrowIfNull(roofCladdingPlan);
        ArgumentNullException.ThrowIfNull(settings);

        var callout3d = IsYes(settings.Callout3dOption);
        // Both tag kinds also need the master 3D callout switch to be YES.
        var roofLabels = callout3d && IsYes(settings.RoofCalloutOption);
        var framingCallouts = callout3d && IsYes(settings.FrameCalloutOption);
        var anySheathing = sheathingPlan.Enabled || returnSheathingPlan.Enabled;
        // Callouts additionally need the advanced envelope and at least one enabled sheathing
        // plan; without these they are skipped even when switched on.
        var framingEnabled = framingCallouts && envelope.AdvancedEnabled && anySheathing;
        var rotation = ParseRotation(settings.LabelRotation);
        var labels = new List<CommonTrussRoofLabelSpec>(4);
        // Thickness laid over the roof plane, measured square to the slope: batten support offset
        // plus cladding thickness when cladding is enabled, and zero outside advanced mode.
        var verticalSurfaceOffset = envelope.AdvancedEnabled
            ? roofBattenPlan.CoveringSupportOffsetInches +
              (roofCladdingPlan.Enabled ? roofCladdingPlan.ThicknessInches : 0.0)
            : 0.0;
        // Turns that square-to-slope thickness into a vertical rise; 1.5 inches at a 45° pitch
        // gives about 2.12 inches.
        var verticalFinishOffset = verticalSurfaceOffset / envelope.CosPhi;

        // Every tag shares this Y: half the building length, less the ply thickness.
        var y = envelope.BuildingLengthInches / 2.0 - envelope.PlyInches;

        if (roofLabels)
        {
            labels.Add(MainLabel(parameters, envelope, settings, "RIGHT", "B", y, verticalFinishOffset, rotation));
            labels.Add(MainLabel(parameters, envelope, settings, "LEFT", "A", y, verticalFinishOffset, rotation));
        }

        if (framingEnabled)
        {
            var areas = GrossSheathingAreasSquareInches(sheathingPlan, returnSheathingPlan);
            // With no name tags present the offset is zero, so the callouts take the quarter
            // points themselves.
            var labelOffset = roofLabels ? settings.AnnotationSize * FramingOffsetScale : 0.0;
            labels.Add(FramingLabel(parameters, envelope, settings, "RIGHT", "B", y, verticalFinishOffset, rotation, labelOffset, areas.Right, metric));
            labels.Add(FramingLabel(parameters, envelope, settings, "LEFT", "A", y, verticalFinishOffset, rotation, labelOffset, areas.Left, metric));
        }

        return new CommonTrussRoofLabelPlan
        {
            Callout3dEnabled = callout3d,
            RoofLabelsEnabled = roofLabels,
            FramingCalloutsEnabled = framingEnabled,
            FontFamily = string.IsNullOrWhiteSpace(settings.AnnotationFont) ? "Arial" : settings.AnnotationFont.Trim(),
            Labels = labels
        };
    }

    private static CommonTrussRoofLabelSpec MainLabel(
        CommonTrussParameters parameters,
        CommonTrussRoofEnvelopeResult envelope,
        GeneralSettings settings,
        string side,
        string suffix,
        double y,
        double verticalFinishOffset,
        double rotationDegrees)
    {
        // The left tag sits at a quarter of the span and the right tag at three quarters, each
        // midway up its slope.
        var x = string.Equals(side, "LEFT", StringComparison.Ordinal)
            ? envelope.SpanInches * 0.25
            : envelope.SpanInches * 0.75;
        // Height follows the roof line at x, raised by the lift and the finish thickness.
        var z = RoofUpperZ(envelope, x) + SurfaceLiftInches + verticalFinishOffset;
        return new CommonTrussRoofLabelSpec
        {
            Name = "LABEL",
            Kind = "ROOF_LABEL",
            Side = side,
            Text = parameters.TrussName + "-" + suffix,
            XInches = x,
            YInches = y,
            ZInches = z,
            TextHeightInches = settings.AnnotationSize * MainTextScale,
            RoofPitchRadians = envelope.PhiRadians,
            LabelRotationDegrees = rotationDegrees,
            LayerRole = "ROOF_DIM3",
            UseLabelColor = true
        };
    }

    /// <summary>
    /// Starts at the same quarter point as the name tag and moves outward, lower x on the left and
    /// higher x on the right, by the along-slope offset projected to horizontal with cos phi; its
    /// text has two lines, pitch then area.
    /// </summary>
    private static CommonTrussRoofLabelSpec FramingLabel(
        CommonTrussParameters parameters,
        CommonTrussRoofEnvelopeResult envelope,
        GeneralSettings settings,
        string side,
        string suffix,
        double y,
        double verticalFinishOffset,
        double rotationDegrees,
        double labelOffset,
        double areaSquareInches,
        bool metric)
    {
        var isLeft = string.Equals(side, "LEFT", StringComparison.Ordinal);
        var x = envelope.SpanInches * (isLeft ? 0.25 : 0.75) +
                (isLeft ? -1.0 : 1.0) * labelOffset * envelope.CosPhi;
        var z = RoofUpperZ(envelope, x) + SurfaceLiftInches + verticalFinishOffset;
        // Metric shows the pitch in degrees from the envelope angle; imperial shows the rise per
        // 12 from the parameters.
        var text = metric
            ? FormatCompact(envelope.PhiRadians * 180.0 / Math.PI) + "°\n" + FormatMetricArea(areaSquareInches) + " m²"
            : FormatCompact(parameters.PitchX12) + ":12\n" + FormatImperialArea(areaSquareInches) + " SQFT";

        return new CommonTrussRoofLabelSpec
        {
            Name = "LABEL: SQFT",
            Kind = "ROOF_FRAMING_CALLOUT",
            Side = side,
            Text = text,
            XInches = x,
            YInches = y,
            ZInches = z,
            TextHeightInches = settings.AnnotationSize * FramingTextScale,
            RoofPitchRadians = envelope.PhiRadians,
            LabelRotationDegrees = rotationDegrees,
            LayerRole = "ROOF_DIM2",
            UseLabelColor = false
        };
    }

    /// <summary>
    /// Roof height falls linearly from the ridge at mid-span: span 240, x 60 and tan phi 0.5 give
    /// 30 inches below the ridge Z, the same on both sides.
    /// </summary>
    private static double RoofUpperZ(CommonTrussRoofEnvelopeResult envelope, double x)
    {
        var center = envelope.SpanInches / 2.0;
        return envelope.UpperRoofRidge.Z - Math.Abs(x - center) * envelope.TanPhi;
    }

    private static (double Left, double Right) GrossSheathingAreasSquareInches(
        CommonTrussRoofSheathingPlan sheathingPlan,
        CommonTrussRoofReturnSheathingPlan returnSheathingPlan)
    {
        // Shaped return polygons take over only when return sheathing is enabled, the main roof
        // needs shaping and main solids exist.
        if (returnSheathingPlan.Enabled &&
            returnSheathingPlan.MainRoofRequiresShaping &&
            returnSheathingPlan.MainSolids.Count > 0)
        {
            return (
                ReturnPolygonArea(returnSheathingPlan.MainSolids, "LEFT"),
                ReturnPolygonArea(returnSheathingPlan.MainSolids, "RIGHT"));
        }

        return (
            OrdinarySheathingArea(sheathingPlan.Solids, "LEFT"),
            OrdinarySheathingArea(sheathingPlan.Solids, "RIGHT"));
    }

    /// <summary>
    /// Uses the first solid on the side, matched case-insensitively, and returns zero when none
    /// exists; area is the eave-to-ridge slope length of the lower edge times the solid's Y extent.
    /// </summary>
    private static double OrdinarySheathingArea(
        IReadOnlyList<CommonTrussRoofSheathingSolidSpec> solids,
        string side)
    {
        var solid = solids.FirstOrDefault(item => string.Equals(item.Side, side, StringComparison.OrdinalIgnoreCase));
        if (solid is null)
            return 0.0;

        var dx = solid.LowerRidge.X - solid.LowerEave.X;
        var dz = solid.LowerRidge.Z - solid.LowerEave.Z;
        return Math.Sqrt(dx * dx + dz * dz) * Math.Abs(solid.BackYInches - solid.FrontYInches);
    }

    /// <summary>
    /// Newell's method: half the length of the summed vertex cross products gives the area of a
    /// planar polygon in any orientation, e.g. a unit square yields sz of 2 and area 1; fewer than
    /// three vertices give zero.
    /// </summary>
    private static double ReturnPolygonArea(
        IReadOnlyList<CommonTrussRoofReturnSheathingSolidSpec> solids,
        string side)
    {
        var solid = solids.FirstOrDefault(item => string.Equals(item.Side, side, StringComparison.OrdinalIgnoreCase));
        if (solid is null || solid.Base.Count < 3)
            return 0.0;

        var sx = 0.0;
        var sy = 0.0;
        var sz = 0.0;
        for (var i = 0; i < solid.Base.Count; i++)
        {
            var a = solid.Base[i];
            var b = solid.Base[(i + 1) % solid.Base.Count];
            sx += a.Y * b.Z - a.Z * b.Y;
            sy += a.Z * b.X - a.X * b.Z;
            sz += a.X * b.Y - a.Y * b.X;
        }

        return 0.5 * Math.Sqrt(sx * sx + sy * sy + sz * sz);
    }

    private static string FormatImperialArea(double squareInches)
    {
        // Rounds to whole square feet with halves going up: 4,392 square inches is 30.5 and prints
        // as 31.
        var squareFeet = Math.Round(squareInches / 144.0, 0, MidpointRounding.AwayFromZero);
        return squareFeet.ToString("0", CultureInfo.InvariantCulture);
    }

    private static string FormatMetricArea(double squareInches)
    {
        // One decimal with halves going up: 10,000 square inches is 6.4516 m² and prints as 6.5.
        var squareMeters = Math.Round(squareInches * SquareInchesToSquareMeters, 1, MidpointRounding.AwayFromZero);
        return squareMeters.ToString("0.0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Keeps up to two decimals and drops trailing zeros, so 6.0 prints as 6 and 33.69007 as 33.69.
    /// </summary>
    private static string FormatCompact(double value)
    {
        return value.ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Null, non-numeric, NaN or infinite text yields zero rotation instead of throwing.
    /// </summary>
    private static double ParseRotation(string? value)
    {
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) && double.IsFinite(parsed)
            ? parsed
            : 0.0;
    }

    private static bool IsYes(string? value)
    {
        // Case-insensitive, so yes and Yes pass; null or any other text reads as off.
        return string.Equals(value, "YES", StringComparison.OrdinalIgnoreCase);
    }
}
