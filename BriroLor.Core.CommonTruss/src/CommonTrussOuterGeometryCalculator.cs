/*
 * Maps a Common truss configuration to one shared outer-geometry record. It first checks the truss
 * type, then asks the heel resolver which heel applies, runs the matching Fink heel calculator and
 * copies its dimensions and chosen members into a CommonTrussOuterGeometry. Each From* mapper
 * fills the heel-specific fields its geometry type carries. Each mapper also picks a fixed set of
 * named member centerlines through Select, so the result holds only the chords and heel pieces for
 * that heel.
 */
namespace BriroLor.Core.CommonTruss;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Dispatches from heel resolution to the corresponding outer-member calculator.
/// </summary>
public static class CommonTrussOuterGeometryCalculator
{
    /// <summary>
    /// Calculates the normal Common truss outer chords using the Fink dispatch path.
    /// </summary>
    /// <param name="parameters">The Common truss configuration.</param>
    /// <returns>The selected heel type, reused member centerlines, and computed decorative-chord data.</returns>
    public static CommonTrussOuterGeometry Calculate(CommonTrussParameters parameters)
    {
        // The type check runs before heel resolution, so an unsupported truss type throws here and
        // no heel calculator is reached.
        CommonTrussTypeGuard.RequireSupported(parameters, "Common outer-geometry calculator");

        var plan = CommonTrussHeelResolver.Resolve(parameters);
        // The heel type string from the resolver picks the calculator. Both slider widths share
        // the slider calculator, and any other string throws, so no partial geometry is returned.
        return plan.HeelType switch
        {
            "STANDARD" => FromStandard(FinkStandardCalculator.CalculateSharedGeometry(parameters)),
            "WEDGE" => FromWedge(FinkWedgeCalculator.CalculateSharedGeometry(parameters)),
            "SLIDER_2X4" or "SLIDER_2X6" => FromSlider(FinkSliderCalculator.CalculateSharedGeometry(parameters)),
            "VERTICAL" => FromVertical(FinkVerticalCalculator.CalculateSharedGeometry(parameters)),
            _ => throw new CommonTrussCalculationException(
                $"Unsupported Common heel configuration: {plan.HeelType}."),
        };
    }

    /// <summary>
    /// Standard geometry has no separate bottom-chord scarf value, so ScarfBottomChordInches
    /// repeats the total scarf. The source Y coordinates (Y7, Y3) become vertical Z values here.
    /// </summary>
    private static CommonTrussOuterGeometry FromStandard(FinkStandardGeometry geometry)
        => new()
        {
            HeelType = "STANDARD",
            SpanInches = geometry.SpanInches,
            PitchX12 = geometry.PitchX12,
            PhiRadians = geometry.PhiRadians,
            ButtCutInches = geometry.ButtCutInches,
            HeelHeightInches = geometry.HeelHeightInches,
            ScarfTotalInches = geometry.ScarfTotalInches,
            BottomChordTopInches = geometry.Y7Inches,
            PeakXInches = geometry.X3Inches,
            PeakZInches = geometry.Y3Inches,
            ScarfBottomChordInches = geometry.ScarfTotalInches,
            Members = Select(geometry.NormalMembers, "BC", "TCL", "TCR"),
        };

    /// <summary>
    /// Wedge geometry carries its own bottom-chord scarf and wedge depth, and adds the WDGL/WDGR
    /// members after the three chords.
    /// </summary>
    private static CommonTrussOuterGeometry FromWedge(FinkWedgeGeometry geometry)
        => new()
        {
            HeelType = "WEDGE",
            SpanInches = geometry.SpanInches,
            PitchX12 = geometry.PitchX12,
            PhiRadians = geometry.PhiRadians,
            ButtCutInches = geometry.ButtCutInches,
            HeelHeightInches = geometry.HeelHeightInches,
            ScarfTotalInches = geometry.ScarfTotalInches,
            BottomChordTopInches = geometry.Y7Inches,
            PeakXInches = geometry.X3Inches,
            PeakZInches = geometry.Y3Inches,
            WedgeDepthInches = geometry.WedgeDepthInches,
            ScarfBottomChordInches = geometry.ScarfBottomChordInches,
            Members = Select(geometry.NormalMembers, "BC", "TCL", "TCR", "WDGL", "WDGR"),
        };

    /// <summary>
    /// HeelType is copied from the slider geometry and not hard-coded, which keeps the SLIDER_2X4 /
    /// SLIDER_2X6 distinction chosen by the resolver.
    /// </summary>
    private static CommonTrussOuterGeometry FromSlider(FinkSliderGeometry geometry)
        => new()
        {
            HeelType = geometry.HeelType,
            SpanInches = geometry.SpanInches,
            PitchX12 = geometry.PitchX12,
            PhiRadians = geometry.PhiRadians,
            ButtCutInches = geometry.ButtCutInches,
            HeelHeightInches = geometry.HeelHeightInches,
            ScarfTotalInches = geometry.ScarfTotalInches,
            BottomChordTopInches = geometry.Y7Inches,
            PeakXInches = geometry.X3Inches,
            PeakZInches = geometry.Y3Inches,
            SliderDepthInches = geometry.SliderDepthInches,
            SliderX5Inches = geometry.SliderX5Inches,
            SliderX5RightInches = geometry.SliderX5RightInches,
            Members = Select(geometry.NormalMembers, "BC", "TCL", "TCR", "SLDRL", "SLDRR"),
        };

    /// <summary>
    /// Vertical heels add HWL/HWR after the chords and set no wedge or slider fields.
    /// </summary>
    private static CommonTrussOuterGeometry FromVertical(FinkVerticalGeometry geometry)
        => new()
        {
            HeelType = "VERTICAL",
            SpanInches = geometry.SpanInches,
            PitchX12 = geometry.PitchX12,
            PhiRadians = geometry.PhiRadians,
            ButtCutInches = geometry.ButtCutInches,
            HeelHeightInches = geometry.HeelHeightInches,
            ScarfTotalInches = geometry.ScarfTotalInches,
            BottomChordTopInches = geometry.Y7Inches,
            PeakXInches = geometry.X3Inches,
            PeakZInches = geometry.Y3Inches,
            Members = Select(geometry.NormalMembers, "BC", "TCL", "TCR", "HWL", "HWR"),
        };

    /// <summary>
    /// Returns members in the order of the names given, not their source order. Matching is ordinal
    /// and case-sensitive. If a name is duplicated, the first match wins. First throws
    /// InvalidOperationException if a requested name is absent.
    /// </summary>
    private static IReadOnlyList<CommonTrussMemberProfile> Select(
        IReadOnlyList<CommonTrussMemberProfile> members,
        params string[] names)
        => names
            .Select(name => members.First(member => string.Equals(member.Name, name, StringComparison.Ordinal)))
            .ToArray();
}
