/*
 * Builds the geometry plan for the roof cladding sheets and an optional ridge cap on a common
 * truss roof. Calculate first checks that the parameters, array plan, roof envelope and options
 * agree, and returns an empty plan when cladding is off. Otherwise it derives the
 * building-direction (Y) extent and, unless a roof return defers the sheets, builds a left and a
 * right slope solid with BuildCladdingSolid. Each X/Z profile is made by shifting points along the
 * slope tangent and outward normal, and NormalizeProfile orders it to a positive signed area. The
 * ridge-cap profile comes from the envelope's pitch cosine and sine.
 */
namespace BriroLor.Core.CommonTruss;

public static class CommonTrussRoofCladdingCalculator
{
    /// <summary>
    /// Tolerance for comparing doubles, and the limit below which lengths, runs and areas count as
    /// degenerate.
    /// </summary>
    private const double Epsilon = 1e-9;

    public static CommonTrussRoofCladdingPlan Calculate(
        CommonTrussParameters parameters,
        CommonTrussArrayPlan arrayPlan,
        CommonTrussRoofEnvelopeResult roofEnvelope,
        CommonTrussRoofCladdingOptions options,
        CommonTrussRoofBattenPlan roofBattenPlan,
        double ridgeCapWidthInches,
        double ridgeCapThicknessInches)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(arrayPlan);
        ArgumentNullException.ThrowIfNull(roofEnvelope);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(roofBattenPlan);
        CommonTrussTypeGuard.RequireSupported(parameters, "Common roof-cladding calculator");

        // The consistency checks run before the disabled early return, so a mismatched set of
        // inputs throws even when cladding is off.
        if (roofEnvelope.AdvancedEnabled != options.AdvancedEnabled)
        {
            throw new CommonTrussCalculationException("The roof-cladding options do not match the Common roof-envelope Advanced state.");
        }

        // Ply and length are compared within Epsilon, not exactly, because both sides are computed
        // doubles.
        if (Math.Abs(parameters.PlyThicknessInches - arrayPlan.PlyInches) > Epsilon)
        {
            throw new CommonTrussCalculationException("The roof-cladding array plan ply does not match Common Truss parameters.");
        }

        if (Math.Abs(parameters.BuildingLengthInches - arrayPlan.ArrayLengthInches) > Epsilon)
        {
            throw new CommonTrussCalculationException("The roof-cladding array plan building length does not match Common Truss parameters.");
        }

        // When disabled, thickness, extension and ridge-cap sizes are not validated at all, and
        // the Y range is copied unchanged from the envelope.
        if (!options.Enabled)
        {
            return new CommonTrussRoofCladdingPlan
            {
                AdvancedEnabled = options.AdvancedEnabled,
                Enabled = false,
                DeferredForRoofReturn = false,
                RidgeCapRequested = options.RidgeCapRequested,
                RidgeCapEnabled = false,
                MaterialId = options.MaterialId,
                ThicknessInches = 0.0,
                ExtensionInches = 0.0,
                SupportOffsetInches = 0.0,
                FinishFasciaOffsetInches = 0.0,
                YMinInches = roofEnvelope.RoofCoveringFrontYInches,
                YMaxInches = roofEnvelope.RoofCoveringBackYInches,
                CladdingSolids = [],
                RidgeCap = null
            };
        }

        // Extension only has to be finite, so it may be zero or negative. A negative value
        // shortens each sheet, and BuildCladdingSolid rejects it once no slope run is left.
        ValidatePositive(options.ThicknessInches, "Roof cladding thickness");
        ValidateFinite(options.ExtensionInches, "Roof cladding extension");
        ValidateNonNegative(roofBattenPlan.CoveringSupportOffsetInches, "Roof covering support offset");
        // CosPhi is the divisor in RidgeCapProfile, so a near-zero or non-finite value is rejected
        // here even when no ridge cap is requested.
        if (Math.Abs(roofEnvelope.CosPhi) <= Epsilon || !double.IsFinite(roofEnvelope.CosPhi))
        {
            throw new CommonTrussCalculationException("The selected pitch cannot produce valid roof cladding.");
        }

