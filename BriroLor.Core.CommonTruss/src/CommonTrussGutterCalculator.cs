/*
 * Plans gutters and downspouts for a Common/Fink truss roof from precomputed truss parameters,
 * array plan, roof envelope, heel plan, option objects and global gutter settings, and returns
 * specs rather than reading or saving settings itself. Calculate checks the inputs, builds a left
 * and a right gutter cross-section profile anchored at each effective roof edge, then sets the
 * building-direction extent: plain Y limits, or polyline routes that wrap around a roof return.
 * When downspouts are on, it builds one centerline path per side, shared by that side's front and
 * back downspouts. All helpers are static and stateless, and bad dimensions throw
 * CommonTrussCalculationException.
 */
using System.Globalization;
using BriroLor.Core.Settings;

namespace BriroLor.Core.CommonTruss;

/// <summary>
/// Pure Common/Fink store-gutter and downspout planning.
/// The GUI supplies global working settings; this class never reads or writes persisted settings.
/// </summary>
public static class CommonTrussGutterCalculator
{
    /// <summary>
    /// Tolerance for length, overlap and route-point duplicate checks; the downspout path code uses
    /// its own tighter 1e-7 tolerance instead.
    /// </summary>
    private const double Epsilon = 1e-9;
    /// <summary>
    /// Each elbow arc is sampled into 12 segments, giving 13 points; the fixed 28-station count
    /// checked in DownspoutPath depends on this value.
    /// </summary>
    private const int ElbowSegments = 12;

    /// <summary>
    /// Runs without a roof return by passing disabled return options and a null plan, so it throws
    /// if soffitOptions.RoofReturnEnabled is set, because the main overload rejects a null plan in
    /// that case.
    /// </summary>
    public static CommonTrussGutterPlan Calculate(
        CommonTrussParameters parameters,
        CommonTrussArrayPlan arrayPlan,
        CommonTrussRoofEnvelopeResult envelope,
        CommonTrussHeelPlan heel,
        CommonTrussGutterOptions options,
        CommonTrussSoffitOptions soffitOptions,
        GutterSettings settings) =>
        Calculate(parameters, arrayPlan, envelope, heel, options, soffitOptions, CommonTrussRoofReturnOptions.Disabled, null, settings);

