/*
 * Tests the roof-layer calculators by building one roof and checking each layer against numbers
 * worked out by hand from the span, the pitch and the section sizes. The Roof fixture makes
 * parameters and legacy sections from one GlobalSettings and applies advanced-option overrides by
 * index. Its properties form a chain: the truss array and the envelope feed the return, batten,
 * sheathing and cladding calculators, and later plans take earlier ones as input. Every read of a
 * property calls its calculator again, so a test may change P or L after construction, and every
 * later read sees the change.
 */
using System.Globalization;
using BriroLor.Core.CommonTruss;
using BriroLor.Core.Materials;
using BriroLor.Core.Settings;
using Xunit;

namespace BriroLor.Tests.Core;

/// <summary>
/// Rules of the layer calculators the roof job runs, on a 288 in span at 6/12, 240 in long, with
/// Advanced Roof Options on and the default legacy sections (sub-fascia DROP 1.5, rake board 1.5,
/// 16 in gable overhang).
/// </summary>
public class RoofLayerTests
{
    /// <summary>
    /// Half of this span, 144 in, is where the ridge sits, and several expected values below are
    /// built from it.
    /// </summary>
    private const double Span = 288;
    /// <summary>
    /// Rise over run of the 6/12 pitch. Slope lengths below multiply by sqrt(1 + 0.25) ≈ 1.118, and
    /// along-slope steps shrink by cos(atan 0.5) ≈ 0.894 horizontally.
    /// </summary>
    private const double Tan = 0.5;

    private sealed class Roof
    {
        /// <summary>
        /// TiesOption and its 1.5 inset drive the hurricane-tie test, and FrameCalloutOption drives
        /// the callout label test; a default GeneralSettings gives no ties.
        /// </summary>
        public readonly GlobalSettings Settings = new()
        {
            General = new GeneralSettings { AdvancedOption = "YES", TiesOption = "YES", TieInsetInches = 1.5, FrameCalloutOption = "YES" }
        };
        public readonly CommonTrussParameters P;
        public readonly CommonTrussLegacySections L;

        /// <summary>
        /// Overrides are written after CreateDefaults, so they replace the default entries at those
        /// indices; index meanings are shown only through the tests that set them.
        /// </summary>
        public Roof(params (int Index, string Value)[] advanced)
        {
            P = CommonTrussParameters.CreateDefaults(Settings);
            P.SpanInches = Span;
            P.PitchX12 = 6;
            P.BuildingLengthInches = 240;
            P.TrussName = "T1";
            L = CommonTrussLegacySections.CreateDefaults(Settings);
            foreach (var (index, value) in advanced) L.Advanced[index] = value;
        }

        /// <summary>
        /// Each property below recomputes from the current P and L; reading Envelope, for instance,
        /// recomputes Array too.
        /// </summary>
        public CommonTrussArrayPlan Array => CommonTrussArrayCalculator.Calculate(P);
        public CommonTrussRoofEnvelopeResult Envelope => CommonTrussRoofEnvelopeCalculator.Calculate(P, Array, L);
        public CommonTrussHeelPlan Heel => CommonTrussHeelResolver.Resolve(P);
        public CommonTrussRoofSheathingOptions Sheathing => CommonTrussRoofSheathingOptions.FromLegacy(P, L);
        public CommonTrussRoofReturnOptions ReturnOptions => CommonTrussRoofReturnOptions.FromLegacy(P, L);
        public CommonTrussRoofReturnPlan Return => CommonTrussRoofReturnCalculator.Calculate(P, Array, Envelope, ReturnOptions);
        public CommonTrussRoofBattenPlan Battens =>
            CommonTrussRoofBattenCalculator.Calculate(P, Array, Envelope, CommonTrussRoofBattenOptions.FromLegacy(P, L), Sheathing);
        public CommonTrussRoofReturnSheathingPlan ReturnSheathing =>
            CommonTrussRoofReturnSheathingCalculator.Calculate(P, Array, Envelope, ReturnOptions, Return, Sheathing);
        public CommonTrussRoofReturnCladdingPlan ReturnCladding =>
            CommonTrussRoofReturnCladdingCalculator.Calculate(P, Array, Envelope, ReturnOptions, Return, CommonTrussRoofCladdingOptions.FromLegacy(P, L), Battens);
        public CommonTrussRoofSheathingPlan MainSheathing =>
            CommonTrussRoofSheathingCalculator.Calculate(Envelope, Sheathing, Return.Enabled ? Return : null);
        public CommonTrussRoofCladdingPlan MainCladding =>
            CommonTrussRoofCladdingCalculator.Calculate(P, Array, Envelope, CommonTrussRoofCladdingOptions.FromLegacy(P, L), Battens, 6, 0.5);
    }

