/*
 * Holds the required, init-only results of the FinkWedgeCalculator solve: echoed inputs, scarf and
 * panel lengths, joint coordinates, two web angles and the member outlines. Member finds one
 * outline by its exact name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BriroLor.Core.CommonTruss
{
    public sealed class FinkWedgeGeometry
    {
        public required double SpanInches { get; init; }
        public required double PitchX12 { get; init; }
        public required double PhiRadians { get; init; }
        public required double BearingInches { get; init; }
        public required int TopChordPanelCount { get; init; }
        public required int BottomChordPanelCount { get; init; }
        public required double ButtCutInches { get; init; }
        public required double HeelHeightInches { get; init; }
        /// <summary>
        /// ScarfTotalInches is the sum of the bottom-chord scarf and the wedge run, and
        /// ScarfAdjustedInches is that total minus BearingInches.
        /// </summary>
        public required double WedgeDepthInches { get; init; }
        public required double ScarfBottomChordInches { get; init; }
        public required double ScarfWedgeInches { get; init; }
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
        /// <summary>
        /// Both angles are measured at joint 7: Theta1 belongs to the central web to the peak and
        /// Theta2 to the side web to joint 2.
        /// </summary>
        public required double Theta1Radians { get; init; }
        public required double Theta2Radians { get; init; }
        public required double Hypotenuse12 { get; init; }
        /// <summary>
        /// The calculator sets the names BC, TCL, TCR, CWL, CWR, SWL, SWR, WDGL and WDGR.
        /// </summary>
        public required IReadOnlyList<CommonTrussMemberProfile> NormalMembers { get; init; }

        /// <summary>
        /// The lookup is ordinal and case-sensitive, and a name not in the list makes First throw
        /// InvalidOperationException.
        /// </summary>
        public CommonTrussMemberProfile Member(string name)
        {
            return NormalMembers.First(member => string.Equals(member.Name, name, StringComparison.Ordinal));
        }
    }
}