    public static CommonTrussGutterPlan Calculate(
        CommonTrussParameters parameters,
        CommonTrussArrayPlan arrayPlan,
        CommonTrussRoofEnvelopeResult envelope,
        CommonTrussHeelPlan heel,
        CommonTrussGutterOptions options,
        CommonTrussSoffitOptions soffitOptions,
        CommonTrussRoofReturnOptions returnOptions,
        CommonTrussRoofReturnPlan? returnPlan,
        GutterSettings settings)
    {
        // returnPlan is not null-checked here because null is accepted whenever the soffit roof
        // return is off.
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(arrayPlan);
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(heel);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(soffitOptions);
        ArgumentNullException.ThrowIfNull(returnOptions);
        ArgumentNullException.ThrowIfNull(settings);

        // The color is normalized before the enabled check, so an invalid material color throws
        // even when the gutter is disabled.
        var materialHex = NormalizeHex(settings.GutterMaterial);
        // Both the advanced flag and the gutter flag must be on; otherwise an empty plan carries
        // the style, color and offsets through unchanged.
        if (!options.AdvancedEnabled || !options.GutterEnabled)
        {
            return Empty(false, false, options.Style, materialHex, options.ExtensionInches, options.VerticalOffsetInches);
        }

        // Envelope/array consistency and the truss type are checked only once gutters are actually
        // going to be built.
        ValidateCompatible(parameters, arrayPlan, envelope);

        var roofReturnEnabled = soffitOptions.RoofReturnEnabled;
        if (roofReturnEnabled)
        {
            // With a soffit roof return, the gutter geometry needs both enabled return options and
            // an enabled return plan; it cannot fall back to the plain limits.
            if (!returnOptions.Enabled || returnPlan is null || !returnPlan.Enabled)
            {
                throw new CommonTrussCalculationException("Roof-return gutter geometry requires the shared Common/Fink Roof Return plan.");
            }

            // Return types are compared case-insensitively here, while WrappedRoutes later tests
            // the plan's type against exact upper-case values.
            if (!string.Equals(returnOptions.ReturnType, returnPlan.ReturnType, StringComparison.OrdinalIgnoreCase))
            {
                throw new CommonTrussCalculationException("The gutter calculator received incompatible Roof Return options/plan data.");
            }
        }

        // Profiles are built first because their anchor X values become the X of the long run in
        // any wrapped route.
        var left = CreateProfile("LEFT", envelope.LeftEffectiveRoofEdge, envelope, options, soffitOptions, settings);
        var right = CreateProfile("RIGHT", envelope.RightEffectiveRoofEdge, envelope, options, soffitOptions, settings);

        IReadOnlyList<CommonTrussGutterRoutePoint2> leftRoute = Array.Empty<CommonTrussGutterRoutePoint2>();
        IReadOnlyList<CommonTrussGutterRoutePoint2> rightRoute = Array.Empty<CommonTrussGutterRoutePoint2>();
        double yMin;
        double yMax;
        // Wrapped routes are used only when a roof return is on and the wrap is exactly HALF or
        // FULL; any other wrap value uses straight Y limits and leaves both routes empty.
        if (roofReturnEnabled && (options.RoofReturnWrap is "HALF" or "FULL"))
        {
            (leftRoute, rightRoute) = WrappedRoutes(parameters, arrayPlan, envelope, options, soffitOptions, returnOptions!, returnPlan!, left.AnchorXInches, right.AnchorXInches);
            // The Y limits are taken from the extreme route points of both sides together; Build
            // never returns fewer than two points, so Min and Max always have data.
            yMin = leftRoute.Concat(rightRoute).Min(point => point.Y);
            yMax = leftRoute.Concat(rightRoute).Max(point => point.Y);
        }
        else
        {
            (yMin, yMax) = LongitudinalLimits(arrayPlan, envelope, options.ExtensionInches, roofReturnEnabled, returnOptions);
        }

        // Both gutters share the same Y limits, so left and right always have equal length even
        // when only the routes differ.
        var gutterSpecs = new[]
        {
            new CommonTrussGutterSolidSpec { Name = "LEFT_GUTTER", Side = "LEFT", Profile = left, YMinInches = yMin, YMaxInches = yMax, Route = leftRoute },
            new CommonTrussGutterSolidSpec { Name = "RIGHT_GUTTER", Side = "RIGHT", Profile = right, YMinInches = yMin, YMaxInches = yMax, Route = rightRoute }
        };

        // Without downspouts, the downspout length and section sizes are never validated.
        if (!options.DownspoutEnabled)
        {
            return new CommonTrussGutterPlan
            {
                Enabled = true,
                DeferredForRoofReturn = false,
                Style = options.Style,
                MaterialHex = materialHex,
                ExtensionInches = options.ExtensionInches,
                VerticalOffsetInches = options.VerticalOffsetInches,
                Gutters = gutterSpecs,
                Downspouts = Array.Empty<CommonTrussDownspoutSolidSpec>()
            };
        }

        // The downspout length is the vertical leg below the eave geometry; DownspoutPath
        // subtracts it together with the heel butt cut to place the bottom station.
        var length = Positive(options.DownspoutLengthInches, "Downspout length");
        double depth;
        double width;
        double diameter;
        // Only the exact string ROUND selects a round section, with depth and width both equal to
        // the diameter. Any other type is treated as rectangular, which still requires a positive
        // diameter.
        if (options.DownspoutType == "ROUND")
        {
            diameter = Positive(settings.DownspoutDiameterInches, "Global downspout diameter");
            depth = diameter;
            width = diameter;
        }
        else
        {
            depth = Positive(settings.DownspoutDepthInches, "Global downspout depth");
            width = Positive(settings.DownspoutWidthInches, "Global downspout width");
            diameter = Positive(settings.DownspoutDiameterInches, "Global downspout diameter");
        }

        // Front and back centers sit half a section width inside the array's two ends, both
        // shifted by -ply like the gutter Y limits. Example: ply 1.5, array length 240, width 3
        // gives a front of 0 and a back of 237.
        var frontCenter = -arrayPlan.PlyInches + width * 0.5;
        var backCenter = arrayPlan.ArrayLengthInches - arrayPlan.PlyInches - width * 0.5;
        // The gap between centers equals array length minus section width, so an array no longer
        // than one downspout width throws.
        if (backCenter <= frontCenter + Epsilon)
        {
            throw new CommonTrussCalculationException("Downspout front/back locations overlap.");
        }

        // Each side's elbow angle comes only from that side's overhang, so asymmetric overhangs
        // can give the two sides different elbow geometry.
        var leftAngle = DownspoutAngle(parameters.OverhangLeftInches);
        var rightAngle = DownspoutAngle(parameters.OverhangRightInches);
        // One path is computed per side and reused for that side's front and back downspouts,
        // which differ only in YCenter and name.
        var leftPath = DownspoutPath("LEFT", envelope.LeftEffectiveRoofEdge, envelope, heel, options, soffitOptions, left.GutterDepthInches, left.GutterWidthInches, depth, length, leftAngle);
        var rightPath = DownspoutPath("RIGHT", envelope.RightEffectiveRoofEdge, envelope, heel, options, soffitOptions, right.GutterDepthInches, right.GutterWidthInches, depth, length, rightAngle);

        // Four downspouts are always produced, one at each front and back end of both sides.
        var downspouts = new[]
        {
            Downspout("DSP_LEFT_FRONT", "LEFT", "FRONT", options.DownspoutType, leftPath, frontCenter, depth, width, diameter, leftAngle),
            Downspout("DSP_LEFT_BACK", "LEFT", "BACK", options.DownspoutType, leftPath, backCenter, depth, width, diameter, leftAngle),
            Downspout("DSP_RIGHT_FRONT", "RIGHT", "FRONT", options.DownspoutType, rightPath, frontCenter, depth, width, diameter, rightAngle),
            Downspout("DSP_RIGHT_BACK", "RIGHT", "BACK", options.DownspoutType, rightPath, backCenter, depth, width, diameter, rightAngle)
        };

        return new CommonTrussGutterPlan
        {
            Enabled = true,
            DeferredForRoofReturn = false,
            Style = options.Style,
            MaterialHex = materialHex,
            ExtensionInches = options.ExtensionInches,
            VerticalOffsetInches = options.VerticalOffsetInches,
            Gutters = gutterSpecs,
            Downspouts = downspouts
        };
    }

