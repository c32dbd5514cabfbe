/*
 * Groups twelve doubles into an immutable positional record that compares by value and holds no
 * logic.
 */
namespace BriroLor.Core.CommonTruss;

internal sealed record QueenPostDatums(
    double X2,
    double Y2,
    double Kpx1,
    double Kpx4,
    double Kpy2,
    double Theta1,
    double Cwy2,
    double Cwx3,
    double Cwy3,
    double Cwx4,
    double Cwy4,
    double Cwx5)
{
}
