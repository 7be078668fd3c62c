namespace DalraTra.App;

/// <summary>
/// A title read for a media-title source. FromMedia is true when the text comes from the
/// application's media session and false when it falls back to the window title.
/// </summary>
internal sealed record MediaTitleValue(string Text, bool FromMedia);