    /// <summary>
    /// Builds a plan with no gutters or downspouts; only the style, color and offset values pass
    /// through for display.
    /// </summary>
    private static CommonTrussGutterPlan Empty(
        bool enabled,
        bool deferred,
        string style,
        string materialHex,
        double extension,
        double verticalOffset) => new()
        {
            Enabled = enabled,
            DeferredForRoofReturn = deferred,
            Style = style,
            MaterialHex = materialHex,
            ExtensionInches = extension,
            VerticalOffsetInches = verticalOffset,
            Gutters = Array.Empty<CommonTrussGutterSolidSpec>(),
            Downspouts = Array.Empty<CommonTrussDownspoutSolidSpec>()
        };

    private static void ValidateCompatible(
        CommonTrussParameters parameters,
        CommonTrussArrayPlan arrayPlan,
        CommonTrussRoofEnvelopeResult envelope)
    {
        // Rejects truss types this calculator does not handle before any geometry is computed.
        CommonTrussTypeGuard.RequireSupported(parameters, "Common gutter calculator");
        // Span, building length and ply must match the envelope within 1e-9, which catches an
        // envelope computed for a different array.
        if (Math.Abs(parameters.SpanInches - envelope.SpanInches) > Epsilon ||
            Math.Abs(arrayPlan.ArrayLengthInches - envelope.BuildingLengthInches) > Epsilon ||
            Math.Abs(arrayPlan.PlyInches - envelope.PlyInches) > Epsilon)
        {
            throw new CommonTrussCalculationException("The gutter calculator received incompatible Common/Fink envelope/array data.");
        }
    }

    /// <summary>
    /// Returns the gutter's Y range along the building when the gutter is not wrapped. It first
    /// finds a start and a length measured from the array origin, then shifts both by -ply. In
    /// FRONT gable mode only the front end gets the gable or return extension, rake width and
    /// gutter extension; the back end stops at the array length.
    /// </summary>
    private static (double YMin, double YMax) LongitudinalLimits(
        CommonTrussArrayPlan arrayPlan,
        CommonTrussRoofEnvelopeResult envelope,
        double gutterExtension,
        bool roofReturn,
        CommonTrussRoofReturnOptions? returnOptions)
    {
        double gutterStart;
        double gutterLength;
        // With a roof return, the return extension replaces the envelope's gable overhangs, and
        // the rake width comes from the return options; whether the rake is added is still decided
        // by the envelope's rake flag.
        if (roofReturn)
        {
            var returnExtension = returnOptions!.ExtensionInches;
            if (envelope.RakeBoardEnabled)
            {
                gutterStart = -returnExtension - returnOptions.RakeBoardWidthInches - gutterExtension;
                gutterLength = arrayPlan.GableMode == "FRONT"
                    ? arrayPlan.ArrayLengthInches + returnExtension + returnOptions.RakeBoardWidthInches + gutterExtension
                    : arrayPlan.ArrayLengthInches + returnExtension * 2.0 + returnOptions.RakeBoardWidthInches * 2.0 + gutterExtension * 2.0;
            }
            else
            {
                gutterStart = -returnExtension - gutterExtension;
                gutterLength = arrayPlan.ArrayLengthInches + returnExtension * 2.0 + gutterExtension * 2.0;
            }
        }
        else if (envelope.RakeBoardEnabled)
        {
            // Without a return, the front and back gable overhangs may differ, so the non-FRONT
            // length adds each one separately.
            gutterStart = -envelope.FrontGableOverhangInches - envelope.RakeBoardWidthInches - gutterExtension;
            gutterLength = arrayPlan.GableMode == "FRONT"
                ? arrayPlan.ArrayLengthInches + envelope.FrontGableOverhangInches + envelope.RakeBoardWidthInches + gutterExtension
                : arrayPlan.ArrayLengthInches + envelope.FrontGableOverhangInches + envelope.BackGableOverhangInches + envelope.RakeBoardWidthInches * 2.0 + gutterExtension * 2.0;
        }
        else
        {
            // Plain case example: array length 240, extension 2 and ply 1.5 give start -2 and
            // length 244, so Y runs from -3.5 to 240.5.
            gutterStart = -gutterExtension;
            gutterLength = arrayPlan.ArrayLengthInches + gutterExtension * 2.0;
        }

        var yMin = gutterStart - arrayPlan.PlyInches;
        var yMax = gutterStart + gutterLength - arrayPlan.PlyInches;
        // Guards against NaN or infinite inputs and against extensions negative enough to leave no
        // positive length.
        if (!double.IsFinite(yMin) || !double.IsFinite(yMax) || yMax - yMin <= Epsilon)
        {
            throw new CommonTrussCalculationException("Gutter has no valid building-direction length.");
        }

        return (yMin, yMax);
    }

