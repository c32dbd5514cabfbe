namespace BriroLor.Core.CommonTruss;

/// <summary>
/// Positional record: callers build and deconstruct it by parameter order, so inserting or
/// reordering a value shifts every later argument without a compile error, since all are double.
/// Equality compares every member by value. Each vertical web group holds six dimensions and is
/// followed by the next diagonal's angle; each diagonal web group holds nine dimensions.
/// </summary>
internal sealed record QuadHoweDatums(
    //First panel point
    double X4_2, double Y4_2, double X4_16,
    //Truss chord geometry
    double X2, double Y2, double X3, double Y3, double X4, double Y4, double X5, double X6, double X7, double X8,
    double X10, double X11, double X12, double X13, double X14, double X15, double X16,
    //King post
    double Kpx1, double Kpx4, double Kpy2,
    //Web 2 (vertical nearest the king post; x1r/x2r are its right-hand copy)
    double W2x1, double W2x2, double W2y3, double W2y4, double W2x1r, double W2x2r,
    //Web 1 angle
    double Theta1,
    //Web 1 (left diagonal)
    double W1x1, double W1y2, double W1x3, double W1y3, double W1x4, double W1y4, double W1x5, double W1y5, double W1x6,
    //Web 4 (vertical)
    double W4x1, double W4x2, double W4y3, double W4y4, double W4x1r, double W4x2r,
    //Web 3 angle
    double Theta2,
    //Web 3 (left diagonal)
    double W3x1, double W3y2, double W3x3, double W3y3, double W3x4, double W3y4, double W3x5, double W3y5, double W3x6,
    //Web 6 (vertical)
    double W6x1, double W6x2, double W6y3, double W6y4, double W6x1r, double W6x2r,
    //Web 5 angle
    double Theta3,
    //Web 5 (left diagonal)
    double W5x1, double W5y2, double W5x3, double W5y3, double W5x4, double W5y4, double W5x5, double W5y5, double W5x6,
    //Web 8 (outermost vertical)
    double W8x1, double W8x2, double W8y3, double W8y4, double W8x1r, double W8x2r,
    //Web 7 angle
    double Theta4,
    //Web 7 (left diagonal)
    double W7x1, double W7y2, double W7x3, double W7y3, double W7x4, double W7y4, double W7x5, double W7y5, double W7x6
);
