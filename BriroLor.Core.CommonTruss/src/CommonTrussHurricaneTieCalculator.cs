/*
 * Builds the hurricane-clip plan for a common truss from its parameters and the general settings.
 * When ties are off it returns a disabled plan with empty clip lists. Otherwise it checks the tie
 * type and the numeric inputs, asks the heel resolver for the butt cut, and places one clip near
 * each end of the span at that depth. Both returns pass the shared empty list as the plan's last
 * argument.
 */
using BriroLor.Core.Settings;

namespace BriroLor.Core.CommonTruss
{
    public static class CommonTrussHurricaneTieCalculator
    {
        /// <summary>
        /// Shared empty list handed to the plan wherever no clips are made.
        /// </summary>
        private static readonly IReadOnlyList<CommonTrussHurricaneTieSpec> NoTies = Array.Empty<CommonTrussHurricaneTieSpec>();

        public static CommonTrussHurricaneTiePlan Calculate(CommonTrussParameters parameters, GeneralSettings settings)
        {
            ArgumentNullException.ThrowIfNull(parameters);
            ArgumentNullException.ThrowIfNull(settings);

            // A null tie type falls back to H1, and trimming plus upper-casing let " h10a " match
            // the supported names below.
            var type = (settings.TieType ?? "H1").Trim().ToUpperInvariant();
            var inset = settings.TieInsetInches;
            // The on/off check runs before any validation, so a disabled plan comes back even with
            // an unsupported type or a bad span.
            if (!IsOn(settings.TiesOption))
            {
                return new CommonTrussHurricaneTiePlan(false, type, inset, NoTies, NoTies);
            }
            if (type is not ("H1" or "H2.5A" or "H10A"))
            {
                throw new CommonTrussCalculationException($"Unsupported Fink hurricane-tie type: {type}.");
            }
            if (!double.IsFinite(inset))
            {
                throw new CommonTrussCalculationException("Hurricane-tie inset must be finite.");
            }
            if (!double.IsFinite(parameters.SpanInches) || parameters.SpanInches <= 0d)
            {
                throw new CommonTrussCalculationException("Span must be greater than zero for hurricane ties.");
            }
            if (!double.IsFinite(parameters.PlyThicknessInches) || parameters.PlyThicknessInches <= 0d)
            {
                throw new CommonTrussCalculationException("Ply thickness must be greater than zero for hurricane ties.");
            }

            var heel = CommonTrussHeelResolver.Resolve(parameters);
            // A positive inset gets an extra 0.05 in, while zero or a negative inset adds nothing.
            // For example, span 288 with inset 1 places the left clip at 1.05 and the right clip
            // at 286.95.
            var extraInset = inset > 0d ? 0.05d : 0d;
            var left = inset + extraInset;
            var right = parameters.SpanInches - inset - extraInset;
            // Both clips sit at the negative butt-cut depth of the resolved heel.
            var z = -heel.ButtCutInches;
            // H2.5A becomes H2.5A_R when the raised heel is YES in any case, while H1 and H10A
            // keep their own names.
            var typeName = type is "H1" or "H10A" ? type : (string.Equals(parameters.RaisedHeel, "YES", StringComparison.OrdinalIgnoreCase) ? "H2.5A_R" : "H2.5A");
            // H1 and H10A sit at mid-ply depth; for 1.5 in ply, plyOffsetY is -0.75, while H2.5A
            // uses the full -1.5.
            var plyOffsetY = type is "H1" or "H10A" ? -parameters.PlyThicknessInches / 2d : -parameters.PlyThicknessInches;
            // The right H2.5A clip keeps plyOffsetY at 0 rather than -ply, and the two clips face
            // opposite ways at +/- pi/2.
            var clips = new CommonTrussHurricaneTieSpec[]
            {
                new("Left Hurricane Clip", typeName, "LEFT", left, plyOffsetY, z, Math.PI / 2d), new("Right Hurricane Clip", typeName, "RIGHT", right, typeName is "H1" or "H10A" ? plyOffsetY : 0d, z, -Math.PI / 2d)
            };
            return new CommonTrussHurricaneTiePlan(true, type, inset, clips, NoTies);
        }

        /// <summary>
        /// Accepts ON or YES in any case, and null or any other text counts as off.
        /// </summary>
        private static bool IsOn(string value) => string.Equals(value, "ON", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "YES", StringComparison.OrdinalIgnoreCase);
    }
}