    /// <summary>
    /// Builds plan-view (X, Y) polylines that carry each gutter from its eave line around the gable
    /// end or ends along the roof return. Unlike LongitudinalLimits, the gutter extension is not
    /// added in Y here; with a HALF wrap it moves the span-direction cut instead.
    /// </summary>
    private static (IReadOnlyList<CommonTrussGutterRoutePoint2> Left, IReadOnlyList<CommonTrussGutterRoutePoint2> Right) WrappedRoutes(
        CommonTrussParameters parameters,
        CommonTrussArrayPlan arrayPlan,
        CommonTrussRoofEnvelopeResult envelope,
        CommonTrussGutterOptions gutterOptions,
        CommonTrussSoffitOptions soffitOptions,
        CommonTrussRoofReturnOptions returnOptions,
        CommonTrussRoofReturnPlan returnPlan,
        double leftAnchorX,
        double rightAnchorX)
    {
        var rakeWidth = returnOptions.RakeBoardWidthInches;
        // Finish-fascia thickness counts toward the wrap only when sub-fascia, rake board and
        // finish fascia are all on, and then it must be positive.
        var finishOffset = soffitOptions.SubFasciaEnabled && soffitOptions.RakeBoardEnabled && soffitOptions.FinishFasciaEnabled
            ? Positive(soffitOptions.FinishFasciaThicknessInches, "Finish-fascia thickness")
            : 0.0;
        // The return plan's extension is used here, while LongitudinalLimits reads the extension
        // from the return options.
        var returnExtension = returnPlan.ExtensionInches;
        double gutterStart;
        double gutterLength;
        // FRONT gable mode again extends only the front end; the route's end point is then the
        // array end less ply.
        if (soffitOptions.RakeBoardEnabled)
        {
            gutterStart = -returnExtension - rakeWidth - finishOffset;
            gutterLength = arrayPlan.GableMode == "FRONT"
                ? arrayPlan.ArrayLengthInches + returnExtension + rakeWidth + finishOffset
                : arrayPlan.ArrayLengthInches + returnExtension * 2.0 + rakeWidth * 2.0 + finishOffset * 2.0;
        }
        else
        {
            gutterStart = -returnExtension;
            gutterLength = arrayPlan.ArrayLengthInches + returnExtension * 2.0;
        }

        // gutterEnd is the far Y of the long run before the ply shift is applied.
        var gutterEnd = gutterStart + gutterLength;

        // Builds one side's route: a short leg across the return at spanCut, the long run at the
        // anchor X, and, except in FRONT mode, a mirror leg at the back. Consecutive points closer
        // than Epsilon are merged.
        IReadOnlyList<CommonTrussGutterRoutePoint2> Build(string side, double anchorX)
        {
            double spanCut;
            // A FULL return wraps to midspan on both sides. Otherwise spanCut is measured from the
            // left edge for the left side and mirrored from the span for the right.
            if (returnPlan.ReturnType == "FULL")
            {
                spanCut = parameters.SpanInches * 0.5;
            }
            else if (side == "LEFT")
            {
                // A HALF wrap pushes the cut further inward by the gutter extension; a FULL wrap
                // adds nothing here.
                var clip = gutterOptions.RoofReturnWrap == "HALF" ? gutterOptions.ExtensionInches : 0.0;
                // Example: return length 24, left overhang 12, rake 1, HALF extension 2 and no
                // finish fascia give a spanCut of 15.
                spanCut = returnPlan.LengthInches - parameters.OverhangLeftInches + rakeWidth + clip + finishOffset;
            }
            else
            {
                var clip = gutterOptions.RoofReturnWrap == "HALF" ? gutterOptions.ExtensionInches : 0.0;
                // Mirrored cut: with span 360 and the same values on the right, spanCut is 360 -
                // 15 = 345.
                spanCut = parameters.SpanInches - (returnPlan.LengthInches - parameters.OverhangRightInches + rakeWidth + clip + finishOffset);
            }

            // Route Y values get the same -ply shift as the straight limits and the downspout
            // centers.
            var startBreak = new CommonTrussGutterRoutePoint2(anchorX, gutterStart - arrayPlan.PlyInches);
            var end = new CommonTrussGutterRoutePoint2(anchorX, gutterEnd - arrayPlan.PlyInches);
            var raw = new List<CommonTrussGutterRoutePoint2>(6);
            // A FULL wrap on a HIP return adds a leg at spanCut that runs back along Y by the
            // return extension, rake and finish offset, ahead of the corner at the gutter start.
            if (gutterOptions.RoofReturnWrap == "FULL" && returnPlan.ReturnType == "HIP")
            {
                raw.Add(new CommonTrussGutterRoutePoint2(spanCut, gutterStart + returnExtension + rakeWidth + finishOffset - arrayPlan.PlyInches));
                raw.Add(new CommonTrussGutterRoutePoint2(spanCut, startBreak.Y));
                raw.Add(startBreak);
            }
            else
            {
                raw.Add(new CommonTrussGutterRoutePoint2(spanCut, startBreak.Y));
                raw.Add(startBreak);
            }

            raw.Add(end);
            // In FRONT gable mode the route ends on the long run at the back, with no back return
            // leg.
            if (arrayPlan.GableMode != "FRONT")
            {
                raw.Add(new CommonTrussGutterRoutePoint2(spanCut, end.Y));
                if (gutterOptions.RoofReturnWrap == "FULL" && returnPlan.ReturnType == "HIP")
                {
                    raw.Add(new CommonTrussGutterRoutePoint2(spanCut, gutterEnd - returnExtension - rakeWidth - finishOffset - arrayPlan.PlyInches));
                }
            }

            // Dropping near-duplicate neighbours removes zero-length legs, for example when
            // spanCut equals the anchor X.
            var cleaned = new List<CommonTrussGutterRoutePoint2>(raw.Count);
            foreach (var point in raw)
            {
                if (cleaned.Count == 0 || Distance(cleaned[^1], point) > Epsilon)
                {
                    cleaned.Add(point);
                }
            }

            // A route that collapses to a single point cannot form a gutter path, and Calculate's
            // Min/Max step relies on it being non-empty.
            if (cleaned.Count < 2)
            {
                throw new CommonTrussCalculationException($"{side} wrapped gutter route is degenerate.");
            }

            return cleaned;
        }

        return (Build("LEFT", leftAnchorX), Build("RIGHT", rightAnchorX));
    }

