/*
 * Two plain enums, for capture audio choices and font source filters.
 */
using System.Text.Json.Serialization;

namespace DalraTra.App;

internal enum CaptureAudioChoiceMode { None, Window, Application, System }
internal enum FontSourceFilter { All, Included, Installed, Custom }
