/*
 * Holds a fixed set of double values together in one immutable record so they can be passed around
 * as a unit; nothing here computes or checks them.
 */
namespace BriroLor.Core.CommonTruss;

/// <summary>
/// Because this is a positional record, two instances compare equal when each of their values
/// matches, and a with-expression copies it with only the named values changed.
/// </summary>
internal sealed record DoubleHoweDatums(
    double X2, double Y2, double X3, double Y3, double X4, double X5, double X6, double X8, double X9, double X10,
    double X11, double X12, double Kpx1, double Kpx4, double Kpy2, double W2x1, double W2x2, double W2y3, double W2y4,
    double W2x1r, double W2x2r, double Theta1, double W1x1, double W1y2, double W1x3, double W1y3, double W1x4,
    double W1y4, double W1x5, double W1y5, double W1x6, double W4x1, double W4x2, double W4y3, double W4y4, double W4x1r,
    double W4x2r, double Theta2, double W3x1, double W3y2, double W3x3, double W3y3, double W3x4, double W3y4, double W3x5,
    double W3y5, double W3x6);