    /// <summary>
    /// Plan-view distance between route points, in X and Y.
    /// </summary>
    private static double Distance(CommonTrussGutterRoutePoint2 a, CommonTrussGutterRoutePoint2 b) =>
        Math.Sqrt(Math.Pow(a.X - b.X, 2.0) + Math.Pow(a.Y - b.Y, 2.0));

    /// <summary>
    /// Reads the selected style's dimensions from the settings and derives the overall gutter depth
    /// and width that DownspoutPath uses to place the outlet. Dimensions a style does not use are
    /// stored as zero.
    /// </summary>
    private static CommonTrussGutterProfileSpec CreateProfile(
        string side,
        CommonTrussPoint2 eave,
        CommonTrussRoofEnvelopeResult envelope,
        CommonTrussGutterOptions options,
        CommonTrussSoffitOptions soffit,
        GutterSettings settings)
    {
        var (anchorX, anchorZ) = FinishFasciaAnchor(side, eave, envelope, options.VerticalOffsetInches, soffit);
        double a;
        double b;
        double clearDepth;
        double dReturn;
        double eCut;
        double radius;
        double gutterDepth;
        double gutterWidth;

        // Style names are matched exactly, with case.
        switch (options.Style)
        {
            case "K5":
                a = Positive(settings.K5WidthInches, "K5 A");
                b = Positive(settings.K5DepthInches, "K5 B");
                clearDepth = Positive(settings.K5BackDepthInches, "K5 C");
                dReturn = Positive(settings.K5Lip1Inches, "K5 D");
                eCut = Positive(settings.K5Lip2Inches, "K5 E");
                radius = Positive(settings.K5RadiusInches, "K5 radius");
                // K5 uses its back depth C as the gutter depth and its B value as the width.
                gutterDepth = clearDepth;
                gutterWidth = b;
                break;
            case "U6":
                a = Positive(settings.U6Lip1Inches, "U6 A");
                b = Positive(settings.U6Lip2Inches, "U6 B");
                radius = Positive(settings.U6RadiusInches, "U6 radius");
                eCut = 0.0;
                dReturn = 0.0;
                clearDepth = 0.0;
                // U6 is rounded: the depth is the radius plus lip A and the width is the diameter.
                // For example, radius 3 and A 1 give depth 4 and width 6.
                gutterDepth = radius + a;
                gutterWidth = radius * 2.0;
                break;
            case "D5":
                a = Positive(settings.D5LipInches, "D5 A");
                b = Positive(settings.D5WidthInches, "D5 B");
                clearDepth = Positive(settings.D5DepthInches, "D5 C");
                dReturn = Positive(settings.D5ReturnInches, "D5 D");
                radius = Positive(settings.D5RadiusInches, "D5 radius");
                eCut = 0.0;
                gutterDepth = clearDepth;
                // D5 width counts lip A on both sides plus B. For example, A 0.5 and B 5 give 6.
                gutterWidth = a * 2.0 + b;
                break;
            case "E7":
                a = Positive(settings.E7LipInches, "E7 A");
                b = Positive(settings.E7WidthInches, "E7 B");
                clearDepth = Positive(settings.E7DepthInches, "E7 C");
                dReturn = Positive(settings.E7ReturnInches, "E7 D");
                eCut = Positive(settings.E7EInches, "E7 E");
                radius = 0.0;
                gutterDepth = clearDepth;
                // E7 width is B minus the E cut, so E must be smaller than B.
                gutterWidth = b - eCut;
                if (gutterWidth <= Epsilon)
                {
                    throw new CommonTrussCalculationException("E7 gutter B-E width must be greater than zero.");
                }

                break;
            // Any other style string, including lower case, throws.
            default:
                throw new CommonTrussCalculationException("Gutter style must be K5, U6, D5, or E7.");
        }

        return new CommonTrussGutterProfileSpec
        {
            Style = options.Style,
            Side = side,
            AnchorXInches = anchorX,
            AnchorZInches = anchorZ,
            AInches = a,
            BInches = b,
            CInches = clearDepth,
            DInches = dReturn,
            EInches = eCut,
            RadiusInches = radius,
            GutterDepthInches = gutterDepth,
            GutterWidthInches = gutterWidth
        };
    }

