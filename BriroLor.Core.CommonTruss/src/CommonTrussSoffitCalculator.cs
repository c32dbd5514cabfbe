/*
 * Turns truss, array, roof-envelope and finish options into a list of leaf specs for eave and
 * gable finish fascia and soffit boards, each a flat polygon with one straight extrusion vector.
 * Calculate screens the options first. It then returns an inactive or deferred plan, hands off to
 * CalculateReturn when roof returns are on, or builds the plain gable layout itself. Both paths
 * build section outlines in the X/Z plane for XProfile, or plan outlines in the X/Y plane for
 * YProfile, and each of these picks its extrusion sign from SignedArea. Every active plan passes
 * ValidateLeaves before Plan wraps it with the option flags.
 */
namespace BriroLor.Core.CommonTruss;

/// <summary>
/// Calculates exact native SketchUp geometry for Common/Fink subfascia,
/// finish fascia, and soffit box arrangements.
///
/// Native X/Y profiles are extruded along ±Z. X/Z profiles are extruded along
/// ±Y, with the sign selected from the polygon winding exactly as SketchUp uses
/// for a positive push/pull distance.
/// </summary>
public static class CommonTrussSoffitCalculator
{
    /// <summary>
    /// Shared tolerance. It guards the trig divisors (cos, tan and sin of the pitch and of lambda)
    /// and rejects outlines whose absolute signed area is at most 1e-9. Squared to 1e-18, it also
    /// rejects extrusion vectors shorter than 1e-9.
    /// </summary>
    private const double Epsilon = 1e-9;

    /// <summary>
    /// Builds the layout without returns. It derives the sub-fascia corner at each eave, then
    /// optionally adds finish fascia along both eaves, at each gable end and, in BOX mode, box
    /// boards and wedges. It then optionally adds the soffits. Left and right pieces are computed
    /// as mirror pairs, and back-end pieces are added only when GableMode is not exactly "FRONT".
    /// </summary>
    public static CommonTrussSoffitPlan Calculate(
        CommonTrussParameters parameters,
        CommonTrussArrayPlan arrayPlan,
        CommonTrussRoofEnvelopeResult envelope,
        CommonTrussSoffitOptions options,
        CommonTrussRoofReturnPlan? roofReturnPlan = null)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(arrayPlan);
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(options);
        CommonTrussTypeGuard.RequireSupported(parameters, "Common fascia/soffit calculator");

        // An inactive finish system wins over everything else, including a conflicting Roof Return
        // plan, and yields an empty plan with Active false.
        if (!options.FinishSystemActive)
            return Plan(false, false, options, Array.Empty<CommonTrussSoffitLeafSpec>());
        // With returns enabled, a missing shared plan is not an error: the result is inactive,
        // with DeferredForRoofReturn set and no leaves. A plan that is present but disabled throws
        // instead.
        if (options.RoofReturnEnabled)
        {
            if (roofReturnPlan is null)
                return Plan(false, true, options, Array.Empty<CommonTrussSoffitLeafSpec>());
            if (!roofReturnPlan.Enabled)
                throw new CommonTrussCalculationException(
                    "Roof-return finish fascia/soffit geometry requires the active shared Roof Return plan.");
            return CalculateReturn(parameters, arrayPlan, envelope, options, roofReturnPlan);
        }
        // The reverse mismatch also throws: an enabled shared plan while the options leave returns
        // off. A null plan or a disabled one passes through to the gable-only layout.
        if (roofReturnPlan is not null && roofReturnPlan.Enabled)
            throw new CommonTrussCalculationException(
                "The shared Roof Return plan is active but the soffit options do not enable Roof Returns.");

        // The comparison is exact and case-sensitive, so "drop" throws. This check sits after the
        // return branch, so the option fascia type is never validated on the return path, which
        // reads its fascia type from the return plan instead.
        if (options.FasciaType is not ("DROP" or "BEVEL" or "FLUSH" or "SQUARE"))
            throw new CommonTrussCalculationException(
                "Sub-fascia type must be DROP, BEVEL, FLUSH, or SQUARE.");
        // Both the sub-fascia and the rake board must be on. If either is off, the result is an
        // inactive, empty plan rather than an error.
        if (!options.SubFasciaEnabled || !options.RakeBoardEnabled)
            return Plan(false, false, options, Array.Empty<CommonTrussSoffitLeafSpec>());

        double phi = envelope.PhiRadians;
        double sinPhi = envelope.SinPhi;
        double cosPhi = envelope.CosPhi;
        double tanPhi = envelope.TanPhi;
        // cosPhi and tanPhi are later divisors (rake / cosPhi, ffDepth / cosPhi, and / tanPhi for
        // the wedge tips), so a flat or vertical pitch is rejected here. A zero sinPhi also makes
        // tanPhi zero, so the same test catches it.
        if (Math.Abs(cosPhi) <= Epsilon || Math.Abs(tanPhi) <= Epsilon)
            throw new CommonTrussCalculationException("Roof pitch is invalid for finish-fascia/soffit geometry.");

        // lambda is (pi − 2·phi) / 2, that is pi/2 − phi, so lambda + phi is pi/2 and sinLambda
        // equals cosPhi. The ridge offsets below therefore shift X by Math.Cos(pi/2), a rounding
        // residue near zero, and drop Z by depth / cosPhi. At a 30° pitch lambda is 60° and
        // sinLambda is about 0.866, so a 5.5 deep board puts its inner ridge point about 6.35
        // below the ridge.
        double lambda = (Math.PI - phi - phi) * 0.5;
        double sinLambda = Math.Sin(lambda);
        // sinLambda divides every ridge offset below; by the identity above it is near zero
        // exactly when cosPhi is.
        if (Math.Abs(sinLambda) <= Epsilon)
            throw new CommonTrussCalculationException("Roof pitch produced an invalid gable fascia angle.");

        // Inputs are read into locals once and reused across the fascia, box and soffit sections.
        // soffitMode may be null. A null or unrecognised type takes the non-ANGLED, non-GABLE
        // branches below, the same ones BOX uses for its gable soffit outlines.
        double span = parameters.SpanInches;
        double ply = arrayPlan.PlyInches;
        double arrayLength = arrayPlan.ArrayLengthInches;
        double frontGable = options.FrontGableOverhangInches;
        double backGable = options.BackGableOverhangInches;
        double fascia = options.FasciaWidthInches;
        double fasciaDepth = options.FasciaDepthInches;
        double rake = options.RakeBoardDepthInches;
        double ffThk = options.FinishFasciaThicknessInches;
        double ffDepth = options.FinishFasciaDepthInches;
        double soffitThk = options.SoffitThicknessInches;
        double offset = options.SoffitWallOffsetInches;
        double extension = options.SoffitBoxExtensionInches;
        string? soffitMode = options.SoffitType;

        // The structural upper tail points are the eave corners the sub-fascia hangs from. Only X
        // and Z are read, because every section outline lies in the X/Z plane. In this path ridgeX
        // is fixed at mid-span, whereas CalculateReturn reads it from the envelope.
        double leftEaveX = envelope.LeftStructuralUpperTail.X;
        double leftEaveZ = envelope.LeftStructuralUpperTail.Z;
        double rightEaveX = envelope.RightStructuralUpperTail.X;
        double rightEaveZ = envelope.RightStructuralUpperTail.Z;
        double ridgeX = span * 0.5;
        double ridgeZ = envelope.UpperRoofRidge.Z;

        // The bevel Z is the eave height minus the rake board's vertical thickness, since a rake
        // depth measured square to the slope spans rake / cosPhi vertically. With rake 1.5 at 30°,
        // that is 1.5 / 0.866 ≈ 1.73 below the eave.
        double bevelLeftZ = leftEaveZ - rake / cosPhi;
        double bevelRightZ = rightEaveZ - rake / cosPhi;

        double fasciaX1, fasciaZ1, fasciaZ2, fasciaRX1, fasciaRZ1, fasciaRZ2;
        // Each case sets the sub-fascia's outer top corner (X1, Z1) and its bottom Z2 on both
        // sides; right values mirror left ones by adding to X. Z1 follows the roof line outward by
        // fascia·tanPhi, except for FLUSH, which keeps the eave height. DROP hangs fasciaDepth
        // below Z1, while BEVEL and FLUSH measure it from the eave Z.
        switch (options.FasciaType)
        {
            case "DROP":
                fasciaX1 = leftEaveX - fascia;
                fasciaZ1 = leftEaveZ - fascia * tanPhi;
                fasciaZ2 = fasciaZ1 - fasciaDepth;
                fasciaRX1 = rightEaveX + fascia;
                fasciaRZ1 = rightEaveZ - fascia * tanPhi;
                fasciaRZ2 = fasciaRZ1 - fasciaDepth;
                break;
            case "BEVEL":
                fasciaX1 = leftEaveX - fascia;
                fasciaZ1 = leftEaveZ - fascia * tanPhi;
                fasciaZ2 = leftEaveZ - fasciaDepth;
                fasciaRX1 = rightEaveX + fascia;
                fasciaRZ1 = rightEaveZ - fascia * tanPhi;
                fasciaRZ2 = rightEaveZ - fasciaDepth;
                break;
            case "FLUSH":
                fasciaX1 = leftEaveX - fascia;
                fasciaZ1 = leftEaveZ;
                fasciaZ2 = leftEaveZ - fasciaDepth;
                fasciaRX1 = rightEaveX + fascia;
                fasciaRZ1 = rightEaveZ;
                fasciaRZ2 = rightEaveZ - fasciaDepth;
                break;
            // Only SQUARE reaches here, since other types threw above. The board sits square to
            // the slope: its width is laid along the slope, so X moves fascia·cosPhi and Z drops
            // fascia·sinPhi (tanPhi·cosPhi), and its depth adds only its vertical part,
            // depth·cosPhi. With fascia 1.5 at 30°, X moves 1.30 and Z1 drops 0.75.
            default:
                fasciaX1 = leftEaveX - fascia * cosPhi;
                fasciaZ1 = leftEaveZ - fascia * tanPhi * cosPhi;
                fasciaZ2 = fasciaZ1 - fasciaDepth * cosPhi;
                fasciaRX1 = rightEaveX + fascia * cosPhi;
                fasciaRZ1 = rightEaveZ - fascia * tanPhi * cosPhi;
                fasciaRZ2 = fasciaRZ1 - fasciaDepth * cosPhi;
                break;
        }

        // fyStart starts the long fascia boards past the front gable overhang and sub-fascia,
        // shifted back by the ply thickness. fyLength is the length to push. It always covers the
        // array and the front overhang, and only covers the back overhang when the back end is a
        // gable too.
        double fyStart = -frontGable - fascia - ply;
        // With frontGable 12, fascia 1.5 and arrayLength 240, the eave boards start at −13.5 − ply
        // and run 253.5, or 267 when a back overhang of 12 is added.
        double fyLength = arrayLength + frontGable + fascia;
        // Only the exact ordinal string "FRONT" drops the back end; null or any other value,
        // including "front", counts as gabled at both ends.
        if (!string.Equals(arrayPlan.GableMode, "FRONT", StringComparison.Ordinal))
            fyLength += backGable + fascia;