        var supportOffset = roofBattenPlan.CoveringSupportOffsetInches;
        // The finish-fascia offset is non-zero only when sub-fascia, rake board and the
        // finish-fascia request are all set.
        var finishFasciaOffset = roofEnvelope.SubFasciaEnabled
            && roofEnvelope.RakeBoardEnabled
            && options.FinishFasciaRequested
            ? options.FinishFasciaThicknessInches
            : 0.0;
        // A positive infinity is rejected here. A NaN fails the comparison, skips this check and
        // is caught by the finiteness test below.
        if (finishFasciaOffset > 0.0)
        {
            ValidatePositive(finishFasciaOffset, "Finish-fascia offset");
        }

        // The front always grows by the offset. The back grows only with a rake board and a
        // GableMode other than "FRONT". Example: front -12, back 252, offset 0.75 gives -12.75 to
        // 252.75.
        var yMin = roofEnvelope.RoofCoveringFrontYInches - finishFasciaOffset;
        var yMax = roofEnvelope.RoofCoveringBackYInches + (roofEnvelope.RakeBoardEnabled && roofEnvelope.GableMode != "FRONT"
            ? finishFasciaOffset
            : 0.0);
        if (!double.IsFinite(yMin) || !double.IsFinite(yMax) || yMax - yMin <= Epsilon)
        {
            throw new CommonTrussCalculationException("Roof cladding has no valid building-direction length.");
        }

        // The negated >= form also treats a NaN overhang as deferred. Example: front overhang 6
        // with return extension 8 defers, so no slope solids are built and the list stays empty.
        var deferred = options.RoofReturnEnabled
            && (!(options.RawFrontGableOverhangInches >= options.ReturnExtensionInches)
                || !(options.RawBackGableOverhangInches >= options.ReturnExtensionInches));
        var solids = new List<CommonTrussRoofCladdingSolidSpec>(2);
        if (!deferred)
        {
            // Both sides share one ridge point, one Y range and one support offset; only the eave,
            // tangent and normal differ.
            solids.Add(BuildCladdingSolid(
                "LEFT",
                "CLADDING_LEFT",
                roofEnvelope.LeftEffectiveRoofEdge,
                roofEnvelope.UpperRoofRidge,
                roofEnvelope.LeftRoofTangent,
                roofEnvelope.LeftOutwardNormal,
                yMin,
                yMax,
                supportOffset,
                options));
            solids.Add(BuildCladdingSolid(
                "RIGHT",
                "CLADDING_RIGHT",
                roofEnvelope.RightEffectiveRoofEdge,
                roofEnvelope.UpperRoofRidge,
                roofEnvelope.RightRoofTangent,
                roofEnvelope.RightOutwardNormal,
                yMin,
                yMax,
                supportOffset,
                options));
        }

        CommonTrussRidgeCapSolidSpec? ridgeCap = null;
        var ridgeEnabled = options.RidgeCapRequested;
        if (ridgeEnabled)
        {
            ValidatePositive(ridgeCapWidthInches, "Ridge-cap width");
            ValidatePositive(ridgeCapThicknessInches, "Ridge-cap thickness");
            // With a rake board the cap starts where the cladding starts; without one it starts at
            // minus (front overhang + ply). It always keeps the cladding's length. Example: length
            // 265.5, overhang 12, ply 1.5 gives -13.5 to 252.
            var ridgeYMin = roofEnvelope.RakeBoardEnabled
                ? yMin
                : -(options.RawFrontGableOverhangInches + roofEnvelope.PlyInches);
            var ridgeYMax = ridgeYMin + (yMax - yMin);
            if (!double.IsFinite(ridgeYMin) || !double.IsFinite(ridgeYMax) || ridgeYMax - ridgeYMin <= Epsilon)
            {
                throw new CommonTrussCalculationException("The ridge cap has no valid building-direction length.");
            }

            ridgeCap = new CommonTrussRidgeCapSolidSpec
            {
                Name = "RIDGE_CAP",
                Profile = RidgeCapProfile(
                    roofEnvelope,
                    supportOffset,
                    options.ThicknessInches,
                    ridgeCapWidthInches,
                    ridgeCapThicknessInches),
                YMinInches = ridgeYMin,
                YMaxInches = ridgeYMax,
                WidthInches = ridgeCapWidthInches,
                ThicknessInches = ridgeCapThicknessInches,
                SupportOffsetInches = supportOffset,
                RoofCladdingThicknessInches = options.ThicknessInches,
                MaterialId = options.MaterialId,
                PhiRadians = roofEnvelope.PhiRadians
            };
        }

