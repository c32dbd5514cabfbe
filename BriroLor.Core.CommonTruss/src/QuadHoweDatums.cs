namespace BriroLor.Core.CommonTruss;

/// <summary>
/// Positional record: callers build and deconstruct it by parameter order, so inserting or
/// reordering a value shifts every later argument without a compile error, since all are double.
/// Equality compares every member by value. Each bottom wire group holds six dimensions plus one
/// angle; each top group holds nine dimensions.
/// </summary>
internal sealed record QuadHoweDatums(
    //COG
    double X4_2, double Y4_2, double X4_16,
    //Truss chord geometry
    double X2, double Y2, double X3, double Y3, double X4, double Y4, double X5, double X6, double X7, double X8,
    double X10, double X11, double X12, double X13, double X14, double X15, double X16,
    //Punch positions
    double Kpx1, double Kpx4, double Kpy2,
    //Wire 2 (Left bottom) X dimensions
    double W2x1, double W2x2, double W2y3, double W2y4, double W2x1r, double W2x2r,
    //Wire 2 (Left bottom) Angle
    double Theta1,
    //Wire 1 (Left Top) X dimensions
    double W1x1, double W1y2, double W1x3, double W1y3, double W1x4, double W1y4, double W1x5, double W1y5, double W1x6,
    //Wire 4 (Right bottom) X dimensions
    double W4x1, double W4x2, double W4y3, double W4y4, double W4x1r, double W4x2r,
    //Wire 4 (Right bottom) Angle
    double Theta2,
    //Wire 3 (Right Top) X dimensions
    double W3x1, double W3y2, double W3x3, double W3y3, double W3x4, double W3y4, double W3x5, double W3y5, double W3x6,
    //Wire 6 (Middle bottom) X dimensions
    double W6x1, double W6x2, double W6y3, double W6y4, double W6x1r, double W6x2r,
    //Wire 6 (Middle bottom) Angle
    double Theta3,
    //Wire 5 (Middle Top) X dimensions
    double W5x1, double W5y2, double W5x3, double W5y3, double W5x4, double W5y4, double W5x5, double W5y5, double W5x6,
    //Wire 8 (Right Middle bottom) X dimensions
    double W8x1, double W8x2, double W8y3, double W8y4, double W8x1r, double W8x2r,
    //Wire 8 (Right Middle bottom) Angle
    double Theta4,
    //Wire 7 (Right Middle Top) X dimensions
    double W7x1, double W7y2, double W7x3, double W7y3, double W7x4, double W7y4, double W7x5, double W7y5, double W7x6
);
