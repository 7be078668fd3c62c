namespace DalraTra.Core;

/// <summary>Persisted per-cue text style. Every field is optional and independently overridable.</summary>
public sealed record CueStyle(
    string Font = "Segoe UI", double Size = 48, string Color = "#FFFFFF", string Background = "#B0000000",
    bool Bold = false, bool Italic = false, bool Underline = false, double X = 50, double Y = 90,
    string Align = "center", string XAnchor = "auto", string YAnchor = "center", double BoxWidth = 94,
    string FontFile = null, bool YouTubeBox = false,
    string OutlineColor = "#000000", double OutlineWidth = 0, double Shadow = 0,
    TextFill Fill = null, KaraokeStyle Karaoke = null, TextAnimation TimingAnimation = null);
