using System.Globalization;

namespace BriroLor.Core.CommonTruss;

/// <summary>
/// Typed roof-return inputs taken from the legacy Advanced and RoofReturn sections. Lengths are in
/// inches. The sub-fascia values come from the shared roof-envelope options, so the return solver
/// always sees the envelope's sub-fascia.
/// </summary>
public sealed record CommonTrussRoofReturnOptions
{
    private const int RoofReturnOptionIndex = 24;
    private const int FrontGableOverhangIndex = 8;
    private const int RakeBoardWidthIndex = 9;
    private const int BackGableOverhangIndex = 46;
    /// <summary>
    /// Indices from here on address the RoofReturn section: type, pitch, extension, length.
    /// </summary>
    private const int ReturnTypeIndex = 0;
    private const int PitchIndex = 1;
    private const int ExtensionIndex = 2;
    private const int LengthIndex = 3;

    public bool AdvancedEnabled { get; init; }
    public bool Enabled { get; init; }
    /// <summary>"HIP" or "FULL" (upper case) when read from legacy input; "NONE" when disabled.</summary>
    public string ReturnType { get; init; } = "NONE";
    public double PitchX12 { get; init; }
    public double ExtensionInches { get; init; }
    public double LengthInches { get; init; }
    public double RakeBoardWidthInches { get; init; }
    public double FrontGableOverhangInches { get; init; }
    public double BackGableOverhangInches { get; init; }
    public bool SubFasciaEnabled { get; init; }
    public string SubFasciaType { get; init; } = "NONE";
    public double SubFasciaWidthInches { get; init; }
    public double SubFasciaDepthInches { get; init; }

    public static CommonTrussRoofReturnOptions Disabled { get; } = new();

    public static CommonTrussRoofReturnOptions FromLegacy(
        CommonTrussParameters parameters,
        CommonTrussLegacySections legacySections)
    {
        // The envelope options apply the Advanced gate and validate the sub-fascia entries.
        var envelope = CommonTrussRoofEnvelopeOptions.FromLegacy(parameters, legacySections);
        if (!envelope.AdvancedEnabled)
        {
            return Disabled;
        }

        var advanced = legacySections.Advanced ?? [];
        var returnOff = new CommonTrussRoofReturnOptions
        {
            AdvancedEnabled = true,
            SubFasciaEnabled = envelope.SubFasciaEnabled,
            SubFasciaType = envelope.SubFasciaType,
            SubFasciaWidthInches = envelope.SubFasciaWidthInches,
            SubFasciaDepthInches = envelope.SubFasciaDepthInches
        };
        // Nothing else is read while the return is off, so its entries may hold anything.
        if (NormalizeYesNo(ValueAt(advanced, RoofReturnOptionIndex, "NO"), "Advanced[24] roof-return option") != "YES")
        {
            return returnOff;
        }

        // The overhangs and rake width are read even without a rake board, since the return's
        // fascia and main-roof shaping need them. A blank back overhang takes the front value.
        var front = Parse(advanced, FrontGableOverhangIndex, "Advanced[8] front gable overhang");
        var rawBack = ValueAt(advanced, BackGableOverhangIndex, string.Empty);
        var back = string.IsNullOrWhiteSpace(rawBack) ? front : Parse(advanced, BackGableOverhangIndex, "Advanced[46] back gable overhang");
        var values = legacySections.RoofReturn ?? [];
        return returnOff with
        {
            Enabled = true,
            // The default section holds "Hip"; the solver matches "HIP"/"FULL" exactly.
            ReturnType = Required(values, ReturnTypeIndex, "RoofReturn[0] return type").ToUpperInvariant(),
            PitchX12 = Parse(values, PitchIndex, "RoofReturn[1] return pitch"),
            ExtensionInches = Parse(values, ExtensionIndex, "RoofReturn[2] return extension"),
            LengthInches = Parse(values, LengthIndex, "RoofReturn[3] return length"),
            RakeBoardWidthInches = Parse(advanced, RakeBoardWidthIndex, "Advanced[9] rake-board width"),
            FrontGableOverhangInches = front,
            BackGableOverhangInches = back
        };
    }

    private static string NormalizeYesNo(string? value, string label) =>
        value?.Trim().ToUpperInvariant() switch
        {
            "YES" => "YES",
            "NO" => "NO",
            _ => throw new CommonTrussCalculationException($"{label} must be YES or NO.")
        };

    private static string Required(string[] values, int index, string label)
    {
        var text = ValueAt(values, index, string.Empty).Trim();
        return text.Length == 0 ? throw new CommonTrussCalculationException($"Missing {label}.") : text;
    }

    /// <summary>
    /// Only finiteness is checked here; the roof-return solver checks signs.
    /// </summary>
    private static double Parse(string[] values, int index, string label) =>
        double.TryParse(Required(values, index, label), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value)
            ? value
            : throw new CommonTrussCalculationException($"{label} must be a finite numeric value in canonical inches.");

    private static string ValueAt(string[] values, int index, string fallback) =>
        index >= 0 && index < values.Length ? values[index] ?? fallback : fallback;
}
