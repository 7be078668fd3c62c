namespace DalraTra.Core;

/// <summary>
/// Names of the commands that carry a keyboard shortcut; each value equals its member name, which
/// is the command name StudioShortcuts and StudioKeymap use.
/// </summary>
public static class StudioCommands
{
    public const string Save = nameof(Save);
    public const string SaveAs = nameof(SaveAs);
    public const string Open = nameof(Open);
    public const string Reset = nameof(Reset);
    public const string Undo = nameof(Undo);
    public const string Redo = nameof(Redo);
    public const string Copy = nameof(Copy);
    public const string Paste = nameof(Paste);
    public const string CopyMetadata = nameof(CopyMetadata);
    public const string PasteMetadata = nameof(PasteMetadata);
    public const string LinkTracks = nameof(LinkTracks);
    public const string SelectAll = nameof(SelectAll);
    public const string Delete = nameof(Delete);
    public const string CapturePlay = nameof(CapturePlay);
    public const string CaptureEnd = nameof(CaptureEnd);
}
