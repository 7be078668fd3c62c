namespace DalraTra.App;

/// <summary>
/// The export dialog's quality presets in list order; the first four are the preset indices
/// ExportEncoding.SuggestedQuality takes, and Custom lets the user type the value.
/// </summary>
internal enum ExportQuality { VeryHigh, High, Balanced, Compact, Custom }
