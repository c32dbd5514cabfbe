/*
 * Holds an immutable set of outlooker, gable and eave layout values, plus one shared Disabled
 * instance whose flag is false, orientation is "NONE" and every number is zero.
 */
namespace BriroLor.Core.CommonTruss;

public sealed record CommonTrussStructuralOutlookerLayout
{
    /// <summary>
    /// Built once and shared; the record cannot be changed after creation, and record value
    /// equality makes any instance with these same values compare equal to it.
    /// </summary>
    public static CommonTrussStructuralOutlookerLayout Disabled { get; } = new()
    {
        Active = false,
        Orientation = "NONE",
        OutlookerWidthInches = 0d,
        OutlookerDepthInches = 0d,
        VerticalOffsetInches = 0d,
        GableFactorLeft = 0,
        GableFactorRight = 0,
        GableSliderLeftInches = 0d,
        GableSliderRightInches = 0d,
        LeftEffectiveEaveXInches = 0d,
        RightEffectiveEaveXInches = 0d,
    };

    /// <summary>
    /// Every property is required, so each object initializer must set all eleven, as Disabled
    /// does; leaving one out is a compile error.
    /// </summary>
    public required bool Active { get; init; }
    public required string Orientation { get; init; }
    public required double OutlookerWidthInches { get; init; }
    public required double OutlookerDepthInches { get; init; }
    public required double VerticalOffsetInches { get; init; }

    public required int GableFactorLeft { get; init; }
    public required int GableFactorRight { get; init; }
    public required double GableSliderLeftInches { get; init; }
    public required double GableSliderRightInches { get; init; }

    public required double LeftEffectiveEaveXInches { get; init; }
    public required double RightEffectiveEaveXInches { get; init; }
}
