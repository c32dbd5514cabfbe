namespace BriroLor.Core.CommonTruss;

/// <summary>
/// Outline datums of one Quad Howe diagonal web. Positional record, so equality compares all nine
/// coordinates by value.
/// </summary>
internal sealed record QuadHoweDiagonalDatums(
    double X1,
    double Y2, double X3, double Y3, double X4, double Y4, double X5, double Y5, double X6);