        // Y stations for gable-end leaves. sfyFront equals fyStart. Each Inner value is the depth
        // from the outer face back to the wall line, at −offset − ply in front or arrayLength +
        // offset − ply at the back. For frontGable 12, fascia 1.5 and offset 0.5, sfyFrontInner is
        // 13, so a push of 13 from −13.5 − ply ends at −0.5 − ply.
        double sfyFront = -frontGable - fascia - ply;
        double sfyFrontInner = frontGable + fascia - offset;
        double sfyBack = arrayLength + backGable + fascia - ply;
        double sfyBackInner = backGable + fascia - offset;

        // Collects the leaves in a fixed order. Names must stay unique, because ValidateLeaves
        // throws on a repeat.
        var leaves = new List<CommonTrussSoffitLeafSpec>();

        // The pl* values alias the sub-fascia's outer top corner, which is the inner top point of
        // each finish fascia outline.
        double plX1 = fasciaX1, plZ1 = fasciaZ1;
        double plRX1 = fasciaRX1, plRZ1 = fasciaRZ1;

        // Finish fascia section corners: outer top (X1, Z1), outer bottom (X2, Z2) and inner
        // bottom (innerX2, innerZ2). Together with pl* they form a four-point outline.
        double outerX1, outerZ1, outerX2, outerZ2, innerX2, innerZ2;
        double outerRX1, outerRZ1, outerRX2, outerRZ2, innerRX2, innerRZ2;

        // For an angled soffit behind a SQUARE sub-fascia, the finish board also sits square to
        // the roof. It steps out ffThk along the slope (ffThk·cosPhi across, ffThk·sinPhi down),
        // and its depth runs along the slope normal as ffDepth·(sinPhi, −cosPhi). The right side
        // subtracts sinPhi to mirror this.
        if (soffitMode is "ANGLED" && options.FasciaType is "SQUARE")
        {
            outerX1 = fasciaX1 - ffThk * cosPhi;
            outerZ1 = fasciaZ1 - ffThk * tanPhi * cosPhi;
            outerX2 = outerX1 + ffDepth * sinPhi;
            outerZ2 = outerZ1 - ffDepth * cosPhi;
            innerX2 = plX1 + ffDepth * sinPhi;
            innerZ2 = plZ1 - ffDepth * cosPhi;
            outerRX1 = fasciaRX1 + ffThk * cosPhi;
            outerRZ1 = fasciaRZ1 - ffThk * tanPhi * cosPhi;
            outerRX2 = outerRX1 - ffDepth * sinPhi;
            outerRZ2 = outerRZ1 - ffDepth * cosPhi;
            innerRX2 = plRX1 - ffDepth * sinPhi;
            innerRZ2 = plRZ1 - ffDepth * cosPhi;
        }
        else
        {
            // In every other combination the finish board is vertical: ffThk outside the
            // sub-fascia, with its top at the fascia top Z and both faces ending ffDepth lower.
            outerX1 = fasciaX1 - ffThk;
            outerZ1 = fasciaZ1;
            outerX2 = outerX1;
            outerZ2 = fasciaZ1 - ffDepth;
            innerX2 = plX1;
            innerZ2 = fasciaZ1 - ffDepth;
            outerRX1 = fasciaRX1 + ffThk;
            outerRZ1 = fasciaRZ1;
            outerRX2 = outerRX1;
            outerRZ2 = fasciaRZ1 - ffDepth;
            innerRX2 = plRX1;
            innerRZ2 = fasciaRZ1 - ffDepth;
        }

        // Box and wedge values stay zero unless the soffit type is BOX. The BOX branches read
        // them, and so does the gable soffit outline of the last soffit branch, which also runs
        // for a null or other type.
        double boxLeftX = 0, boxLeftInnerX = 0, boxLeftTopZ = 0, boxLeftBottomZ = 0, boxLeftInnerBottomZ = 0;
        double boxRightX = 0, boxRightInnerX = 0, boxRightTopZ = 0, boxRightBottomZ = 0, boxRightInnerBottomZ = 0;
        double wedgeLeftX = 0, wedgeLeftTipX = 0, wedgeLeftTopZ = 0, wedgeLeftBottomZ = 0;
        double wedgeRightX = 0, wedgeRightTipX = 0, wedgeRightTopZ = 0, wedgeRightBottomZ = 0;

        if (soffitMode is "BOX")
        {
            // The box board's outer face sits at the wall line −offset, moved toward mid-span by
            // extension, and its inner face lies ffThk further in. Its bottom is the roof line
            // through the sub-fascia corner, evaluated at boxLeftX and lowered by the rake's
            // vertical thickness rake / cosPhi. The inner bottom is tanPhi·ffThk higher because it
            // lies ffThk further up the slope.
            boxLeftX = -offset + extension;
            boxLeftInnerX = boxLeftX + ffThk;
            boxLeftTopZ = outerZ2;
            boxLeftBottomZ = fasciaZ1 + tanPhi * (boxLeftX - fasciaX1) - rake / cosPhi;
            boxLeftInnerBottomZ = boxLeftBottomZ + tanPhi * ffThk;

            // Mirror of the left box: X is measured back from span + offset, and the horizontal
            // run to the roof line is taken as fasciaRX1 − boxRightX.
            boxRightX = span + offset - extension;
            boxRightInnerX = boxRightX - ffThk;
            boxRightTopZ = outerRZ2;
            boxRightBottomZ = fasciaRZ1 + tanPhi * (fasciaRX1 - boxRightX) - rake / cosPhi;
            boxRightInnerBottomZ = boxRightBottomZ + tanPhi * ffThk;

            // The wedge is a triangle between the finish fascia's bottom (outerZ2) and a line of
            // slope tanPhi. Its vertical edge sits at the box board's inner face, and its bottom
            // is ffDepth / cosPhi below the roof line there. The tip is where that sloped line
            // meets outerZ2, found by dividing the height difference by tanPhi. A difference of 2
            // at 30° (tanPhi 0.577) puts the tip 3.46 toward the eave.
            wedgeLeftTopZ = outerZ2;
            wedgeLeftBottomZ = fasciaZ1 + tanPhi * (boxLeftX - fasciaX1 + ffThk) - ffDepth / cosPhi;
            wedgeLeftX = -offset + extension + ffThk;
            wedgeLeftTipX = wedgeLeftX - (wedgeLeftBottomZ - wedgeLeftTopZ) / tanPhi;

            // Mirrored wedge: the tip offset is added, so a positive height places the right tip
            // toward the right eave.
            wedgeRightTopZ = outerRZ2;
            wedgeRightBottomZ = fasciaRZ1 + tanPhi * (fasciaRX1 - boxRightX + ffThk) - ffDepth / cosPhi;
            wedgeRightX = span + offset - extension - ffThk;
            wedgeRightTipX = wedgeRightX + (wedgeRightBottomZ - wedgeRightTopZ) / tanPhi;
        }