    /// <summary>
    /// Finds the point where the gutter profile hangs: the eave edge, lowered by the vertical
    /// offset and, when a finish fascia is present, moved out by its thickness. Left moves toward
    /// -X and right toward +X.
    /// </summary>
    private static (double X, double Z) FinishFasciaAnchor(
        string side,
        CommonTrussPoint2 eave,
        CommonTrussRoofEnvelopeResult envelope,
        double verticalOffset,
        CommonTrussSoffitOptions soffit)
    {
        var x = eave.X;
        var z = eave.Z;
        // Without a finish fascia, only the vertical offset applies.
        if (!soffit.FinishFasciaEnabled)
        {
            return (x, z - verticalOffset);
        }

        var thickness = Positive(soffit.FinishFasciaThicknessInches, "Finish-fascia thickness");
        var sign = side == "LEFT" ? -1.0 : 1.0;
        // A SQUARE sub-fascia projects the thickness through the envelope angle: X moves by t·cos
        // and Z drops by an extra t·tan·cos. For example, t 1, cos 0.8 and tan 0.75 give X 0.8 and
        // an extra drop of 0.6.
        if (envelope.SubFasciaType == "SQUARE")
        {
            x += sign * thickness * envelope.CosPhi;
            z -= verticalOffset + thickness * envelope.TanPhi * envelope.CosPhi;
        }
        else
        {
            // Other sub-fascia types shift X by the full thickness, with no extra drop.
            x += sign * thickness;
            z -= verticalOffset;
        }

        return (x, z);
    }

    /// <summary>
    /// Anchor used by the downspout path. It always shifts X by the full finish-fascia thickness
    /// and never applies the SQUARE projection, so it can differ from the profile anchor.
    /// </summary>
    private static (double X, double Z) DownspoutReferenceAnchor(
        string side,
        CommonTrussPoint2 eave,
        double verticalOffset,
        CommonTrussSoffitOptions soffit)
    {
        var x = eave.X;
        if (soffit.FinishFasciaEnabled)
        {
            var thickness = Positive(soffit.FinishFasciaThicknessInches, "Finish-fascia thickness");
            x += side == "LEFT" ? -thickness : thickness;
        }

        return (x, eave.Z - verticalOffset);
    }

    /// <summary>
    /// Picks the elbow angle from the overhang: below 1.5 gives 75, from 1.5 to below 4 gives 45,
    /// and 4 or more gives 15. For example, an overhang of 2.0 gives 45.
    /// </summary>
    private static double DownspoutAngle(double overhang)
    {
        if (overhang < 1.5)
        {
            return 75.0;
        }

        return overhang < 4.0 ? 45.0 : 15.0;
    }

