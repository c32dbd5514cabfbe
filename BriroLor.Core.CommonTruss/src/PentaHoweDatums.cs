/*
 * Holds a fixed set of double values in one immutable, internal record, grouped into repeated
 * blocks of same-shaped members such as the W-prefixed sets, each paired with a Theta value. No
 * behaviour is defined beyond what a positional record supplies.
 */
namespace BriroLor.Core.CommonTruss;

/// <summary>
/// As a positional record it gets a constructor that takes every value in the declared order, so
/// positional construction and deconstruction depend on that order. Equality compares all
/// components, and a with-expression is the way to produce a copy with one value changed.
/// </summary>
internal sealed record PentaHoweDatums(
  double X5_2, double Y5_2, double X5_16, double X4_2, double Y4_2, double X4_16,
  double X2, double Y2, double X3, double Y3, double X4, double Y4,
  double X5, double X6, double X7, double X8, double X10, double X11,
  double X12, double X13, double X14, double X15, double X16,
  double Kpx1, double Kpx4, double Kpy2,
  double W2x1, double W2x2, double W2y3, double W2y4, double W2x1r, double W2x2r, double Theta1,
  double W1x1, double W1y2, double W1x3, double W1y3, double W1x4, double W1y4, double W1x5, double W1y5, double W1x6,
  double W4x1, double W4x2, double W4y3, double W4y4, double W4x1r, double W4x2r, double Theta2,
  double W3x1, double W3y2, double W3x3, double W3y3, double W3x4, double W3y4, double W3x5, double W3y5, double W3x6,
  double W6x1, double W6x2, double W6y3, double W6y4, double W6x1r, double W6x2r, double Theta3,
  double W5x1, double W5y2, double W5x3, double W5y3, double W5x4, double W5y4, double W5x5, double W5y5, double W5x6,
  double W8x1, double W8x2, double W8y3, double W8y4, double W8x1r, double W8x2r, double Theta4,
  double W7x1, double W7y2, double W7x3, double W7y3, double W7x4, double W7y4, double W7x5, double W7y5, double W7x6,
  double W10x1, double W10x2, double W10y3, double W10y4, double W10x1r, double W10x2r, double Theta5,
  double W9x1, double W9y2, double W9x3, double W9y3, double W9x4, double W9y4, double W9x5, double W9y5, double W9x6
);
