namespace BriroLor.Core.CommonTruss
{
    /// <summary>
    /// Represents an immutable record of datum points for a Howe truss.
    /// </summary>
    internal sealed record HoweDatums(
    double X2,
    double Y2,
    double Kpx1, double Kpx4, double Kpy2,
    double Swx1, double Swx2, double Swy3, double Swy4,
    double Swx1r, double Swx2r, double Theta1,
    double Cwx1, double Cwy2, double Cwx3, double Cwy3, double Cwx4, double Cwy4, double Cwx5, double Cwy5, double Cwx6)
    {
    };
}
