/*
 * Immutable records describing truss roof labels: each spec holds one label's text, placement,
 * size and angles, and the plan groups the specs with feature flags and a font.
 */
using System.Collections.Generic;

namespace BriroLor.Core.CommonTruss;

public sealed record CommonTrussRoofLabelSpec
{
    public required string Name { get; init; }
    public required string Kind { get; init; }
    public required string Side { get; init; }
    public required string Text { get; init; }
    public required double XInches { get; init; }
    public required double YInches { get; init; }
    public required double ZInches { get; init; }
    public required double TextHeightInches { get; init; }
    /// <summary>
    /// Pitch is in radians but the rotation below is in degrees.
    /// </summary>
    public required double RoofPitchRadians { get; init; }
    public required double LabelRotationDegrees { get; init; }
    public required string LayerRole { get; init; }
    public required bool UseLabelColor { get; init; }
}

public sealed record CommonTrussRoofLabelPlan
{
    /// <summary>
    /// These constants are the same for every plan, not set per instance.
    /// </summary>
    public const string Units = "INCHES";
    public const string CoordinateState = "PRE_ASSEMBLY_CORRECTION";

    public required bool Callout3dEnabled { get; init; }
    public required bool RoofLabelsEnabled { get; init; }
    public required bool FramingCalloutsEnabled { get; init; }
    public required string FontFamily { get; init; }
    /// <summary>
    /// Every property is required, so each initializer must set all of them.
    /// </summary>
    public required IReadOnlyList<CommonTrussRoofLabelSpec> Labels { get; init; }
}
