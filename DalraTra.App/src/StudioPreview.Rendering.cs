/*
 * Paints the studio preview by keeping a retained tree of visuals for tracks, clips and effects,
 * and rebuilding it only when a state key changes. On other renders it only rescales that tree and
 * updates opacities, text, shaders and blur radii for the current position. Media players are
 * moved between clips so chained audio continues, and inactive players are closed beyond a count
 * of four. Seek frames are read through one shared reader per source and height, with a gate so
 * only one read uses it at a time.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using System.Windows.Media.Animation;
using DalraTra.Core;

namespace DalraTra.App;

public sealed partial class StudioPreview : FrameworkElement, IDisposable
{
    /// <summary>
    /// For each playing player whose clip has left the active set, looks for an active clip listed
    /// in that player's AudioChain. It then moves the player, its source state and its playing flag
    /// to that clip's id, so the same player keeps sounding across the cut.
    /// </summary>
    void PromoteContinuousAudio()
    {
        var active = Active();
        foreach (var (oldId, player) in players.ToArray())
        {
            if (player.AudioChain is { } chain && playingPlayers.Contains(oldId) && !active.Any(c => c.Id == oldId) && active.FirstOrDefault(c => chain.Contains(c.Id)) is { } next)
            {
                players.Remove(oldId); playerSources.Remove(oldId); playingPlayers.Remove(oldId);
                // A different player already stored under the next id is closed and replaced. If
                // it is the same instance it is left open, since it is the one being moved.
                if (players.Remove(next.Id, out var old) && !ReferenceEquals(old, player)) old.Close();
                players[next.Id] = player; playerSources[next.Id] = PreviewMediaState.Of(next); playingPlayers.Add(next.Id);
                // The master role follows the moved player, so later master lookups use the new
                // clip id.
                if (masterPlayer == oldId) masterPlayer = next.Id;
            }
        }
    }
    void TrimIdlePlayers()
    {
        var active = Active().Select(c => c.Id).ToHashSet();
        // Inactive players are ordered by a score: 0 for idle, 1 for master, 2 for playing, 3 for
        // both. The first four in that order stay open and all others are closed. For example,
        // with six inactive players, two are closed.
        foreach (var id in players.Keys.Where(id => !active.Contains(id)).OrderBy(id => (playingPlayers.Contains(id) ? 2d : 0d) + (masterPlayer == id ? 1d : 0d)).ToArray().Skip(4))
        {
            players[id].Close(); players.Remove(id); playerSources.Remove(id); playingPlayers.Remove(id);
        }
    }
    public void RefreshAccent()
    {
        // Changing sceneRevision changes the state key in OnRender, which forces the retained
        // scene to be rebuilt on the next render.
        sceneRevision++;
        InvalidateVisual();
    }

    /// <summary>
    /// Only the edit overlay exists until a scene is built. After that the scene is child 0 and the
    /// overlay child 1, so the overlay is drawn above the scene.
    /// </summary>
    protected override int VisualChildrenCount => scene is null ? 1 : 2;
    protected override Visual GetVisualChild(int index) => scene is null && index == 0 ? editOverlay : index == 0 && scene is not null ? scene : index == 1 && scene is not null ? editOverlay : throw new ArgumentOutOfRangeException(nameof(index));

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(Brushes.Black, null, new Rect(RenderSize));
        // While frame memory is suspended, only the black background is painted.
        if (frameMemorySuspended) return;
        // When capture runs with the preview hidden, the scene is dropped and the overlay emptied,
        // so no stale frame shows behind the centered notice.
        if (CaptureTransport && !CapturePreviewVisible)
        {
            if (scene is not null) { RemoveVisualChild(scene); scene = null; }
            // Opening and closing the overlay's drawing context with nothing in it clears its
            // previous content.
            using (editOverlay.RenderOpen()) { }
            var off = new FormattedText(UiStrings.T("Live-Vorschau aus · Aufnahme läuft unabhängig weiter", "Live preview off · recording continues independently"), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 14, Brushes.LightGray, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(off, new Point(Math.Max(8, (ActualWidth - off.Width) / 2), Math.Max(8, ActualHeight / 2)));
            return;
        }
        DrawEditOverlay();
        if (!presentationActive || timeline is null) return;
        var size = VideoExport.FrameSize(timeline, default, 1080);
        // Uses the smaller of the two ratios so the whole frame fits. A 1920x1080 frame in a
        // 960x720 control gives min(0.5, 0.667) = 0.5.
        var scaleFactor = Math.Min(ActualWidth / size.Width, ActualHeight / size.Height);
        // A control with no size yet gives zero, and nothing is drawn.
        if (scaleFactor <= 0) return;
        var active = Active();
        // Maps clip ids to the clip that should be displayed at this position. Clips missing from
        // the map are shown as themselves.
        var contents = DalraTra.Core.MetadataSwap.Contents(timeline, Position);
        // Only the revision, the suppressed clip and the set of active text and graphic clips
        // decide a rebuild. A position change that leaves these the same reuses the existing
        // visuals.
        var stateKey = $"{sceneRevision}|{SuppressedClipId}|{string.Join(',', active.Where(c => c.Kind is MediaKind.Text or MediaKind.Graphic).Select(c => c.Id))}";
        if (scene is null || stateKey != retainedSceneKey)
        {
            if (scene is not null) RemoveVisualChild(scene);
            scene = new() { Clip = new RectangleGeometry(new(0, 0, size.Width, size.Height)) };
            AddVisualChild(scene);
            // These caches point at visuals and shaders of the old scene. The per-frame updates
            // below look them up by id, so they are refilled while the new scene is built.
            cueVisuals.Clear();
            liveCaptureVisuals.Clear();
            visibleTextLengths.Clear();
            effectShaders.Clear();
            effectBlurs.Clear();
            textShaders.Clear();
            hdrShaders.Clear();
            retainedSceneKey = stateKey;
            // Video tracks are stacked first and text, subtitle and graphic
            // tracks come after them. This way the later tracks are always painted on top,
            // whatever their order in the timeline.
            foreach (var track in timeline.Tracks.Where(t => t.Kind is TrackKind.Video).Concat(timeline.Tracks.Where(t => t.Kind is TrackKind.Text or TrackKind.Subtitle or TrackKind.Graphic)))
            {
                var canvas = new DrawingVisual();
                // The transparent rectangle gives the track visual the bounds of the full frame,
                // so wrapping effects and clips cover the whole frame and not just the drawn
                // pixels.
                using (var brush = canvas.RenderOpen()) brush.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, size.Width, size.Height));
                foreach (var clip in track.Clips.Where(c => c.IsEnabled && !c.AudioOnly).OrderBy(c => c.Start))
                {
                    var displayed = contents.GetValueOrDefault(clip.Id, clip);
                    var child = new DrawingVisual();
                    // Stored under the timeline clip's id, not the displayed clip's, because the
                    // opacity pass below looks visuals up by timeline clip id.
                    cueVisuals[clip.Id] = child;
                    if (DalraTra.Core.GeneratedHdr.PreviewEnabled(timeline, displayed))
                    {
                        var localHdr = displayed.Appearance?.LocalLight is not null;
                        TextInkShader shader = localHdr
                            ? LocalHdrPreview.Create(timeline, displayed, size)
                            : GeneratedHdrPreview.Create(displayed, timeline.SdrReferenceWhiteNits);
                        hdrShaders[clip.Id] = (shader, displayed);
                        var hdr = new DrawingVisual { Effect = shader };
                        if (localHdr)
                        {
                            using (var brush = hdr.RenderOpen()) brush.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, size.Width, size.Height));
                            // With local HDR the placement transform sits on the shader wrapper,
                            // and the child gets identity instead, so the transform is not applied
                            // twice.
                            hdr.Transform = new MatrixTransform(PreviewTransform.MatrixFor(clip.Appearance ?? AppearanceRules.Default, new(size.Width, size.Height)));
                        }
                        hdr.Children.Add(child);
                        canvas.Children.Add(hdr);
                    }
                    else canvas.Children.Add(child);
                    var appearance = clip.Appearance ?? AppearanceRules.Default;
                    child.Transform = displayed.Appearance?.LocalLight is not null ? Transform.Identity : new MatrixTransform(PreviewTransform.MatrixFor(appearance, new(size.Width, size.Height)));
                    // Crop values are fractions of the frame. CropLeft 0.1 and CropRight 0.1 on a
                    // width of 1920 give x = 192 and width 1536.
                    child.Clip = new RectangleGeometry(new(appearance.CropLeft * size.Width, appearance.CropTop * size.Height, (1 - appearance.CropLeft - appearance.CropRight) * size.Width, (1 - appearance.CropTop - appearance.CropBottom) * size.Height));
                    using (var drawing = child.RenderOpen())
                    {
                        drawing.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, size.Width, size.Height));
                        if (displayed.Source.Kind == MediaKind.Graphic || displayed.Cue is not null)
                        {
                            child.Children.Add(CreateTimedText(displayed, size));
                        }
                        else
                        {
                            // Fits the source inside the frame and keeps its aspect ratio, using
                            // 1920x1080 when dimensions are unknown. Math.Max guards against zero.
                            // A 1280x720 source in 1920x1080 gives scale 1.5, which fills the
                            // frame exactly.
                            double fit = (double)size.Width / Math.Max(1, displayed.Source.Width ?? 1920), fitH = (double)size.Height / Math.Max(1, displayed.Source.Height ?? 1080), scale = Math.Min(fit, fitH), w = (displayed.Source.Width ?? 1920) * scale, h = (displayed.Source.Height ?? 1080) * scale;
                            var destination = new Rect((size.Width - w) / 2, (size.Height - h) / 2, w, h);
                            // While paused, a cached frame is used first. After that comes the
                            // player's decoded frame, then its video, then a still image from
                            // disk.
                            if (!IsPlaying && pausedFrames.TryGetValue(displayed.Id, out var cachedFrame)) drawing.DrawImage(cachedFrame.Image, destination);
                            else if (players.TryGetValue(displayed.Id, out var player))
                            {
                                if (player.VideoFrame is { } frame) drawing.DrawImage(frame, destination);
                                else if (player.Video is { } video) drawing.DrawVideo(video, destination);
                            }
                            else if (displayed.Source.Kind == MediaKind.Image && !displayed.Source.IsOffline)
                            {
                                try
                                {
                                    if (!images.TryGetValue(displayed.Source.FilePath, out var bitmap))
                                    {
                                        if (displayed.Source.Color?.IsHdr == true)
                                        {
                                            // HDR stills are requested separately. bitmap stays
                                            // null here, so nothing is drawn for this clip in this
                                            // build.
                                            RequestHdrImage(displayed.Source);
                                        }
                                        else
                                        {
                                            var bitmapImage = new BitmapImage();
                                            bitmapImage.BeginInit();
                                            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                                            bitmapImage.UriSource = new(displayed.Source.FilePath);
                                            // Decodes at twice the preview height in pixels of
                                            // width, or 1920 when no preview height is set, so
                                            // large files are not decoded at full size.
                                            bitmapImage.DecodePixelWidth = PreviewHeight > 0 ? PreviewHeight * 2 : 1920;
                                            bitmapImage.EndInit();
                                            // Freezing makes the bitmap read-only, so it can be
                                            // cached and shared across rebuilds.
                                            bitmapImage.Freeze();
                                            bitmap = bitmapImage;
                                            images[displayed.Source.FilePath] = bitmap;
                                        }
                                    }
                                    if (bitmap is not null)
                                        drawing.DrawImage(bitmap, destination);
                                }
                                catch (IOException) { }
                                catch (NotSupportedException) { }
                            }
                        }
                    }
                    child.Effect = BackgroundRemovalShader.Create(appearance);
                }
                if (liveCaptureImages.ContainsKey(track.Id))
                {
                    // Painted last so it is not hidden behind the track's media.
                    var shared = new DrawingVisual();
                    liveCaptureVisuals[track.Id] = shared;
                    canvas.Children.Add(shared);
                }
                ContainerVisual trackContent = canvas;
                // Each effect wraps the content built so far, so the first effect clip is
                // innermost and later ones apply on top of its result.
                foreach (var effectClip in timeline.EffectTracks(track).SelectMany(static t => t.Clips))
                {
                    var settings = effectClip.Appearance?.Effect;
                    // MetadataSwap effects are not drawn here. They act through the contents map
                    // above.
                    if (settings is null || settings.Kind == EffectKind.MetadataSwap) continue;
                    Effect? effect;
                    if (settings.Kind == EffectKind.Blur)
                    {
                        var pre = new BlurEffect { KernelType = KernelType.Gaussian, RenderingBias = RenderingBias.Quality };
                        effectBlurs[effectClip.Id] = pre;
                        effect = pre;
                        if (settings.Region is { } blurRegion)
                        {
                            // A blur with a region replaces the track content with a visual that
                            // blurs only that region, so the full-frame wrapper below is skipped.
                            trackContent = RegionalBlurVisual.Create(trackContent, new Size(size.Width, size.Height), blurRegion, pre);
                            continue;
                        }
                    }
                    else { var shader = new StudioShader((int)settings.Kind); effectShaders[effectClip.Id] = shader; effect = shader; }
                    var scratch = new DrawingVisual { Effect = effect };
                    using (var drawing = scratch.RenderOpen()) drawing.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, size.Width, size.Height));
                    scratch.Children.Add(trackContent);
                    trackContent = scratch;
                }
                scene.Children.Add(trackContent);
            }
        }
        // Scales the frame-sized scene into the control and centers it. A 1920x1080 frame at scale
        // 0.5 in 960x720 is offset by (0, 90).
        var matrix = Matrix.Identity; matrix.Scale(scaleFactor, scaleFactor); matrix.Translate((ActualWidth - size.Width * scaleFactor) / 2, (ActualHeight - size.Height * scaleFactor) / 2); scene.Transform = new MatrixTransform(matrix);
        ShowAssetSample();
        DrawCaptureFrames(size);
        foreach (var track in timeline.Tracks)
        {
            var ordered = track.Clips.Where(clip => clip.IsEnabled && !clip.AudioOnly).OrderBy(clip => clip.Start).ToArray();
            double total = 0;
            foreach (var clip in ordered)
            {
                // Text tracks ignore Weight. Other tracks take each clip's Weight at this
                // position.
                var weight = track.Kind == TrackKind.Text ? 1 : Weight(clip);
                total += weight;
                // On a video track with more than one clip, each clip's opacity is its weight
                // divided by the running total of weights. For example, weights 1 and 1 give the
                // first clip 1 and the second 0.5, which cross-fades them. Text tracks always
                // use weight 1.
                cueVisuals[clip.Id].Opacity = (clip.Appearance?.Opacity ?? 1) * (track.Kind == TrackKind.Video && ordered.Length > 1 ? (total > 0 ? weight / total : 0) : weight);
            }
        }
        // A text visual is rebuilt only when its visible character count changes. Equal counts
        // keep the existing visual and its shader.
        foreach (var clip in active.Where(static c => c.Kind == MediaKind.Text))
        {
            int length = DalraTra.Core.SubtitleTiming.VisibleLength(clip, Position);
            if (visibleTextLengths.GetValueOrDefault(clip.Id, -1) == length) continue;
            // The old text shader is dropped before rebuilding. CreateTimedText registers a new
            // one if the new visual has one.
            var child = cueVisuals[clip.Id]; child.Children.Clear(); textShaders.Remove(clip.Id);
            child.Children.Add(CreateTimedText(clip, size));
        }
        // Blur and MetadataSwap are skipped here because they have no StudioShader entry in
        // effectShaders.
        foreach (var clip in active.Where(static c => c.Appearance?.Effect is not null && c.Appearance.Effect.Kind != EffectKind.MetadataSwap && c.Appearance.Effect.Kind != EffectKind.Blur)) effectShaders[clip.Id].Update(clip, Position, size);
        foreach (var clip in active.Where(c => c.Cue is not null && cueVisuals.ContainsKey(c.Id)))
            foreach (var karaoke in cueVisuals[clip.Id].Children.OfType<KaraokeTextVisual>()) karaoke.Frame(Position);
        foreach (var clip in active.Where(c => c.Source.Kind == MediaKind.Graphic && cueVisuals.ContainsKey(c.Id)))
            if (cueVisuals[clip.Id].Children.OfType<DrawingVisual>().FirstOrDefault() is { } graphic) GraphicOverlay.Animate(graphic, clip, size.Width, size.Height, clip.SourceOffset + Position - clip.Start);
        // The radius is the intensity, clamped to 0–100, times the effect envelope at the
        // clip-relative time. Intensity 40 at envelope weight 0.5 gives radius 20.
        foreach (var clip in active.Where(static c => c.Appearance?.Effect?.Kind == EffectKind.Blur)) effectBlurs[clip.Id].Radius = Math.Clamp(clip.Appearance!.Effect!.Intensity, 0, 100) * EffectEnvelope.Weight(clip.Appearance.Effect, Position - clip.Start, clip.Duration);
        // Text shaders get the time inside the source (offset plus time since clip start), along
        // with the clip duration and frame size.
        foreach (var clip in active.Where(c => textShaders.ContainsKey(c.Id))) textShaders[clip.Id].Frame(clip.SourceOffset + Position - clip.Start, clip.Duration, size.Width, size.Height);
        // Each HDR shader gets this frame's white level, taken from the clip's local light curve
        // when it has one and from the generated HDR curve otherwise.
        foreach (var (shader, src) in hdrShaders.Values)
            shader.Frame(src.Appearance?.LocalLight is { } light ? light.At(DalraTra.Core.LocalHdrLight.SourceTime(src, Position - src.Start)) : DalraTra.Core.GeneratedHdr.WhiteAt(timeline, src, src.SourceOffset + Position - src.Start), 1, size.Width, size.Height);
        // The empty-project hint is drawn only when there are no clips and no live captures.
        if (timeline.ClipCount == 0 && liveCaptureImages.Count == 0)
        {
            var hint = new FormattedText(UiStrings.T("Dein nächstes Video beginnt hier.", "Your next video starts here."), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Lato"), 28, StudioAccent.Brush, 1);
            dc.DrawText(hint, new(Math.Max(0, (ActualWidth - hint.Width) / 2), ActualHeight / 2));
        }
    }
    /// <summary>
    /// Builds the text or graphic visual for a clip and records its visible length, which OnRender
    /// compares to decide when to rebuild. If a text shader fails to load, it reports each distinct
    /// message once and falls back to drawing the text or graphic directly.
    /// </summary>
    DrawingVisual CreateTimedText(TimelineClip clip, VideoFrameSize canvas)
    {
        int length = DalraTra.Core.SubtitleTiming.VisibleLength(clip, Position);
        visibleTextLengths[clip.Id] = length;
        try { var child = TextInkVisual.Create(clip, canvas.Width, canvas.Height, out var shader, length); if (shader is not null) textShaders[clip.Id] = shader; return child; }
        catch (InvalidDataException x)
        {
            if (invalidTextShaders.Add(x.Message)) Notice?.Invoke(UiStrings.T("Text-Shader konnte nicht geladen werden: ", "Text shader could not be loaded: ") + x.Message);
            var child = new DrawingVisual();
            using var drawing = child.RenderOpen();
            // The fallback draws the graphic, or the override text or cue text, with no shader
            // attached.
            if (clip.Source.Kind == MediaKind.Graphic) GraphicOverlay.Draw(drawing, clip, canvas.Width, canvas.Height, true, 1);
            else new TextOverlay(clip.TextOverride ?? clip.Cue!.Text, SubtitleAppearance.Read(clip, true), canvas.Width, canvas.Height, length).Draw(drawing);
            return child;
        }
    }
    /// <summary>
    /// Reads the frame at <paramref name="time"/> through the shared reader of the source. Every frame
    /// the reader passes on the way is retained in the paused-frame cache, and the reader stays open
    /// for the warmup that reads on from there.
    /// </summary>
    async Task<PreviewPreload.Frame> ReadSeekFrameAsync(MediaAsset source, PausedFrameCache.Key key, double time, CancellationToken token)
    {
        var state = ReaderFor(source, key);
        // The gate lets only one read at a time use the shared reader. It is released in finally,
        // so a cancelled or failed read does not block later ones.
        await state.Gate.WaitAsync(token);
        try { return await state.Reader.ReadAsync(time, (frame, previous) => RetainSeekFrame(state, frame, previous), token); }
        finally { state.Gate.Release(); }
    }
    SeekReaderState ReaderFor(MediaAsset source, PausedFrameCache.Key key)
    {
        // Zeroing the time makes every seek into the same source and height share one reader, so
        // reading on continues from where the last read stopped.
        key = key with { Time = 0 };
        if (!seekReaders.TryGetValue(key, out var state)) seekReaders.Add(key, state = new(source, key, new SeekFrameReader(source, key.Height)));
        return state;
    }
}
