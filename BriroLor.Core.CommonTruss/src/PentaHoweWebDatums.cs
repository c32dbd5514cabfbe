namespace BriroLor.Core.CommonTruss
{
    // Faces of an upright web, filled by PentaHoweCalculator.VerticalWeb: X1 and X2 are the
    // panel point minus and plus half the web depth, Y3 and Y4 are where those faces meet the
    // pitched top line (y plus and minus webHalf * tanPhi), and X1r and X2r mirror X1 and X2
    // about the span.
    internal sealed record PentaHoweVerticalDatums(double X1, double X2, double Y3, double Y4, double X1r, double X2r);


    // Cut points of a diagonal web, filled by PentaHoweCalculator.Diagonal: X1 is its start and
    // Y2 the height where it meets the bottom chord there, X3/Y3 is where its offset edge meets the
    // pitched top line, X4/Y4 and X5/Y5 lie on the target upright's face, and X6 is its bottom
    // foot, webHalf / sin toward the heel from X1.
    internal sealed record PentaHoweDiagonalDatums(double X1, double Y2, double X3, double Y3, double X4, double Y4, double X5, double Y5, double X6);
}
