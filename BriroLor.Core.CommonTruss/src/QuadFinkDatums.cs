#nullable enable

namespace BriroLor.Core.CommonTruss;

/// <summary>
/// common calc structure used by all variations
/// </summary>
internal sealed record QuadFinkDatums(
    // global Xs for cell
    double X2, double Y2,
    double X3, double Y3,
    double X4, double Y4,
    double X5, double Y5,
    double X6,
    double X7, double X8,
    double X9, double X10,
    double X12, double X13,
    double X14, double X15,
    double X16,
    double X17, double X18,
    double X19,
    // A1 A3
    double Theta1, double W1y2,
    double W1x3, double W1y5,
    double W1x6, double W1y6,
    // A2 A4
    double Theta2, double W2x2,
    double W2y3, double W2x5,
    double W2y5, double W2y6,
    // B1 B3
    double Theta3, double W3y2,
    double W3x3, double W3y5,
    double W3x6, double W3y6,
    // B2 B4
    double Theta4, double W4x2,
    double W4y3, double W4x5,
    double W4y5, double W4y6,
    // C1 C3
    double Theta5, double W5y2,
    double W5x3, double W5y5,
    double W5x6, double W5y6,
    // C2 C4
    double Theta6, double W6x2,
    double W6y3, double W6x5,
    double W6y5, double W6y6,
    // D1 D3
    double Theta7, double W7y2,
    double W7x3, double W7y5,
    double W7x6, double W7y6,
    // D2 D4
    double Theta8, double W8x2,
    double W8x3, double W8y3,
    double W8x4, double W8y4,
    double W8y5);