        // Finish fascia covers two eave boards along the array and gable-end boards at the front,
        // plus the back unless GableMode is "FRONT". In BOX mode it also adds box boards and
        // wedges at the same ends.
        if (options.FinishFasciaEnabled)
        {
            // The outline runs inner top, outer top, outer bottom, inner bottom. The right outline
            // uses the same order on mirrored points, which reverses its winding.
            var leftEaveFasciaProfile = new[]
            {
                new ValueTuple<double, double>(plX1, plZ1),
                new ValueTuple<double, double>(outerX1, outerZ1),
                new ValueTuple<double, double>(outerX2, outerZ2),
                new ValueTuple<double, double>(innerX2, innerZ2),
            };
            // The left eave board is pushed by -fyLength while the right one is pushed by
            // +fyLength. Mirrored outlines have opposite windings, so XProfile's sign flip makes
            // both extrude the same way along Y.
            leaves.Add(
                XProfile(
                    "FASCIA_LEFT",
                    "FINISH_FASCIA",
                    leftEaveFasciaProfile,
                    fyStart,
                    -fyLength,
                    options.FinishFasciaMaterialId,
                    "LEFT",
                    ""));

            var rightEaveFasciaProfile = new[]
            {
                new ValueTuple<double, double>(plRX1, plRZ1),
                new ValueTuple<double, double>(outerRX1, outerRZ1),
                new ValueTuple<double, double>(outerRX2, outerRZ2),
                new ValueTuple<double, double>(innerRX2, innerRZ2),
            };
            leaves.Add(
                XProfile(
                    "FASCIA_RIGHT",
                    "FINISH_FASCIA",
                    rightEaveFasciaProfile,
                    fyStart,
                    fyLength,
                    options.FinishFasciaMaterialId,
                    "RIGHT",
                    ""));

            // Gable (rake) finish fascia section: from the outer eave corner up to the ridge, down
            // the ridge line by ffDepth / sinLambda, then back toward the eave. gableLeftZ is the
            // roof line height at outerX1. For the angled square board it equals outerZ1;
            // otherwise it is fasciaZ1 dropped by tanPhi·ffThk for the ffThk step outward.
            double gableLeftX = outerX1;
            double gableRightX = outerRX1;
            // The left and right outlines share this inner ridge point. With lambda + phi at pi/2,
            // it lies on the ridge line, ffDepth / cosPhi below the ridge.
            double gableInnerRidgeX = ridgeX - Math.Cos(lambda + phi) * ffDepth / sinLambda;
            double gableLeftZ = (soffitMode is "ANGLED" && options.FasciaType is "SQUARE")
                ? fasciaZ1 - ffThk * tanPhi * cosPhi
                : fasciaZ1 - tanPhi * ffThk;
            double gableRightZ = (soffitMode is "ANGLED" && options.FasciaType is "SQUARE")
                ? fasciaRZ1 - ffThk * tanPhi * cosPhi
                : fasciaRZ1 - tanPhi * ffThk;
            double gableInnerRidgeZ = ridgeZ - Math.Sin(lambda + phi) * ffDepth / sinLambda;

            ValueTuple<double, double>[] leftGableFasciaProfile;
            ValueTuple<double, double>[] rightGableFasciaProfile;
            // In BOX mode the rake board stops on the horizontal bottom of the eave fascia
            // (outerZ2) and meets the wedge tip, giving a five-point outline. Otherwise its lower
            // end is cut vertically, ffDepth / cosPhi below its top, giving four points.
            if (soffitMode is "BOX")
            {
                leftGableFasciaProfile = new[]
                {
                    new ValueTuple<double, double>(gableLeftX, gableLeftZ),
                    new ValueTuple<double, double>(ridgeX, ridgeZ),
                    new ValueTuple<double, double>(gableInnerRidgeX, gableInnerRidgeZ),
                    new ValueTuple<double, double>(wedgeLeftTipX, outerZ2),
                    new ValueTuple<double, double>(gableLeftX, outerZ2),
                };
                rightGableFasciaProfile = new[]
                {
                    new ValueTuple<double, double>(gableRightX, gableRightZ),
                    new ValueTuple<double, double>(ridgeX, ridgeZ),
                    new ValueTuple<double, double>(gableInnerRidgeX, gableInnerRidgeZ),
                    new ValueTuple<double, double>(wedgeRightTipX, outerRZ2),
                    new ValueTuple<double, double>(gableRightX, outerRZ2),
                };
            }
            else
            {
                leftGableFasciaProfile = new[]
                {
                    new ValueTuple<double, double>(gableLeftX, gableLeftZ),
                    new ValueTuple<double, double>(ridgeX, ridgeZ),
                    new ValueTuple<double, double>(gableInnerRidgeX, gableInnerRidgeZ),
                    new ValueTuple<double, double>(gableLeftX, gableLeftZ - ffDepth / cosPhi),
                };
                rightGableFasciaProfile = new[]
                {
                    new ValueTuple<double, double>(gableRightX, gableRightZ),
                    new ValueTuple<double, double>(ridgeX, ridgeZ),
                    new ValueTuple<double, double>(gableInnerRidgeX, gableInnerRidgeZ),
                    new ValueTuple<double, double>(gableRightX, gableRightZ - ffDepth / cosPhi),
                };
            }

            // Front gable boards are ffThk thick. A left outline traced up to the ridge and back
            // winds clockwise, so XProfile keeps −ffThk; the mirrored right one winds the other
            // way and turns +ffThk into the same −ffThk. Both therefore extrude −Y from sfyFront.
            // The back pair reverses both signs, so it extrudes +Y from sfyBack.
            leaves.Add(
                XProfile(
                    "FASCIA_LEFT_FRONT",
                    "FINISH_FASCIA",
                    leftGableFasciaProfile,
                    sfyFront,
                    -ffThk,
                    options.FinishFasciaMaterialId,
                    "LEFT",
                    "FRONT"));
            leaves.Add(
                XProfile(
                    "FASCIA_RIGHT_FRONT",
                    "FINISH_FASCIA",
                    rightGableFasciaProfile,
                    sfyFront,
                    ffThk,
                    options.FinishFasciaMaterialId,
                    "RIGHT",
                    "FRONT"));

            // Back-end leaves reuse the front outlines unchanged; only the Y station and the
            // pushpull signs differ.
            if (!string.Equals(arrayPlan.GableMode, "FRONT", StringComparison.Ordinal))
            {
                leaves.Add(
                    XProfile(
                        "FASCIA_LEFT_BACK",
                        "FINISH_FASCIA",
                        leftGableFasciaProfile,
                        sfyBack,
                        ffThk,
                        options.FinishFasciaMaterialId,
                        "LEFT",
                        "BACK"));
                leaves.Add(
                    XProfile(
                        "FASCIA_RIGHT_BACK",
                        "FINISH_FASCIA",
                        rightGableFasciaProfile,
                        sfyBack,
                        -ffThk,
                        options.FinishFasciaMaterialId,
                        "RIGHT",
                        "BACK"));
            }

            // Box boards run from the gable face to the wall line, sfyFrontInner or sfyBackInner
            // deep, while wedges are only ffThk deep. All four outlines are reused at the back
            // with every pushpull sign flipped.
            if (soffitMode is "BOX")
            {
                var leftBoxProfile = new[]
                {
                    new ValueTuple<double, double>(boxLeftX, boxLeftTopZ),
                    new ValueTuple<double, double>(boxLeftInnerX, boxLeftTopZ),
                    new ValueTuple<double, double>(boxLeftInnerX, boxLeftInnerBottomZ),
                    new ValueTuple<double, double>(boxLeftX, boxLeftBottomZ),
                };
                var rightBoxProfile = new[]
                {
                    new ValueTuple<double, double>(boxRightX, boxRightTopZ),
                    new ValueTuple<double, double>(boxRightInnerX, boxRightTopZ),
                    new ValueTuple<double, double>(boxRightInnerX, boxRightInnerBottomZ),
                    new ValueTuple<double, double>(boxRightX, boxRightBottomZ),
                };
                // With wedgeLeftX 0, a height of 2 and a tip at −3.46, the left wedge's SignedArea
                // is +3.46, the opposite sign to the left gable outline. That is why the wedge
                // takes +ffThk where the gable board takes −ffThk, and both still extrude the same
                // Y direction.
                var leftWedgeProfile = new[]
                {
                    new ValueTuple<double, double>(wedgeLeftX, wedgeLeftTopZ),
                    new ValueTuple<double, double>(wedgeLeftX, wedgeLeftBottomZ),
                    new ValueTuple<double, double>(wedgeLeftTipX, wedgeLeftTopZ),
                };
                var rightWedgeProfile = new[]
                {
                    new ValueTuple<double, double>(wedgeRightX, wedgeRightTopZ),
                    new ValueTuple<double, double>(wedgeRightX, wedgeRightBottomZ),
                    new ValueTuple<double, double>(wedgeRightTipX, wedgeRightTopZ),
                };

                leaves.Add(
                    XProfile(
                        "FASCIA_BOX_LEFT_FRONT",
                        "FINISH_FASCIA",
                        leftBoxProfile,
                        sfyFront,
                        -sfyFrontInner,
                        options.FinishFasciaMaterialId,
                        "LEFT",
                        "FRONT"));
                leaves.Add(
                    XProfile(
                        "FASCIA_BOX_RIGHT_FRONT",
                        "FINISH_FASCIA",
                        rightBoxProfile,
                        sfyFront,
                        sfyFrontInner,
                        options.FinishFasciaMaterialId,
                        "RIGHT",
                        "FRONT"));
                leaves.Add(
                    XProfile(
                        "FASCIA_WEDGE_LEFT_FRONT",
                        "FINISH_FASCIA",
                        leftWedgeProfile,
                        sfyFront,
                        ffThk,
                        options.FinishFasciaMaterialId,
                        "LEFT",
                        "FRONT"));
                leaves.Add(
                    XProfile(
                        "FASCIA_WEDGE_RIGHT_FRONT",
                        "FINISH_FASCIA",
                        rightWedgeProfile,
                        sfyFront,
                        -ffThk,
                        options.FinishFasciaMaterialId,
                        "RIGHT",
                        "FRONT"));

                if (!string.Equals(arrayPlan.GableMode, "FRONT", StringComparison.Ordinal))
                {
                    leaves.Add(
                        XProfile(
                            "FASCIA_BOX_LEFT_BACK",
                            "FINISH_FASCIA",
                            leftBoxProfile,
                            sfyBack,
                            sfyBackInner,
                            options.FinishFasciaMaterialId,
                            "LEFT",
                            "BACK"));
                    leaves.Add(
                        XProfile(
                            "FASCIA_BOX_RIGHT_BACK",
                            "FINISH_FASCIA",
                            rightBoxProfile,
                            sfyBack,
                            -sfyBackInner,
                            options.FinishFasciaMaterialId,
                            "RIGHT",
                            "BACK"));
                    leaves.Add(
                        XProfile(
                            "FASCIA_WEDGE_LEFT_BACK",
                            "FINISH_FASCIA",
                            leftWedgeProfile,
                            sfyBack,
                            -ffThk,
                            options.FinishFasciaMaterialId,
                            "LEFT",
                            "BACK"));
                    leaves.Add(
                        XProfile(
                            "FASCIA_WEDGE_RIGHT_BACK",
                            "FINISH_FASCIA",
                            rightWedgeProfile,
                            sfyBack,
                            ffThk,
                            options.FinishFasciaMaterialId,
                            "RIGHT",
                            "BACK"));
                }
            }
        }

