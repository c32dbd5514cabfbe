namespace BriroLor.Core.Settings;

/// <summary>
/// Raw 8-bit RGB color as stored in Talbelix settings. Kept independent of
/// <c>System.Drawing.Color</c> / <c>System.Windows.Media.Color</c> so this
/// assembly stays portable across Rhino's differing Windows vs Mac plugin
/// runtimes.
/// </summary>
public sealed record RgbColor(byte R, byte G, byte B);
