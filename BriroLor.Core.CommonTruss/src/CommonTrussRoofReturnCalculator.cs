/*
 * Builds a roof-return plan from validated truss, array and roof-envelope data. The plan holds the
 * return angles, the offsets at the pitch interface (used only when the return pitch differs from
 * the main pitch), the sub-fascia height datums, and a list of extruded solid specs for hip
 * rafters, fascia and common rafters. Calculate checks that the inputs describe the same building
 * and that the options agree with the envelope. When returns are off it gives back an all-zero
 * plan; otherwise it derives the angles and hands them to BuildReturnFraming. That method
 * describes each member as a four-point base profile plus an extrusion vector, and adds a
 * Y-mirrored back copy unless the array's gable mode is "FRONT". Every solid passes through
 * AddSolid, which rejects degenerate shapes and attaches a unit grain direction.
 */
namespace BriroLor.Core.CommonTruss;

public static class CommonTrussRoofReturnCalculator
{
    /// <summary>
    /// Shared by the 45° hip slope, the hip-rafter-2 run length and the half-ply diagonal offsets
    /// below.
    /// </summary>
    private static readonly double Sqrt2 = Math.Sqrt(2.0);
    /// <summary>
    /// Tolerance for the dimension-matching checks and for rejecting near-zero divisors, lengths
    /// and angles.
    /// </summary>
    private const double Epsilon = 1e-9;

    /// <summary>
    /// Throws CommonTrussCalculationException for any mismatch or unusable geometry rather than
    /// returning a partial plan; the disabled plan is the only non-throwing early exit.
    /// </summary>
    public static CommonTrussRoofReturnPlan Calculate(
        CommonTrussParameters parameters,
        CommonTrussArrayPlan arrayPlan,
        CommonTrussRoofEnvelopeResult envelope,
        CommonTrussRoofReturnOptions options)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(arrayPlan);
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(options);
        CommonTrussTypeGuard.RequireSupported(parameters, "Common roof-return calculator");
        // Span, building length and ply must agree to within Epsilon, because the framing mixes
        // coordinates from parameters, arrayPlan and envelope.
        if (Math.Abs(parameters.SpanInches - envelope.SpanInches) > Epsilon ||
            Math.Abs(arrayPlan.ArrayLengthInches - envelope.BuildingLengthInches) > Epsilon ||
            Math.Abs(arrayPlan.PlyInches - envelope.PlyInches) > Epsilon)
        {
            throw new CommonTrussCalculationException("The Roof Return solver received incompatible Common/Fink envelope/array data.");
        }
        // This runs before the enabled test, so a mismatched Advanced flag throws even when
        // returns are switched off.
        if (options.AdvancedEnabled != envelope.AdvancedEnabled)
        {
            throw new CommonTrussCalculationException("The Roof Return options do not match the Common/Fink roof-envelope Advanced state.");
        }
        // Returning here, before any sub-fascia check, means a disabled return needs no valid
        // fascia settings.
        if (!options.AdvancedEnabled || !options.Enabled)
        {
            return Disabled(options.SubFasciaType);
        }
        // Both the options and the shared envelope must have sub-fascia switched on.
        if (!options.SubFasciaEnabled || !envelope.SubFasciaEnabled)
        {
            throw new CommonTrussCalculationException("Common/Fink Roof Returns require Structural Sub-Fascia.");
        }
        // An ordinal comparison, so type strings that differ only in case count as a mismatch.
        if (!string.Equals(options.SubFasciaType, envelope.SubFasciaType, StringComparison.Ordinal))
        {
            throw new CommonTrussCalculationException("The Roof Return sub-fascia type does not match the shared roof envelope.");
        }
        if (Math.Abs(options.SubFasciaWidthInches - envelope.SubFasciaWidthInches) > Epsilon ||
            Math.Abs(options.SubFasciaDepthInches - envelope.SubFasciaDepthInches) > Epsilon)
        {
            throw new CommonTrussCalculationException("The Roof Return sub-fascia dimensions do not match the shared roof envelope.");
        }

        string returnType = options.ReturnType;
        // Only the exact upper-case strings pass; "Hip" or "full" are rejected.
        if (returnType is not ("HIP" or "FULL"))
        {
            throw new CommonTrussCalculationException("Common/Fink Roof Return Type must be Hip or Full.");
        }
        ValidatePositive(options.PitchX12, nameof(options.PitchX12));
        ValidatePositive(options.ExtensionInches, nameof(options.ExtensionInches));
        ValidatePositive(options.LengthInches, nameof(options.LengthInches));
        ValidatePositive(options.RakeBoardWidthInches, nameof(options.RakeBoardWidthInches));
        // Gable overhangs may be zero; they only feed MainRoofRequiresShaping.
        ValidateNonNegative(options.FrontGableOverhangInches, nameof(options.FrontGableOverhangInches));
        ValidateNonNegative(options.BackGableOverhangInches, nameof(options.BackGableOverhangInches));
        ValidatePositive(parameters.WebDepthInches, nameof(parameters.WebDepthInches));

