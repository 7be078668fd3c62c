using System.Windows;
using System.Windows.Controls;
using DalraTra.Core;

namespace DalraTra.App;

internal static partial class TextFillEditor
{
    /// <summary>
    /// Blocks until the modal dialog closes, then returns the style the session reports, or null
    /// when the dialog was cancelled; the live callback, if given, can see edits before that.
    /// </summary>
    internal static CueStyle? Show(Window owner, CueStyle initial, string text, Action<CueStyle>? live = null,
                                  double duration = 5, double sourceOffset = 0, VideoFrameSize? canvas = null)
    {
        var session = Create(owner, initial, text, live, duration, sourceOffset, canvas);
        // ShowDialog must return before Result is read.
        session.Dialog.ShowDialog();
        return session.Result();
    }
}