    /// <summary>
    /// NO makes both end trusses NORMAL, YES makes both GABLE, and FRONT makes only the first one
    /// GABLE.
    /// </summary>
    [Theory]
    [InlineData("NO", "NORMAL", "NORMAL")]
    [InlineData("YES", "GABLE", "GABLE")]
    [InlineData("FRONT", "GABLE", "NORMAL")]
    public void ArraySpacesTrussesEvenlyBetweenTheEndsWithGablesWhereAsked(string gable, string first, string last)
    {
        var roof = new Roof();
        roof.P.GableEndTrusses = gable;
        var stations = roof.Array.Stations;
        Assert.Equal((0.0, first), (stations[0].StationInches, stations[0].GeometryKind));
        // The last station is 240 - 1.5 = 238.5, which is not a multiple of 24, so the inner gaps
        // are held to exactly 24 and only the end gaps may be shorter, down to 1.5.
        Assert.Equal((240 - 1.5, last), (stations[^1].StationInches, stations[^1].GeometryKind));
        var gaps = stations.Zip(stations.Skip(1), (a, b) => b.StationInches - a.StationInches).ToList();
        Assert.All(gaps.Skip(1).SkipLast(1), gap => Assert.Equal(24, gap, 9));
        Assert.All(gaps, gap => Assert.InRange(gap, 1.5, 24));
    }

    [Fact]
    public void EnvelopeRidgeIsAtMidSpanAndRakeBoardWidensTheCovering()
    {
        var envelope = new Roof().Envelope;
        Assert.Equal(Span / 2, envelope.UpperRoofRidge.X, 9);
        // Ridge Z minus tail Z is 0.5 × (144 + 12) = 78, so the structural tail lies 12 in
        // horizontally outside the span edge.
        Assert.Equal(Tan * (Span / 2 + 12), envelope.UpperRoofRidge.Z - envelope.LeftStructuralUpperTail.Z, 9);
        Assert.Equal(envelope.LeftStructuralUpperTail.X - 1.5, envelope.LeftEffectiveRoofEdge.X, 9);
        // The covering front edge is at -(16 + 1.5 + 1.5) = -19. With index 7 set to NO, only -1.5
        // is left.
        Assert.Equal(-(16 + 1.5 + 1.5), envelope.RoofCoveringFrontYInches, 9);
        Assert.Equal(-1.5, new Roof((7, "NO")).Envelope.RoofCoveringFrontYInches, 9);
    }