        double pitch = options.PitchX12;
        double extension = options.ExtensionInches;
        double length = options.LengthInches;
        // Return slope angle. Example: pitch 4 gives atan(4/12) ≈ 18.43°.
        double phi3 = Math.Atan(pitch / 12.0);
        // Slope of a 45° hip between two planes of the return pitch: each 12 of common run becomes
        // 12·√2 of diagonal run for the same rise.
        double phiHip2 = Math.Atan(pitch / (12.0 * Sqrt2));
        // Second plan leg of the hip, scaled by the ratio of return pitch to main pitch. Example:
        // return 4, main 8, extension 12 gives 6; equal pitches give the extension itself.
        double extensionModifier = pitch / parameters.PitchX12 * extension;
        // Plan length of the hip over the two legs. Continuing the example, √(144 + 36) ≈ 13.416;
        // equal pitches give extension·√2.
        double hipExtension = Math.Sqrt(extension * extension + extensionModifier * extensionModifier);
        if (hipExtension <= Epsilon)
        {
            throw new CommonTrussCalculationException("Roof return extension cannot produce a hip.");
        }
        // Hip slope is the rise over the extension (extension·pitch/12) divided by the hip's plan
        // length. In the example, atan(0.3333·0.8944) ≈ 16.6°; with equal pitches this equals
        // phiHip2.
        double phiHip = Math.Atan((pitch / 12.0) * extension / hipExtension);
        // Plan angle between the hip and the extension direction: acos(12/13.416) ≈ 26.57° in the
        // example, 45° for equal pitches. The clamp keeps rounding from pushing the ratio past 1,
        // which would make Acos return NaN.
        double zeta = Math.Acos(Math.Clamp(extension / hipExtension, -1.0, 1.0));
        var fasciaDatums = FasciaDatums(envelope, options);
        // These interface values stay zero unless the return and main pitches differ, and the
        // zeros are reported as they are.
        double tcy4mod = 0.0;
        double tcy4rmod = 0.0;
        double returnExt2Mod = 0.0;
        double aBar = 0.0;
        double hipOffsetX = 0.0;
        double bBar = 0.0;
        double eBar = 0.0;
        double fBar = 0.0;
        if (Math.Abs(pitch - parameters.PitchX12) > Epsilon)
        {
            double tanMain = envelope.TanPhi;
            double tanReturn = Math.Tan(phi3);
            // Vertical step at the interface over one sub-fascia width. Example: main tan 0.6667,
            // return tan 0.3333, width 1.5 gives -0.5.
            tcy4mod = -options.SubFasciaWidthInches * (tanMain - tanReturn);
            // The left and right steps are kept as separate values but are equal here.
            tcy4rmod = tcy4mod;
            if (Math.Abs(tanMain) <= Epsilon)
            {
                throw new CommonTrussCalculationException("Main roof pitch cannot produce a return interface.");
            }
            // Horizontal shift matching that vertical step along the main slope. This division is
            // why a flat main roof (tan 0) is rejected just above.
            returnExt2Mod = tcy4mod / tanMain;
            // Compound angles that combine the plan angle zeta with the hip slope phiHip; they are
            // used only to form denom and bBar.
            double sigma = Math.Atan(Math.Tan(zeta) / Math.Cos(phiHip));
            double a = Math.Atan(Math.Tan(zeta) * Math.Cos(phiHip));
            double delta = Math.Atan(Math.Sin(zeta) * Math.Tan(phiHip));
            double phiHip2Modifier = Math.Atan(Math.Cos(zeta) * Math.Tan(phiHip));
            double denominatorModifier = Math.Tan(phi3) - Math.Tan(phiHip2Modifier);
            // Each of these three values is a divisor below, so a near-zero value stops the
            // calculation instead of producing an infinite offset.
            if (Math.Abs(denominatorModifier) <= Epsilon ||
                Math.Abs(Math.Cos(delta)) <= Epsilon ||
                Math.Abs(Math.Cos(phiHip2Modifier)) <= Epsilon)
            {
                throw new CommonTrussCalculationException("Roof-return pitch combination has an invalid hip intersection.");
            }
            double denom = Math.Cos(sigma) / Math.Cos(delta) +
                Math.Sin(a) / Math.Cos(phiHip2Modifier) *
                ((tanMain - Math.Tan(delta)) / denominatorModifier);
            if (Math.Abs(denom) <= Epsilon)
            {
                throw new CommonTrussCalculationException("Roof-return hip cut calculation is singular.");
            }
            // Interface offset, obtained as one ply divided by the compound denominator.
            aBar = arrayPlan.PlyInches / denom;
            // Component of the hip's plan length, less one ply, taken along sin(zeta). Example:
            // (13.416 - 1.5)·0.4472 ≈ 5.33.
            hipOffsetX = (hipExtension - arrayPlan.PlyInches) * Math.Sin(zeta);
            bBar = aBar * ((tanMain - Math.Tan(delta)) / denominatorModifier);
            double tanZeta = Math.Tan(zeta);
            if (Math.Abs(tanZeta) <= Epsilon)
            {
                throw new CommonTrussCalculationException("Roof-return hip angle cannot produce cut offsets.");
            }
            // eBar and fBar, and bBar through fBar, are written only to the returned plan; the
            // framing below does not take them.
            eBar = extension - (extensionModifier + tcy4rmod - aBar) / tanZeta;
            fBar = extensionModifier + tcy4rmod - tanZeta * (extension - bBar);
        }

        // Same expression as extensionModifier, reported as ReturnExt2Inches.
        double returnExt2 = pitch / parameters.PitchX12 * extension;
        // Example: extension 12, modifier 6, ply 1.5 gives a minimum of 19.5; the Epsilon slack
        // lets a length equal to the minimum up to rounding pass.
        double minimumLength = extension + extensionModifier + arrayPlan.PlyInches;
        if (length + Epsilon < minimumLength)
        {
            throw new CommonTrussCalculationException($"Roof return length is too short; minimum is {minimumLength:0.####} inches.");
        }

        // extensionModifier goes into BuildReturnFraming's returnExt2 slot; the out values are
        // copied into the plan below.
        var solids = BuildReturnFraming(parameters, arrayPlan, envelope, options, returnType, phi3, phiHip2, extension, length, extensionModifier, returnExt2Mod, hipExtension, phiHip, zeta, tcy4mod, tcy4rmod, aBar, hipOffsetX, fasciaDatums.fy1l, fasciaDatums.fy2l, fasciaDatums.fy1r, fasciaDatums.fy2r, out double leftCommonX, out double rightCommonX, out double fullSpacingSourceLength, out double fullActualBoundarySpan);

