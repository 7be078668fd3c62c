/*
 * Holds the mutable state MainWindow keeps for one capture input: the input paired with a fixed
 * timeline track, its takes, title-reading progress, clock and timing values, retry and error
 * details, and a displayed frame buffer.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
namespace DalraTra.App;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    private sealed class CaptureSlot(DalraTra.Core.CaptureInput input, DalraTra.Core.TimelineTrack track)
    {
        /// <summary>
        /// Not readonly, unlike Track, so the input can be replaced while the slot keeps the same
        /// track.
        /// </summary>
        public DalraTra.Core.CaptureInput Input = input;
        public readonly DalraTra.Core.TimelineTrack Track = track;
        public DalraTra.Core.CaptureInputState State;
        public LiveCaptureTake? Take;
        public DalraTra.Core.TitleCaptureTake? TitleTake;
        public readonly MediaTitleReader TitleReader = new();
        public string TitleText = "";
        public string? DisplayedTitle;
        public DateTime NextTitleRead;
        public bool ReadingTitle;
        public DalraTra.Core.CaptureClock? Clock;
        public double Start, Offset;
        public double? RequestedEnd;
        public bool HasTimelineStart;
        public bool Muted;
        public bool ResumeWithTransport = true;
        public bool RetryDefaultAudio;
        public string? Error;
        public DateTime RetryAfter;
        public byte[]? DisplayedFrame;
        /// <summary>
        /// An initial and maximum count of one lets only one caller hold the gate at a time, and
        /// each holder must release it before the next can enter.
        /// </summary>
        public readonly SemaphoreSlim Gate = new(1, 1);
        public CancellationTokenSource? Starting;
    }
}
