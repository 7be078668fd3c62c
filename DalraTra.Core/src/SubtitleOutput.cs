/*
 * Lists four subtitle output choices; None is zero and the default.
 */
namespace DalraTra.Core;

public enum SubtitleOutput
{
    None,
    Srt,
    Vtt,
    Both
}
