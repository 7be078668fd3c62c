using System.Windows.Controls;
using DalraTra.Core;

namespace DalraTra.App;

public partial class MainWindow
{
    private readonly TimelineStepControls frameSteps = new();

    /// <summary>The frame and millisecond step buttons sit beside the play time under the preview.</summary>
    private void InitializeFrameNavigation()
    {
        if (PlayTime.Parent is Panel bar) bar.Children.Insert(bar.Children.IndexOf(PlayTime) + 1, frameSteps);
        frameSteps.StepRequested += (steps, milliseconds) =>
        {
            Preview.Pause();
            // Backward steps count frames of the clip before the playhead, forward steps those of
            // the clip under or after it.
            var position = Preview.Position;
            var reference = TimelineStepNavigation.Reference(timeline.AllClips, Timeline.Selection, position, steps);
            Preview.Seek(TimelineStepNavigation.Target(position, timeline.End, steps, milliseconds, reference));
        };
        RefreshFrameNavigation();
    }

    /// <summary>Follows the playhead and the project length, so each button knows its reference clip and whether it can move.</summary>
    private void RefreshFrameNavigation()
    {
        var position = Preview.Position;
        frameSteps.Update(TimelineStepNavigation.Reference(timeline.AllClips, Timeline.Selection, position), position, timeline.End,
            TimelineStepNavigation.Reference(timeline.AllClips, Timeline.Selection, position, -1));
    }
}
