/*
 * Holds the outputs of a Fink truss solve as required, init-only values: span and pitch inputs,
 * panel counts and lengths, scarf distances, named joint coordinates, web angles, heel-web and
 * strut coordinates, and the list of member outline polygons. Callers read the values directly, or
 * use Member to look up one outline by name, which searches NormalMembers in list order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BriroLor.Core.CommonTruss
{
    /// <summary>
    /// Immutable result of a Fink vertical-geometry solve; all lengths are inches and all angles
    /// radians except OmegaDegrees.
    /// </summary>
    public sealed class FinkVerticalGeometry
    {
        public required double SpanInches { get; init; }
        public required double PitchX12 { get; init; }
        public required double PhiRadians { get; init; }
        public required double BearingInches { get; init; }
        public required int TopChordPanelCount { get; init; }
        public required int BottomChordPanelCount { get; init; }
        public required double ButtCutInches { get; init; }
        public required double HeelHeightInches { get; init; }
        public required double ScarfTotalInches { get; init; }
        public required double ScarfAdjustedInches { get; init; }
        public required double TopChordPanelLengthInches { get; init; }
        public required double BottomChordPanelLengthInches { get; init; }
        public required double L12Inches { get; init; }
        public required double L17Inches { get; init; }
        public required double X2Inches { get; init; }
        public required double Y2Inches { get; init; }
        public required double X3Inches { get; init; }
        public required double Y3Inches { get; init; }
        public required double X4Inches { get; init; }
        public required double Y4Inches { get; init; }
        public required double X5Inches { get; init; }
        public required double X6Inches { get; init; }
        public required double X7Inches { get; init; }
        public required double Y7Inches { get; init; }
        public required double Theta1Radians { get; init; }
        public required double Theta2Radians { get; init; }
        public required double Theta3Radians { get; init; }
        public required double Alpha1Radians { get; init; }
        /// <summary>
        /// OmegaRadians and OmegaDegrees are both set by whoever creates the object, and the type
        /// does not derive one from the other.
        /// </summary>
        public required double OmegaRadians { get; init; }
        public required double OmegaDegrees { get; init; }
        public required bool ScarfedStrut { get; init; }
        public required double Hypotenuse12 { get; init; }
        public required double HeelWebXInches { get; init; }
        public required double HeelWebXRightInches { get; init; }
        public required double HeelWebTopInches { get; init; }
        public required double StrutX1Inches { get; init; }
        public required double StrutY1Inches { get; init; }
        public required double StrutX2Inches { get; init; }
        public required double StrutY2Inches { get; init; }
        public required double StrutX3Inches { get; init; }
        public required double StrutY3Inches { get; init; }
        /// <summary>
        /// These two are the only optional coordinates. They are not required at initialization and
        /// stay null unless the creator sets them, so readers must handle null.
        /// </summary>
        public double? StrutX3ScarfInches { get; init; }
        public double? StrutY3ScarfInches { get; init; }
        public required double StrutX4Inches { get; init; }
        public required double StrutY4Inches { get; init; }
        public required double StrutX5Inches { get; init; }
        public required double StrutY5Inches { get; init; }

        /// <summary>
        /// These are the member outlines that Member searches. If two outlines share a name, Member
        /// returns the first in list order.
        /// </summary>
        public required IReadOnlyList<CommonTrussMemberProfile> NormalMembers { get; init; }

        public CommonTrussMemberProfile Member(string name)
        {
            // Ordinal comparison makes the lookup case-sensitive. Enumerable.First throws
            // InvalidOperationException when no member has the name, so a misspelt name fails
            // loudly rather than returning null.
            return NormalMembers.First(member => string.Equals(member.Name, name, StringComparison.Ordinal));
        }
    }
}
