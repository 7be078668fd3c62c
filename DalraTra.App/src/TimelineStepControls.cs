/*
 * Builds a row with a unit selector (frames or milliseconds) and paired backward/forward buttons
 * for steps of 1, 5 and 50. Clicks raise StepRequested with the signed amount and the unit flag.
 * Update stores the reference clips, position and duration. Refresh then rewrites the frame-rate
 * label, each button's tooltip and accessible name, and its enabled state using
 * TimelineStepNavigation. Backward buttons use their own reference clip so stepping back can
 * follow a different clip's frame rate.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DalraTra.Core;

namespace DalraTra.App;

public sealed class TimelineStepControls : StackPanel
{
    private readonly ComboBox unit = new()
    {
        Width = 161,
        Margin = new Thickness(0, 0, 8, 0),
        VerticalAlignment = VerticalAlignment.Center
    };
    /// <summary>
    /// Frames entry; Refresh rewrites its text with the reference clip's rate.
    /// </summary>
    private readonly ComboBoxItem frames = new();
    /// <summary>
    /// Filled by Create in click order -1, +1, -5, +5, -50, +50; each Tag holds the signed amount.
    /// </summary>
    private readonly Button[] buttons;
    private TimelineClip? reference;
    private TimelineClip? backwardReference;
    private double position;
    private double end;

    /// <summary>
    /// Index 1 is the "ms" item; index 0 means frames.
    /// </summary>
    public bool Milliseconds => unit.SelectedIndex == 1;
    public event Action<int, bool>? StepRequested;

    public TimelineStepControls()
    {
        Orientation = Orientation.Horizontal;
        VerticalAlignment = VerticalAlignment.Center;
        frames.Content = "Frames · 60 FPS";
        unit.Items.Add(frames);
        unit.Items.Add(new ComboBoxItem { Content = "ms" });
        unit.SelectedIndex = 0;
        unit.SetResourceReference(ToolTipProperty, "UiStepUnitHint");
        unit.SetResourceReference(AutomationProperties.NameProperty, "UiStepUnit");
        Children.Add(unit);
        var created = new List<Button>();
        foreach (var amount in new[] { 1, 5, 50 })
        {
            var group = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 7, 0) };
            Children.Add(group);
            group.Children.Add(Create(-amount, "◀"));
            group.Children.Add(new TextBlock
            {
                Text = amount.ToString(CultureInfo.InvariantCulture),
                MinWidth = 23,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(2, 0, 2, 0)
            });
            group.Children.Add(Create(amount, "▶"));
        }
        // Assigned only after the loop, so the selection handler and the first Refresh come
        // afterwards; before any Update, end is 0 and every button is disabled.
        buttons = created.ToArray();
        unit.SelectionChanged += (_, _) => Refresh();
        Refresh();
        Button Create(int signed, string glyph)
        {
            var button = new Button { Content = glyph, Tag = signed, MinWidth = 27, Padding = new Thickness(4, 6, 4, 6) };
            button.Click += (_, _) => StepRequested?.Invoke(signed, Milliseconds);
            created.Add(button);
            return button;
        }
    }

    public void Update(TimelineClip? clip, double current, double duration, TimelineClip? backward = null)
    {
        reference = clip;
        // Without a separate backward clip, both directions use the same reference.
        backwardReference = backward ?? clip;
        position = current;
        end = duration;
        Refresh();
    }

    private void Refresh()
    {
        frames.Content = $"Frames · {TimelineStepNavigation.Fps(reference):0.###} FPS";
        foreach (var button in buttons)
        {
            var signed = (int)button.Tag!;
            // Negative steps are measured against the backward reference, positive ones against
            // the forward reference.
            var referenceClip = signed < 0 ? backwardReference : reference;
            var source = referenceClip is null
                ? UiStrings.T("Ohne Videobildrate: 60-FPS-Zeitraster.", "No video frame rate: 60 FPS time grid.")
                : Path.GetFileName(referenceClip.Source.FilePath);
            var amount = Math.Abs(signed).ToString() + (Milliseconds ? " ms" :
                UiStrings.T(Math.Abs(signed) == 1 ? " Frame" : " Frames", Math.Abs(signed) == 1 ? " frame" : " frames"));
            var direction = UiStrings.T(signed < 0 ? " zurück" : " vorwärts", signed < 0 ? " backward" : " forward");
            var tooltipAmount = amount + direction;
            // In frame mode the step is converted to ms for the tooltip; e.g. 5 frames at a frame
            // length of 1/60 s gives 83.333 ms.
            var milliseconds = Milliseconds
                ? Math.Abs(signed)
                : Math.Abs(signed) * TimelineStepNavigation.FrameSeconds(referenceClip) * 1000.0;
            // Frame mode appends the equivalent milliseconds and the reference file name, or the
            // fallback note when there is no clip.
            button.ToolTip = $"{tooltipAmount}{(Milliseconds ? "" : $" · {milliseconds:0.###} ms\n{source}")}\n" +
                UiStrings.T("Pausiert die Wiedergabe und versetzt den Zeitkopf.", "Pauses playback and moves the playhead.");
            AutomationProperties.SetName(button, tooltipAmount);
            // A button is enabled only when there is a duration and its target lies more than
            // 1e-10 s from the current position, so a step that would not move the playhead is
            // disabled.
            button.IsEnabled = end > 0 && Math.Abs(
                TimelineStepNavigation.Target(position, end, signed, Milliseconds, referenceClip) - position) > .0000000001;
        }
    }
}