    /// <summary>
    /// Builds one side's downspout centerline in the X/Z section as 28 stations. It starts at the
    /// gutter's outer bottom, drops 3 to the first elbow, bends by the angle, runs straight down
    /// toward the building, bends back to vertical, and falls to the bottom. Both elbows have
    /// radius 3, and the result must be finite and never rise.
    /// </summary>
    private static IReadOnlyList<CommonTrussGutterPoint2> DownspoutPath(
        string side,
        CommonTrussPoint2 eave,
        CommonTrussRoofEnvelopeResult envelope,
        CommonTrussHeelPlan heel,
        CommonTrussGutterOptions options,
        CommonTrussSoffitOptions soffit,
        double gutterDepth,
        double gutterWidth,
        double sectionDepth,
        double downspoutLength,
        double angleDegrees)
    {
        // U6 and D5 raise the outlet's first station by one inch; other styles start at the gutter
        // bottom.
        var adjust = options.Style is "U6" or "D5" ? 1.0 : 0.0;
        var angle = angleDegrees * Math.PI / 180.0;

        // Reference anchor shifted outward for finish fascia.
        var (anchorX, anchorZ) = DownspoutReferenceAnchor(side, eave, options.VerticalOffsetInches, soffit);

        double outerX;
        double outerZ;
        // The outlet X is half the gutter width outside the reference anchor on the side's own
        // direction.
        if (side == "LEFT")
        {
            outerX = anchorX - gutterWidth * 0.5;
            outerZ = anchorZ - gutterDepth + adjust;
        }
        else
        {
            outerX = anchorX + gutterWidth * 0.5;
            outerZ = anchorZ - gutterDepth + adjust;
        }

        var lip3X = outerX;
        // The first elbow starts 3 below the gutter bottom, matching the elbow radius.
        var lip3Z = anchorZ - gutterDepth - 3.0;
        // The elbow's far end lies 3·cos(angle) below its start.
        var elbowEnd1Z = lip3Z - Math.Cos(angle) * 3.0;

        double elbowEnd1X;
        double endX;
        double drop;
        double elbowStart2X;
        if (side == "LEFT")
        {
            // The first elbow ends 3 − 3·sin(angle) inward from its start.
            elbowEnd1X = lip3X + (3.0 - Math.Sin(angle) * 3.0);
            // The vertical leg sits half a section depth plus one inch outside X 0 on the left; on
            // the right it sits the same distance past the span.
            endX = -sectionDepth * 0.5 - 1.0;
            // The horizontal run between the two elbow ends is endX − outerX + 6·sin − 6, and the
            // straight leg drops that run times tan(angle). For example, a run of 10 at 45 degrees
            // drops 10. A negative run gives a negative drop, which the upward check rejects.
            drop = (endX - outerX + 2.0 * Math.Sin(angle) * 3.0 - 6.0) * Math.Tan(angle);
            elbowStart2X = endX - (3.0 - Math.Sin(angle) * 3.0);
        }
        else
        {
            elbowEnd1X = lip3X - (3.0 - Math.Sin(angle) * 3.0);
            endX = envelope.SpanInches + sectionDepth * 0.5 + 1.0;
            drop = (outerX - endX + 2.0 * Math.Sin(angle) * 3.0 - 6.0) * Math.Tan(angle);
            elbowStart2X = endX + (3.0 - Math.Sin(angle) * 3.0);
        }

        // transitionZ, where the second elbow turns vertical, lies 3·cos(angle) below elbowStart2.
        var elbowStart2Z = elbowEnd1Z - drop;
        var transitionZ = elbowStart2Z - Math.Cos(angle) * 3.0;
        // The bottom is measured down from Z 0 by the downspout length plus the heel butt cut.
        var downspoutBottomZ = -downspoutLength - heel.ButtCutInches;

        var outer = new CommonTrussGutterPoint2(outerX, outerZ);
        var lip3 = new CommonTrussGutterPoint2(lip3X, lip3Z);
        var elbowEnd1 = new CommonTrussGutterPoint2(elbowEnd1X, elbowEnd1Z);
        var elbowStart2 = new CommonTrussGutterPoint2(elbowStart2X, elbowStart2Z);
        var transition = new CommonTrussGutterPoint2(endX, transitionZ);
        var end = new CommonTrussGutterPoint2(endX, downspoutBottomZ);

        CommonTrussGutterPoint2 elbowCenter1;
        CommonTrussGutterPoint2 elbowCenter2;
        double startAngle1;
        double endAngle1;
        double startAngle2;
        double endAngle2;
        // The arc centers and angle ranges are chosen so that each arc starts and ends exactly on
        // the adjoining straight stations, the arcs being sampled with Z = center − r·sin.
        if (side == "LEFT")
        {
            elbowCenter1 = new CommonTrussGutterPoint2(lip3X + 3.0, lip3Z);
            elbowCenter2 = new CommonTrussGutterPoint2(endX - 3.0, transitionZ);
            startAngle1 = Math.PI;
            endAngle1 = Math.PI - (Math.PI / 2.0 - angle);
            startAngle2 = -(Math.PI / 2.0 - angle);
            endAngle2 = 0.0;
        }
        else
        {
            elbowCenter1 = new CommonTrussGutterPoint2(lip3X - 3.0, lip3Z);
            elbowCenter2 = new CommonTrussGutterPoint2(endX + 3.0, transitionZ);
            startAngle1 = 0.0;
            endAngle1 = Math.PI / 2.0 - angle;
            startAngle2 = Math.PI + (Math.PI / 2.0 - angle);
            endAngle2 = Math.PI;
        }

        // The parts hold 2 + 13 + 2 + 13 + 2 = 32 points, and the four shared joints merge in
        // JoinPath, leaving 28.
        var path = JoinPath(
            new[] { outer, lip3 },
            SampleArc(elbowCenter1, 3.0, startAngle1, endAngle1),
            new[] { elbowEnd1, elbowStart2 },
            SampleArc(elbowCenter2, 3.0, startAngle2, endAngle2),
            new[] { transition, end });

        // Any other count means an extra or missing coincident joint, for example a zero-length
        // straight leg, and the path is rejected.
        if (path.Count != 28)
        {
            throw new CommonTrussCalculationException($"The {side} downspout path did not produce the authoritative 28 stations.");
        }

        // The loop starts at 1 so that each station can be compared with the previous one.
        for (var index = 1; index < path.Count; index++)
        {
            if (!double.IsFinite(path[index].X) || !double.IsFinite(path[index].Z))
            {
                throw new CommonTrussCalculationException($"The {side} downspout path contains a non-finite station.");
            }

            // Z may not increase beyond 1e-7 between stations, so the water path always runs
            // downward or stays level.
            if (path[index].Z > path[index - 1].Z + 1e-7)
            {
                throw new CommonTrussCalculationException($"The {side} downspout path reverses upward.");
            }
        }

        return path;
    }