        // Each soffit mode builds four section outlines: eave left and right, gable left and
        // right. Only BOX with a positive extension replaces the eave outlines with plan outlines
        // extruded along Z.
        if (options.SoffitEnabled)
        {
            ValueTuple<double, double>[] soffitLeft, soffitRight, soffitGableLeft, soffitGableRight;

            if (soffitMode is "ANGLED")
            {
                double suLX1, suLZ1, suLX2, suLZ2, suRX1, suRZ1, suRX2, suRZ2, suGableLX, suGableRX;
                if (options.FasciaType is "SQUARE")
                {
                    // The soffit's upper corner is the sub-fascia corner moved by rake square to
                    // the slope. Expanding bevelLeftZ, Z1 equals leftEaveZ − fascia·sinPhi −
                    // rake·cosPhi, and X1 equals fasciaX1 + rake·sinPhi. The thickness is then
                    // applied along the same normal.
                    suLX1 = leftEaveX - fascia * cosPhi + rake * sinPhi;
                    suLZ1 = bevelLeftZ - fascia * tanPhi * cosPhi + rake * tanPhi * sinPhi;
                    suLX2 = suLX1 + soffitThk * sinPhi;
                    suLZ2 = suLZ1 - soffitThk * cosPhi;
                    suRX1 = rightEaveX + fascia * cosPhi - rake * sinPhi;
                    suRZ1 = bevelRightZ - fascia * tanPhi * cosPhi + rake * tanPhi * sinPhi;
                    suRX2 = suRX1 - soffitThk * sinPhi;
                    suRZ2 = suRZ1 - soffitThk * cosPhi;
                    suGableLX = suLX1;
                    suGableRX = suRX1;
                }
                else
                {
                    // For the other fascia types the soffit starts straight under fasciaX1, on the
                    // roof line lowered by rake / cosPhi. Its vertical depth is soffitThk /
                    // cosPhi, which is soffitThk square to the slope.
                    suLX1 = fasciaX1;
                    suLZ1 = bevelLeftZ - fascia * tanPhi;
                    suLX2 = suLX1;
                    suLZ2 = suLZ1 - soffitThk / cosPhi;
                    suRX1 = fasciaRX1;
                    suRZ1 = bevelRightZ - fascia * tanPhi;
                    suRX2 = suRX1;
                    suRZ2 = suRZ1 - soffitThk / cosPhi;
                    suGableLX = leftEaveX - fascia;
                    suGableRX = rightEaveX + fascia;
                }

                // Each angled eave soffit runs up the slope to the wall line, at −offset on the
                // left or span + offset on the right. Its Z there is the roof line carried on from
                // X1 by tanPhi times the horizontal run.
                double suWallLX = -offset;
                double suWallLZ1 = suLZ1 + tanPhi * (suWallLX - suLX1);
                double suWallLZ2 = suWallLZ1 - soffitThk / cosPhi;
                double suWallRX = span + offset;
                double suWallRZ1 = suRZ1 + tanPhi * (suRX1 - suWallRX);
                double suWallRZ2 = suWallRZ1 - soffitThk / cosPhi;

                // The angled gable soffits meet at points under the ridge, rake / sinLambda and
                // then soffitThk / sinLambda lower. By the lambda identity these are rake / cosPhi
                // and soffitThk / cosPhi vertically.
                double suRakeX = ridgeX - Math.Cos(lambda + phi) * rake / sinLambda;
                double suRakeInnerX = suRakeX - Math.Cos(lambda + phi) * soffitThk / sinLambda;
                double suRakeZ = ridgeZ - Math.Sin(lambda + phi) * rake / sinLambda;
                double suRakeInnerZ = suRakeZ - Math.Sin(lambda + phi) * soffitThk / sinLambda;

                double suGableLZ1, suGableLX2, suGableLZ2, suGableRZ1, suGableRX2, suGableRZ2;
                // For SQUARE, the gable soffit begins at the eave soffit's upper corner. Otherwise
                // it begins at leftEaveX − fascia and bevelLeftZ − fascia·tanPhi, the same values
                // suLX1 and suLZ1 hold in that case.
                if (options.FasciaType is "SQUARE")
                {
                    suGableLZ1 = suLZ1;
                    suGableLX2 = suGableLX + soffitThk * sinPhi;
                    suGableLZ2 = suGableLZ1 - soffitThk * cosPhi;
                    suGableRZ1 = suRZ1;
                    suGableRX2 = suGableRX - soffitThk * sinPhi;
                    suGableRZ2 = suGableRZ1 - soffitThk * cosPhi;
                }
                else
                {
                    suGableLZ1 = bevelLeftZ - fascia * tanPhi;
                    suGableLX2 = suGableLX;
                    suGableLZ2 = suGableLZ1 - soffitThk / cosPhi;
                    suGableRZ1 = bevelRightZ - fascia * tanPhi;
                    suGableRX2 = suGableRX;
                    suGableRZ2 = suGableRZ1 - soffitThk / cosPhi;
                }

                // Eave soffit outlines run outer top, wall top, wall bottom, outer bottom. Gable
                // outlines run eave end, rake point, inner rake point, lower eave end.
                soffitLeft = new[]
                {
                    new ValueTuple<double, double>(suLX1, suLZ1),
                    new ValueTuple<double, double>(suWallLX, suWallLZ1),
                    new ValueTuple<double, double>(suWallLX, suWallLZ2),
                    new ValueTuple<double, double>(suLX2, suLZ2),
                };
                soffitRight = new[]
                {
                    new ValueTuple<double, double>(suRX1, suRZ1),
                    new ValueTuple<double, double>(suWallRX, suWallRZ1),
                    new ValueTuple<double, double>(suWallRX, suWallRZ2),
                    new ValueTuple<double, double>(suRX2, suRZ2),
                };
                soffitGableLeft = new[]
                {
                    new ValueTuple<double, double>(suGableLX, suGableLZ1),
                    new ValueTuple<double, double>(suRakeX, suRakeZ),
                    new ValueTuple<double, double>(suRakeInnerX, suRakeInnerZ),
                    new ValueTuple<double, double>(suGableLX2, suGableLZ2),
                };
                soffitGableRight = new[]
                {
                    new ValueTuple<double, double>(suGableRX, suGableRZ1),
                    new ValueTuple<double, double>(suRakeX, suRakeZ),
                    new ValueTuple<double, double>(suRakeInnerX, suRakeInnerZ),
                    new ValueTuple<double, double>(suGableRX2, suGableRZ2),
                };
            }
            else if (soffitMode is "GABLE")
            {
                // Flat eave planks lie at the sub-fascia bottom fasciaZ2, spanning from the
                // sub-fascia's outer X to the wall line and soffitThk thick; only the gable pieces
                // follow the slope.
                soffitLeft = new[]
                {
                    new ValueTuple<double, double>(fasciaX1, fasciaZ2),
                    new ValueTuple<double, double>(-offset, fasciaZ2),
                    new ValueTuple<double, double>(-offset, fasciaZ2 - soffitThk),
                    new ValueTuple<double, double>(fasciaX1, fasciaZ2 - soffitThk),
                };
                soffitRight = new[]
                {
                    new ValueTuple<double, double>(fasciaRX1, fasciaRZ2),
                    new ValueTuple<double, double>(span + offset, fasciaRZ2),
                    new ValueTuple<double, double>(span + offset, fasciaRZ2 - soffitThk),
                    new ValueTuple<double, double>(fasciaRX1, fasciaRZ2 - soffitThk),
                };

                double gableSoffitLeftX = leftEaveX - fascia;
                double gableSoffitRightX = rightEaveX + fascia;
                double rakeX = ridgeX - Math.Cos(lambda + phi) * rake / sinLambda;
                double rakeInnerX = rakeX - Math.Cos(lambda + phi) * soffitThk / sinLambda;
                double gableSoffitLeftZ = bevelLeftZ - fascia * tanPhi;
                double gableSoffitRightZ = bevelRightZ - fascia * tanPhi;
                double rakeZ = ridgeZ - Math.Sin(lambda + phi) * rake / sinLambda;
                double rakeInnerZ = rakeZ - Math.Sin(lambda + phi) * soffitThk / sinLambda;

                soffitGableLeft = new[]
                {
                    new ValueTuple<double, double>(gableSoffitLeftX, gableSoffitLeftZ),
                    new ValueTuple<double, double>(rakeX, rakeZ),
                    new ValueTuple<double, double>(rakeInnerX, rakeInnerZ),
                    new ValueTuple<double, double>(gableSoffitLeftX, gableSoffitLeftZ - soffitThk / cosPhi),
                };
                soffitGableRight = new[]
                {
                    new ValueTuple<double, double>(gableSoffitRightX, gableSoffitRightZ),
                    new ValueTuple<double, double>(rakeX, rakeZ),
                    new ValueTuple<double, double>(rakeInnerX, rakeInnerZ),
                    new ValueTuple<double, double>(gableSoffitRightX, gableSoffitRightZ - soffitThk / cosPhi),
                };
            }
            else
            {
                // For BOX and any other or null type, the eave planks are flat as in GABLE. The
                // gable soffits start at the box board's inner bottom corner rather than at the
                // eave, with a lower edge soffitThk / cosPhi below it.
                double rakeX = ridgeX - Math.Cos(lambda + phi) * rake / sinLambda;
                double rakeInnerX = rakeX - Math.Cos(lambda + phi) * soffitThk / sinLambda;
                double rakeZ = ridgeZ - Math.Sin(lambda + phi) * rake / sinLambda;
                double rakeInnerZ = rakeZ - Math.Sin(lambda + phi) * soffitThk / sinLambda;

                soffitGableLeft = new[]
                {
                    new ValueTuple<double, double>(boxLeftInnerX, boxLeftInnerBottomZ),
                    new ValueTuple<double, double>(rakeX, rakeZ),
                    new ValueTuple<double, double>(rakeInnerX, rakeInnerZ),
                    new ValueTuple<double, double>(boxLeftInnerX, boxLeftInnerBottomZ - soffitThk / cosPhi),
                };
                soffitGableRight = new[]
                {
                    new ValueTuple<double, double>(boxRightInnerX, boxRightInnerBottomZ),
                    new ValueTuple<double, double>(rakeX, rakeZ),
                    new ValueTuple<double, double>(rakeInnerX, rakeInnerZ),
                    new ValueTuple<double, double>(boxRightInnerX, boxRightInnerBottomZ - soffitThk / cosPhi),
                };
                soffitLeft = new[]
                {
                    new ValueTuple<double, double>(fasciaX1, fasciaZ2),
                    new ValueTuple<double, double>(-offset, fasciaZ2),
                    new ValueTuple<double, double>(-offset, fasciaZ2 - soffitThk),
                    new ValueTuple<double, double>(fasciaX1, fasciaZ2 - soffitThk),
                };
                soffitRight = new[]
                {
                    new ValueTuple<double, double>(fasciaRX1, fasciaRZ2),
                    new ValueTuple<double, double>(span + offset, fasciaRZ2),
                    new ValueTuple<double, double>(span + offset, fasciaRZ2 - soffitThk),
                    new ValueTuple<double, double>(fasciaRX1, fasciaRZ2 - soffitThk),
                };
            }

            // With a BOX soffit and a positive extension, each eave soffit becomes one plan
            // outline in X/Y, extruded along Z from the sub-fascia bottom. That single piece
            // covers both the eave strip and the notch around the box return. A zero or negative
            // extension falls through to the section-based soffits below.
            if (soffitMode is "BOX" && extension > 0)
            {
                // Y stations: outer front face, front and back wall lines, array end (arrayLength
                // − ply) and outer back face. X stations: sub-fascia outer edge, wall line and box
                // end.
                double suBoxFrontY = -frontGable - fascia - ply;
                double suBoxFrontWallY = -offset - ply;
                double suBoxBackWallY = arrayLength + offset - ply;
                double suBoxBackY = arrayLength + backGable + fascia - ply;
                double suBoxEndY = arrayLength - ply;
                double suBoxLX = fasciaX1;
                double suBoxLWallX = -offset;
                double suBoxLEndX = -offset + extension;
                double suBoxRX = fasciaRX1;
                double suBoxRWallX = span + offset;
                double suBoxREndX = span + offset - extension;

                ValueTuple<double, double>[] leftBoxSoffitOutline, rightBoxSoffitOutline;
                // If the back end is not a gable, the plan outline stops at the array end
                // (arrayLength − ply). If it is, the notch repeats at the back wall and the outline
                // runs out to the back overhang.
                if (string.Equals(arrayPlan.GableMode, "FRONT", StringComparison.Ordinal))
                {
                    leftBoxSoffitOutline = new[]
                    {
                        new ValueTuple<double, double>(suBoxLX, suBoxFrontY),
                        new ValueTuple<double, double>(suBoxLEndX, suBoxFrontY),
                        new ValueTuple<double, double>(suBoxLEndX, suBoxFrontWallY),
                        new ValueTuple<double, double>(suBoxLWallX, suBoxFrontWallY),
                        new ValueTuple<double, double>(suBoxLWallX, suBoxEndY),
                        new ValueTuple<double, double>(suBoxLX, suBoxEndY),
                    };
                    rightBoxSoffitOutline = new[]
                    {
                        new ValueTuple<double, double>(suBoxRX, suBoxFrontY),
                        new ValueTuple<double, double>(suBoxREndX, suBoxFrontY),
                        new ValueTuple<double, double>(suBoxREndX, suBoxFrontWallY),
                        new ValueTuple<double, double>(suBoxRWallX, suBoxFrontWallY),
                        new ValueTuple<double, double>(suBoxRWallX, suBoxEndY),
                        new ValueTuple<double, double>(suBoxRX, suBoxEndY),
                    };
                }
                else
                {
                    leftBoxSoffitOutline = new[]
                    {
                        new ValueTuple<double, double>(suBoxLX, suBoxFrontY),
                        new ValueTuple<double, double>(suBoxLEndX, suBoxFrontY),
                        new ValueTuple<double, double>(suBoxLEndX, suBoxFrontWallY),
                        new ValueTuple<double, double>(suBoxLWallX, suBoxFrontWallY),
                        new ValueTuple<double, double>(suBoxLWallX, suBoxBackWallY),
                        new ValueTuple<double, double>(suBoxLEndX, suBoxBackWallY),
                        new ValueTuple<double, double>(suBoxLEndX, suBoxBackY),
                        new ValueTuple<double, double>(suBoxLX, suBoxBackY),
                    };
                    rightBoxSoffitOutline = new[]
                    {
                        new ValueTuple<double, double>(suBoxRX, suBoxFrontY),
                        new ValueTuple<double, double>(suBoxREndX, suBoxFrontY),
                        new ValueTuple<double, double>(suBoxREndX, suBoxFrontWallY),
                        new ValueTuple<double, double>(suBoxRWallX, suBoxFrontWallY),
                        new ValueTuple<double, double>(suBoxRWallX, suBoxBackWallY),
                        new ValueTuple<double, double>(suBoxREndX, suBoxBackWallY),
                        new ValueTuple<double, double>(suBoxREndX, suBoxBackY),
                        new ValueTuple<double, double>(suBoxRX, suBoxBackY),
                    };
                }

                // In the usual layout (fasciaX1 < −offset < box end, front face before the front
                // wall), the left outline runs counterclockwise. SignedArea is then positive, and
                // YProfile turns −soffitThk into a downward Z extrusion from fasciaZ2. The
                // mirrored right outline winds clockwise and reaches the same direction from
                // +soffitThk.
                leaves.Add(
                    YProfile(
                        "SOFFIT_LEFT",
                        "SOFFIT",
                        leftBoxSoffitOutline,
                        fasciaZ2,
                        -soffitThk,
                        options.SoffitMaterialId,
                        "LEFT",
                        ""));
                leaves.Add(
                    YProfile(
                        "SOFFIT_RIGHT",
                        "SOFFIT",
                        rightBoxSoffitOutline,
                        fasciaRZ2,
                        soffitThk,
                        options.SoffitMaterialId,
                        "RIGHT",
                        ""));
            }
            else
            {
                // Section-based eave soffits run along Y. In BOX mode (extension zero or less)
                // they span the same length as the eave fascia. Other modes span wall line to wall
                // line from −offset − ply: for arrayLength 240 and offset 0.5, that is 240.5 when
                // GableMode is "FRONT" and 241 otherwise.
                double soffitStartY, soffitLength;
                if (soffitMode is "BOX")
                {
                    soffitStartY = -frontGable - fascia - ply;
                    soffitLength = arrayLength + frontGable + fascia;
                    if (!string.Equals(arrayPlan.GableMode, "FRONT", StringComparison.Ordinal))
                        soffitLength += backGable + fascia;
                }
                else
                {
                    soffitStartY = -offset - ply;
                    soffitLength = arrayLength + offset;
                    if (!string.Equals(arrayPlan.GableMode, "FRONT", StringComparison.Ordinal))
                        soffitLength += offset;
                }

                // The left outline is traced outer edge, wall, down, back, which winds clockwise
                // when the eave lies outside the wall line, so XProfile keeps +soffitLength. The
                // right outline winds counterclockwise and flips −soffitLength, so both run +Y
                // from soffitStartY, like the eave finish fascia.
                leaves.Add(
                    XProfile(
                        "SOFFIT_LEFT",
                        "SOFFIT",
                        soffitLeft,
                        soffitStartY,
                        soffitLength,
                        options.SoffitMaterialId,
                        "LEFT",
                        ""));
                leaves.Add(
                    XProfile(
                        "SOFFIT_RIGHT",
                        "SOFFIT",
                        soffitRight,
                        soffitStartY,
                        -soffitLength,
                        options.SoffitMaterialId,
                        "RIGHT",
                        ""));
            }

            // Gable soffits run from the outer front face back to the front wall line. With
            // frontGable 12, fascia 1.5 and offset 0.5, they are 13 deep, matching sfyFrontInner.
            // BOX mode names them in the SOFFIT_FRONT_LEFT form instead of SOFFIT_LEFT_FRONT.
            double suFrontY = -frontGable - fascia - ply;
            double suFrontDepth = frontGable + fascia - offset;

            leaves.Add(
                XProfile(
                    soffitMode is "BOX" ? "SOFFIT_FRONT_LEFT" : "SOFFIT_LEFT_FRONT",
                    "SOFFIT",
                    soffitGableLeft,
                    suFrontY,
                    suFrontDepth,
                    options.SoffitMaterialId,
                    "LEFT",
                    "FRONT"));
            leaves.Add(
                XProfile(
                    soffitMode is "BOX" ? "SOFFIT_FRONT_RIGHT" : "SOFFIT_RIGHT_FRONT",
                    "SOFFIT",
                    soffitGableRight,
                    suFrontY,
                    -suFrontDepth,
                    options.SoffitMaterialId,
                    "RIGHT",
                    "FRONT"));

            if (!string.Equals(arrayPlan.GableMode, "FRONT", StringComparison.Ordinal))
            {
                // At the back, the same outlines start from the outer back face with flipped
                // signs. With the usual winding they extrude −Y toward the back wall line, as the
                // front ones extrude +Y toward the front wall.
                double backY = arrayLength + backGable + fascia - ply;
                double backDepth = backGable + fascia - offset;
                leaves.Add(
                    XProfile(
                        soffitMode is "BOX" ? "SOFFIT_BACK_LEFT" : "SOFFIT_LEFT_BACK",
                        "SOFFIT",
                        soffitGableLeft,
                        backY,
                        -backDepth,
                        options.SoffitMaterialId,
                        "LEFT",
                        "BACK"));
                leaves.Add(
                    XProfile(
                        soffitMode is "BOX" ? "SOFFIT_BACK_RIGHT" : "SOFFIT_RIGHT_BACK",
                        "SOFFIT",
                        soffitGableRight,
                        backY,
                        backDepth,
                        options.SoffitMaterialId,
                        "RIGHT",
                        "BACK"));
            }
        }

