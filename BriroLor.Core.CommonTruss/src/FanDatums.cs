/*
 * Groups 28 doubles into one immutable, value-compared record that only code in this assembly can
 * use.
 */
namespace BriroLor.Core.CommonTruss;

/// <summary>
/// Constructor arguments are positional, so callers must supply all values in exactly this order.
/// </summary>
internal sealed record FanDatums(double X2, double Y2, double X3, double Y3, double X5, double X6, double X9, double Theta1, double W1y2, double W1x3, double W1x4, double W1x5, double W1y5, double W1x6, double W1y6, double W2x1, double W2x2, double W2y3, double W2y4, double Theta2, double W3x1, double W3x2, double W3x3, double W3y3, double W3x4, double W3y4, double W3x5, double W3y5);