    /// <summary>
    /// Returns ElbowSegments + 1 points, including both end angles, evenly spaced in angle. The Z
    /// term is subtracted, so a positive angle moves below the center.
    /// </summary>
    private static IReadOnlyList<CommonTrussGutterPoint2> SampleArc(
        CommonTrussGutterPoint2 center,
        double radius,
        double startAngle,
        double endAngle)
    {
        var points = new CommonTrussGutterPoint2[ElbowSegments + 1];
        for (var index = 0; index <= ElbowSegments; index++)
        {
            var angle = startAngle + (endAngle - startAngle) * index / ElbowSegments;
            points[index] = new CommonTrussGutterPoint2(
                center.X + radius * Math.Cos(angle),
                center.Z - radius * Math.Sin(angle));
        }

        return points;
    }

    /// <summary>
    /// Concatenates the parts in order, skipping any point within 1e-7 of the last kept one; this
    /// merges the arc ends with their straight neighbours.
    /// </summary>
    private static IReadOnlyList<CommonTrussGutterPoint2> JoinPath(params IReadOnlyList<CommonTrussGutterPoint2>[] parts)
    {
        var points = new List<CommonTrussGutterPoint2>();
        foreach (var part in parts)
        {
            foreach (var point in part)
            {
                // The negated comparison also keeps a point whose distance is NaN, so NaN stations
                // reach DownspoutPath's finiteness check instead of being dropped.
                if (points.Count == 0 || !(Distance(points[^1], point) <= 1e-7))
                {
                    points.Add(point);
                }
            }
        }

        return points;
    }

    /// <summary>
    /// Section-view distance in X and Z, used for the 1e-7 joint merging.
    /// </summary>
    private static double Distance(CommonTrussGutterPoint2 a, CommonTrussGutterPoint2 b) =>
        Math.Sqrt(Math.Pow(a.X - b.X, 2.0) + Math.Pow(a.Z - b.Z, 2.0));

    /// <summary>
    /// Packages one downspout; the angle is stored in degrees, as chosen by DownspoutAngle.
    /// </summary>
    private static CommonTrussDownspoutSolidSpec Downspout(
        string name,
        string side,
        string end,
        string sectionType,
        IReadOnlyList<CommonTrussGutterPoint2> path,
        double yCenter,
        double sectionDepth,
        double sectionWidth,
        double diameter,
        double angle) => new()
        {
            Name = name,
            Side = side,
            End = end,
            SectionType = sectionType,
            Centerline = path,
            YCenterInches = yCenter,
            SectionDepthInches = sectionDepth,
            SectionWidthInches = sectionWidth,
            DiameterInches = diameter,
            ElbowAngleDegrees = angle
        };

    /// <summary>
    /// Rejects NaN, infinities, zero and negatives, and returns the value unchanged otherwise.
    /// </summary>
    private static double Positive(double value, string label)
    {
        if (!double.IsFinite(value) || value <= 0.0)
        {
            throw new CommonTrussCalculationException($"{label} must be a finite value greater than zero.");
        }

        return value;
    }

    /// <summary>
    /// Turns a color string into six upper-case hex digits, using FFFFFF when the setting is null.
    /// </summary>
    private static string NormalizeHex(string? value)
    {
        // Whitespace and every leading '#' are stripped, so "#ff8800" becomes "FF8800".
        var normalized = (value ?? "FFFFFF").Trim().TrimStart('#').ToUpperInvariant();
        // The length check rejects short and long forms such as three-digit colors, and the parse
        // rejects non-hex characters.
        if (normalized.Length != 6 || !int.TryParse(normalized, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _))
        {
            throw new CommonTrussCalculationException("Gutter material must be a six-digit hexadecimal color.");
        }

        return normalized;
    }
}