        // MainRoofRequiresShaping is set when either gable overhang is shorter than the return
        // extension.
        return new CommonTrussRoofReturnPlan
        {
            Enabled = true,
            ReturnType = returnType,
            PitchX12 = pitch,
            Phi3Radians = phi3,
            PhiHip2Radians = phiHip2,
            ExtensionInches = extension,
            LengthInches = length,
            MinimumLengthInches = minimumLength,
            ReturnExt2Inches = returnExt2,
            ReturnExtHipInches = hipExtension,
            PhiHipRadians = phiHip,
            ZetaRadians = zeta,
            Tcy4ModInches = tcy4mod,
            Tcy4RModInches = tcy4rmod,
            ReturnExt2ModInches = returnExt2Mod,
            ABarInches = aBar,
            HipOffsetXInches = hipOffsetX,
            BBarInches = bBar,
            EBarInches = eBar,
            FBarInches = fBar,
            FasciaType = options.SubFasciaType,
            FasciaWidthInches = options.SubFasciaWidthInches,
            FasciaDepthInches = options.SubFasciaDepthInches,
            Fy1LeftInches = fasciaDatums.fy1l,
            Fy2LeftInches = fasciaDatums.fy2l,
            Fy1RightInches = fasciaDatums.fy1r,
            Fy2RightInches = fasciaDatums.fy2r,
            LeftCommonXInches = leftCommonX,
            RightCommonXInches = rightCommonX,
            FullSpacingSourceLengthInches = fullSpacingSourceLength,
            FullActualBoundarySpanInches = fullActualBoundarySpan,
            MainRoofRequiresShaping = options.FrontGableOverhangInches < extension || options.BackGableOverhangInches < extension,
            FramingSolids = solids
        };
    }

    /// <summary>
    /// FasciaType keeps the caller's value, or becomes "NONE" when that is blank; every other
    /// number is zero and the solid list is empty.
    /// </summary>
    private static CommonTrussRoofReturnPlan Disabled(string fasciaType) => new()
    {
        Enabled = false,
        ReturnType = "NONE",
        PitchX12 = 0.0,
        Phi3Radians = 0.0,
        PhiHip2Radians = 0.0,
        ExtensionInches = 0.0,
        LengthInches = 0.0,
        MinimumLengthInches = 0.0,
        ReturnExt2Inches = 0.0,
        ReturnExtHipInches = 0.0,
        PhiHipRadians = 0.0,
        ZetaRadians = 0.0,
        Tcy4ModInches = 0.0,
        Tcy4RModInches = 0.0,
        ReturnExt2ModInches = 0.0,
        ABarInches = 0.0,
        HipOffsetXInches = 0.0,
        BBarInches = 0.0,
        EBarInches = 0.0,
        FBarInches = 0.0,
        FasciaType = string.IsNullOrWhiteSpace(fasciaType) ? "NONE" : fasciaType,
        FasciaWidthInches = 0.0,
        FasciaDepthInches = 0.0,
        Fy1LeftInches = 0.0,
        Fy2LeftInches = 0.0,
        Fy1RightInches = 0.0,
        Fy2RightInches = 0.0,
        LeftCommonXInches = 0.0,
        RightCommonXInches = 0.0,
        FullSpacingSourceLengthInches = 0.0,
        FullActualBoundarySpanInches = 0.0,
        MainRoofRequiresShaping = false,
        FramingSolids = Array.Empty<CommonTrussRoofReturnSolidSpec>()
    };

    /// <summary>
    /// Gives two Z datums per side for the fascia profiles. The fascia code uses fy1 minus the
    /// fascia depth as the lower Z and fy2 as the upper Z.
    /// </summary>
    private static (double fy1l, double fy2l, double fy1r, double fy2r) FasciaDatums(
        CommonTrussRoofEnvelopeResult envelope,
        CommonTrussRoofReturnOptions options)
    {
        // Both sides start from the Z of the envelope's structural upper tail.
        double leftStart = envelope.LeftStructuralUpperTail.Z;
        double rightStart = envelope.RightStructuralUpperTail.Z;
        double width = options.SubFasciaWidthInches;
        double tan = envelope.TanPhi;
        double cos = envelope.CosPhi;
        // Example with width 1.5 and tan 0.6667: DROP lowers both datums by 1.0, BEVEL lowers only
        // fy2 by 1.0, FLUSH lowers neither, and SQUARE lowers fy2 by width·tan·cos, which is
        // width·sin of the main angle. An unknown type throws, but only on the enabled path.
        return options.SubFasciaType switch
        {
            "DROP" => (leftStart - width * tan, leftStart - width * tan, rightStart - width * tan, rightStart - width * tan),
            "BEVEL" => (leftStart, leftStart - width * tan, rightStart, rightStart - width * tan),
            "FLUSH" => (leftStart, leftStart, rightStart, rightStart),
            "SQUARE" => (leftStart, leftStart - width * tan * cos, rightStart, rightStart - width * tan * cos),
            _ => throw new CommonTrussCalculationException("Structural sub-fascia type must be DROP, BEVEL, FLUSH, or SQUARE.")
        };
    }

    /// <summary>
    /// Appends the solids in a fixed order: hip rafter 1 on both sides, hip rafter 2 on both sides
    /// (HIP only), fascia, the first common rafter on each side, then the spaced common rafters.
    /// The out values report where the common rafters sit and how much length the FULL spacing loop
    /// had to fill.
    /// </summary>
    private static IReadOnlyList<CommonTrussRoofReturnSolidSpec> BuildReturnFraming(
        CommonTrussParameters parameters,
        CommonTrussArrayPlan arrayPlan,
        CommonTrussRoofEnvelopeResult envelope,
        CommonTrussRoofReturnOptions options,
        string returnType,
        double phi3,
        double phiHip2,
        double returnExtension,
        double returnLength,
        double returnExt2,
        double returnExt2Mod,
        double returnExtHip,
        double phiHip,
        double zeta,
        double tcy4mod,
        double tcy4rmod,
        double aBar,
        double hipOffsetX,
        double fy1l,
        double fy2l,
        double fy1r,
        double fy2r,
        out double leftCommonX,
        out double rightCommonX,
        out double fullSpacingSourceLength,
        out double fullActualBoundarySpan)
    {
        var solids = new List<CommonTrussRoofReturnSolidSpec>();
        double leftStart = envelope.LeftStructuralUpperTail.Z;
        double rightStart = envelope.RightStructuralUpperTail.Z;
        double tanMain = envelope.TanPhi;
        double tanReturn = Math.Tan(phi3);
        double tanZeta = Math.Tan(zeta);
        double ply = arrayPlan.PlyInches;
        double webDepth = parameters.WebDepthInches;

        // Hip rafter 1 profile in local (run, height) terms. The run goes from returnExt2Mod to
        // returnExtHip - ply, because the returnExt2Mod terms in hx1c cancel.
        double hx1a = returnExt2Mod;
        double hx1b = returnExt2Mod;
        double hx1c = hx1a + returnExtHip - ply - returnExt2Mod;
        double hx1d = hx1c;
        // Top edge at the low end: the tail height plus the interface step, carried up the hip
        // slope over returnExt2Mod.
        double hy1a = leftStart + tcy4mod + returnExt2Mod * Math.Tan(phiHip);
        // Lower edge sits webDepth/cos(phiHip) below the top, the vertical depth of a member of
        // that perpendicular depth on this slope.
        double hy1b = hy1a - webDepth / Math.Cos(phiHip);
        // hx1c and hx1d are equal, so both far-end heights rise by the same run times tan(phiHip).
        double hy1c = hy1a + (hx1d - hx1a) * Math.Tan(phiHip);
        double hy1d = hy1b + (hx1c - hx1a) * Math.Tan(phiHip);
        // The right hip uses the right tail height and the right interface step, with the same run
        // values as the left.
        double hy2a = rightStart + tcy4rmod + returnExt2Mod * Math.Tan(phiHip);
        double hy2b = hy2a - webDepth / Math.Cos(phiHip);
        double hy2c = hy2a + (hx1d - hx1a) * Math.Tan(phiHip);
        double hy2d = hy2b + (hx1c - hx1a) * Math.Tan(phiHip);

        double hipShiftZ = 0.0;
        double leftHipShiftX;
        double rightHipShiftX;
        // The hip shift X values move inward by the interface offsets only when pitches differ.
        // Otherwise they sit at the overhang edges.
        if (Math.Abs(phi3 - envelope.PhiRadians) > Epsilon)
        {
            if (Math.Abs(tanZeta) <= Epsilon)
            {
                throw new CommonTrussCalculationException("Roof-return hip angle is invalid.");
            }
            hipShiftZ = aBar * (tanMain - tanReturn) / tanZeta;
            // Moves the left hip inward from the overhang edge by the return leg and its interface
            // shift, then back by hipOffsetX and aBar; the right side mirrors every term.
            leftHipShiftX = -parameters.OverhangLeftInches + returnExt2 + returnExt2Mod - hipOffsetX - aBar;
            rightHipShiftX = parameters.OverhangRightInches - returnExt2 - returnExt2Mod + hipOffsetX + aBar;
        }
        else
        {
            leftHipShiftX = -parameters.OverhangLeftInches;
            rightHipShiftX = parameters.OverhangRightInches;
        }

        // Front and back Y placements are each pulled in by ply·cos(zeta), the run-direction share
        // of the ply once the hip is turned by zeta.
        double frontHipY = -returnExtension - ply + ply * Math.Cos(zeta);
        double backHipY = returnExtension - ply * Math.Cos(zeta);
        // The heights are passed as a, b, d, c so that the base loop reads top-low, bottom-low,
        // bottom-high, top-high, a non-crossing quadrilateral.
        AppendHipRafter1(solids, "LEFT", parameters, arrayPlan, zeta, hx1a, hx1b, hx1c, hx1d, hy1a, hy1b, hy1d, hy1c,
            new CommonTrussRoofReturnVector3(leftHipShiftX, frontHipY, hipShiftZ),
            new CommonTrussRoofReturnVector3(leftHipShiftX, backHipY, hipShiftZ));
        AppendHipRafter1(solids, "RIGHT", parameters, arrayPlan, zeta, hx1a, hx1b, hx1c, hx1d, hy2a, hy2b, hy2d, hy2c,
            new CommonTrussRoofReturnVector3(rightHipShiftX, frontHipY, hipShiftZ),
            new CommonTrussRoofReturnVector3(rightHipShiftX, backHipY, hipShiftZ));

        if (returnType == "HIP")
        {
            // Plan length of a 45° hip over the extension, less one ply; AppendHipRafter2
            // recomputes the same value.
            double hx2a = returnExtension * Sqrt2 - ply;
            double hy2x1 = leftStart + tcy4mod;
            // Vertical depth of the member on the phiHip2 slope, as for hip rafter 1.
            double hy2x2 = hy2x1 - webDepth / Math.Cos(phiHip2);
            double hy2x3 = hy2x1 + hx2a * Math.Tan(phiHip2);
            double hy2x4 = hy2x2 + hx2a * Math.Tan(phiHip2);
            double rhy2x1 = rightStart + tcy4rmod;
            double rhy2x2 = rhy2x1 - webDepth / Math.Cos(phiHip2);
            double rhy2x3 = rhy2x1 + hx2a * Math.Tan(phiHip2);
            double rhy2x4 = rhy2x2 + hx2a * Math.Tan(phiHip2);
            // Heights are again passed out of order so that the base points go around the profile
            // in sequence.
            AppendHipRafter2(solids, "LEFT", parameters, arrayPlan, returnExtension, returnLength, hy2x1, hy2x2, hy2x4, hy2x3);
            AppendHipRafter2(solids, "RIGHT", parameters, arrayPlan, returnExtension, returnLength, rhy2x1, rhy2x2, rhy2x4, rhy2x3);
        }

        const string fasciaRole = "ROOF_FRAME";
        double fasciaWidth = options.SubFasciaWidthInches;
        double fasciaDepth = options.SubFasciaDepthInches;
        double rakeWidth = options.RakeBoardWidthInches;
        // The front fascia sits one ply outside the return extension.
        double fasciaFrontY = -returnExtension - ply;
        if (returnType == "HIP")
        {
            // Left return fascia: it runs from the outer face of the left sub-fascia for
            // returnLength plus two fascia widths and is extruded outward by the rake board width.
            // Example: overhang 12, width 1.5, length 30 gives X from -13.5 to 19.5.
            AppendFrontBackAxisSolid(solids, "FASCIA2", "RETURN_FASCIA2", new[]
            {
                P(-parameters.OverhangLeftInches - fasciaWidth, fasciaFrontY, fy1l - fasciaDepth),
                P(-parameters.OverhangLeftInches - fasciaWidth + returnLength + 2.0 * fasciaWidth, fasciaFrontY, fy1l - fasciaDepth),
                P(-parameters.OverhangLeftInches - fasciaWidth + returnLength + 2.0 * fasciaWidth, fasciaFrontY, fy2l),
                P(-parameters.OverhangLeftInches - fasciaWidth, fasciaFrontY, fy2l)
            }, new CommonTrussRoofReturnVector3(0.0, -rakeWidth, 0.0), arrayPlan, "LEFT", fasciaRole);
            double leftFasciaEndX = -parameters.OverhangLeftInches - fasciaWidth + returnLength + 2.0 * fasciaWidth;
            // End piece one fascia width wide at the inner end of FASCIA2, extruded back toward
            // the building by the return extension.
            AppendFrontBackAxisSolid(solids, "FASCIA3", "RETURN_FASCIA3", new[]
            {
                P(leftFasciaEndX - fasciaWidth, fasciaFrontY, fy1l - fasciaDepth),
                P(leftFasciaEndX, fasciaFrontY, fy1l - fasciaDepth),
                P(leftFasciaEndX, fasciaFrontY, fy2l),
                P(leftFasciaEndX - fasciaWidth, fasciaFrontY, fy2l)
            }, new CommonTrussRoofReturnVector3(0.0, returnExtension, 0.0), arrayPlan, "LEFT", fasciaRole);
            double rightOuter = parameters.SpanInches + parameters.OverhangRightInches + fasciaWidth;
            // Inner end of the right fascia, measured back from the right outer face by the same
            // returnLength plus two widths as on the left.
            double rightFasciaX = rightOuter - returnLength - 2.0 * fasciaWidth;
            AppendFrontBackAxisSolid(solids, "FASCIA2", "RETURN_FASCIA2", new[]
            {
                P(rightOuter, fasciaFrontY, fy1r - fasciaDepth),
                P(rightFasciaX, fasciaFrontY, fy1r - fasciaDepth),
                P(rightFasciaX, fasciaFrontY, fy2r),
                P(rightOuter, fasciaFrontY, fy2r)
            }, new CommonTrussRoofReturnVector3(0.0, -rakeWidth, 0.0), arrayPlan, "RIGHT", fasciaRole);
            // The base runs from rightFasciaX toward +X, mirroring the left end piece across the
            // span.
            AppendFrontBackAxisSolid(solids, "FASCIA3", "RETURN_FASCIA3", new[]
            {
                P(rightFasciaX + fasciaWidth, fasciaFrontY, fy1r - fasciaDepth),
                P(rightFasciaX, fasciaFrontY, fy1r - fasciaDepth),
                P(rightFasciaX, fasciaFrontY, fy2r),
                P(rightFasciaX + fasciaWidth, fasciaFrontY, fy2r)
            }, new CommonTrussRoofReturnVector3(0.0, returnExtension, 0.0), arrayPlan, "RIGHT", fasciaRole);
        }
        else
        {
            // A FULL return has one fascia across the whole width, from the left outer face to the
            // right outer face. Both of its Z limits come from the left datums.
            double rightOuter = parameters.SpanInches + parameters.OverhangRightInches + fasciaWidth;
            AppendFrontBackAxisSolid(solids, "FASCIA2", "RETURN_FASCIA2", new[]
            {
                P(-parameters.OverhangLeftInches - fasciaWidth, fasciaFrontY, fy1l - fasciaDepth),
                P(rightOuter, fasciaFrontY, fy1l - fasciaDepth),
                P(rightOuter, fasciaFrontY, fy2l),
                P(-parameters.OverhangLeftInches - fasciaWidth, fasciaFrontY, fy2l)
            }, new CommonTrussRoofReturnVector3(0.0, -rakeWidth, 0.0), arrayPlan, "FULL", fasciaRole);
        }

        // Common rafters sit one return leg plus the interface shift inside each overhang edge.
        // Example: overhang 12 and equal pitches with extension 12 give leftCommonX 0.
        leftCommonX = -parameters.OverhangLeftInches + returnExt2 + returnExt2Mod;
        rightCommonX = parameters.SpanInches + parameters.OverhangRightInches - returnExt2 - returnExt2Mod;
        // Each side's rafter starts at its tail height plus its interface step; later instances
        // are X-shifted copies of these two bases.
        var leftBase = CommonRafterBase(leftCommonX, parameters, arrayPlan, returnExtension, phi3, leftStart + tcy4mod);
        var rightBase = CommonRafterBase(rightCommonX, parameters, arrayPlan, returnExtension, phi3, rightStart + tcy4rmod);
        // Rafter 1 is placed at the base X itself, with no shift.
        AppendCommonRafterInstance(solids, "RETURN_COMMON_RAFTER1", leftBase, "LEFT", arrayPlan, 0.0);
        AppendCommonRafterInstance(solids, "RETURN_COMMON_RAFTER1", rightBase, "RIGHT", arrayPlan, 0.0);

        double lowerStart = returnExtension + returnExt2 + ply;
        fullSpacingSourceLength = 0.0;
        if (returnType == "HIP")
        {
            // Length of return left over after the outer leg and one ply. Example: length 60,
            // extension 12, leg 12, ply 1.5 gives 34.5.
            double cutLower = returnLength - lowerStart;
            // Rafter 2 is added only when more than three plies remain; in the example it sits at
            // 60 - 25.5 = 34.5 when returnExt2Mod is 0.
            if (cutLower > 3.0 * ply)
            {
                double upperStart = returnLength - (returnExtension + returnExt2 + returnExt2Mod + ply);
                AppendCommonRafterInstance(solids, "RETURN_COMMON_RAFTER2", leftBase, "LEFT", arrayPlan, upperStart);
                // The right side takes negative shifts so that its copies move inward toward -X.
                AppendCommonRafterInstance(solids, "RETURN_COMMON_RAFTER2", rightBase, "RIGHT", arrayPlan, -upperStart);
            }
            // Spaced rafters sit at spacing, 2·spacing and so on for as long as at least spacing +
            // ply remains. With spacing 24 in the example, only rafter 3 at 24 fits, because 10.5
            // is left after it.
            if (cutLower >= arrayPlan.SpacingInches + ply)
            {
                double remaining = cutLower;
                double upper = arrayPlan.SpacingInches;
                // Numbering starts at 3 whether or not rafter 2 was added.
                int index = 3;
                while (remaining >= arrayPlan.SpacingInches + ply)
                {
                    AppendCommonRafterInstance(solids, $"RETURN_COMMON_RAFTER{index}", leftBase, "LEFT", arrayPlan, upper);
                    AppendCommonRafterInstance(solids, $"RETURN_COMMON_RAFTER{index}", rightBase, "RIGHT", arrayPlan, -upper);
                    remaining -= arrayPlan.SpacingInches;
                    upper += arrayPlan.SpacingInches;
                    index++;
                }
            }
        }
        else
        {
            // Width between the two return legs, less 1.5 plies. Example: span 360, overhangs 12,
            // legs 12, ply 1.5 gives 357.75, so the loop below places 14 rafters at 24 through
            // 336.
            fullSpacingSourceLength = parameters.SpanInches + parameters.OverhangLeftInches + parameters.OverhangRightInches - 2.0 * (returnExt2 + returnExt2Mod) - ply * 1.5;
            if (fullSpacingSourceLength >= arrayPlan.SpacingInches + ply)
            {
                double remaining = fullSpacingSourceLength;
                double upper = arrayPlan.SpacingInches;
                int index = 3;
                while (remaining >= arrayPlan.SpacingInches + ply)
                {
                    // Only left-based copies are added, stepping across the full width from the
                    // left common rafter.
                    AppendCommonRafterInstance(solids, $"RETURN_COMMON_RAFTER{index}", leftBase, "LEFT", arrayPlan, upper);
                    remaining -= arrayPlan.SpacingInches;
                    upper += arrayPlan.SpacingInches;
                    index++;
                }
            }
        }
        // Reported for both return types, including HIP, where the spacing length stays 0.
        fullActualBoundarySpan = rightCommonX - leftCommonX;
        return solids;
    }

    /// <summary>
    /// The profile is drawn in the plane X = sideX, with the run along +Y and the height in Z, and
    /// is then turned about the vertical axis through (sideX, 0).
    /// </summary>
    private static void AppendHipRafter1(
        List<CommonTrussRoofReturnSolidSpec> solids,
        string side,
        CommonTrussParameters parameters,
        CommonTrussArrayPlan arrayPlan,
        double zeta,
        double hx1,
        double hx2,
        double hx3,
        double hx4,
        double hy1,
        double hy2,
        double hy3,
        double hy4,
        CommonTrussRoofReturnVector3 translationFront,
        CommonTrussRoofReturnVector3 translationBack)
    {
        // Left hips are built at X 0 and right hips at the span; the translations then place them.
        double sideX = side == "LEFT" ? 0.0 : parameters.SpanInches;
        var basePoints = new[]
        {
            P(sideX, hx1, hy1),
            P(sideX, hx2, hy2),
            P(sideX, hx3, hy3),
            P(sideX, hx4, hy4)
        };
        // Extruding one ply toward the inside of the building: +X on the left, -X on the right.
        var extrusion = new CommonTrussRoofReturnVector3(side == "LEFT" ? arrayPlan.PlyInches : -arrayPlan.PlyInches, 0.0, 0.0);
        // -zeta turns the +Y run toward +X on the left, and +zeta turns it toward -X on the right.
        // The back copy uses the opposite angle because its run is mirrored to -Y.
        double frontRotation = side == "LEFT" ? -zeta : zeta;
        double backRotation = side == "LEFT" ? zeta : -zeta;
        var front = TransformBase(basePoints, null, frontRotation, sideX, 0.0, translationFront);
        var frontExtrusion = TransformVector(extrusion, false, frontRotation);
        AddSolid(solids, "HIP_RAFTER1_" + side + "_FRONT", "RETURN_HIP_RAFTER1", side, "FRONT", "ROOF_RAFTER", front, frontExtrusion);
        if (arrayPlan.GableMode != "FRONT")
        {
            // Mirroring about (length - ply)/2 sends Y 0 to length - ply, which is why the back
            // copy rotates about that Y.
            double mirrorY = (arrayPlan.ArrayLengthInches - arrayPlan.PlyInches) * 0.5;
            var back = TransformBase(basePoints, mirrorY, backRotation, sideX, arrayPlan.ArrayLengthInches - arrayPlan.PlyInches, translationBack);
            var backExtrusion = TransformVector(extrusion, true, backRotation);
            AddSolid(solids, "HIP_RAFTER1_" + side + "_BACK", "RETURN_HIP_RAFTER1", side, "BACK", "ROOF_RAFTER", back, backExtrusion);
        }
    }

    /// <summary>
    /// Same construction as hip rafter 1 with a fixed 45° turn. The profile runs hx2a along the
    /// plan diagonal, and the Y translations tie it to the fascia line at each end.
    /// </summary>
    private static void AppendHipRafter2(
        List<CommonTrussRoofReturnSolidSpec> solids,
        string side,
        CommonTrussParameters parameters,
        CommonTrussArrayPlan arrayPlan,
        double returnExtension,
        double returnLength,
        double h2y1,
        double h2y2,
        double h2y3,
        double h2y4)
    {
        double sideX = side == "LEFT" ? 0.0 : parameters.SpanInches;
        double hx2a = returnExtension * Sqrt2 - arrayPlan.PlyInches;
        var basePoints = new[]
        {
            P(sideX, 0.0, h2y1),
            P(sideX, 0.0, h2y2),
            P(sideX, hx2a, h2y3),
            P(sideX, hx2a, h2y4)
        };
        var extrusion = new CommonTrussRoofReturnVector3(side == "LEFT" ? arrayPlan.PlyInches : -arrayPlan.PlyInches, 0.0, 0.0);
        // π/4 turns the +Y run toward -X on the left and +X on the right, the reverse of hip
        // rafter 1's turn.
        double frontRotation = side == "LEFT" ? Math.PI / 4.0 : -Math.PI / 4.0;
        double backRotation = side == "LEFT" ? -Math.PI / 4.0 : Math.PI / 4.0;
        // Places the hip at the inner end of the return length, less half a ply's diagonal
        // (ply·√2/2) so that the member is centred on the corner.
        double hipSideX = side == "LEFT"
            ? returnLength - parameters.OverhangLeftInches - arrayPlan.PlyInches * 0.5 * Sqrt2
            : -returnLength + parameters.OverhangRightInches + arrayPlan.PlyInches * 0.5 * Sqrt2;
        // The front copy starts on the front fascia line at -returnExtension - ply.
        var translation = new CommonTrussRoofReturnVector3(hipSideX, -returnExtension - arrayPlan.PlyInches, 0.0);
        var front = TransformBase(basePoints, null, frontRotation, sideX, 0.0, translation);
        var frontExtrusion = TransformVector(extrusion, false, frontRotation);
        AddSolid(solids, "HIP_RAFTER2_" + side + "_FRONT", "RETURN_HIP_RAFTER2", side, "FRONT", "ROOF_RAFTER", front, frontExtrusion);
        if (arrayPlan.GableMode != "FRONT")
        {
            double mirrorY = (arrayPlan.ArrayLengthInches - arrayPlan.PlyInches) * 0.5;
            // The back copy starts at +returnExtension in Y after mirroring and rotating, rather
            // than at the mirrored fascia line.
            var backTranslation = new CommonTrussRoofReturnVector3(hipSideX, returnExtension, 0.0);
            var back = TransformBase(basePoints, mirrorY, backRotation, sideX, arrayPlan.ArrayLengthInches - arrayPlan.PlyInches, backTranslation);
            var backExtrusion = TransformVector(extrusion, true, backRotation);
            AddSolid(solids, "HIP_RAFTER2_" + side + "_BACK", "RETURN_HIP_RAFTER2", side, "BACK", "ROOF_RAFTER", back, backExtrusion);
        }
    }

    private static void AppendFrontBackAxisSolid(
        List<CommonTrussRoofReturnSolidSpec> solids,
        string name,
        string kind,
        IReadOnlyList<CommonTrussRoofReturnPoint3> frontBase,
        CommonTrussRoofReturnVector3 frontExtrusion,
        CommonTrussArrayPlan arrayPlan,
        string side,
        string collectionRole)
    {
        // Each solid's name is built from its base name, side and location, so FRONT and BACK
        // copies stay distinct.
        AddSolid(solids, name + "_" + side + "_FRONT", kind, side, "FRONT", collectionRole, frontBase, frontExtrusion);
        if (arrayPlan.GableMode == "FRONT") return;
        // The whole back face takes the Y of the first base point, which works because every face
        // passed here has a single Y. Example: length 240, ply 1.5, front Y -13.5 gives a back Y
        // of 250.5.
        double backY = arrayPlan.ArrayLengthInches - frontBase[0].Y - 2.0 * arrayPlan.PlyInches;
        var back = frontBase.Select(p => P(p.X, backY, p.Z)).ToArray();
        // Reversing the Y extrusion makes the back slab grow outward away from the building, just
        // as the front one does.
        AddSolid(solids, name + "_" + side + "_BACK", kind, side, "BACK", collectionRole, back, new CommonTrussRoofReturnVector3(frontExtrusion.X, -frontExtrusion.Y, frontExtrusion.Z));
    }

    /// <summary>
    /// Returns a four-point profile in the plane X = x: top-outer, bottom-outer, bottom-inner,
    /// top-inner. It runs from the fascia line at -returnExtension - ply to -ply.
    /// </summary>
    private static IReadOnlyList<CommonTrussRoofReturnPoint3> CommonRafterBase(
        double x,
        CommonTrussParameters parameters,
        CommonTrussArrayPlan arrayPlan,
        double returnExtension,
        double phi3,
        double ry1)
    {
        double y2 = -returnExtension - arrayPlan.PlyInches;
        double y1 = y2;
        double y4 = y2 + returnExtension;
        double y3 = y4;
        // The bottom sits webDepth/cos(phi3) below the top at the outer end. Example: depth 3.5
        // and pitch 4 give about 3.689.
        double ry4 = ry1 - parameters.WebDepthInches / Math.Cos(phi3);
        // Both edges rise by returnExtension·tan(phi3) over the run; in the example, extension 12
        // at pitch 4 rises 4.
        double ry3 = ry1 + returnExtension * Math.Tan(phi3);
        double ry2 = ry4 + returnExtension * Math.Tan(phi3);
        return new[]
        {
            P(x, y1, ry1),
            P(x, y2, ry4),
            P(x, y3, ry2),
            P(x, y4, ry3)
        };
    }

    private static void AppendCommonRafterInstance(
        List<CommonTrussRoofReturnSolidSpec> solids,
        string name,
        IReadOnlyList<CommonTrussRoofReturnPoint3> basePoints,
        string side,
        CommonTrussArrayPlan arrayPlan,
        double dx)
    {
        // The X extrusion is not flipped for the back copy, because mirroring in Y leaves X
        // unchanged.
        var extrusion = new CommonTrussRoofReturnVector3(side == "LEFT" ? arrayPlan.PlyInches : -arrayPlan.PlyInches, 0.0, 0.0);
        // dx shifts the whole profile along X; the callers pass positive shifts for the left side
        // and negative shifts for the right.
        var front = basePoints.Select(p => P(p.X + dx, p.Y, p.Z)).ToArray();
        AddSolid(solids, name + "_" + side + "_FRONT", "RETURN_COMMON_RAFTER", side, "FRONT", "ROOF_RAFTER", front, extrusion);
        if (arrayPlan.GableMode == "FRONT") return;
        // The back copy is mirrored about (length - 2·ply)/2, the same mirror the fascia back
        // copies use.
        double mirrorSum = arrayPlan.ArrayLengthInches - 2.0 * arrayPlan.PlyInches;
        var back = basePoints.Select(p => P(p.X + dx, mirrorSum - p.Y, p.Z)).ToArray();
        AddSolid(solids, name + "_" + side + "_BACK", "RETURN_COMMON_RAFTER", side, "BACK", "ROOF_RAFTER", back, extrusion);
    }

    private static void AddSolid(
        List<CommonTrussRoofReturnSolidSpec> solids,
        string name,
        string kind,
        string side,
        string location,
        string collectionRole,
        IReadOnlyList<CommonTrussRoofReturnPoint3> basePoints,
        CommonTrussRoofReturnVector3 extrusion)
    {
        // Fewer than three points cannot define a face to extrude.
        if (basePoints.Count < 3)
        {
            throw new CommonTrussCalculationException($"{name} has fewer than three base points.");
        }
        // A near-zero extrusion would give a flat solid with no thickness, so it is rejected.
        if (Length(extrusion) <= Epsilon)
        {
            throw new CommonTrussCalculationException($"{name} has zero extrusion.");
        }
        // The grain axis is derived from the final transformed points and extrusion, so it follows
        // the member's placed orientation.
        var grainAxis = GrainAxis(basePoints, extrusion, name);
        solids.Add(new CommonTrussRoofReturnSolidSpec
        {
            Name = name,
            Kind = kind,
            Side = side,
            Location = location,
            CollectionRole = collectionRole,
            Base = basePoints,
            Extrusion = extrusion,
            GrainAxis = grainAxis
        });
    }

    /// <summary>
    /// Picks the longest of the closed base edges and the extrusion vector, then normalises it to
    /// unit length.
    /// </summary>
    private static CommonTrussRoofReturnVector3 GrainAxis(
        IReadOnlyList<CommonTrussRoofReturnPoint3> basePoints,
        CommonTrussRoofReturnVector3 extrusion,
        string label)
    {
        var direction = new CommonTrussRoofReturnVector3(0.0, 0.0, 0.0);
        double best = 0.0;
        for (int index = 0; index < basePoints.Count; index++)
        {
            var a = basePoints[index];
            // The modulo includes the closing edge from the last point back to the first.
            var b = basePoints[(index + 1) % basePoints.Count];
            var vector = new CommonTrussRoofReturnVector3(b.X - a.X, b.Y - a.Y, b.Z - a.Z);
            double edgeLengthSquared = LengthSquared(vector);
            // A strict comparison means the earlier edge wins a tie.
            if (edgeLengthSquared > best)
            {
                direction = vector;
                best = edgeLengthSquared;
            }
        }
        double extrusionLengthSquared = LengthSquared(extrusion);
        // The extrusion is chosen only when it is strictly longer than every edge, as for long
        // fascia slabs extruded by the return extension.
        if (extrusionLengthSquared > best)
        {
            direction = extrusion;
            best = extrusionLengthSquared;
        }
        // The threshold is Epsilon squared because the lengths compared here are squared.
        if (best <= Epsilon * Epsilon)
        {
            throw new CommonTrussCalculationException($"{label} has no lumber grain axis.");
        }
        double length = Math.Sqrt(best);
        return new CommonTrussRoofReturnVector3(direction.X / length, direction.Y / length, direction.Z / length);
    }

    /// <summary>
    /// For each point: first mirror Y about mirrorYAbout when one is given, then rotate about the
    /// vertical axis through (originX, originY), then translate. Changing this order would move the
    /// mirrored copies.
    /// </summary>
    private static IReadOnlyList<CommonTrussRoofReturnPoint3> TransformBase(
        IReadOnlyList<CommonTrussRoofReturnPoint3> points,
        double? mirrorYAbout,
        double rotation,
        double originX,
        double originY,
        CommonTrussRoofReturnVector3 translation)
    {
        var output = new CommonTrussRoofReturnPoint3[points.Count];
        for (int index = 0; index < points.Count; index++)
        {
            var p = points[index];
            // A Y of m maps to 2m - m, so points on the mirror line stay in place.
            double y = mirrorYAbout.HasValue ? 2.0 * mirrorYAbout.Value - p.Y : p.Y;
            var rotated = RotateZ(P(p.X, y, p.Z), rotation, originX, originY);
            output[index] = P(rotated.X + translation.X, rotated.Y + translation.Y, rotated.Z + translation.Z);
        }
        return output;
    }

    /// <summary>
    /// Vectors are mirrored and rotated but not translated. Mirroring only negates Y, so it needs
    /// no mirror line.
    /// </summary>
    private static CommonTrussRoofReturnVector3 TransformVector(
        CommonTrussRoofReturnVector3 vector,
        bool mirrorY,
        double rotation)
    {
        double y = mirrorY ? -vector.Y : vector.Y;
        double cos = Math.Cos(rotation);
        double sin = Math.Sin(rotation);
        // The same counterclockwise rotation about Z as RotateZ; Z is unchanged.
        return new CommonTrussRoofReturnVector3(vector.X * cos - y * sin, vector.X * sin + y * cos, vector.Z);
    }

    private static CommonTrussRoofReturnPoint3 RotateZ(
        CommonTrussRoofReturnPoint3 point,
        double angle,
        double originX,
        double originY)
    {
        double relX = point.X - originX;
        double relY = point.Y - originY;
        double cos = Math.Cos(angle);
        double sin = Math.Sin(angle);
        // Counterclockwise rotation by angle about the vertical line through the origin point,
        // with Z unchanged. For example, rotating (0, 1) by 90° about (0, 0) gives (-1, 0).
        return P(originX + relX * cos - relY * sin, originY + relX * sin + relY * cos, point.Z);
    }

    private static CommonTrussRoofReturnPoint3 P(double x, double y, double z) => new(x, y, z);

    private static double Length(CommonTrussRoofReturnVector3 vector) => Math.Sqrt(LengthSquared(vector));

    private static double LengthSquared(CommonTrussRoofReturnVector3 vector) =>
        vector.X * vector.X + vector.Y * vector.Y + vector.Z * vector.Z;

    private static void ValidatePositive(double value, string name)
    {
        // The IsFinite test also rejects NaN, which would pass the <= 0 comparison because every
        // comparison with NaN is false.
        if (!double.IsFinite(value) || value <= 0.0)
        {
            throw new CommonTrussCalculationException(name + " must be a finite value greater than zero.");
        }
    }

    private static void ValidateNonNegative(double value, string name)
    {
        // Zero is allowed here; NaN and infinities are rejected for the same reason as in
        // ValidatePositive.
        if (!double.IsFinite(value) || value < 0.0)
        {
            throw new CommonTrussCalculationException(name + " must be a finite value that is not negative.");
        }
    }
}
