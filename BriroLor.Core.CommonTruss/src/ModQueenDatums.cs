/*
 * Groups a fixed set of numeric values into one immutable value that is visible only inside this
 * assembly.
 */
namespace BriroLor.Core.CommonTruss;

/// <summary>
/// All 36 doubles are positional and init-only, so equality compares every value, and a
/// with-expression builds a changed copy.
/// </summary>
internal sealed record ModQueenDatums(double X2, double Y2, double X3, double Y3, double X5, double X6, double X8,
    double X9, double X10, double W1x1, double W1y2, double W1x4, double Theta2, double W2x1, double W2x2,
    double W2x3, double W2y3, double W2x4, double W2y4, double W2x5, double W2y5, double W2x6, double W2y6,
    double Theta3, double W3y2, double W3x3, double W3y5, double W3x6, double W3y6, double Theta4, double W4x2,
    double W4x3, double W4y3, double W4x4, double W4y4, double W4y5);