        // Validation runs only after every leaf exists, so a bad value anywhere throws and no
        // partial plan is returned.
        ValidateLeaves(leaves);
        return Plan(true, false, options, leaves);
    }

    /// <summary>
    /// Builds the layout when Roof Returns are on. Fascia width and depth come from the shared
    /// return plan, not the options, and the eave ends reach past the array by the return extension
    /// instead of the gable overhang. Gable rake pieces are outlined by local functions from four
    /// corner pairs computed up front. Unlike Calculate, it does not check tanPhi but does check
    /// sinPhi, which divides the rake and depth offsets at the corners.
    /// </summary>
    private static CommonTrussSoffitPlan CalculateReturn(
        CommonTrussParameters parameters,
        CommonTrussArrayPlan arrayPlan,
        CommonTrussRoofEnvelopeResult envelope,
        CommonTrussSoffitOptions options,
        CommonTrussRoofReturnPlan roofReturnPlan)
    {
        string returnType = roofReturnPlan.ReturnType;
        // Only "HIP" and "FULL" are accepted, compared exactly. The flag checks that follow mirror
        // Calculate's.
        if (returnType is not ("HIP" or "FULL"))
            throw new CommonTrussCalculationException(
                "Common/Fink Roof Return Type must be Hip or Full for finish-fascia/soffit geometry.");
        if (!options.SubFasciaEnabled || !options.RakeBoardEnabled)
            return Plan(false, false, options, Array.Empty<CommonTrussSoffitLeafSpec>());

        double phi = envelope.PhiRadians;
        double sinPhi = envelope.SinPhi;
        double cosPhi = envelope.CosPhi;
        if (Math.Abs(sinPhi) <= Epsilon || Math.Abs(cosPhi) <= Epsilon)
            throw new CommonTrussCalculationException(
                "Roof pitch produced invalid return finish-fascia/soffit geometry.");

        double lambda = (Math.PI - phi - phi) * 0.5;
        double sinLambda = Math.Sin(lambda);
        if (Math.Abs(sinLambda) <= Epsilon)
            throw new CommonTrussCalculationException(
                "Roof pitch produced invalid return gable fascia geometry.");

        // Values from the return plan replace the option fascia width and depth. ExtensionInches
        // sets how far eave boards and soffits run past each end, and LengthInches positions the
        // hip box boards.
        double fascia = roofReturnPlan.FasciaWidthInches;
        double fasciaDepth = roofReturnPlan.FasciaDepthInches;
        double returnExtension = roofReturnPlan.ExtensionInches;
        double returnLength = roofReturnPlan.LengthInches;

        double span = parameters.SpanInches;
        double ply = arrayPlan.PlyInches;
        double arrayLength = arrayPlan.ArrayLengthInches;
        double frontGable = options.FrontGableOverhangInches;
        double backGable = options.BackGableOverhangInches;
        double rake = options.RakeBoardDepthInches;
        double ffThk = options.FinishFasciaThicknessInches;
        double ffDepth = options.FinishFasciaDepthInches;
        double soffitThk = options.SoffitThicknessInches;
        double offset = options.SoffitWallOffsetInches;

        double leftEaveX = envelope.LeftStructuralUpperTail.X;
        double leftEaveZ = envelope.LeftStructuralUpperTail.Z;
        double rightEaveX = envelope.RightStructuralUpperTail.X;
        double rightEaveZ = envelope.RightStructuralUpperTail.Z;
        // Unlike Calculate, ridgeX comes from the envelope here rather than span / 2.
        double ridgeX = envelope.UpperRoofRidge.X;
        double ridgeZ = envelope.UpperRoofRidge.Z;

        // This is the sub-fascia's outer face: SQUARE sets it fascia·cosPhi out from the eave,
        // other types a full fascia width. Top Z comes straight from the return plan's Fy2 values.
        // BEVEL measures the bottom from the eave, SQUARE takes the vertical part of the depth,
        // and any other type hangs fasciaDepth below the top.
        double leftFasciaOuterX = leftEaveX - (roofReturnPlan.FasciaType is "SQUARE" ? fascia * cosPhi : fascia);
        double rightFasciaOuterX = rightEaveX + (roofReturnPlan.FasciaType is "SQUARE" ? fascia * cosPhi : fascia);
        double leftFasciaTopZ = roofReturnPlan.Fy2LeftInches;
        double rightFasciaTopZ = roofReturnPlan.Fy2RightInches;

        double leftFasciaBottomZ, rightFasciaBottomZ;
        if (roofReturnPlan.FasciaType is "SQUARE")
        {
            leftFasciaBottomZ = leftFasciaTopZ - fasciaDepth * cosPhi;
            rightFasciaBottomZ = rightFasciaTopZ - fasciaDepth * cosPhi;
        }
        else if (roofReturnPlan.FasciaType is "BEVEL")
        {
            leftFasciaBottomZ = leftEaveZ - fasciaDepth;
            rightFasciaBottomZ = rightEaveZ - fasciaDepth;
        }
        else
        {
            leftFasciaBottomZ = leftFasciaTopZ - fasciaDepth;
            rightFasciaBottomZ = rightFasciaTopZ - fasciaDepth;
        }

        // Corner pairs for each gable end. Top is the upper start of the finish rake board and
        // Bottom is the lower soffit corner, both at the same Z. They must all be assigned before
        // the local functions at the end run, because those read them.
        ValueTuple<double, double> LeftFrontTop, LeftBackTop, RightFrontTop, RightBackTop;
        ValueTuple<double, double> LeftFrontBottom, LeftBackBottom, RightFrontBottom, RightBackBottom;

        // When both gable overhangs reach the return extension, every corner sits at the
        // sub-fascia's outer top, with Bottom rake / sinPhi further toward mid-span; at 30°, a 1.5
        // rake gives 3.0. Otherwise all four corners come from the helpers, including an end whose
        // overhang already meets the extension.
        if (frontGable >= returnExtension && backGable >= returnExtension)
        {
            LeftFrontTop = LeftBackTop = new ValueTuple<double, double>(leftEaveX - fascia, leftFasciaTopZ);
            LeftFrontBottom = LeftBackBottom = new ValueTuple<double, double>(leftEaveX - fascia + rake / sinPhi, leftFasciaTopZ);
            RightFrontTop = RightBackTop = new ValueTuple<double, double>(rightEaveX + fascia, rightFasciaTopZ);
            RightFrontBottom = RightBackBottom = new ValueTuple<double, double>(rightEaveX + fascia - rake / sinPhi, rightFasciaTopZ);
        }
        else
        {
            // tanPhi3, tanZeta and the Mod values come from the return plan; left and right differ
            // only in the Tcy4 value passed in.
            double tanPhi3 = Math.Tan(roofReturnPlan.Phi3Radians);
            double tanZeta = Math.Tan(roofReturnPlan.ZetaRadians);
            double ret2mod = roofReturnPlan.ReturnExt2ModInches;

            (LeftFrontTop, LeftFrontBottom) = ComputeRoofReturnFinishFasciaCorner(frontGable, returnExtension, leftEaveX, leftEaveZ, sinPhi, tanPhi3, tanZeta, ret2mod, roofReturnPlan.Tcy4ModInches, rake);

            (LeftBackTop, LeftBackBottom) = ComputeRoofReturnFinishFasciaCorner(backGable, returnExtension, leftEaveX, leftEaveZ, sinPhi, tanPhi3, tanZeta, ret2mod, roofReturnPlan.Tcy4ModInches, rake);

            (RightFrontTop, RightFrontBottom) = ComputeRoofReturnFinishFasciaCornerR(frontGable, returnExtension, rightEaveX, rightEaveZ, sinPhi, tanPhi3, tanZeta, ret2mod, roofReturnPlan.Tcy4RModInches, rake);

            (RightBackTop, RightBackBottom) = ComputeRoofReturnFinishFasciaCornerR(backGable, returnExtension, rightEaveX, rightEaveZ, sinPhi, tanPhi3, tanZeta, ret2mod, roofReturnPlan.Tcy4RModInches, rake);
        }

        var leaves = new List<CommonTrussSoffitLeafSpec>();

        // Eave finish fascia is always vertical here, ffThk outside the sub-fascia and ffDepth
        // down from its top, whatever the fascia type.
        double ffLeftX = leftFasciaOuterX;
        double ffLeftOuterX = leftFasciaOuterX - ffThk;
        double ffLeftTopZ = leftFasciaTopZ;
        double ffLeftBottomZ = leftFasciaTopZ - ffDepth;
        double ffRightX = rightFasciaOuterX;
        double ffRightOuterX = rightFasciaOuterX + ffThk;
        double ffRightTopZ = rightFasciaTopZ;
        double ffRightBottomZ = rightFasciaTopZ - ffDepth;

        if (options.FinishFasciaEnabled)
        {
            // Eave boards extend past each end by the return extension plus the fascia width. With
            // arrayLength 240, extension 12 and fascia 1.5, the length is 253.5 when GableMode is
            // "FRONT" and 267 otherwise.
            double fyStart = -returnExtension - fascia - ply;
            double fyLength = arrayLength + returnExtension + fascia;
            if (!string.Equals(arrayPlan.GableMode, "FRONT", StringComparison.Ordinal))
                fyLength = arrayLength + 2 * returnExtension + 2 * fascia;

            leaves.Add(XProfile("FASCIA_LEFT", "FINISH_FASCIA",
                new[]
                {
                    new ValueTuple<double, double>(ffLeftX, ffLeftTopZ),
                    new ValueTuple<double, double>(ffLeftOuterX, ffLeftTopZ),
                    new ValueTuple<double, double>(ffLeftOuterX, ffLeftBottomZ),
                    new ValueTuple<double, double>(ffLeftX, ffLeftBottomZ),
                },
                fyStart, -fyLength, options.FinishFasciaMaterialId, "LEFT", ""));
            leaves.Add(XProfile("FASCIA_RIGHT", "FINISH_FASCIA",
                new[]
                {
                    new ValueTuple<double, double>(ffRightX, ffRightTopZ),
                    new ValueTuple<double, double>(ffRightOuterX, ffRightTopZ),
                    new ValueTuple<double, double>(ffRightOuterX, ffRightBottomZ),
                    new ValueTuple<double, double>(ffRightX, ffRightBottomZ),
                },
                fyStart, fyLength, options.FinishFasciaMaterialId, "RIGHT", ""));

            // Rake boards still sit at the gable overhang face, not at the return face.
            double gableFrontY = -frontGable - fascia - ply;

            leaves.Add(XProfile("FASCIA_LEFT_FRONT", "FINISH_FASCIA",
                FinishFasciaGableProfile("LEFT", "FRONT"),
                gableFrontY, -ffThk, options.FinishFasciaMaterialId, "LEFT", "FRONT"));

            leaves.Add(XProfile("FASCIA_RIGHT_FRONT", "FINISH_FASCIA",
                FinishFasciaGableProfile("RIGHT", "FRONT"),
                gableFrontY, ffThk, options.FinishFasciaMaterialId, "RIGHT", "FRONT"));

            if (!string.Equals(arrayPlan.GableMode, "FRONT", StringComparison.Ordinal))
            {
                double gableBackY = arrayLength + backGable + fascia - ply;

                leaves.Add(XProfile("FASCIA_LEFT_BACK", "FINISH_FASCIA",
                    FinishFasciaGableProfile("LEFT", "BACK"),
                    gableBackY, ffThk, options.FinishFasciaMaterialId, "LEFT", "BACK"));

                leaves.Add(XProfile("FASCIA_RIGHT_BACK", "FINISH_FASCIA",
                    FinishFasciaGableProfile("RIGHT", "BACK"),
                    gableBackY, -ffThk, options.FinishFasciaMaterialId, "RIGHT", "BACK"));
            }

            // Return stations: the outer return face at each end, plus the depth from it to the
            // wall line, just as sfyFrontInner gives for gables.
            double returnFrontY = -returnExtension - fascia - ply;
            double returnDepth = returnExtension + fascia - offset;
            double returnBackY = arrayLength + returnExtension + fascia - ply;

            if (returnType is "HIP")
            {
                // hipLeftX simplifies to −OverhangLeft + returnLength + fascia: with a 12
                // overhang, an 18 return length and a 1.5 fascia, it is 7.5. The box board runs
                // ffThk from there toward mid-span, and the right side mirrors from span +
                // OverhangRight.
                double hipLeftX = -parameters.OverhangLeftInches - fascia + returnLength + 2 * fascia;
                double hipRightX = span + parameters.OverhangRightInches + fascia - returnLength - 2 * fascia;
                double hipLeftInnerX = hipLeftX + ffThk;
                double hipRightInnerX = hipRightX - ffThk;

                var boxLeft = new[]
                {
                    new ValueTuple<double, double>(hipLeftX, ffLeftTopZ),
                    new ValueTuple<double, double>(hipLeftInnerX, ffLeftTopZ),
                    new ValueTuple<double, double>(hipLeftInnerX, ffLeftBottomZ),
                    new ValueTuple<double, double>(hipLeftX, ffLeftBottomZ),
                };
                var boxRight = new[]
                {
                    new ValueTuple<double, double>(hipRightX, ffRightTopZ),
                    new ValueTuple<double, double>(hipRightInnerX, ffRightTopZ),
                    new ValueTuple<double, double>(hipRightInnerX, ffRightBottomZ),
                    new ValueTuple<double, double>(hipRightX, ffRightBottomZ),
                };
                // The ext boards close the return face between the outside of the eave finish
                // fascia and the box board's inner face. They are ffThk deep at the return face,
                // while the box boards run returnDepth back to the wall line.
                var extLeft = new[]
                {
                    new ValueTuple<double, double>(leftFasciaOuterX - ffThk, ffLeftTopZ),
                    new ValueTuple<double, double>(leftFasciaOuterX - ffThk, ffLeftBottomZ),
                    new ValueTuple<double, double>(hipLeftX + ffThk, ffLeftBottomZ),
                    new ValueTuple<double, double>(hipLeftX + ffThk, ffLeftTopZ),
                };
                var extRight = new[]
                {
                    new ValueTuple<double, double>(rightFasciaOuterX + ffThk, ffRightTopZ),
                    new ValueTuple<double, double>(rightFasciaOuterX + ffThk, ffRightBottomZ),
                    new ValueTuple<double, double>(hipRightX - ffThk, ffRightBottomZ),
                    new ValueTuple<double, double>(hipRightX - ffThk, ffRightTopZ),
                };

                // Front and back use the same four outlines; the back copies start at returnBackY
                // with every pushpull sign flipped.
                leaves.Add(XProfile("FASCIA_BOX_LEFT_FRONT", "FINISH_FASCIA",
                    boxLeft,
                    returnFrontY, returnDepth, options.FinishFasciaMaterialId, "LEFT", "FRONT"));

                leaves.Add(XProfile("FASCIA_BOX_RIGHT_FRONT", "FINISH_FASCIA",
                    boxRight,
                    returnFrontY, -returnDepth, options.FinishFasciaMaterialId, "RIGHT", "FRONT"));

                leaves.Add(XProfile("FASCIA_EXT_LEFT_FRONT", "FINISH_FASCIA",
                    extLeft,
                    returnFrontY, ffThk, options.FinishFasciaMaterialId, "LEFT", "FRONT"));

                leaves.Add(XProfile("FASCIA_EXT_RIGHT_FRONT", "FINISH_FASCIA",
                    extRight,
                    returnFrontY, -ffThk, options.FinishFasciaMaterialId, "RIGHT", "FRONT"));

                if (!string.Equals(arrayPlan.GableMode, "FRONT", StringComparison.Ordinal))
                {
                    leaves.Add(XProfile("FASCIA_BOX_LEFT_BACK", "FINISH_FASCIA",
                        boxLeft,
                        returnBackY, -returnDepth, options.FinishFasciaMaterialId, "LEFT", "BACK"));

                    leaves.Add(XProfile("FASCIA_BOX_RIGHT_BACK", "FINISH_FASCIA",
                        boxRight,
                        returnBackY, returnDepth, options.FinishFasciaMaterialId, "RIGHT", "BACK"));

                    leaves.Add(XProfile("FASCIA_EXT_LEFT_BACK", "FINISH_FASCIA",
                        extLeft,
                        returnBackY, -ffThk, options.FinishFasciaMaterialId, "LEFT", "BACK"));

                    leaves.Add(XProfile("FASCIA_EXT_RIGHT_BACK", "FINISH_FASCIA",
                        extRight,
                        returnBackY, ffThk, options.FinishFasciaMaterialId, "RIGHT", "BACK"));
                }
            }
            else
            {
                // A FULL return is closed by one board spanning both eaves. It uses the left
                // fascia's top and bottom Z at both ends and carries an empty Side.
                var fullReturn = new[]
                {
                    new ValueTuple<double, double>(leftFasciaOuterX - ffThk, ffLeftTopZ),
                    new ValueTuple<double, double>(leftFasciaOuterX - ffThk, ffLeftBottomZ),
                    new ValueTuple<double, double>(rightFasciaOuterX + ffThk, ffLeftBottomZ),
                    new ValueTuple<double, double>(rightFasciaOuterX + ffThk, ffLeftTopZ),
                };

                leaves.Add(XProfile("FASCIA_FRONT", "FINISH_FASCIA",
                    fullReturn,
                    returnFrontY, ffThk, options.FinishFasciaMaterialId, "", "FRONT"));

                if (!string.Equals(arrayPlan.GableMode, "FRONT", StringComparison.Ordinal))
                {
                    leaves.Add(XProfile("FASCIA_BACK", "FINISH_FASCIA",
                        fullReturn,
                        returnBackY, -ffThk, options.FinishFasciaMaterialId, "", "BACK"));
                }
            }
        }

        // Return eave soffits are flat plan outlines extruded along Z from the sub-fascia bottom,
        // while the gable soffits remain sloped X/Z sections.
        if (options.SoffitEnabled)
        {
            double returnFrontY = -returnExtension - fascia - ply;
            double arrayEndY = arrayLength - ply;
            double gableFrontY = -frontGable - fascia - ply;
            double gableFrontDepth = frontGable + fascia - offset;

            double wallLeftX = -offset;
            double wallRightX = span + offset;
            double frontWallY = -offset - ply;
            double backWallY = arrayLength + offset - ply;
            double returnBackY = arrayLength + returnExtension + fascia - ply;

            if (returnType is "HIP")
            {
                // Same hip X as the finish fascia box, so each outline notches between the return
                // face and the wall line and meets the box board's outer face.
                double hipLeftX = -parameters.OverhangLeftInches - fascia + returnLength + 2 * fascia;
                double hipRightX = span + parameters.OverhangRightInches + fascia - returnLength - 2 * fascia;

                ValueTuple<double, double>[] leftSoffitOutline, rightSoffitOutline;
                if (string.Equals(arrayPlan.GableMode, "FRONT", StringComparison.Ordinal))
                {
                    leftSoffitOutline = new[]
                    {
                        new ValueTuple<double, double>(leftFasciaOuterX, returnFrontY),
                        new ValueTuple<double, double>(hipLeftX, returnFrontY),
                        new ValueTuple<double, double>(hipLeftX, frontWallY),
                        new ValueTuple<double, double>(wallLeftX, frontWallY),
                        new ValueTuple<double, double>(wallLeftX, arrayEndY),
                        new ValueTuple<double, double>(leftFasciaOuterX, arrayEndY),
                    };
                    rightSoffitOutline = new[]
                    {
                        new ValueTuple<double, double>(rightFasciaOuterX, returnFrontY),
                        new ValueTuple<double, double>(hipRightX, returnFrontY),
                        new ValueTuple<double, double>(hipRightX, frontWallY),
                        new ValueTuple<double, double>(wallRightX, frontWallY),
                        new ValueTuple<double, double>(wallRightX, arrayEndY),
                        new ValueTuple<double, double>(rightFasciaOuterX, arrayEndY),
                    };
                }
                else
                {
                    leftSoffitOutline = new[]
                    {
                        new ValueTuple<double, double>(leftFasciaOuterX, returnFrontY),
                        new ValueTuple<double, double>(hipLeftX, returnFrontY),
                        new ValueTuple<double, double>(hipLeftX, frontWallY),
                        new ValueTuple<double, double>(wallLeftX, frontWallY),
                        new ValueTuple<double, double>(wallLeftX, backWallY),
                        new ValueTuple<double, double>(hipLeftX, backWallY),
                        new ValueTuple<double, double>(hipLeftX, returnBackY),
                        new ValueTuple<double, double>(leftFasciaOuterX, returnBackY),
                    };
                    rightSoffitOutline = new[]
                    {
                        new ValueTuple<double, double>(rightFasciaOuterX, returnFrontY),
                        new ValueTuple<double, double>(hipRightX, returnFrontY),
                        new ValueTuple<double, double>(hipRightX, frontWallY),
                        new ValueTuple<double, double>(wallRightX, frontWallY),
                        new ValueTuple<double, double>(wallRightX, backWallY),
                        new ValueTuple<double, double>(hipRightX, backWallY),
                        new ValueTuple<double, double>(hipRightX, returnBackY),
                        new ValueTuple<double, double>(rightFasciaOuterX, returnBackY),
                    };
                }

                // Each side hangs from its own fascia bottom Z. Signs are mirrored because the
                // mirrored outlines wind in opposite directions.
                leaves.Add(YProfile("SOFFIT_LEFT", "SOFFIT",
                    leftSoffitOutline,
                    leftFasciaBottomZ, -soffitThk, options.SoffitMaterialId, "LEFT", ""));
                leaves.Add(YProfile("SOFFIT_RIGHT", "SOFFIT",
                    rightSoffitOutline,
                    rightFasciaBottomZ, soffitThk, options.SoffitMaterialId, "RIGHT", ""));
            }
            else
            {
                // For FULL, a front strip spans wall line to wall line, between the return face
                // and the front wall. The side outlines run from the sub-fascia face to the wall
                // line over the whole length, so the three pieces meet along the wall lines.
                var frontSoffit = new[]
                {
                    new ValueTuple<double, double>(wallLeftX, returnFrontY),
                    new ValueTuple<double, double>(wallRightX, returnFrontY),
                    new ValueTuple<double, double>(wallRightX, frontWallY),
                    new ValueTuple<double, double>(wallLeftX, frontWallY),
                };
                leaves.Add(YProfile("SOFFIT_FRONT", "SOFFIT", frontSoffit, leftFasciaBottomZ, -soffitThk, options.SoffitMaterialId, "", "FRONT"));

                ValueTuple<double, double>[] leftSoffitOutline, rightSoffitOutline;
                if (string.Equals(arrayPlan.GableMode, "FRONT", StringComparison.Ordinal))
                {
                    leftSoffitOutline = new[]
                    {
                        new ValueTuple<double, double>(leftFasciaOuterX, returnFrontY),
                        new ValueTuple<double, double>(wallLeftX, returnFrontY),
                        new ValueTuple<double, double>(wallLeftX, arrayEndY),
                        new ValueTuple<double, double>(leftFasciaOuterX, arrayEndY),
                    };
                    rightSoffitOutline = new[]
                    {
                        new ValueTuple<double, double>(rightFasciaOuterX, returnFrontY),
                        new ValueTuple<double, double>(wallRightX, returnFrontY),
                        new ValueTuple<double, double>(wallRightX, arrayEndY),
                        new ValueTuple<double, double>(rightFasciaOuterX, arrayEndY),
                    };
                }
                else
                {
                    leftSoffitOutline = new[]
                    {
                        new ValueTuple<double, double>(leftFasciaOuterX, returnFrontY),
                        new ValueTuple<double, double>(wallLeftX, returnFrontY),
                        new ValueTuple<double, double>(wallLeftX, returnBackY),
                        new ValueTuple<double, double>(leftFasciaOuterX, returnBackY),
                    };
                    rightSoffitOutline = new[]
                    {
                        new ValueTuple<double, double>(rightFasciaOuterX, returnFrontY),
                        new ValueTuple<double, double>(wallRightX, returnFrontY),
                        new ValueTuple<double, double>(wallRightX, returnBackY),
                        new ValueTuple<double, double>(rightFasciaOuterX, returnBackY),
                    };
                }

                leaves.Add(YProfile("SOFFIT_LEFT", "SOFFIT", leftSoffitOutline, leftFasciaBottomZ, -soffitThk, options.SoffitMaterialId, "LEFT", ""));
                leaves.Add(YProfile("SOFFIT_RIGHT", "SOFFIT", rightSoffitOutline, rightFasciaBottomZ, soffitThk, options.SoffitMaterialId, "RIGHT", ""));

                if (!string.Equals(arrayPlan.GableMode, "FRONT", StringComparison.Ordinal))
                {
                    var backSoffit = new[]
                    {
                        new ValueTuple<double, double>(wallLeftX, returnBackY),
                        new ValueTuple<double, double>(wallRightX, returnBackY),
                        new ValueTuple<double, double>(wallRightX, backWallY),
                        new ValueTuple<double, double>(wallLeftX, backWallY),
                    };
                    // The back strip is traced in the same X order but with Y falling from the
                    // return face to the wall, so its winding is reversed. Its +soffitThk
                    // therefore extrudes the same Z direction as the front strip's −soffitThk.
                    // Both use the left fascia bottom Z.
                    leaves.Add(YProfile("SOFFIT_BACK", "SOFFIT", backSoffit, leftFasciaBottomZ, soffitThk, options.SoffitMaterialId, "", "BACK"));
                }
            }

            // Gable soffits start at the gable face and reach the wall line, so they keep the
            // gable overhang even when the return extension differs.
            leaves.Add(XProfile("SOFFIT_FRONT_LEFT", "SOFFIT",
                SoffitGableProfile("LEFT", "FRONT"),
                gableFrontY, gableFrontDepth, options.SoffitMaterialId, "LEFT", "FRONT"));

            leaves.Add(XProfile("SOFFIT_FRONT_RIGHT", "SOFFIT",
                SoffitGableProfile("RIGHT", "FRONT"),
                gableFrontY, -gableFrontDepth, options.SoffitMaterialId, "RIGHT", "FRONT"));

            if (!string.Equals(arrayPlan.GableMode, "FRONT", StringComparison.Ordinal))
            {
                double backY = arrayLength + backGable + fascia - ply;
                double backDepth = backGable + fascia - offset;

                leaves.Add(XProfile("SOFFIT_BACK_LEFT", "SOFFIT",
                    SoffitGableProfile("LEFT", "BACK"),
                    backY, -backDepth, options.SoffitMaterialId, "LEFT", "BACK"));

                leaves.Add(XProfile("SOFFIT_BACK_RIGHT", "SOFFIT",
                    SoffitGableProfile("RIGHT", "BACK"),
                    backY, backDepth, options.SoffitMaterialId, "RIGHT", "BACK"));
            }
        }

        // The local functions after this return run only from the calls above. They read phi,
        // lambda, the ridge point and the corner pairs.
        ValidateLeaves(leaves);
        return Plan(true, false, options, leaves);

        // Rake finish fascia outline for one gable end: corner top, ridge, a point ffDepth /
        // sinLambda below the ridge, and a lower point at the corner's Z, shifted ffDepth / sinPhi
        // in X toward mid-span. At 30°, a depth of 5.5 gives an 11.0 shift. Any side other than
        // "LEFT" counts as right, and any location other than "FRONT" as back.
        ValueTuple<double, double>[] FinishFasciaGableProfile(string side, string location)
        {
            bool isLeft = side is "LEFT";
            bool isFront = location is "FRONT";
            var top = isLeft ? (isFront ? LeftFrontTop : LeftBackTop) : (isFront ? RightFrontTop : RightBackTop);
            var bottom = isLeft ? (isFront ? LeftFrontBottom : LeftBackBottom) : (isFront ? RightFrontBottom : RightBackBottom);

            double intX = ridgeX - Math.Cos(lambda + phi) * ffDepth / sinLambda;
            double intZ = ridgeZ - Math.Sin(lambda + phi) * ffDepth / sinLambda;

            if (!isLeft)
            {
                return new[]
                {
                    new ValueTuple<double, double>(top.Item1, top.Item2),
                    new ValueTuple<double, double>(ridgeX, ridgeZ),
                    new ValueTuple<double, double>(intX, intZ),
                    new ValueTuple<double, double>(top.Item1 - ffDepth / sinPhi, bottom.Item2),
                };
            }

            return new[]
            {
                new ValueTuple<double, double>(top.Item1, top.Item2),
                new ValueTuple<double, double>(ridgeX, ridgeZ),
                new ValueTuple<double, double>(intX, intZ),
                new ValueTuple<double, double>(top.Item1 + ffDepth / sinPhi, bottom.Item2),
            };
        }

        // Rake soffit outline: it starts at the corner's Bottom point and runs to the point rake /
        // sinLambda under the ridge, then to one soffitThk / sinLambda lower. It returns to a
        // point soffitThk square to the slope from the start, (sinPhi, −cosPhi)·soffitThk,
        // mirrored in X on the right.
        ValueTuple<double, double>[] SoffitGableProfile(string side, string location)
        {
            bool isLeft = side is "LEFT";
            bool isFront = location is "FRONT";
            var bottom = isLeft ? (isFront ? LeftFrontBottom : LeftBackBottom) : (isFront ? RightFrontBottom : RightBackBottom);

            double rakeX = ridgeX - Math.Cos(lambda + phi) * rake / sinLambda;
            double intX = rakeX - Math.Cos(lambda + phi) * soffitThk / sinLambda;
            double rakeZ = ridgeZ - Math.Sin(lambda + phi) * rake / sinLambda;
            double intZ = rakeZ - Math.Sin(lambda + phi) * soffitThk / sinLambda;

            if (!isLeft)
            {
                return new[]
                {
                    new ValueTuple<double, double>(bottom.Item1, bottom.Item2),
                    new ValueTuple<double, double>(rakeX, rakeZ),
                    new ValueTuple<double, double>(intX, intZ),
                    new ValueTuple<double, double>(bottom.Item1 - sinPhi * soffitThk, bottom.Item2 - cosPhi * soffitThk),
                };
            }

            return new[]
            {
                new ValueTuple<double, double>(bottom.Item1, bottom.Item2),
                new ValueTuple<double, double>(rakeX, rakeZ),
                new ValueTuple<double, double>(intX, intZ),
                new ValueTuple<double, double>(bottom.Item1 + sinPhi * soffitThk, bottom.Item2 - cosPhi * soffitThk),
            };
        }
    }

    /// <summary>
    /// Flags and material ids are taken from the options even for inactive or deferred plans, so
    /// the requested settings appear beside Active false.
    /// </summary>
    private static CommonTrussSoffitPlan Plan(
        bool active,
        bool deferredForRoofReturn,
        CommonTrussSoffitOptions options,
        IReadOnlyList<CommonTrussSoffitLeafSpec> leaves) => new()
    {
        Active = active,
        DeferredForRoofReturn = deferredForRoofReturn,
        FinishFasciaEnabled = options.FinishFasciaEnabled,
        SoffitEnabled = options.SoffitEnabled,
        SoffitType = options.SoffitType,
        FinishFasciaMaterialId = options.FinishFasciaMaterialId,
        SoffitMaterialId = options.SoffitMaterialId,
        Leaves = leaves,
    };

    /// <summary>
    /// Places an X/Z section at height-plane Y = y and extrudes it along Y. Because x × z = −y, a
    /// counterclockwise outline (positive SignedArea) has its right-hand normal along −Y. The sign
    /// flip therefore makes a positive pushpull move along that normal, whichever way the outline
    /// was traced.
    /// </summary>
    private static CommonTrussSoffitLeafSpec XProfile(
        string name,
        string kind,
        IReadOnlyList<ValueTuple<double, double>> profile,
        double y,
        double pushpull,
        string? material,
        string side,
        string location)
    {
        double area = SignedArea(profile);
        // A near-zero area throws here with the leaf name, for example when all points are
        // collinear or coincide.
        if (Math.Abs(area) <= Epsilon)
            throw new CommonTrussCalculationException($"{name} produced a degenerate X/Z profile.");
        // A left gable outline traced (−10,0), (0,10), (0,8), (−10,−2) has SignedArea −20, so
        // −ffThk stays −ffThk in Y. Its mirror has +20 and turns +ffThk into the same −ffThk.
        double sign = area > 0 ? -1 : 1;
        return new()
        {
            Name = name,
            Kind = kind,
            BasePolygon = profile.Select(p => new CommonTrussSoffitPoint3(p.Item1, y, p.Item2)).ToArray(),
            Extrusion = new(0, sign * pushpull, 0),
            MaterialId = material,
            Side = side,
            Location = location,
        };
    }

    /// <summary>
    /// Places a plan outline at height z and extrudes it along Z. Since x × y = +z, a
    /// counterclockwise outline already faces +Z, so the sign is not inverted as in XProfile. In
    /// both cases the extrusion is pushpull times the outline's right-hand normal. The unit square
    /// traced counterclockwise has area 1, so a pushpull of −0.75 gives −0.75 in Z.
    /// </summary>
    private static CommonTrussSoffitLeafSpec YProfile(
        string name,
        string kind,
        IReadOnlyList<ValueTuple<double, double>> profile,
        double z,
        double pushpull,
        string? material,
        string side,
        string location)
    {
        double area = SignedArea(profile);
        if (Math.Abs(area) <= Epsilon)
            throw new CommonTrussCalculationException($"{name} produced a degenerate X/Y profile.");
        double sign = area > 0 ? 1 : -1;
        return new()
        {
            Name = name,
            Kind = kind,
            BasePolygon = profile.Select(p => new CommonTrussSoffitPoint3(p.Item1, p.Item2, z)).ToArray(),
            Extrusion = new(0, 0, sign * pushpull),
            MaterialId = material,
            Side = side,
            Location = location,
        };
    }

    /// <summary>
    /// Shoelace formula, wrapping from the last point back to the first; the result is positive for
    /// counterclockwise order in the first/second coordinate axes. The square (0,0), (1,0), (1,1),
    /// (0,1) sums to 2 and returns 1, and the reverse order returns −1. An empty list returns 0,
    /// because the loop never runs.
    /// </summary>
    private static double SignedArea(IReadOnlyList<ValueTuple<double, double>> points)
    {
        double area = 0;
        for (int i = 0; i < points.Count; i++)
        {
            var a = points[i];
            var b = points[(i + 1) % points.Count];
            area += (a.Item1 * b.Item2) - (b.Item1 * a.Item2);
        }
        return 0.5 * area;
    }

    /// <summary>
    /// Checks in order: unique names, at least three points, finite coordinates and extrusion, and
    /// an extrusion longer than 1e-9; the first failing leaf throws. A zero pushpull, such as a
    /// gable soffit depth where frontGable + fascia equals offset, ends here. A NaN coordinate also
    /// passes XProfile's area test, because comparisons with NaN are false, and is caught here.
    /// </summary>
    private static void ValidateLeaves(IReadOnlyList<CommonTrussSoffitLeafSpec> leaves)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var leaf in leaves)
        {
            // Names are compared ordinally, so names that differ only in case count as distinct.
            if (!names.Add(leaf.Name))
                throw new CommonTrussCalculationException(
                    $"Duplicate finish-fascia/soffit leaf name: {leaf.Name}.");
            if (leaf.BasePolygon.Count < 3)
                throw new CommonTrussCalculationException(
                    $"{leaf.Name} does not contain a valid planar polygon.");
            if (leaf.BasePolygon.Any(p => !double.IsFinite(p.X) || !double.IsFinite(p.Y) || !double.IsFinite(p.Z)) ||
                !double.IsFinite(leaf.Extrusion.X) ||
                !double.IsFinite(leaf.Extrusion.Y) ||
                !double.IsFinite(leaf.Extrusion.Z))
            {
                throw new CommonTrussCalculationException(
                    $"{leaf.Name} contains a non-finite coordinate.");
            }
            // Comparing the squared length with Epsilon squared avoids a square root; the
            // threshold is a length of 1e-9.
            if ((leaf.Extrusion.X * leaf.Extrusion.X) + (leaf.Extrusion.Y * leaf.Extrusion.Y) +
                (leaf.Extrusion.Z * leaf.Extrusion.Z) <= Epsilon * Epsilon)
            {
                throw new CommonTrussCalculationException(
                    $"{leaf.Name} has no valid extrusion depth.");
            }
        }
    }

    /// <summary>
    /// Left corner when a return extension differs from the gable overhang. d is the remaining run,
    /// returnExtension − gableOverhang, and Z and X each advance from the eave by d times a tangent
    /// plus a fixed correction. With extension 12, overhang 6, tanPhi3 0.5 and tcy4 0, d is 6 and Z
    /// is eaveZ + 3. Bottom shares that Z and sits rake / sinPhi further in X; d may be zero or
    /// negative.
    /// </summary>
    private static ValueTuple<ValueTuple<double, double>, ValueTuple<double, double>> ComputeRoofReturnFinishFasciaCorner(
        double gableOverhang,
        double returnExtension,
        double eaveX,
        double eaveZ,
        double sinPhi,
        double tanPhi3,
        double tanZeta,
        double ret2mod,
        double tcy4,
        double rake)
    {
        double d = returnExtension - gableOverhang;
        double z = eaveZ + d * tanPhi3 + tcy4;
        var top = new ValueTuple<double, double>(eaveX + d * tanZeta + ret2mod, z);
        var bottom = new ValueTuple<double, double>(top.Item1 + rake / sinPhi, z);
        return (top, bottom);
    }

    /// <summary>
    /// Right-side mirror of the left corner: Z is computed the same way, while the X advance, the
    /// ret2mod correction and the rake shift are all subtracted.
    /// </summary>
    private static ValueTuple<ValueTuple<double, double>, ValueTuple<double, double>> ComputeRoofReturnFinishFasciaCornerR(
        double gableOverhang,
        double returnExtension,
        double eaveX,
        double eaveZ,
        double sinPhi,
        double tanPhi3,
        double tanZeta,
        double ret2mod,
        double tcy4,
        double rake)
    {
        double d = returnExtension - gableOverhang;
        double z = eaveZ + d * tanPhi3 + tcy4;
        var top = new ValueTuple<double, double>(eaveX - d * tanZeta - ret2mod, z);
        var bottom = new ValueTuple<double, double>(top.Item1 - rake / sinPhi, z);
        return (top, bottom);
    }
}