    [Theory]
    [InlineData("Hip", "12")]
    [InlineData("Full", "12")]
    [InlineData("Hip", "24")]
    [InlineData("Full", "24")]
    public void ReturnFramingAndCoveringsFollowTheReturnTypeAndShapeTheMainRoofPastTheOverhang(string type, string extension)
    {
        // RoofReturn holds type, pitch, extension and a fourth value; the pitch of 4 is checked
        // below as a 4/12 slope.
        var roof = new Roof((24, "YES"), (19, "YES"));
        roof.L.RoofReturn = [type, "4", extension, "60"];
        var plan = roof.Return;
        bool hip = type == "Hip";
        // Only the 24 in extension reshapes the main roof; 12 leaves it to the main plans.
        bool shaping = extension == "24";
        Assert.Equal(type.ToUpperInvariant(), plan.ReturnType);
        Assert.Equal(shaping, plan.MainRoofRequiresShaping);
        Assert.Equal(hip, plan.FramingSolids.Any(solid => solid.Kind == "RETURN_HIP_RAFTER2"));

        var sheathing = roof.ReturnSheathing;
        Assert.Equal(hip, sheathing.ReturnSolids.Any(solid => solid.Kind == "RETURN_HIP_END"));
        // The main slopes move to the return plan exactly when the return reshapes them.
        Assert.Equal(shaping, sheathing.MainSolids.Count == 2);
        // With shaping, the main sheathing calculator gets no solids, because the return plan
        // carries both main slopes.
        Assert.Equal(shaping, roof.MainSheathing.Solids.Count == 0);
        Assert.Equal(shaping, roof.MainCladding.DeferredForRoofReturn);
        foreach (var solid in sheathing.ReturnSolids.Where(solid => solid.Kind == "RETURN_ROOF"))
        {
            // The return plane rises toward the building wall at the return pitch.
            var low = solid.Base.MinBy(point => point.Z);
            var high = solid.Base.MaxBy(point => point.Z);
            // The slope is rise over horizontal Y distance; 4/12 ≈ 0.3333.
            Assert.Equal(4.0 / 12, (high.Z - low.Z) / Math.Abs(high.Y - low.Y), 9);
        }
        foreach (var solid in sheathing.ReturnSolids.Concat(sheathing.MainSolids))
        {
            // Each extrusion is 0.4375 in long, the sheathing thickness, and every base point lies
            // in the plane normal to it, so the extrusion is perpendicular to its face.
            Assert.Equal(0.4375, Length(solid.Extrusion), 9);
            Assert.All(solid.Base, point => Assert.Equal(0, Dot(Minus(point, solid.Base[0]), solid.Extrusion), 9));
        }
        if (shaping)
        {
            // Main and return slopes share the eave corner, where their hip starts.
            Assert.Equal(sheathing.ReturnSolids[0].Base[0], sheathing.MainSolids[0].Base[0]);
        }

        // Cladding covers the same faces, raised by the covering support offset.
        var cladding = roof.ReturnCladding;
        Assert.Equal(sheathing.ReturnSolids.Count, cladding.ReturnSolids.Count);
        // The offset along the face normal is the dot product divided by the extrusion length
        // 0.4375. With battens off it equals 0.4375, so cladding sits right on the sheathing.
        Assert.All(sheathing.ReturnSolids.Zip(cladding.ReturnSolids), pair =>
            Assert.Equal(roof.Battens.CoveringSupportOffsetInches,
                Dot(Minus(pair.Second.Base[0], pair.First.Base[0]), pair.First.Extrusion) / 0.4375, 9));
    }

    [Fact]
    public void FullReturnRaftersStayBetweenTheReturnCommonsWhenTheOverhangsDiffer()
    {
        var roof = new Roof((24, "YES"), (19, "YES"));
        roof.L.RoofReturn = ["Full", "4", "12", "60"];
        // This overhang is 36 in, unlike the right side, so the two sides of the return no longer
        // mirror each other.
        roof.P.OverhangLeftInches = 36;
        var plan = roof.Return;
        var rafters = plan.FramingSolids.Where(solid => solid.Kind == "RETURN_COMMON_RAFTER" && solid.Side == "LEFT" && solid.Location == "FRONT").ToList();
        double lastX = rafters.Max(solid => solid.Base.Max(point => point.X) + solid.Extrusion.X);
        // With 24 in spacing the farthest rafter end must fall between RightCommonXInches - 25.5
        // and RightCommonXInches.
        Assert.InRange(lastX, plan.RightCommonXInches - roof.P.TrussSpacingInches - 1.5, plan.RightCommonXInches);
    }

    [Fact]
    public void ReturnIsEmptyWhenOffTooShortIsRejectedAndAFrontGableHasNoBackReturn()
    {
        // Without index 24 set to YES, the return is off, and all three return plans report
        // disabled with no solids.
        var off = new Roof((19, "YES"));
        Assert.False(off.Return.Enabled);
        Assert.Empty(off.Return.FramingSolids);
        Assert.False(off.ReturnSheathing.Enabled);
        Assert.Empty(off.ReturnSheathing.ReturnSolids);
        Assert.False(off.ReturnCladding.Enabled);
        Assert.Empty(off.ReturnCladding.ReturnSolids);

        var shortReturn = new Roof((24, "YES"));
        // The fourth entry at 20 makes the return calculator throw; 60 is accepted in the other
        // tests.
        shortReturn.L.RoofReturn = ["Hip", "4", "12", "20"];
        Assert.Throws<CommonTrussCalculationException>(() => shortReturn.Return);

        var front = new Roof((24, "YES"));
        front.P.GableEndTrusses = "FRONT";
        Assert.NotEmpty(front.ReturnSheathing.ReturnSolids);
        // A FRONT gable gives return sheathing only at the front.
        Assert.All(front.ReturnSheathing.ReturnSolids, solid => Assert.Equal("FRONT", solid.Location));
    }