        return new CommonTrussRoofCladdingPlan
        {
            AdvancedEnabled = true,
            Enabled = true,
            DeferredForRoofReturn = deferred,
            RidgeCapRequested = options.RidgeCapRequested,
            RidgeCapEnabled = ridgeEnabled,
            MaterialId = options.MaterialId,
            ThicknessInches = options.ThicknessInches,
            ExtensionInches = options.ExtensionInches,
            SupportOffsetInches = supportOffset,
            FinishFasciaOffsetInches = finishFasciaOffset,
            YMinInches = yMin,
            YMaxInches = yMax,
            CladdingSolids = solids,
            RidgeCap = ridgeCap
        };
    }

    /// <summary>
    /// Produces a four-point slab for one slope. It runs from the eave point, shifted by the
    /// extension, up to the ridge point, lifted off the roof line first by the support offset and
    /// then by the cladding thickness.
    /// </summary>
    private static CommonTrussRoofCladdingSolidSpec BuildCladdingSolid(
        string side,
        string name,
        CommonTrussPoint2 effectiveEave,
        CommonTrussPoint2 ridge,
        CommonTrussRoofVector2 tangent,
        CommonTrussRoofVector2 normal,
        double yMin,
        double yMax,
        double supportOffset,
        CommonTrussRoofCladdingOptions options)
    {
        var inner = Offset(effectiveEave, tangent, -options.ExtensionInches);
        // Because inner is eave minus tangent times extension, this equals the eave-to-ridge
        // projection on the tangent plus ExtensionInches. Example: projection 100 with extension
        // -100 gives 0 and throws.
        var remainingRun = Dot(new CommonTrussRoofVector2(ridge.X - inner.X, ridge.Z - inner.Z), tangent);
        if (remainingRun <= Epsilon || !double.IsFinite(remainingRun))
        {
            throw new CommonTrussCalculationException($"{side} roof-cladding extension retracts the sheet beyond its usable roof slope.");
        }

        // Example: support offset 1.5 and thickness 0.5 put the underside of the sheet 1.5 and its
        // top face 2.0 along the normal from the roof line.
        var innerSupport = Offset(inner, normal, supportOffset);
        var outerSupport = Offset(ridge, normal, supportOffset);
        var outerCladding = Offset(outerSupport, normal, options.ThicknessInches);
        var innerCladding = Offset(innerSupport, normal, options.ThicknessInches);
        var profile = NormalizeProfile([innerSupport, outerSupport, outerCladding, innerCladding]);
        return new CommonTrussRoofCladdingSolidSpec
        {
            Name = name,
            Side = side,
            Profile = profile,
            YMinInches = yMin,
            YMaxInches = yMax,
            ThicknessInches = options.ThicknessInches,
            SupportOffsetInches = supportOffset,
            ExtensionInches = options.ExtensionInches,
            MaterialId = options.MaterialId,
            RoofTangent = tangent,
            OutwardNormal = normal
        };
    }

    /// <summary>
    /// Builds a six-point inverted V centred on the ridge X. Each leg runs width along the slope
    /// direction (cos, sin) mirrored in X and is thickened by thickness along that leg's normal.
    /// The apex is raised by thickness / cos so the top faces meet at the ridge X.
    /// </summary>
    private static IReadOnlyList<CommonTrussPoint2> RidgeCapProfile(
        CommonTrussRoofEnvelopeResult envelope,
        double supportOffset,
        double claddingThickness,
        double width,
        double thickness)
    {
        var cos = envelope.CosPhi;
        var sin = envelope.SinPhi;
        var x = envelope.UpperRoofRidge.X;
        // A line offset perpendicular to the slope by d crosses the ridge X at a height of d /
        // cos. Example: 1.5 + 0.5 = 2 with cos 0.8 raises the base by 2.5.
        var z = envelope.UpperRoofRidge.Z + (supportOffset + claddingThickness) / cos;
        // Example: width 6, cos 0.8, sin 0.6 puts the lower inner corners at x ± 4.8 and z - 3.6.
        return NormalizeProfile([
            new CommonTrussPoint2(x, z),
            new CommonTrussPoint2(x - width * cos, z - width * sin),
            new CommonTrussPoint2(x - width * cos - thickness * sin, z - width * sin + thickness * cos),
            new CommonTrussPoint2(x, z + thickness / cos),
            new CommonTrussPoint2(x + width * cos + thickness * sin, z - width * sin + thickness * cos),
            new CommonTrussPoint2(x + width * cos, z - width * sin)]);
    }

    /// <summary>
    /// The shoelace sum is twice the signed area. A positive result keeps the order and a negative
    /// one reverses it, so each returned profile has positive orientation, as a new array.
    /// Collinear or coincident points give near-zero area and throw.
    /// </summary>
    private static IReadOnlyList<CommonTrussPoint2> NormalizeProfile(IReadOnlyList<CommonTrussPoint2> points)
    {
        var signedArea = 0.0;
        for (var index = 0; index < points.Count; index++)
        {
            var current = points[index];
            var next = points[(index + 1) % points.Count];
            signedArea += current.X * next.Z - next.X * current.Z;
        }

        if (!double.IsFinite(signedArea) || Math.Abs(signedArea) <= Epsilon)
        {
            throw new CommonTrussCalculationException("Roof cladding produced a degenerate X/Z profile.");
        }

        return signedArea > 0.0
            ? points.ToArray()
            : points.Reverse().ToArray();
    }

    /// <summary>
    /// Moves the point by distance times the direction vector. The shift equals distance in inches
    /// only when the direction has unit length.
    /// </summary>
    private static CommonTrussPoint2 Offset(
        CommonTrussPoint2 point,
        CommonTrussRoofVector2 direction,
        double distance)
    {
        return new CommonTrussPoint2(
            point.X + direction.X * distance,
            point.Z + direction.Z * distance);
    }

    /// <summary>
    /// Plain X/Z dot product; with a unit tangent it gives the run of a vector along the slope.
    /// </summary>
    private static double Dot(CommonTrussRoofVector2 a, CommonTrussRoofVector2 b)
    {
        return a.X * b.X + a.Z * b.Z;
    }

    /// <summary>
    /// Rejects NaN, infinities, zero and any value not above Epsilon, so tiny positive inputs also
    /// fail.
    /// </summary>
    private static void ValidatePositive(double value, string label)
    {
        if (!double.IsFinite(value) || value <= Epsilon)
        {
            throw new CommonTrussCalculationException($"{label} must be a finite value greater than zero.");
        }
    }

    /// <summary>
    /// Exactly zero passes, so cladding may sit directly on the roof line.
    /// </summary>
    private static void ValidateNonNegative(double value, string label)
    {
        if (!double.IsFinite(value) || value < 0.0)
        {
            throw new CommonTrussCalculationException($"{label} must be a finite value that is not negative.");
        }
    }

    /// <summary>
    /// Zero and negative values pass; only NaN and infinities throw.
    /// </summary>
    private static void ValidateFinite(double value, string label)
    {
        if (!double.IsFinite(value))
        {
            throw new CommonTrussCalculationException($"{label} must be finite.");
        }
    }
}
