/*
 * Lists five paste modes; Unchanged is zero and the default.
 */
namespace DalraTra.Core;

public enum PasteMode
{
    Unchanged,
    TrimText,
    NextFree,
    AllowTextOverlap,
    NewTracks
}