    [Fact]
    public void MainSheathingAndCladdingSitOnTheRoofPlaneByThicknessAndSupportOffset()
    {
        var roof = new Roof((19, "YES"));
        var envelope = roof.Envelope;
        var sheathing = roof.MainSheathing;
        Assert.Equal(["LEFT", "RIGHT"], sheathing.Solids.Select(solid => solid.Side));
        foreach (var solid in sheathing.Solids)
        {
            // The upper eave is 0.4375 from the lower face's line, which is the sheathing
            // thickness measured square to the slope.
            Assert.Equal(0.4375, DistanceToLine(solid.UpperEave, solid.LowerEave, solid.LowerRidge), 9);
            Assert.Equal((envelope.RoofCoveringFrontYInches, envelope.RoofCoveringBackYInches), (solid.FrontYInches, solid.BackYInches));
        }
        var left = sheathing.Solids[0];
        var sheet = Assert.Single(roof.MainCladding.CladdingSolids, solid => solid.Side == "LEFT");
        var offsets = sheet.Profile.Select(point => Math.Round(DistanceToLine(point, left.LowerEave, left.LowerRidge), 9)).Distinct().Order();
        // Cladding profile points lie 0.4375 and 0.6875 from the sheathing's lower line. It starts
        // on the sheathing's top face and is 0.25 thick.
        Assert.Equal([0.4375, 0.4375 + 0.25], offsets);
        Assert.Empty(new Roof((0, "NO")).MainSheathing.Solids);
    }

    [Fact]
    public void BattensRunAtTheirSpacingUpEachSlopeAndRaiseTheCovering()
    {
        // With battens on, the covering rises by 0.4375 + 1.5 = 1.9375.
        var plan = new Roof((25, "YES")).Battens;
        Assert.Equal(0.4375 + 1.5, plan.CoveringSupportOffsetInches, 9);
        foreach (var side in new[] { "LEFT", "RIGHT" })
        {
            var regular = plan.Solids.Where(solid => solid.Side == side && solid.Location == "REGULAR").Select(solid => solid.Profile[0]).ToList();
            Assert.True(regular.Count > 10);
            Assert.All(regular.Zip(regular.Skip(1)), pair =>
                Assert.Equal(12, Math.Sqrt(Math.Pow(pair.Second.X - pair.First.X, 2) + Math.Pow(pair.Second.Z - pair.First.Z, 2)), 9));
        }
        var off = new Roof().Battens;
        Assert.Empty(off.Solids);
        Assert.Equal(0.4375, off.CoveringSupportOffsetInches, 9);
    }

    [Fact]
    public void FramingRunsSubFasciaAlongTheCoveringAndOutlookersAtTheirSpacingInTheGableOverhang()
    {
        var roof = new Roof();
        var envelope = roof.Envelope;
        var plan = Framing(roof);
        var subFascia = plan.Solids.Single(solid => solid.VisibleName == "SUBFASCIA_LEFT");
        Assert.Equal((envelope.RoofCoveringFrontYInches, envelope.RoofCoveringBackYInches), (subFascia.YMinInches, subFascia.YMaxInches));
        var outlookers = plan.Solids.Where(solid => solid.Kind.Contains("OUTLOOKER") && solid.Side == "LEFT" && solid.Location == "FRONT").ToList();
        // Outlookers run from 1.5 in inside the covering's front edge, -19 + 1.5 = -17.5, to -1.5.
        Assert.All(outlookers, solid => Assert.Equal((envelope.RoofCoveringFrontYInches + 1.5, -1.5), (solid.YMinInches, solid.YMaxInches)));
        var starts = outlookers.Select(solid => solid.Profile.Min(point => point.X)).ToList();
        // Every outlooker but the last, which is cut at the ridge, is one 24 in spacing up-slope.
        Assert.All(starts.Zip(starts.Skip(1)).SkipLast(1), pair => Assert.Equal(24 * Math.Cos(Math.Atan(Tan)), pair.Second - pair.First, 9));
        Assert.DoesNotContain(Framing(new Roof((11, "NO"))).Solids, solid => solid.Kind.Contains("OUTLOOKER"));
    }

