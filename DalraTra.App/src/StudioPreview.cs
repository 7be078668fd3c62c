/*
 * Runs the timeline preview. It opens one PreviewPlayer per clip and tracks which of them are
 * playing against a shared PlaybackClock. It also paints live capture frames and their track
 * labels over the project frame. Player creation is asynchronous and tagged with the generation
 * counter, so a player or progress report that arrives after disposal, cancellation or a newer
 * request is closed or ignored. Capture frames come in through SetCaptureFrame, are stored per
 * track, and are drawn into per-track DrawingVisuals with that track's layout transform, crop and
 * background-removal shader. Height changes and player release close every player and clear the
 * recorded source states together.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Threading;
using DalraTra.Core;

namespace DalraTra.App;

public sealed partial class StudioPreview : FrameworkElement, IDisposable
{
    /// <summary>
    /// Last value passed to PlaybackBackendChanged. ReportPlaybackBackend compares against it so
    /// the event fires only when the mode changes, including a change to null.
    /// </summary>
    private PreviewPreparationBackend? lastPlaybackBackend;
    private ProjectTimeline? timeline;
    private Guid? masterPlayer;
    private double lastAudioAlignment;
    private double totalDuration;
    private bool renderingSubscribed;
    /// <summary>
    /// Request counter. ProgressFor and CreatePlayer compare a captured request value against it
    /// and drop work that belongs to an older request.
    /// </summary>
    private long generation;
    private bool preparing;
    private bool disposed;
    private bool resumeAudioEdit;
    private bool lastAnimated;
    private bool warming;
    private Guid? editSelection;
    private TimelineClip? editingClip;
    private CueAppearance? originalAppearance;
    private Point editStart;
    private Rect editBounds;
    private Size editFrame;
    private Guid? lightRegionSelection;
    private CancellationTokenSource? pausedWork;
    private bool pausedPending;
    private CancellationTokenSource? preloadWork;
    private bool frameMemorySuspended;
    private bool collectingFrameMemory;
    private ContainerVisual? scene;
    private long sceneRevision;
    private CancellationTokenSource? seekWarmup;
    private bool showCaptureLabels;
    private bool captureTransport;

    /// <summary>
    /// Renders the clip's cue visual into a frozen bitmap that fits inside 720×480 and keeps the
    /// project aspect ratio. Returns null when there is no timeline or no cue visual for the clip.
    /// </summary>
    internal BitmapSource? AnimationSample(TimelineClip clip)
    {
        if (timeline is null || !cueVisuals.TryGetValue(clip.Id, out var visual)) return null;
        var rendered = VideoExport.FrameSize(timeline, VideoAspectRatio.Auto);
        // The viewbox covers the whole project frame, so the cue keeps its place within the frame.
        // Example: 1920×1080 gives min(0.375, 0.444) = 0.375, which makes the sample 720×405.
        var scale = Math.Min(720d / rendered.Width, 480d / rendered.Height);
        var width = (int)Math.Round(rendered.Width * scale);
        var height = (int)Math.Round(rendered.Height * scale);
        var draw = new DrawingVisual();
        using (var context = draw.RenderOpen())
            context.DrawRectangle(new VisualBrush(visual) { ViewboxUnits = BrushMappingMode.Absolute, Viewbox = new Rect(0, 0, rendered.Width, rendered.Height), Stretch = Stretch.Fill },
                null, new Rect(0, 0, width, height));
        // Freezing makes the bitmap immutable, so it can be used from other threads.
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(draw); bitmap.Freeze(); return bitmap;
    }

    internal event Action<PreviewPreparationBackend>? PlaybackBackendChanged;
    /// <summary>
    /// Works out which decoding mode the playing streaming-video players use and raises
    /// PlaybackBackendChanged on a change. The value is null when the clock is stopped or no such
    /// player is playing.
    /// </summary>
    void ReportPlaybackBackend()
    {
        // Playing ids without an entry in players are skipped.
        var active = playingPlayers.Where(players.ContainsKey).Select(id => players[id]).Where(p => p.IsStreamingVideo).ToArray();
        PreviewPreparationBackend? next = null;
        if (clock.Running && active.Length > 0)
        {
            var streaming = active.Where(p => !p.IsCachedVideo).ToArray();
            var cpu = streaming.FirstOrDefault(p => !p.UsesGpuVideo);
            // If every active player is cached, the mode is Cached. Otherwise it is NvidiaDecoding
            // when all non-cached players use GPU video, else CpuDecoding with the first CPU
            // player's fallback reason. Example: one cached player and one GPU player give
            // NvidiaDecoding.
            next = streaming.Length == 0 ? new PreviewPreparationBackend(PreviewVideoMode.Cached, null)
                : cpu is null ? new PreviewPreparationBackend(PreviewVideoMode.NvidiaDecoding, null)
                : new PreviewPreparationBackend(PreviewVideoMode.CpuDecoding, cpu.VideoFallbackReason);
        }
        if (next == lastPlaybackBackend) return;
        lastPlaybackBackend = next;
        PlaybackBackendChanged?.Invoke(next);
    }

    internal bool ShowCaptureLabels { get => showCaptureLabels; set => showCaptureLabels = value; }

    /// <summary>
    /// Draws each live capture track's name in a dark rounded box near the top-left of the area its
    /// layout covers on screen.
    /// </summary>
    void DrawCaptureLabels(DrawingContext draw)
    {
        if (!showCaptureLabels || timeline is null) return;
        var frame = FrameSize();
        var scale = FrameScale(frame);
        foreach (var track in timeline.Tracks.Where(track => liveCaptureImages.ContainsKey(track.Id)))
        {
            var clip = timeline.CaptureLayout(track);
            if (clip is null) continue;
            // The layout clip's overlay bounds go through the appearance matrix to get the
            // frame-space rectangle. The default appearance is used when the clip has none.
            var rect = new MatrixTransform(PreviewTransform.MatrixFor(clip.Appearance ?? AppearanceRules.Default, frame)).TransformBounds(OverlayBounds(clip, frame));
            // Maps the rectangle into control coordinates: scale, plus the centring margin, plus 4
            // px of padding. The result is clamped to keep the label inside the control. Example:
            // ActualWidth 1000, frame width 1920 at scale 0.5 gives a margin of 20, so rect.Left
            // 100 yields x = 50 + 20 + 4 = 74.
            var x = Math.Clamp(rect.Left * scale + (ActualWidth - frame.Width * scale) / 2 + 4, 4, Math.Max(4, ActualWidth - 80));
            var y = Math.Clamp(rect.Top * scale + (ActualHeight - frame.Height * scale) / 2 + 4, 4, Math.Max(4, ActualHeight - 26));
            // The name stays on one line and is trimmed with an ellipsis. Its width is the smaller
            // of the space left in the control and the scaled rectangle width minus 12, but never
            // under 40.
            var text = new FormattedText(track.Name, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 13, Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip)
            { MaxTextWidth = Math.Max(40, Math.Min(ActualWidth - x - 12, rect.Width * scale - 12)), MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis };
            draw.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(210, 10, 17, 32)), null, new Rect(x - 2, y - 2, text.Width + 8, text.Height + 4), 3, 3);
            draw.DrawText(text, new Point(x + 2, y));
        }
    }

    /// <summary>
    /// Hiding the capture preview drops all stored capture frames. During capture transport it also
    /// detaches the retained scene visual and sets scene to null.
    /// </summary>
    internal void SetCapturePreviewVisible(bool value)
    {
        CapturePreviewVisible = value;
        sceneRevision++;
        InvalidateVisual();
        if (!value) { liveCaptureImages.Clear(); if (CaptureTransport && scene is not null) { RemoveVisualChild(scene); scene = null; } }
    }

    internal void ClearCaptureFrames() { liveCaptureImages.Clear(); sceneRevision++; InvalidateVisual(); }

    /// <summary>
    /// Pauses, leaves capture transport, clears capture frames and refreshes the scene, then
    /// restores the editor preview height.
    /// </summary>
    internal void EndCaptureTransport(int editorHeight)
    {
        Pause(); captureTransport = false; ClearCaptureFrames();
        if (timeline != null) RefreshScene();
        // SetPreviewHeight seeks by itself when it applies a new height and a timeline exists.
        // When the height is unchanged, the seek happens here instead, and the position is capped
        // at totalDuration.
        var changesPlayer = PreviewHeight != editorHeight;
        SetPreviewHeight(editorHeight);
        if (!changesPlayer) Seek(Math.Min(Position, totalDuration));
    }

    /// <summary>
    /// Stores the newest frame for a capture track. Only a track seen for the first time bumps
    /// sceneRevision. A known track also has its capture layout resized to the image's pixel size.
    /// </summary>
    internal void SetCaptureFrame(Guid track, BitmapSource image, bool camera)
    {
        if (!liveCaptureImages.ContainsKey(track)) sceneRevision++;
        var captureTrack = timeline?.Tracks.FirstOrDefault(t => t.Id == track);
        if (captureTrack is not null) timeline!.UpdateCaptureLayoutSize(captureTrack, image.PixelWidth, image.PixelHeight);
        liveCaptureImages[track] = (image, camera); InvalidateVisual();
    }
    internal void RemoveCaptureFrame(Guid track)
    {
        if (liveCaptureImages.Remove(track)) { sceneRevision++; InvalidateVisual(); }
    }
    /// <summary>
    /// Fits each stored image inside the frame, centred and keeping its aspect ratio. Example:
    /// 640×480 into 1920×1080 gives fit = min(3, 2.25) = 2.25, so the image is 1440×1080 at x =
    /// 240.
    /// </summary>
    void DrawCaptureFrames(VideoFrameSize frame)
    {
        foreach (var (id, (image, _)) in liveCaptureImages)
        {
            // Tracks without a prepared DrawingVisual are not drawn.
            if (!liveCaptureVisuals.TryGetValue(id, out var visual)) continue;
            var fit = Math.Min((double)frame.Width / image.PixelWidth, (double)frame.Height / image.PixelHeight);
            var width = image.PixelWidth * fit;
            var height = image.PixelHeight * fit;
            var target = new Rect((frame.Width - width) / 2, (frame.Height - height) / 2, width, height);
            // First throws when the track is no longer in the timeline, so every stored frame must
            // belong to a current track.
            var capture = timeline!.Tracks.First(t => t.Id == id);
            var appearance = timeline.CaptureLayout(capture)?.Appearance ?? AppearanceRules.Default;
            visual.Transform = new MatrixTransform(PreviewTransform.MatrixFor(appearance, new Size(frame.Width, frame.Height)));
            visual.Opacity = appearance.Opacity;
            // Crop values are fractions of the frame. Example: CropLeft 0.1 and CropRight 0.2 on a
            // 1920-wide frame clip to x = 192 with width 1344.
            visual.Clip = new RectangleGeometry(new Rect(appearance.CropLeft * frame.Width, appearance.CropTop * frame.Height,
                (1 - appearance.CropLeft - appearance.CropRight) * frame.Width, (1 - appearance.CropTop - appearance.CropBottom) * frame.Height));
            // The shader is rebuilt only when the track's appearance has changed or the visual has
            // no effect yet, which avoids creating a shader on every frame.
            if (liveCaptureShaderAppearance.GetValueOrDefault(id) != appearance || visual.Effect is null)
            {
                visual.Effect = BackgroundRemovalShader.Create(appearance);
                liveCaptureShaderAppearance[id] = appearance;
            }
            // RenderOpen replaces whatever the visual drew before, so each call shows only the
            // newest image.
            using var context = visual.RenderOpen();
            context.DrawImage(image, target);
        }
    }
    public Guid? SuppressedClipId { get; set; }
    public bool Muted { get; private set; } = false;
    public int PreviewHeight { get; private set; } = 0;
    /// <summary>
    /// Falls back to 1920×1080 while no timeline is loaded.
    /// </summary>
    public VideoFrameSize ProjectCanvas => timeline is null
        ? new VideoFrameSize(1920, 1080) : VideoExport.FrameSize(timeline, VideoAspectRatio.Auto);
    public bool IsPlaying { get; private set; }
    public double Position => clock.Position;
    internal IReadOnlyDictionary<Guid, PreviewPlayer> PlaybackPlayers => players;
    public event Action<double, bool>? PositionChanged;
    public event Action<string>? Notice;
    public event Action<string?, double?>? PreparationChanged;
    internal event Action<PreviewPreparationBackend?>? PreparationBackendChanged;
    public event Action<bool>? PausedFrameLoadingChanged;

    internal bool CaptureTransport { get => captureTransport; set => captureTransport = value; }
    internal Func<double, CancellationToken, Task>? BeforeTransportStart { get; set; }
    internal bool IsTransportRunning => clock.Running;
    internal bool PrepareUpcomingAudioBeforePlay { get; set; }
    internal double TransportStartQpc => clock.StartedSeconds;
    internal double CapturePosition(CaptureClock origin) => clock.PositionAt(origin.QpcSeconds);
    internal event Action<double>? TransportStarted;
    internal event Action<double>? TransportPaused;
    internal Func<double, bool>? InterceptSeek { get; set; }

    /// <summary>
    /// Pauses first, then stops paused-frame work and seek readers before closing players.
    /// playerSources is cleared together with players so the two stay in step.
    /// </summary>
    internal void ReleasePlayers()
    { Pause(); StopPausedFrames(); CloseSeekReaders(); foreach (var player in players.Values) player.Close(); players.Clear(); playerSources.Clear(); sceneRevision++; InvalidateVisual(); }
    public Guid? PreparingClipId { get; private set; }
    /// <summary>A frame or playback request is still being prepared.</summary>
    internal bool Preparing => preparing;
    private PausedVideoSeek PausedVideoSeek { get; }

    /// <summary>File names are shown in notices; control and format characters, such as bidirectional
    /// overrides, are dropped so a name cannot reorder or break the message.</summary>
    private static string CleanText(string? text) =>
        string.Concat((text ?? "").Where(c => !char.IsControl(c) && char.GetUnicodeCategory(c) != UnicodeCategory.Format)).Trim();

    /// <summary>
    /// Finds the clip being prepared, pauses, and returns that clip, or null when nothing matches
    /// or there is no timeline.
    /// </summary>
    public TimelineClip? CancelCurrentPreparation()
    {
        var clip = timeline?.AllClips.FirstOrDefault(c => c.Id == PreparingClipId);
        Pause();
        return clip;
    }

    /// <summary>
    /// Releases the frame cache before clearing the proxy cache. The finally block resumes the
    /// preview even when clearing throws.
    /// </summary>
    public async Task<(long Bytes, int Files)> ClearCacheAsync()
    {
        await ReleaseFrameCacheForExportAsync();
        try { return await MediaPreviewProxy.ClearAsync(); } finally { ResumeAfterExport(); }
    }

    /// <summary>
    /// Progress&lt;T&gt; runs its callback on the context captured at construction. Reports are
    /// ignored after disposal or once the generation has moved on. A value of 1 or more clears
    /// PreparingClipId and sends a null label to signal that preparation is done.
    /// </summary>
    IProgress<double> ProgressFor(TimelineClip clip, long request, string label) => new Progress<double>(value =>
    { if (!disposed && request == generation) { PreparingClipId = value >= 1 ? null : clip.Id; PreparationChanged?.Invoke(value >= 1 ? null : label + " · " + Path.GetFileName(clip.Source.FilePath), value); } });

    /// <summary>
    /// Checks in this order: offline source, reusable player, reverse proxy, then an audio or video
    /// player. Any result that is stale by the end is closed and turned into a cancellation.
    /// </summary>
    async Task<PreviewPlayer> CreatePlayer(TimelineClip clip, long request, CancellationToken token)
    {
        if (clip.Source.IsOffline) throw new IOException("Source offline: " + clip.Source.FilePath);
        token.ThrowIfCancellationRequested();
        var reusable = TakeReusablePlayer(clip);
        if (reusable is not null) return reusable;
        var path = clip.Source.FilePath;
        var audio = ProjectTimeline.HasAudio(clip);
        var source = clip.Source;
        if (clip.IsReversed)
        {
            // A reversed clip plays from a prepared reverse proxy, so both source and path are
            // switched to it.
            source = await MediaPreviewProxy.PrepareReverseAsync(clip, PreviewHeight, token, ProgressFor(clip, request, UiStrings.T("Rückwärts-Vorschau wird vorbereitet", "Preparing reverse preview")));
            path = source.FilePath;
        }
        PreviewPlayer? player;
        if (audio)
        {
            // The audio chain is used outside capture transport when a timeline exists. Otherwise
            // a PCM .wav with only the "anull" filter plays its file directly, and anything else
            // uses a decoding player. The start offset is PreviewOffset plus the time since clip
            // start, floored at 0. Example: start 10, position 12.5 and offset 3 give 5.5.
            var chain = !CaptureTransport && timeline is not null ? AudioPreviewChain.Create(timeline, clip) : null;
            var wav = System.IO.Path.GetExtension(path).Equals(".wav", StringComparison.OrdinalIgnoreCase);
            // True only for .wav files whose codec is one of the listed PCM formats; the is/or
            // pattern binds before &&.
            var pcm = wav && source.AudioCodec is "pcm_s16le" or "pcm_s24le" or "pcm_s32le" or "pcm_f32le";
            token.ThrowIfCancellationRequested();
            player = chain is not null ? new PreviewPlayer(chain, clip.PreviewOffset + System.Math.Max(0, Position - clip.Start)) :
                pcm && AudioProcessing.Filter(clip.Appearance?.Playback) == "anull" ? new PreviewPlayer(path) :
                new PreviewPlayer(source, clip.Appearance?.Playback ?? PlaybackSettings.Default, clip.PreviewOffset + System.Math.Max(0, Position - clip.Start));
        }
        else
        {
            var mediaHeight = PreviewHeight;
            var ready = MediaPreviewProxy.ExistingVideo(source, mediaHeight);
            // A non-reversed capture source with known dimensions and no ready proxy is played
            // straight through the paused-frame cache.
            if (!clip.IsReversed && source.Capture is not null && ready is null && source.Width is > 0 && source.Height is > 0)
                player = new PreviewPlayer(source, mediaHeight, clip.PlaybackRate, clip.PreviewOffset + Math.Max(0, Position - clip.Start), pausedCache);
            else
            {
                // Height 0 opens the original video; a positive height prepares a proxy at that
                // height. Reversed clips skip both and open the reverse proxy.
                if (mediaHeight == 0 && !clip.IsReversed) path = await MediaPreviewProxy.PrepareOriginalVideoAsync(source, token, ProgressFor(clip, request, UiStrings.T("Originalvorschau wird geöffnet", "Opening original preview")));
                if (mediaHeight > 0 && !clip.IsReversed) path = await MediaPreviewProxy.PrepareVideoAsync(clip.Source, mediaHeight, token, ProgressFor(clip, request, UiStrings.T($"Temporäre {mediaHeight}p-Vorschau wird vorbereitet", $"Preparing temporary {mediaHeight}p preview")));
                MediaPlayer mediaPlayer;
                try { mediaPlayer = await OpenPlayer(path, hasVideo: true, token); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    path = mediaHeight == 0 ? await MediaPreviewProxy.PrepareOriginalVideoAsync(source, token, ProgressFor(clip, request, UiStrings.T("Originalvorschau wird vorbereitet", "Preparing original preview")), null, true) : await MediaPreviewProxy.PrepareAsync(source, token, ProgressFor(clip, request, UiStrings.T("Temporäre Vorschau wird vorbereitet", "Preparing temporary preview")));
                    mediaPlayer = await OpenPlayer(path, hasVideo: true, token);
                }
                player = new PreviewPlayer(mediaPlayer, clip.PlaybackRate);
            }
        }
        // Each await above can outlast the request, so the player is closed instead of being
        // handed back.
        if (disposed || token.IsCancellationRequested || request != generation) { player.Close(); throw new OperationCanceledException(token); }
        playerSources[clip.Id] = PreviewMediaState.Of(clip);
        // Runs the failure handler on the dispatcher and ignores it when disposed, superseded or
        // not playing. Otherwise it pauses and raises a notice with the cleaned library name (or
        // file name), the error, a hint and a diagnostic line.
        player.Failed += _ => Dispatcher.Invoke(() => { if (disposed || request != generation || !playingPlayers.Contains(clip.Id)) return; Pause(); var error = player.LastError; Notice?.Invoke(UiStrings.MediaPlaybackFailed((CleanText(clip.Source.LibrarySound?.FileName) is { Length: > 0 } ? CleanText(clip.Source.LibrarySound?.FileName) : System.IO.Path.GetFileName(clip.Source.FilePath)) + "\n\n" + error + "\n" + (clip.Source.IsOffline ? UiStrings.T("Quelle derzeit nicht erreichbar. Indem du auf Verschieben klickst, kannst du also auch alle von ihr abhängigen Proxy-, Analyse-, Cache- und Dichteelemente mitnehmen. Dieser Vorgang kopiert nur Daten, die auf deinem Computer bereits vorhanden sind.", "Source is currently unreachable. Moving it will therefore also move all dependent proxy, analysis, cache and density elements. This process only copies data already available on your computer.") : UiStrings.T("Öffne den Proxy-Ordner im Source Inspector und entferne ihn oder räume den Medien-Cache auf, wenn die Vorschau weiterhin zurückgewiesen wird.", "Open the proxy folder in Source Inspector and remove it, or clean Media Cache, if playback is still rejected.")) + "\n[DIAG " + DateTimeOffset.UtcNow.ToString("O") + "] player mp4 state=" + player.Failure + " duration=" + player.NaturalDuration + " position=" + player.Position)); });
        return player;
    }

    internal bool CapturePreviewVisible { get; private set; } = true;
    /// <summary>
    /// Newest captured frame for each capture track, keyed by track id.
    /// </summary>
    private readonly Dictionary<Guid, (BitmapSource Image, bool Camera)> liveCaptureImages = new();
    private readonly Dictionary<Guid, DrawingVisual> liveCaptureVisuals = new();
    private readonly Dictionary<Guid, CueAppearance> liveCaptureShaderAppearance = new();
    /// <summary>
    /// Open players keyed by clip id. playingPlayers holds the ids that SetAudio and
    /// ReportPlaybackBackend treat as active.
    /// </summary>
    private readonly Dictionary<Guid, PreviewPlayer> players = new();
    private readonly HashSet<Guid> playingPlayers = new();
    private readonly Dictionary<string, BitmapSource> images = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<Guid, TextOverlay> textLayouts = new();
    private TimelineClip[] clips = Array.Empty<TimelineClip>();
    private readonly Dictionary<Guid, (TimelineTrack Track, IReadOnlyList<TimelineTransition> Transitions)> envelopes = new();
    public double MasterVolume { get; private set; } = 1;
    private readonly PlaybackClock clock = new PlaybackClock(null);
    private TimeSpan lastRenderingTime = TimeSpan.MinValue;
    private CancellationTokenSource preparation = new();
    /// <summary>
    /// Single permit, so only one frame request runs at a time.
    /// </summary>
    private readonly SemaphoreSlim frameGate = new(1, 1);
    private string lastFrameKey = "";
    private readonly HashSet<Guid> failedWarmups = new();
    private bool presentationActive = true;
    /// <summary>
    /// About 30 Hz; drives Tick while playing with presentation inactive.
    /// </summary>
    private readonly DispatcherTimer visibilityClock = new() { Interval = TimeSpan.FromMilliseconds(33) };
    private readonly DrawingVisual editOverlay = new();
    private int editHandle = -1;
    private readonly Dictionary<Guid, bool> previewEditing = new();
    private readonly Dictionary<string, CancellationTokenSource> hdrImageWork = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> failedHdrImages = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<Guid, PausedFrame> pausedFrames = new();
    private readonly PausedFrameCache pausedCache = new PausedFrameCache(null);
    /// <summary>
    /// Allows at most two paused-frame decodes at once; the same semaphore is shared with
    /// PausedVideoSeek.
    /// </summary>
    private readonly SemaphoreSlim pausedDecoders = new(2, 2);
    private readonly DispatcherTimer memoryPressureTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly Dictionary<Guid, PreviewMediaState> playerSources = new();
    private string retainedSceneKey = "";
    private readonly Dictionary<Guid, DrawingVisual> cueVisuals = new();
    private readonly Dictionary<Guid, int> visibleTextLengths = new();
    private readonly Dictionary<Guid, StudioShader> effectShaders = new();
    private readonly Dictionary<Guid, BlurEffect> effectBlurs = new();
    private readonly Dictionary<Guid, TextInkShader> textShaders = new();
    private readonly Dictionary<Guid, (TextInkShader Shader, TimelineClip Clip)> hdrShaders = new();
    private readonly HashSet<string> invalidTextShaders = new();
    private readonly Dictionary<PausedFrameCache.Key, SeekReaderState> seekReaders = new();

    /// <summary>
    /// editOverlay is registered as a visual child. Ticks from visibilityClock forward to Tick.
    /// </summary>
    public StudioPreview()
    {
        AddVisualChild(editOverlay);
        PausedVideoSeek = new PausedVideoSeek(ReadSeekFrameAsync, pausedDecoders);
        Focusable = true;
        InitializeFrameMemory();
        visibilityClock.Tick += (_, _) => Tick();
        ToolTipService.SetIsEnabled(this, false);
    }

    /// <summary>
    /// Switches between the rendering subscription when active and the 33 ms timer when inactive.
    /// Either one runs only while playing.
    /// </summary>
    public void SetPresentationActive(bool active)
    {
        presentationActive = active;
        if (active)
        {
            visibilityClock.Stop();
            if (IsPlaying) StartRendering();
            InvalidateVisual();
            return;
        }
        StopRendering();
        if (IsPlaying) visibilityClock.Start();
    }

    /// <summary>
    /// Accepts only 0 (original), 540, 720 or 1080, and ignores the current height. Everything
    /// decoded at the old height is torn down before reseeking at the same position.
    /// </summary>
    public void SetPreviewHeight(int height)
    {
        if (height is not (0 or 540 or 720 or 1080) || height == PreviewHeight) return;
        Pause();
        StopPausedFrames();
        CloseSeekReaders();
        ClearImagePreviews();
        PreviewHeight = height;
        foreach (var player in players.Values) player.Close();
        players.Clear();
        playerSources.Clear();
        if (timeline is not null) Seek(Position);
    }

    /// <summary>
    /// Volume is clamped to 0–1. A player is audible only while the clock runs, its clip is
    /// playing, the preview is unmuted and its weight is positive. Example: master 0.8 with weight
    /// 0.5 gives volume 0.4.
    /// </summary>
    public void SetAudio(double volume, bool muted)
    {
        MasterVolume = Math.Clamp(volume, 0, 1);
        Muted = muted;
        foreach (var (id, player) in players)
        {
            var clip = clips.FirstOrDefault(c => c.Id == id);
            var weight = AudioWeight(clip);
            var audible = clock.Running && playingPlayers.Contains(id) && !Muted && weight > 0;
            player.IsMuted = !audible;
            player.Volume = audible ? MasterVolume * weight : 0;
        }
    }
}
