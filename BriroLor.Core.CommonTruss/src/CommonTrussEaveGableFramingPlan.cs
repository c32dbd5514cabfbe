/*
 * Holds one immutable set of eave and gable framing choices, each of which must be set at
 * construction, alongside the list of solid specifications, measured in inches.
 */
using System.Collections.Generic;

namespace BriroLor.Core.CommonTruss
{
    /// <summary>
    /// Pure layout plan for optional eave/gable fascia and outlooker solids.
    /// Dimensions are in inches.
    /// </summary>
    public sealed record CommonTrussEaveGableFramingPlan
    {
        /// <summary>
        /// These constants belong to the type rather than to each instance, so they label units and
        /// coordinate state without taking part in record equality.
        /// </summary>
        public const string Units = "INCHES";
        public const string CoordinateState = "PRE_ASSEMBLY_CORRECTION";

        public required bool AdvancedEnabled { get; init; }
        public required bool SubFasciaEnabled { get; init; }
        public required bool RakeBoardEnabled { get; init; }
        public required bool OutlookerEnabled { get; init; }
        public required bool StructuralOutlookers { get; init; }
        public required string RetainedFasciaType { get; init; }
        public required double OutlookerWidthInches { get; init; }
        public required double OutlookerDepthInches { get; init; }
        public required int GableFactorLeft { get; init; }
        public required int GableFactorRight { get; init; }
        public required double GableSliderLeftInches { get; init; }
        public required double GableSliderRightInches { get; init; }
        public required string GableMode { get; init; }
        /// <summary>
        /// Record equality compares this list by reference, so two plans holding separate lists
        /// with equal contents are not equal.
        /// </summary>
        public required IReadOnlyList<CommonTrussEaveGableFramingSolidSpec> Solids { get; init; }
    }
}