    [Fact]
    public void HeelBlocksAndBattInsulationFillEveryBayBetweenTrusses()
    {
        var roof = new Roof((17, "YES"), (44, "YES"));
        var stations = roof.Array.Stations.Select(station => station.StationInches).ToList();
        // A bay runs from one station to 1.5 in short of the next; stations 24 and 48 would give
        // (24, 46.5).
        var bays = stations.Zip(stations.Skip(1), (a, b) => (a, b - 1.5)).ToList();
        var blocks = CommonTrussHeelBlockCalculator.Calculate(roof.P, roof.Heel, roof.Array, CommonTrussHeelBlockOptions.FromLegacy(roof.P, roof.L), false, 0).Blocks;
        foreach (var side in new[] { "LEFT", "RIGHT" })
        {
            // After sorting, each side's heel blocks must fill exactly these bays, one block per
            // bay.
            Assert.Equal(bays, blocks.Where(block => block.Side == side).Select(block => (block.YMinInches, block.YMaxInches)).Order());
        }
        var insulation = CommonTrussCeilingInsulationCalculator.Calculate(roof.P, roof.Array, roof.Heel, CommonTrussCeilingInsulationOptions.FromLegacy(roof.P, roof.L));
        Assert.Equal(bays, insulation.Solids.Select(solid => (solid.YMinInches, solid.YMaxInches)).Order());

        var off = new Roof();
        Assert.Empty(CommonTrussHeelBlockCalculator.Calculate(off.P, off.Heel, off.Array, CommonTrussHeelBlockOptions.FromLegacy(off.P, off.L), false, 0).Blocks);
        Assert.Empty(CommonTrussCeilingInsulationCalculator.Calculate(off.P, off.Array, off.Heel, CommonTrussCeilingInsulationOptions.FromLegacy(off.P, off.L)).Solids);
    }

    [Fact]
    public void GypsumCoversTheCeilingInsideItsInsetUnderTheButtCut()
    {
        var roof = new Roof((26, "YES"));
        var plan = CommonTrussCeilingGypsumCalculator.Calculate(roof.P, roof.Array, roof.Heel, CommonTrussCeilingGypsumOptions.FromLegacy(roof.P, roof.L));
        const double inset = 5.5;
        // Inset by 5.5 at both ends, the gypsum spans Y from 4 to 233 and X from 5.5 to 282.5.
        Assert.Equal((-1.5 + inset, 240 - 1.5 - inset), (plan.Gypsum.YMinInches, plan.Gypsum.YMaxInches));
        Assert.Equal((inset, Span - inset), (plan.Gypsum.Profile.Min(point => point.X), plan.Gypsum.Profile.Max(point => point.X)));
        Assert.Equal(-roof.Heel.ButtCutInches, plan.Gypsum.Profile.Max(point => point.Z), 9);
        var off = new Roof();
        Assert.False(CommonTrussCeilingGypsumCalculator.Calculate(off.P, off.Array, off.Heel, CommonTrussCeilingGypsumOptions.FromLegacy(off.P, off.L)).Enabled);
    }

