/*
 * Immutable record grouping nine double values, compared by value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;



namespace BriroLor.Core.CommonTruss
{
    /// <summary>
    /// Parameter order fixes the constructor and Deconstruct argument order.
    /// </summary>
    internal sealed record TripleHoweDiagonalDatums(
        double X1,
        double Y2, double X3, double Y3, double X4, double Y4, double X5, double Y5, double X6);
}
