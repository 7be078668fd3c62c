/*
 * Two immutable records each pair a label with an optional timeline track or with a timeline clip.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DalraTra.Core;

namespace DalraTra.App;

public partial class MainWindow
{
    private sealed record StillAudioChoice(TimelineTrack? Track, string Label);
    private sealed record RemovalCue(TimelineClip Clip, string Label);
}