    [Fact]
    public void FramingCalloutReportsTheSlopeAreaOfTheSheathingShapedOrNot()
    {
        var plain = new Roof();
        // Slope length is 157.5 × 1.118 ≈ 176.09 in. With a width of 240 + 2 × 17.5 = 275, that
        // gives 48425 sq in, or about 336.3 sq ft, which rounds to 336.
        var run = Math.Sqrt(Math.Pow(Span / 2 + 12 + 1.5, 2) * (1 + Tan * Tan));
        Assert.Equal(Math.Round(run * (240 + 2 * (16 + 1.5)) / 144), CalloutSquareFeet(plain));

        var shaped = new Roof((24, "YES"));
        shaped.L.RoofReturn = ["Hip", "6", "24", "60"];
        var outline = shaped.ReturnSheathing.MainSolids.Single(solid => solid.Side == "LEFT").Base;
        // Summing the cross products of consecutive vertices gives twice the polygon's vector
        // area, so half its magnitude is the area of the planar outline, whatever its orientation.
        var cross = outline.Zip(outline.Skip(1).Append(outline[0]), (a, b) =>
            (X: a.Y * b.Z - a.Z * b.Y, Y: a.Z * b.X - a.X * b.Z, Z: a.X * b.Y - a.Y * b.X)).ToList();
        var area = 0.5 * Math.Sqrt(Math.Pow(cross.Sum(c => c.X), 2) + Math.Pow(cross.Sum(c => c.Y), 2) + Math.Pow(cross.Sum(c => c.Z), 2));
        Assert.Equal(Math.Round(area / 144), CalloutSquareFeet(shaped));
    }

    [Fact]
    public void SoffitAndFasciaAreMirroredAcrossTheSpanAndAbsentWhenOff()
    {
        var roof = new Roof();
        // Setting entries 0 and 4 to YES here produces both SOFFIT and FINISH_FASCIA leaves.
        roof.L.Soffit[0] = "YES";
        roof.L.Soffit[4] = "YES";
        var leaves = Soffit(roof).Leaves;
        Assert.Contains(leaves, leaf => leaf.Kind == "SOFFIT");
        Assert.Contains(leaves, leaf => leaf.Kind == "FINISH_FASCIA");
        foreach (var leaf in leaves.Where(leaf => leaf.Side == "LEFT"))
        {
            var mirror = leaves.Single(other => other.Name == leaf.Name.Replace("LEFT", "RIGHT"));
            // Each left leaf's X values mirrored as 288 - X must match its right twin's within
            // 1e-6.
            Assert.Equal(leaf.BasePolygon.Select(point => Span - point.X).Order(), mirror.BasePolygon.Select(point => point.X).Order(), new Tolerance());
        }
        var off = Soffit(new Roof());
        Assert.False(off.Active);
        Assert.Empty(off.Leaves);
    }

    [Theory]
    [InlineData("YES", 4)]
    [InlineData("NO", 0)]
    public void GuttersRunTheCoveringPlusTheirExtensionWithDownspoutsWhenAsked(string downspout, int downspouts)
    {
        var roof = new Roof((27, "YES"));
        // Each gutter reaches 2 in past the covering at both ends, matching the third entry. The
        // fourth entry turns the downspouts on or off.
        roof.L.Gutter = ["K5", "0", "2", downspout, "108", "RECTANGLE", "NO"];
        var envelope = roof.Envelope;
        var plan = Gutters(roof);
        Assert.Equal(["LEFT", "RIGHT"], plan.Gutters.Select(gutter => gutter.Side));
        Assert.All(plan.Gutters, gutter =>
            Assert.Equal((envelope.RoofCoveringFrontYInches - 2, envelope.RoofCoveringBackYInches + 2), (gutter.YMinInches, gutter.YMaxInches)));
        Assert.Equal(downspouts, plan.Downspouts.Count);
        var off = Gutters(new Roof());
        Assert.Empty(off.Gutters);
        Assert.Empty(off.Downspouts);
    }

    [Fact]
    public void HurricaneTiesSitAtEachBearingInsideTheirInset()
    {
        var roof = new Roof();
        var ties = CommonTrussHurricaneTieCalculator.Calculate(roof.P, roof.Settings.General).NormalTies;
        // Ties sit at X = 1.55 and 288 - 1.55 = 286.45.
        Assert.Equal([("LEFT", 1.55), ("RIGHT", Span - 1.55)], ties.Select(tie => (tie.Side, Math.Round(tie.XInches, 9))));
        Assert.Empty(CommonTrussHurricaneTieCalculator.Calculate(roof.P, new GeneralSettings()).NormalTies);
    }

