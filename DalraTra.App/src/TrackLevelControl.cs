/*
 * Edits a track level in dB by horizontal dragging, and acts as a normal button click when the
 * pointer never moves past the system drag distance. A press captures the mouse and stores the
 * start point and value. Moves past the threshold raise EditStarted once, then ValueEdited on each
 * step. Release, Cancel or lost capture all go through Finish, which raises EditCompleted only for
 * drags and, when cancelling, restores the starting value.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DalraTra.App;

/// <summary>Pointer-dragged level editor with a button-compatible click path for accessibility tools.</summary>
internal sealed class TrackLevelControl : Button
{
    private Point start;
    private double initial;
    private bool pressed;
    private bool dragging;
    private double value;

    public double Value
    {
        get => value;
        set
        {
            this.value = value;
            // The three-section format gives "+3.5 dB" for 3.5 and "-2 dB" for -2, and zero has no
            // sign.
            Content = value.ToString("+0.#;-0.#;0") + " dB";
        }
    }

    public event Action? EditStarted;
    public event Action<double>? ValueEdited;
    public event Action? EditCompleted;

    public TrackLevelControl()
    {
        SetResourceReference(StyleProperty, typeof(Button));
        Cursor = Cursors.SizeWE;
        ToolTip = UiStrings.T("Gedrückt halten und ziehen: links leiser, rechts lauter. Klick: genaue Einstellung. Esc: abbrechen.", "Hold and drag: left quieter, right louder. Click: exact setting. Esc: cancel.");
    }

    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        Focus();
        start = e.GetPosition(null);
        initial = Value;
        pressed = true;
        dragging = false;
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (!pressed) return;
        var delta = e.GetPosition(null).X - start.X;
        if (!dragging && Math.Abs(delta) < SystemParameters.MinimumHorizontalDragDistance) return;
        if (!dragging) { dragging = true; EditStarted?.Invoke(); }
        // Ten pixels make one dB from the press value, kept within -60..+12: 25 px to the right
        // from 0 gives +2.5 dB.
        Value = Math.Round(Math.Clamp(initial + delta * 0.1, -60, 12), 1);
        ValueEdited?.Invoke(Value);
        e.Handled = true;
    }

    protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (!pressed) return;
        var clicked = !dragging;
        Finish(false);
        // Click is raised only when no drag began, and only after capture has been released.
        if (clicked) OnClick();
        e.Handled = true;
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        if (pressed) Finish(true);
        base.OnLostMouseCapture(e);
    }

    public void Cancel() => Finish(true);

    private void Finish(bool cancel)
    {
        if (!pressed) return;
        pressed = false;
        if (dragging)
        {
            if (cancel) { Value = initial; ValueEdited?.Invoke(initial); }
            dragging = false;
            EditCompleted?.Invoke();
        }
        if (IsMouseCaptured) ReleaseMouseCapture();
    }
}
