/*
 * Immutable record that carries the computed roof envelope of a common truss: input geometry,
 * precomputed trig values of the roof angle, ridge and tail points, per-side tangents and normals,
 * fascia and rake board settings, and front/back extents along Y. Every property is `required`
 * with `init`, so an object initializer must set all of them and none can change afterwards. The
 * record holds data only and performs no calculation or validation.
 */
namespace BriroLor.Core.CommonTruss;

public sealed record CommonTrussRoofEnvelopeResult
{
    /// <summary>
    /// These constants belong to the type, not to instances, so every result shares the same units
    /// and axis labels.
    /// </summary>
    public const string Units = "INCHES";
    public const string CoordinateConvention = "X=SPAN,Y=BUILDING,Z=ELEVATION";
    public const string CoordinateState = "PRE_ASSEMBLY_CORRECTION";

    public required double SpanInches { get; init; }
    public required double PitchX12 { get; init; }
    /// <summary>
    /// The four angle values are stored separately and never checked against each other, so the
    /// builder must derive all of them from the same angle.
    /// </summary>
    public required double PhiRadians { get; init; }
    public required double SinPhi { get; init; }
    public required double CosPhi { get; init; }
    public required double TanPhi { get; init; }

    public required double TopChordDepthInches { get; init; }
    public required double TopChordNormalDepthInches { get; init; }
    public required double PlyInches { get; init; }
    public required double BuildingLengthInches { get; init; }

    /// <summary>
    /// Any string is accepted here; no set of allowed modes is enforced.
    /// </summary>
    public required string GableMode { get; init; }

    // Coordinate convention:
    // X = span.
    // Y = building length.
    // Z = elevation.

    public required CommonTrussPoint2 LowerRidge { get; init; }
    public required CommonTrussPoint2 UpperRoofRidge { get; init; }

    public required CommonTrussPoint2 LeftLowerTail { get; init; }
    public required CommonTrussPoint2 RightLowerTail { get; init; }

    public required CommonTrussPoint2 LeftStructuralUpperTail { get; init; }
    public required CommonTrussPoint2 RightStructuralUpperTail { get; init; }

    /// <summary>
    /// Tangent and normal are independent properties, and nothing checks that they are
    /// perpendicular or of unit length.
    /// </summary>
    public required CommonTrussRoofVector2 LeftRoofTangent { get; init; }
    public required CommonTrussRoofVector2 RightRoofTangent { get; init; }

    public required CommonTrussRoofVector2 LeftOutwardNormal { get; init; }
    public required CommonTrussRoofVector2 RightOutwardNormal { get; init; }

    public required bool AdvancedEnabled { get; init; }
    /// <summary>
    /// The `required` keyword forces the sub-fascia values to be supplied even when this flag is
    /// false.
    /// </summary>
    public required bool SubFasciaEnabled { get; init; }
    public required string SubFasciaType { get; init; }
    public required double SubFasciaWidthInches { get; init; }
    public required double SubFasciaDepthInches { get; init; }
    public required double FasciaHorizontalExtensionInches { get; init; }

    public required CommonTrussPoint2 LeftEffectiveRoofEdge { get; init; }
    public required CommonTrussPoint2 RightEffectiveRoofEdge { get; init; }

    public required bool RakeBoardEnabled { get; init; }
    public required double FrontGableOverhangInches { get; init; }
    public required double BackGableOverhangInches { get; init; }
    public required double RakeBoardWidthInches { get; init; }
    public required double RakeBoardDepthInches { get; init; }

    /// <summary>
    /// These front and back Y positions are stored as given; the record does not compute them from
    /// the gable overhang values.
    /// </summary>
    public required double BaseFrontYInches { get; init; }
    public required double BaseBackYInches { get; init; }
    public required double RoofCoveringFrontYInches { get; init; }
    public required double RoofCoveringBackYInches { get; init; }
}