    [Fact]
    public void CustomMaterialLibrarySavesBesideTheSettingsAndFindsIdsIgnoringCase()
    {
        // A fresh, uniquely named temp folder keeps runs apart, and the finally block deletes it
        // even when an assertion fails.
        var directory = Path.Combine(Path.GetTempPath(), "brirolor-" + Guid.NewGuid().ToString("N"));
        try
        {
            var paths = new TalbelixDataPaths(directory, Path.Combine(directory, "anchor"));
            var library = CustomMaterialLibrary.Load(paths);
            Assert.Empty(library.Records);
            var oak = new CustomMaterialRecord("mdkmat_Oak", "Oak", "24", "12", "#AA8844", "TP", null, "ROOF");
            library.Records.Add(oak);
            library.Save();

            var loaded = CustomMaterialLibrary.Load(paths);
            Assert.Equal([oak], loaded.Records);
            // The lookup matches an id that differs only in case; an unknown id gives null.
            Assert.Equal(oak, loaded.Find("MDKMAT_OAK"));
            Assert.Null(loaded.Find("mdkmat_pine"));
            // The texture path is the record id plus .png, in the library's folder.
            Assert.Equal(Path.Combine(directory, "mdkmat_Oak.png"), loaded.TexturePath(oak));
        }
        finally
        {
            if (Directory.Exists(directory)) Directory.Delete(directory, true);
        }
    }

    private static CommonTrussEaveGableFramingPlan Framing(Roof roof)
    {
        var options = CommonTrussEaveGableFramingOptions.FromLegacy(roof.P, roof.L);
        var layout = CommonTrussStructuralOutlookerLayoutCalculator.Calculate(roof.P, roof.Envelope, options);
        return CommonTrussEaveGableFramingCalculator.Calculate(roof.P, roof.Array, roof.Envelope, options, layout, null);
    }

    private static CommonTrussSoffitPlan Soffit(Roof roof) =>
        CommonTrussSoffitCalculator.Calculate(roof.P, roof.Array, roof.Envelope, CommonTrussSoffitOptions.FromLegacy(roof.P, roof.L));

    private static CommonTrussGutterPlan Gutters(Roof roof) =>
        CommonTrussGutterCalculator.Calculate(roof.P, roof.Array, roof.Envelope, roof.Heel,
            CommonTrussGutterOptions.FromLegacy(roof.P, roof.L), CommonTrussSoffitOptions.FromLegacy(roof.P, roof.L), roof.Settings.Gutters);

    private static double CalloutSquareFeet(Roof roof)
    {
        var plan = CommonTrussRoofLabelCalculator.Calculate(roof.P, roof.Envelope, roof.MainSheathing, roof.ReturnSheathing,
            roof.Battens, roof.MainCladding, roof.Settings.General, false);
        var text = plan.Labels.Single(label => label.Kind == "ROOF_FRAMING_CALLOUT" && label.Side == "LEFT").Text;
        // The square feet are the label's second line with " SQFT" removed, parsed in invariant
        // culture.
        return double.Parse(text.Split('\n')[1].Replace(" SQFT", ""), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// This is the perpendicular distance in the XZ plane: the absolute 2D cross product of (b - a)
    /// and (point - a), divided by |b - a|.
    /// </summary>
    private static double DistanceToLine(CommonTrussPoint2 point, CommonTrussPoint2 a, CommonTrussPoint2 b) =>
        Math.Abs((b.X - a.X) * (point.Z - a.Z) - (b.Z - a.Z) * (point.X - a.X)) / Math.Sqrt(Math.Pow(b.X - a.X, 2) + Math.Pow(b.Z - a.Z, 2));

    private static CommonTrussRoofReturnVector3 Minus(CommonTrussRoofReturnPoint3 a, CommonTrussRoofReturnPoint3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    private static double Dot(CommonTrussRoofReturnVector3 a, CommonTrussRoofReturnVector3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    private static double Length(CommonTrussRoofReturnVector3 v) => Math.Sqrt(Dot(v, v));

    /// <summary>
    /// Values within 1e-6 count as equal, so sequence asserts tolerate rounding in the mirrored X
    /// values.
    /// </summary>
    private sealed class Tolerance : IEqualityComparer<double>
    {
        public bool Equals(double a, double b) => Math.Abs(a - b) < 1e-6;
        /// <summary>
        /// Every hash is 0, so values that Equals treats as equal never hash apart.
        /// </summary>
        public int GetHashCode(double value) => 0;
    }
}
