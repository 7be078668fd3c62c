/*
 * Lists four cue pointer actions; Select is zero and therefore the default.
 */
namespace DalraTra.Core;

public enum CuePointerAction
{
    Select,
    Toggle,
    Range,
    Seek
}
