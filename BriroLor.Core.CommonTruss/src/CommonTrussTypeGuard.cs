/*
 * Throws a CommonTrussCalculationException naming the caller's system and the rejected type when
 * CommonTrussConstants does not support the parameters' truss type.
 */
namespace BriroLor.Core.CommonTruss;

/// <summary>Rejects truss types that the Common calculations do not support.</summary>
public static class CommonTrussTypeGuard
{
    public static void RequireSupported(
        CommonTrussParameters parameters,
        string systemName)
    {
        ArgumentNullException.ThrowIfNull(parameters);

        if (!CommonTrussConstants.IsSupportedTrussType(parameters.TrussType))
        {
            throw new CommonTrussCalculationException(
                systemName + " does not support Common truss type '" +
                parameters.TrussType + "'.");
        }
    }
}
