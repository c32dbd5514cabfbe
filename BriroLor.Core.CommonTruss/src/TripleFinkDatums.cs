/*
 * Holds a fixed set of double values in one sealed, internal record: X and Y values first, then
 * six blocks, each led by a Theta value and followed by its W values.
 */
namespace BriroLor.Core.CommonTruss;

#region TripleFinkDatums

/// <summary>
/// Because the record is positional, equality compares every value, and the constructor and
/// Deconstruct both follow this parameter order.
/// </summary>
internal sealed record TripleFinkDatums(
    double X2, double Y2, double X3, double Y3, double X4, double Y4,
    double X5, double X6, double X7, double X8,
    double X10, double X11, double X12, double X13,
    double X14, double X15,
    double Theta1, double W1y2, double W1x3, double W1y5, double W1x6, double W1y6,
    double Theta2, double W2x2, double W2y3, double W2x5, double W2y5, double W2y6,
    double Theta3, double W3y2, double W3x3, double W3y5, double W3x6, double W3y6,
    double Theta4, double W4x2, double W4y3, double W4x5, double W4y5, double W4y6,
    double Theta5, double W5y2, double W5x3, double W5y5, double W5x6, double W5y6,
    double Theta6, double W6x2, double W6x3, double W6y3, double W6x4, double W6y4, double W6y5);
#endregion TripleFinkDatums
