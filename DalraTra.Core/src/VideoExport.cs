/*
 * Builds an ffmpeg command line and filter graph that render a project timeline to a video file,
 * and separately turns a subtitle track into SubRip and WebVTT text. Plan checks the options, adds
 * one input per active clip and remembers its input index, then stacks video, text and graphic
 * layers over a black canvas track by track, with per-track effects, and mixes the clip audio over
 * a silent bed. The graph text is returned in the plan rather than written, while the arguments
 * read it from filterPath, so it must be saved there before RunAsync starts ffmpeg. RunAsync then
 * streams ffmpeg's progress and error output into progress reports until the process exits.
 */
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;

namespace DalraTra.Core;

public static class VideoExport
{
    /// <summary>
    /// Auto falls back to the timeline's own ratio, then to the earliest visual clip: portrait if
    /// its source is narrower than tall, otherwise landscape. At 1080 this gives 1920x1080
    /// landscape or 1080x1920 portrait, and Spotify Canvas ignores the resolution.
    /// </summary>
    public static VideoFrameSize FrameSize(ProjectTimeline timeline, VideoAspectRatio ratio, int resolution = 1080)
    {
        if (!Enum.IsDefined(ratio) || !ValidRenderResolution(resolution)) throw new ArgumentOutOfRangeException(nameof(ratio));
        if (ratio == VideoAspectRatio.Auto) ratio = timeline.AspectRatio;
        if (ratio == VideoAspectRatio.Auto)
        {
            var visual = timeline.Tracks
                .Where(t => t.Kind == TrackKind.Video)
                .SelectMany(t => t.Clips)
                .Where(c => c.Source.Kind is MediaKind.Video or MediaKind.Image)
                .OrderBy(c => c.Start)
                .FirstOrDefault();
            // With no visual clip both sides are null, so the lifted comparison is false and the
            // result is Landscape.
            ratio = visual?.Source.Width < visual?.Source.Height ? VideoAspectRatio.Portrait : VideoAspectRatio.Landscape;
        }
        return ratio == VideoAspectRatio.SpotifyCanvas ? SpotifyCanvas.Size :
            ratio == VideoAspectRatio.Portrait
                ? new(resolution, resolution * 16 / 9)
                : new(resolution * 16 / 9, resolution);
    }

    /// <summary>
    /// The multiple of 18 keeps resolution * 16 / 9 an exact even integer, e.g. 540 gives 960x540
    /// and 2160 gives 3840x2160.
    /// </summary>
    internal static bool ValidRenderResolution(int resolution) =>
        resolution >= 540 && resolution <= 2160 && resolution % 18 == 0;

    /// <summary>
    /// Formats numbers with up to nine decimals, invariant culture and no trailing zeros, so 2.0
    /// becomes "2" and 0.5 becomes "0.5" in filter and argument strings.
    /// </summary>
    private static string N(double value) => value.ToString("0.#########", CultureInfo.InvariantCulture);

    /// <summary>
    /// Negative times clamp to zero, and the value is rounded to whole milliseconds, so 3725.5
    /// gives "01:02:05.500". SubRip passes ',' as the separator.
    /// </summary>
    public static string Time(double seconds, char separator = '.')
    {
        var ms = (long)Math.Round(Math.Max(0, seconds) * 1000);
        // Hours are not wrapped at 24, so long values only widen the first field.
        return $"{ms / 3_600_000:00}:{ms / 60_000 % 60:00}:{ms / 1000 % 60:00}{separator}{ms % 1000:000}";
    }

    private static string Escape(string value) => System.Net.WebUtility.HtmlEncode(value);

    /// <summary>
    /// An empty track qualifies. A clip blocks YouTube export when it has a style override, or when
    /// it is VTT-based and does not use YouTube positioning.
    /// </summary>
    public static bool CanExportYouTube(TimelineTrack track) =>
        track.Clips.All(c => c.StyleOverride is null && (!SubtitleAppearance.IsVtt(c) || SubtitleAppearance.UsesYouTube(c)));

    /// <summary>
    /// Returns both formats in one pass over the clips sorted by start. SRT gets one entry per
    /// timing interval, while VTT gets one cue per clip with either per-clip CSS classes (WebVtt)
    /// or the cue's own settings (YouTube).
    /// </summary>
    public static (string SubRip, string Vtt) Subtitles(
        TimelineTrack track,
        VttExportProfile profile = VttExportProfile.WebVtt,
        IReadOnlyDictionary<Guid, CueStyle>? positionedStyles = null)
    {
        if (!Enum.IsDefined(profile)) throw new ArgumentOutOfRangeException(nameof(profile));
        if (profile == VttExportProfile.YouTube && !CanExportYouTube(track))
            throw new InvalidOperationException("Bearbeitete oder freie VTT-Positionen bitte als freies WebVTT exportieren.");
        // Strips line breaks and the characters that could end a CSS value, declaration or block,
        // or open a tag, before the value goes into the STYLE block.
        static string Safe(string value) => value
            .Replace("\r", "").Replace("\n", "").Replace("{", "").Replace("}", "").Replace(";", "").Replace("\"", "").Replace("<", "").Replace(">", "");
        // Reads a nine-character "#" colour as alpha in the first byte pair followed by red, green
        // and blue, so "#80FF0000" becomes rgba(255,0,0,0.501960784). Any other shape is only
        // sanitised, and non-hex digits make Convert.ToByte throw.
        static string Background(string value)
        {
            if (value.Length != 9 || value[0] != '#') return Safe(value);
            return "rgba(" + Convert.ToByte(value.Substring(3, 2), 16) + "," + Convert.ToByte(value.Substring(5, 2), 16) +
                "," + Convert.ToByte(value.Substring(7, 2), 16) + "," + N(Convert.ToByte(value.Substring(1, 2), 16) / 255.0) + ")";
        }

        var clips = track.Clips.OrderBy(c => c.Start).ToArray();
        var srt = new StringBuilder();
        var vtt = new StringBuilder("WEBVTT\n\n");
        // classIndex numbers the clips in sorted order: the STYLE block defines cue0, cue1, ...
        // and the cue loop must use the same number for the same clip.
        var classIndex = 0;
        // Counts only written SRT entries so numbering stays contiguous from 1 even when intervals
        // are skipped.
        var srtIndex = 0;
        vtt.AppendLine(profile == VttExportProfile.YouTube ? "NOTE DalraTra positioning: youtube\n" : "NOTE DalraTra positioning: webvtt\n");
        if (profile == VttExportProfile.WebVtt)
        {
            vtt.AppendLine("STYLE");
            // When any clip has timing parts, text not yet reached is made transparent so words
            // appear as their timestamps pass.
            if (clips.Any(c => SubtitleTiming.Parts(c).Count > 0))
                vtt.AppendLine("::cue(:future) { color: transparent; background-color: transparent; }");
            foreach (var clip in clips)
            {
                var a = positionedStyles?.GetValueOrDefault(clip.Id) ?? SubtitleAppearance.Read(clip);
                // Font size is relative to 48, so a size of 24 becomes 50% and 48 becomes 100%.
                vtt.AppendLine($"::cue(.cue{classIndex++}) {{ color: {Safe(a.Color)}; background-color: {Background(a.Background)}; font-family: \"{Safe(a.Font)}\"; font-size: {N(a.Size / 48.0 * 100)}%; font-weight: {(a.Bold ? "700" : "400")}; font-style: {(a.Italic ? "italic" : "normal")}; text-decoration: {(a.Underline ? "underline" : "none")}; }}");
            }
            vtt.AppendLine();
            // Reset so the cue loop below restarts at cue0 and matches the classes just written.
            classIndex = 0;
        }
        foreach (var clip in clips)
        {
            // Plain text used when no timed markup exists; the text override wins over the cue's
            // text, and empty text results in no cue.
            var fallback = clip.TextOverride ?? clip.Cue?.Text ?? "";
            foreach (var interval in SubtitleTiming.Intervals(clip))
            {
                // Intervals that are empty after rounding to milliseconds are dropped, e.g. 1.0001
                // to 1.0004 s both round to 1000 ms.
                if (Math.Round(interval.End * 1000) <= Math.Round(interval.Start * 1000)) continue;
                srt.AppendLine($"{++srtIndex}\n{Time(interval.Start, ',')} --> {Time(interval.End, ',')}\n{interval.Text}\n");
            }
            var markup = SubtitleTiming.VttMarkup(clip);
            string settings;
            string payload;
            if (profile == VttExportProfile.YouTube)
            {
                // Only clips that came from VTT keep their original cue settings; other clips get
                // none, and YouTube places them by default.
                settings = !SubtitleAppearance.IsVtt(clip) ? "" : clip.Cue?.Settings ?? "";
                // Timed markup wins; otherwise an overridden or non-VTT clip is escaped plain
                // text, and an untouched VTT clip keeps its original markup.
                payload = markup ?? (clip.TextOverride is not null || !SubtitleAppearance.IsVtt(clip)
                    ? Escape(fallback)
                    : clip.Cue!.Markup ?? Escape(fallback));
            }
            else
            {
                var style = positionedStyles?.GetValueOrDefault(clip.Id) ?? SubtitleAppearance.Read(clip);
                // Maps the horizontal anchor to a VTT position alignment. "auto" follows the text
                // alignment, so align "left" or "start" gives line-left, and unknown anchors pass
                // through unchanged.
                var lineAlign = style.XAnchor switch
                {
                    "start" => "line-left",
                    "end" => "line-right",
                    "auto" => style.Align is "start" or "left" ? "line-left" : style.Align is "end" or "right" ? "line-right" : "center",
                    _ => style.XAnchor
                };
                settings = $"line:{N(style.Y)}%,{style.YAnchor} position:{N(style.X)}%,{lineAlign} size:{N(style.BoxWidth)}% align:{style.Align}";
                payload = $"<c.cue{classIndex}>{markup ?? Escape(fallback)}</c>";
            }
            // Cues whose text is blank once tags are removed are not written, but classIndex still
            // advances below to stay in step with the STYLE block.
            if (!string.IsNullOrWhiteSpace(TextMediaReader.PlainMarkup(payload)))
                vtt.AppendLine($"{Time(clip.Start, '.')} --> {Time(clip.End, '.')} {settings}\n{payload}\n");
            classIndex++;
        }

        return (srt.ToString(), vtt.ToString());
    }

    /// <summary>
    /// Only 30 or 60 fps and a non-empty timeline are accepted. An optional window renders a frame
    /// range without audio, and the NVIDIA flag moves decoding, scaling and overlays to CUDA.
    /// </summary>
    public static ExportPlan Plan(ProjectTimeline timeline,
        VideoExportOptions options, IReadOnlyDictionary<Guid, string> titleImages,
        IReadOnlyList<string> subtitles, string filterPath, string output,
        IReadOnlySet<Guid>? positionedTitles = null,
        IReadOnlyDictionary<Guid, VideoLayerRegion>? titleRegions = null, bool nvidiaVideoPipeline = false,
        bool nativeStaticTransforms = true, ExportWindow? window = null)
    {
        if (options.FramesPerSecond is not (30 or 60) || timeline.End <= 0)
            throw new InvalidOperationException("Ungültige Exporteinstellungen oder leeres Projekt.");
        // The discard-assignment form turns the optional reason string into a
        // NotSupportedException before any argument is built.
        if (nvidiaVideoPipeline)
            _ = NvidiaVideoPipeline.Unsupported(timeline, options) is { } unsupported ? throw new NotSupportedException(unsupported) : 0;
        var spotifyCanvas = SpotifyCanvas.Selected(timeline, options);
        var hdr = options.ColorMode == ExportColorMode.Hdr;
        // A window must start at frame 0 or later, hold at least one frame and end within the
        // timeline's frame count; HDR windows are refused on the NVIDIA path.
        if (window is not null && ((nvidiaVideoPipeline && hdr) || window.StartFrame < 0 || window.FrameCount <= 0 ||
            window.StartFrame + window.FrameCount > ExportPartition.At(timeline.End, options.FramesPerSecond)))
            throw new ArgumentException("Invalid bounded export window.");
        var windowStart = window?.Start(options.FramesPerSecond) ?? 0;
        var windowEnd = window?.End(options.FramesPerSecond) ?? timeline.End;
        // Two spans overlap only after both are converted with ExportPartition.At at the export
        // rate; the third test also rejects spans that are empty after that conversion.
        bool WindowOverlaps(double start, double end) =>
            ExportPartition.At(start, options.FramesPerSecond) < ExportPartition.At(windowEnd, options.FramesPerSecond) &&
            ExportPartition.At(end, options.FramesPerSecond) > ExportPartition.At(windowStart, options.FramesPerSecond) &&
            ExportPartition.At(start, options.FramesPerSecond) < ExportPartition.At(end, options.FramesPerSecond);
        // When the window starts after frame 0, generated canvases get timestamps from StartFrame
        // onwards, matching the project-time timestamps of the clip layers before the final trim.
        var timeShift = window is { StartFrame: > 0 }
            ? $",settb=1/{options.FramesPerSecond},setpts=PTS+{window.StartFrame}"
            : "";
        // HDR requires a defined colour mode, no Spotify Canvas, an encoder that supports the
        // chosen depth, and a depth listed for this timeline.
        if (!Enum.IsDefined(options.ColorMode) || (hdr && (spotifyCanvas || !ExportColor.SupportsDepth(options.Encoder, options.HdrBitDepth) ||
            !ExportColor.Depths(timeline).Contains(options.HdrBitDepth))))
            throw new InvalidOperationException("HDR benötigt HEVC/AV1 mit unterstützter Farbtiefe; Spotify Canvas verwendet SDR / HDR requires HEVC/AV1 at a supported bit depth; Spotify Canvas uses SDR.");
        // HDR on the NVIDIA path is planned entirely elsewhere, so none of the steps below apply
        // to it.
        if (hdr && nvidiaVideoPipeline)
            return NvidiaHdrPipeline.Plan(timeline, options, subtitles, filterPath, output);
        var canvasFrames = spotifyCanvas ? SpotifyCanvas.Frames(timeline.End, options.FramesPerSecond) : 0;
        // Duration is the window's frame count, the Spotify Canvas frame count, or the full
        // timeline, always in seconds at the export rate.
        var duration = window is not null ? (double)window.FrameCount / options.FramesPerSecond :
            spotifyCanvas ? (double)canvasFrames / options.FramesPerSecond : timeline.End;
        // Spotify Canvas defines its export height, so the general resolution control is ignored safely.
        if (spotifyCanvas) options = options with { Encoder = VideoEncoder.H264, EmbedSubtitles = false, Subtitles = SubtitleOutput.None, Resolution = 1080 };
        var size = FrameSize(timeline, options.AspectRatio, options.Resolution);
        // The 1080-line auto-ratio frame is the reference that positions and effect sizes are
        // scaled from.
        var referenceSize = FrameSize(timeline, VideoAspectRatio.Auto, 1080);
        var canvasScopedEffects = spotifyCanvas || timeline.AspectRatio == VideoAspectRatio.SpotifyCanvas;
        // Scales effect sizes to the output: a normal 2160 export gives 2.0, while canvas-scoped
        // exports compare the shorter sides of the actual and reference frames.
        var effectUnit = canvasScopedEffects
            ? (double)Math.Min(size.Width, size.Height) / Math.Min(referenceSize.Width, referenceSize.Height)
            : options.Resolution / 1080.0;
        // HDR filtering runs single-threaded; otherwise half the cores clamped to 2..8, so 12
        // cores give 6 and 2 cores give 2.
        var filterThreads = hdr ? 1 : Math.Clamp(Environment.ProcessorCount / 2, 2, 8);
        // "-n" makes ffmpeg fail rather than overwrite an existing output. "-copyts" keeps input
        // timestamps, which the filter timing below relies on.
        var args = new List<string>
        {
            "-hide_banner", "-loglevel", "info", "-nostdin",
            "-n", "-copyts", "-start_at_zero",
            "-filter_complex_threads", filterThreads.ToString(CultureInfo.InvariantCulture)
        };
        if (nvidiaVideoPipeline) args.AddRange(["-init_hw_device", "cuda=studio:0", "-filter_hw_device", "studio"]);
        var filters = new List<string>();
        // Maps clip ids to ffmpeg input numbers; entries are added in the same order as the "-i"
        // arguments, so the numbers match.
        var inputMap = new Dictionary<Guid, int>();
        var sourceClocks = new Dictionary<Guid, ExportSourceClock>();
        var nextInput = 0;
        // A metadata swap can show one clip's content with another clip's layout over several
        // intervals. Without swaps, each clip is its own placement over its own span.
        var swaps = MetadataSwap.Placements(timeline);
        // Only content whose placement overlaps the window is opened as an input, so clips outside
        // the window cost no decoding.
        var activeContents = timeline.Tracks.SelectMany(t => swaps.GetValueOrDefault(t.Id) ?? t.Clips.Select(c =>
                new VisualPlacement(c, c, [new(c.Start, c.End)])))
            .Where(p => p.Intervals.Any(r => WindowOverlaps(r.Start, r.End)))
            .Select(p => p.Content.Id).ToHashSet();
        // Audio tracks contribute inputs only when unmuted and no window is set, because windowed
        // renders have no audio.
        var inputs = timeline.Tracks
            .Where(t => t.Kind is TrackKind.Video or TrackKind.Audio or TrackKind.Text or TrackKind.Graphic &&
                (t.Kind != TrackKind.Audio || (!t.IsMuted && window is null)))
            .SelectMany(t => t.Clips).Where(c => activeContents.Contains(c.Id))
            .ToArray();
        // Any title, graphic or alpha-using appearance switches the CPU upload format from nv12 to
        // yuv420p.
        var preserveAlpha = inputs.Any(c => c.Source.Kind is MediaKind.Title or MediaKind.Graphic || NvidiaLayerTransform.Alpha(c.Appearance));
        var cpuPixelFormat = preserveAlpha ? "yuv420p" : "nv12";
        foreach (var input in inputs)
        {
            // Reversed clips are refused because playback here only seeks forward into the source.
            if (input.IsReversed)
                throw new InvalidDataException("Rückwärts-Medien müssen vor dem Export vorbereitet werden / Prepare reversed media before export.");
            var generated = input.Source.Kind is MediaKind.Title or MediaKind.Graphic;
            // Titles and graphics render from prepared images keyed by clip id, and a missing key
            // throws from the dictionary indexer.
            var sourcePath = generated ? titleImages[input.Id] : input.Source.FilePath;
            if (!File.Exists(sourcePath) || (!generated && input.Source.IsOffline))
                throw new IOException("Quelldatei fehlt oder wurde verändert: " + sourcePath);
            // A generated PNG or an image source is a still: it is looped at the export rate and
            // never seeks.
            var still = generated ? Path.GetExtension(sourcePath).Equals(".png", StringComparison.OrdinalIgnoreCase) : input.Source.Kind == MediaKind.Image;
            if (nvidiaVideoPipeline && input.Source.Kind == MediaKind.Video && !input.AudioOnly)
                args.AddRange(["-hwaccel", "cuda", "-hwaccel_device", "studio", "-hwaccel_output_format", "cuda"]);
            if (still) args.AddRange(["-loop", "1", "-framerate", options.FramesPerSecond.ToString(CultureInfo.InvariantCulture)]);
            // How far into the clip the window starts, e.g. window at 10 s and clip at 4 s gives 6
            // s, which is 0 without a window.
            var windowLocalStart = window is null ? 0 : Math.Max(0, windowStart - input.Start);
            ExportSourceClock? sourceClock = null;
            // Every visual input gets a source clock; its seek, length, first frame and timing
            // filter override the fallback values below.
            if (!input.AudioOnly && input.Source.Kind is MediaKind.Video or MediaKind.Image or
                MediaKind.Title or MediaKind.Graphic)
                sourceClocks[input.Id] = sourceClock = ExportSourceClock.For(input, options.FramesPerSecond,
                    window ?? new(0, ExportPartition.At(timeline.End, options.FramesPerSecond)), still, generated);
            // Fallback seek is offset plus window lead scaled by playback rate, e.g. offset 2 s,
            // lead 6 s, rate 1.5 gives 11 s.
            if (!still) args.AddRange(["-ss", N(sourceClock?.Seek ?? ((generated ? 0 : input.SourceOffset) + windowLocalStart * input.PlaybackRate))]);
            var playableDuration = window is null ? input.Duration :
                Math.Min(input.End, windowEnd) - Math.Max(input.Start, windowStart);
            // Reads at least one frame's worth of source, scaled by playback rate, so very short
            // clips still produce a frame.
            args.AddRange(["-threads", "2",
                "-t", N(sourceClock?.Take ?? Math.Max(1.0 / options.FramesPerSecond, playableDuration) * input.PlaybackRate), "-i", sourcePath]);
            inputMap[input.Id] = nextInput++;
        }

        // Subtitle files follow the media inputs, so their input numbers continue after the last
        // clip.
        var subtitleMap = new List<int>();
        if (options.EmbedSubtitles)
        {
            foreach (var s in subtitles)
            {
                args.AddRange(["-i", s]);
                subtitleMap.Add(nextInput++);
            }
        }

        // On the NVIDIA path the canvas starts at 2x2 and is uploaded and scaled to full size on
        // the GPU with nearest-neighbour interpolation.
        var renderWidth = nvidiaVideoPipeline ? 2 : size.Width;
        var renderHeight = nvidiaVideoPipeline ? 2 : size.Height;
        var baseGpu = nvidiaVideoPipeline ? $",format={cpuPixelFormat},hwupload,scale_cuda=w={size.Width}:h={size.Height}:interp_algo=nearest,setsar=1" : "";
        // HDR canvases are 16-bit RGB with alpha, tagged BT.2020/PQ full range; CPU SDR canvases
        // are tagged BT.709 limited range.
        var baseHdr = hdr ? ",format=gbrap16le,setparams=color_primaries=bt2020:color_trc=smpte2084:colorspace=gbr:range=full"
            : nvidiaVideoPipeline ? "" : ",setparams=color_primaries=bt709:color_trc=bt709:colorspace=bt709:range=limited";
        filters.Add($"color=c=black:s={renderWidth}x{renderHeight}:r={options.FramesPerSecond}:d={N(duration)}{baseHdr}{baseGpu}{timeShift}[base]");
        // The silent bed gives amix at least one input and makes the mix last the full timeline
        // even when no clip has audio.
        if (window is null) filters.Add("anullsrc=r=48000:cl=stereo,atrim=duration=" + N(timeline.End) + "[silence]");
        var currentVideo = "base";
        var effectLayers = 0;
        var audioInputs = 0;
        var audioLabels = new List<string> { "[silence]" };
        // Video and audio tracks are handled first and text and graphic tracks last, so text and
        // graphics composite above every video layer.
        foreach (var track in timeline.Tracks.Where(t => t.Kind is TrackKind.Video or TrackKind.Audio)
            .Concat(timeline.Tracks.Where(t => t.Kind is TrackKind.Text or TrackKind.Graphic)))
        {
            if (track.Kind == TrackKind.Audio && (track.IsMuted || window is not null)) continue;
            // Collects the effect clips that apply to this track and fall inside the window;
            // KeepActive effects count as running until the timeline ends.
            var contributors = timeline.EffectTracks(track).SelectMany(t => t.Clips.OrderBy(c => c.Start)).Where(c =>
                c.Appearance?.Effect?.Kind != EffectKind.MetadataSwap && (window is null || WindowOverlaps(c.Start,
                    c.Appearance?.Effect?.KeepActive == true ? timeline.End : c.End))).ToArray();
            // Layers of a track with effects are stacked on a transparent canvas, the effects are
            // applied to that stack, and the result is laid over effectInput.
            var effectInput = currentVideo;
            if (contributors.Length > 0)
            {
                currentVideo = "fxbase" + effectLayers;
                filters.Add($"color=c=black@0:s={size.Width}x{size.Height}:r={options.FramesPerSecond}:d={N(duration)},format={(hdr ? "gbrap16le" : "rgba")}{(hdr ? ",setparams=color_primaries=bt2020:color_trc=smpte2084:colorspace=gbr:range=full" : "")}{timeShift}[{currentVideo}]");
            }

            var fades = timeline.Transitions(track);
            var ordered = track.Clips.OrderBy(c => c.Start).ToArray();
            // Layouts already composited on this track, in placement order; the crossfade
            // normaliser below divides by their opacities.
            var seen = new List<TimelineClip>();
            foreach (var placement in swaps.GetValueOrDefault(track.Id) ?? ordered.Select(c => new VisualPlacement(c, c, [new(c.Start, c.End)])))
            {
                // Placements with no interval in the window get no layer and no audio.
                if (!placement.Intervals.Any(r => WindowOverlaps(r.Start, r.End))) continue;
                var content = placement.Content;
                var layout = placement.Layout;
                var idx = inputMap[content.Id];
                if (track.Kind is TrackKind.Video or TrackKind.Text or TrackKind.Graphic)
                {
                    var sourceClock = sourceClocks[content.Id];
                    // Moves the clip's frames to start at zero; the matching "+content.Start" at
                    // the end of each chain puts the layer back at project time.
                    var sourceTiming = $"{sourceClock.Filter},settb=AVTB,setpts=PTS-{N(content.Start)}/TB";
                    var alpha = Opacity(layout, track, fades, "T");
                    if (!seen.Contains(layout)) seen.Add(layout);
                    if (track.Kind == TrackKind.Video && fades.Count > 0)
                    {
                        // While two or more clips of a video track are active, each layer's alpha
                        // is divided by the summed opacity of the layers placed so far. For a
                        // crossfade at 0.3 and 0.7 the first layer gets 0.3/0.3 = 1 and the second
                        // 0.7/1.0 = 0.7, so the result is 30% first and 70% second.
                        var sum = string.Join("+", ordered.Select(c => Active(c, "T")));
                        var present = string.Join("+", seen.Select(c => "(" + Opacity(c, track, fades, "T") + ")"));
                        alpha = $"if(gt({sum},1),({alpha})/max(0.000001,{present}),{alpha})";
                    }
                    var layerOutput = "layer" + effectLayers;
                    var composed = "composed" + effectLayers++;
                    var incoming = fades.Where(f => f.Incoming == layout).ToArray();
                    var outgoing = fades.Where(f => f.Outgoing == layout).ToArray();
                    // True when more than two clips overlap at any clip's start, a case the
                    // built-in fade filter is not used for.
                    var hasOverlaps = ordered.Any(c => ordered.Count(o => o.Start <= c.Start && o.End > c.Start) > 2);
                    // The built-in fade filter is used only for simple cases: on video at most one
                    // incoming and one outgoing transition that do not overlap; on text and
                    // graphics only outgoing transitions ending at the clip end.
                    var nativeFades = track.Kind == TrackKind.Video
                        ? !hasOverlaps && incoming.Length <= 1 && outgoing.Length <= 1 && (incoming.Length == 0 || outgoing.Length == 0 || incoming[0].End <= outgoing[0].Start)
                        : outgoing.All(f => Math.Abs(f.End - layout.End) < 1e-6);
                    if (track.Kind == TrackKind.Video)
                        nativeFades &= incoming.All(f => f.End <= layout.End - ClipEnvelope.Out(layout, track)) &&
                            outgoing.All(f => f.Start >= layout.Start + ClipEnvelope.In(layout, track));
                    // Swapped placements always use the per-pixel alpha path, because fade times
                    // are measured from the content clip.
                    nativeFades &= layout == content;
                    var fadeFilters = "";
                    void AddFade(bool fadeIn, double start, double length)
                    {
                        // Fades of a microsecond or less are skipped so no zero-length fade filter
                        // is emitted.
                        if (length > 1e-6)
                            fadeFilters += $",fade=t={(fadeIn ? "in" : "out")}:st={N(start)}:d={N(length)}:alpha=1";
                    }
                    if (nativeFades)
                    {
                        foreach (var f in incoming) AddFade(true, f.Start - content.Start, f.Duration);
                        if (track.Kind is TrackKind.Text or TrackKind.Graphic)
                            foreach (var f in outgoing) AddFade(false, f.Start - content.Start, f.Duration);
                        // Without a transition the clip's own in and out envelope becomes the
                        // fade, the out fade ending exactly at the clip's end.
                        if (incoming.Length == 0) AddFade(true, 0, ClipEnvelope.In(content, track));
                        if (outgoing.Length == 0) AddFade(false, content.Duration - ClipEnvelope.Out(content, track), ClipEnvelope.Out(content, track));
                    }
                    else
                    {
                        // Otherwise alpha is computed per pixel from the Opacity expression in
                        // project time, so timestamps are shifted to project time for geq and back
                        // afterwards.
                        fadeFilters = ",setpts=PTS+" + N(content.Start) + "/TB" + (hdr
                            ? EffectFilters.Geq(c => c == "a" ? "alpha(X,Y)*(" + alpha + ")" : c + "(X,Y)")
                            : ",geq=lum='lum(X,Y)':cb='cb(X,Y)':cr='cr(X,Y)':a='alpha(X,Y)*(" + alpha + ")'") +
                            ",setpts=PTS-" + N(content.Start) + "/TB";
                    }
                    var appearance = layout.Appearance;
                    // Pre-positioned titles already carry their placement, crop and rotation in
                    // the image, so those appearance values are reset to neutral.
                    if (positionedTitles?.Contains(content.Id) == true && appearance is not null && content.Source.Kind is MediaKind.Title or MediaKind.Graphic)
                        appearance = appearance with { X = 0, Y = 0, ScaleX = 1, ScaleY = 1, Rotation = 0, CropLeft = 0, CropRight = 0, CropTop = 0, CropBottom = 0 };
                    // Positions are rescaled from the reference frame to the output, e.g. X 100 on
                    // a 1920-wide reference becomes 200 on a 3840-wide frame.
                    if (canvasScopedEffects && appearance is not null) appearance = appearance with
                    {
                        X = appearance.X * size.Width / referenceSize.Width,
                        Y = appearance.Y * size.Height / referenceSize.Height
                    };

                    // Scales the layer to fit inside the frame keeping aspect ratio, with even
                    // dimensions, then centres it on transparent padding.
                    var fit = $"scale={size.Width}:{size.Height}:force_original_aspect_ratio=decrease:force_divisible_by=2{ExportScaling.Cpu(options)}{(hdr ? ":in_range=full:out_range=full" : "")},pad={size.Width}:{size.Height}:(ow-iw)/2:(oh-ih)/2:color=black@0";
                    // A layer with a prepared region is placed at that region's offset without
                    // scaling; only positioned titles and graphics may have one, and the region
                    // must be valid for this frame size.
                    if (titleRegions?.TryGetValue(content.Id, out var titleRegion) == true)
                    {
                        if (content.Source.Kind is not (MediaKind.Title or MediaKind.Graphic) || positionedTitles?.Contains(content.Id) != true)
                            throw new InvalidDataException("Cropped layer must have its native position prepared.");
                        titleRegion.Validate(size);
                        fit = $"format={(hdr ? "gbrap16le" : "bgra")},pad={size.Width}:{size.Height}:{titleRegion.X}:{titleRegion.Y}:color=black@0";
                    }
                    NvidiaVideoPlacement? gpuPlacement = null;
                    // Titles and graphics are prepared on the CPU and uploaded; a region means the
                    // layer stays region-sized and overlay_cuda places it at the region's corner.
                    if (nvidiaVideoPipeline && content.Source.Kind is MediaKind.Title or MediaKind.Graphic)
                    {
                        var region = titleRegions?.GetValueOrDefault(content.Id);
                        gpuPlacement = region is null ? new(0, 0, size.Width, size.Height) :
                            new(region.X, region.Y, region.Width, region.Height);
                        var cpuFit = region is null ? fit : "null";
                        // tpad clones the last frame once before upload, and timestamps return to
                        // project time at the end of the chain.
                        filters.Add($"[{idx}:v]{sourceTiming},{cpuFit},setsar=1,format=yuva420p{EffectFilters.Base(appearance, canvasScopedEffects ? 1 : effectUnit)}{fadeFilters},format=yuva420p,tpad=stop_mode=clone:stop=1,hwupload,setpts=PTS+{N(content.Start)}/TB[{layerOutput}]");
                    }
                    else if (nvidiaVideoPipeline)
                    {
                        // Video on the NVIDIA path is scaled and transformed in CUDA, and the
                        // transform also gives the overlay position.
                        var transform = NvidiaLayerTransform.For(content.Source, appearance, size, effectUnit, cpuPixelFormat);
                        gpuPlacement = transform.Placement;
                        filters.Add($"[{idx}:v]{sourceTiming},scale_cuda=w={transform.Sizing.Width}:h={transform.Sizing.Height}:format={cpuPixelFormat}{ExportScaling.Cuda(options)}:passthrough=0{transform.Filters},setsar=1,tpad=stop_mode=clone:stop=1,setpts=PTS+{N(content.Start)}/TB[{layerOutput}]");
                    }
                    else
                    {
                        var inputChain = $"[{idx}:v]{sourceTiming},{(hdr ? GeneratedHdr.Hdr(timeline, content) : GeneratedHdr.Sdr(timeline, content))}{BackgroundRemoval.Filter(appearance?.BackgroundRemoval, hdr)}{fit},setsar=1,format={(hdr ? "gbrap16le" : "yuva420p")}";
                        // Static geometry on SDR video can be done by StaticVideoTransform in
                        // separate filters; the appearance then loses its geometry so
                        // EffectFilters.Base does not apply it twice.
                        if (!hdr && nativeStaticTransforms && content.Source.Kind == MediaKind.Video && StaticVideoTransform.Needed(appearance))
                        {
                            filters.Add(inputChain + "[" + layerOutput + "fit]");
                            var geometry = StaticVideoTransform.Append(filters, layerOutput + "fit", layerOutput + "geometry", appearance, size,
                                options.FramesPerSecond, canvasScopedEffects ? 1 : effectUnit);
                            inputChain = "[" + geometry + "]null";
                            appearance = StaticVideoTransform.WithoutGeometry(appearance);
                        }
                        // Ends with timestamps back in project time on a 1/fps time base.
                        filters.Add(inputChain + $"{EffectFilters.Base(appearance, canvasScopedEffects ? 1 : effectUnit, hdr)}{fadeFilters},setpts=PTS+{N(content.Start)}/TB,settb=1/{options.FramesPerSecond}[{layerOutput}]");
                    }
                    // The layer shows during any of the placement's intervals; the 1e-7 nudge
                    // keeps a frame that falls exactly on a start boundary inside the interval.
                    var enable = string.Join("+", placement.Intervals.Select(range =>
                        $"gte(t+0.0000001,{N(range.Start)})*lt(t+0.0000001,{N(range.End)})"));
                    var gpuPosition = gpuPlacement is null ? "" : $":x={gpuPlacement.X}:y={gpuPlacement.Y}:eval=init";
                    // CPU overlays keep showing the last layer frame after it ends, and the enable
                    // expression hides it; CUDA overlays pass the base through instead.
                    var gpuEof = nvidiaVideoPipeline ? "eof_action=pass:repeatlast=0" : "eof_action=repeat:repeatlast=1";
                    // HDR composition is built by HdrComposition and is given the source clock's
                    // first frame as a time in seconds.
                    if (hdr) HdrComposition.Append(filters, currentVideo, layerOutput, composed, (double)sourceClock.First / options.FramesPerSecond, enable, windowStart);
                    else filters.Add($"[{currentVideo}][{layerOutput}]{(nvidiaVideoPipeline ? "overlay_cuda" : "overlay")}={gpuEof}{gpuPosition}{(contributors.Length > 0 ? ":format=auto" : "")}:enable='{enable}'[{composed}]");
                    currentVideo = composed;
                }

                // Audio is mixed only for full renders; every audible clip adds one labelled
                // stream to the final amix.
                if (window is null && ProjectTimeline.HasAudio(content))
                {
                    var audio = "audio" + audioInputs++;
                    filters.Add(AudioMix.ClipFilter(content, track, fades, idx, audio));
                    audioLabels.Add("[" + audio + "]");
                }
            }

            if (contributors.Length > 0)
            {
                var affected = "affected" + effectLayers;
                var composite = "fxcomposite" + effectLayers++;
                // All effect filters of the contributors are chained in start order on the track's
                // composite before it is laid over the video below.
                filters.Add($"[{currentVideo}]null{string.Concat(contributors.Select(c => EffectFilters.For(c, effectUnit, size, hdr)))}[{affected}]");
                if (hdr) HdrComposition.Append(filters, effectInput, affected, composite, 0, "1", windowStart);
                else filters.Add($"[{effectInput}][{affected}]overlay=eof_action=pass:repeatlast=0[{composite}]");
                currentVideo = composite;
            }
        }

        var finalTags = hdr ? ExportColor.FinalHdrTags(options) :
            nvidiaVideoPipeline ? "setsar=1,setparams=color_primaries=bt709:color_trc=bt709:colorspace=bt709:range=limited" :
            "format=yuv420p";
        // HDR output is converted from full-range RGB to BT.2020 non-constant-luminance limited
        // range at the chosen bit depth, e.g. yuv420p10le.
        var finalSdr = hdr ? $"zscale=pin=bt2020:tin=smpte2084:min=gbr:rin=full:p=bt2020:t=smpte2084:m=bt2020nc:r=limited,format=yuv420p{options.HdrBitDepth}le,{finalTags}" : finalTags;
        // Windowed renders cut the window out of the project-time stream and restart timestamps at
        // zero.
        var finalWindow = window is null ? "" : $",trim=start={N(windowStart)}:end={N(windowEnd)},setpts=PTS-STARTPTS";
        filters.Add($"[{currentVideo}]{finalSdr}{finalWindow}[video]");
        if (window is null)
        {
            // normalize=0 keeps each clip at its own level instead of dividing by the input count,
            // and the limiter then holds peaks at 0.98. Spotify Canvas discards the mix.
            filters.Add($"{string.Join("", audioLabels)}amix=inputs={audioLabels.Count}:normalize=0:duration=longest,alimiter=limit=0.98:latency=1,atrim=duration={N(duration)}{(spotifyCanvas ? ",anullsink" : "[audio]")}");
        }

        args.AddRange(["-filter_complex_script", filterPath]);
        args.AddRange(["-map", "[video]"]);
        // Windowed and Spotify Canvas renders have no audio and stop after an exact frame count.
        if (window is not null) args.AddRange(["-an", "-frames:v", window.FrameCount.ToString(CultureInfo.InvariantCulture)]);
        else if (spotifyCanvas) args.AddRange(["-an", "-frames:v", canvasFrames.ToString(CultureInfo.InvariantCulture)]);
        else args.AddRange(["-map", "[audio]"]);
        // Each embedded subtitle maps the first subtitle stream of its input.
        foreach (var s in subtitleMap) args.AddRange(["-map", $"{s}:s:0"]);
        args.AddRange(ExportEncoding.Arguments(options));
        if (nvidiaVideoPipeline)
        {
            // Overwrites the value after the last "-pix_fmt" from the encoding arguments so the
            // encoder receives CUDA frames.
            args[args.LastIndexOf("-pix_fmt") + 1] = "cuda";
            args.AddRange(["-gpu", "0"]);
        }
        args.AddRange(["-color_primaries", hdr ? "bt2020" : "bt709", "-color_trc", hdr ? "smpte2084" : "bt709", "-colorspace", hdr ? "bt2020nc" : "bt709", "-color_range", "tv"]);
        args.AddRange(["-c:a", "aac", "-b:a", "192k"]);
        if (subtitleMap.Count > 0) args.AddRange(["-c:s", "mov_text", "-disposition:s", "0"]);
        // "-progress pipe:1" writes progress lines to standard output, where RunAsync reads them.
        args.AddRange(["-t", N(duration), "-movflags", "+faststart", "-progress", "pipe:1", "-nostats", output]);
        // Filters are joined with ";\n" into the script text that "-filter_complex_script" reads
        // from filterPath.
        return new(args.ToArray(), string.Join(";\n", filters), duration, options.FramesPerSecond);
    }

    /// <summary>
    /// Runs ffmpeg with the plan's arguments and reports progress from its output, a one-second
    /// heartbeat and its diagnostics. A non-zero exit throws with the last stderr text;
    /// cancellation or an exception kills the process tree.
    /// </summary>
    public static async Task RunAsync(string executable, ExportPlan plan, IProgress<ExportProgress>? progress, CancellationToken token)
    {
        using var process = new Process { StartInfo = ExportProcessArguments.Prepare(executable, plan.Arguments) };
        token.ThrowIfCancellationRequested();
        process.Start();
        var elapsed = Stopwatch.StartNew();
        var errors = new StringBuilder();
        var resources = new ExportProcessTelemetry(process);
        var total = ExportMetrics.Frames(plan.Duration, plan.FramesPerSecond);
        var progressReader = new ExportProgressReader(total, plan.Duration);
        // Report is called from the output loop, the error reader and the heartbeat at once, so
        // this lock serialises updates to latest and finalizing.
        var reportSync = new object();
        // Once finalizing is set it stays set for all later reports.
        var finalizing = false;
        var speed = new ExportSpeedTracker();
        var latest = new ExportProgress(0, total, 0, 0);
        void Report(ExportProgress? update = null)
        {
            lock (reportSync)
            {
                if (update is not null)
                {
                    finalizing |= update.Stage == ExportStage.Finalizing;
                    // The frame count never goes backwards, even when a diagnostic or late
                    // progress line reports a smaller frame.
                    latest = update with { Frame = Math.Max(latest.Frame, update.Frame) };
                }
                progress?.Report(ExportMetrics.Progress(
                    latest.Frame, latest.TotalFrames, elapsed.Elapsed.TotalSeconds, latest.FramesPerSecond) with
                    {
                        Stage = finalizing ? ExportStage.Finalizing : ExportStage.Rendering,
                        Speed = speed.Update(latest.Frame, elapsed.Elapsed.TotalSeconds, finalizing),
                        Process = resources.Read(elapsed.Elapsed.TotalSeconds)
                    });
            }
        }
        using var polling = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Re-sends the latest progress every second so elapsed time and resource readings move
        // even when ffmpeg is silent. Cancelling polling ends the loop without an error.
        async Task Heartbeat()
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            try
            {
                while (await timer.WaitForNextTickAsync(polling.Token)) Report();
            }
            catch (OperationCanceledException) when (polling.IsCancellationRequested)
            {
            }
        }
        // Reads stderr alongside stdout so neither pipe can fill up and stall ffmpeg. Only the
        // last 24,000 characters are kept for the failure message.
        async Task ReadErrors()
        {
            string? line;
            while ((line = await process.StandardError.ReadLineAsync(token)) is not null)
            {
                if (progressReader.ReadDiagnostic(line) is { } issue) Report(issue);
                errors.AppendLine(line);
                if (errors.Length > 24_000) errors.Remove(0, errors.Length - 24_000);
            }
        }
        var heartbeat = Heartbeat();
        var errorTask = ReadErrors();
        try
        {
            Report();
            string? line;
            while ((line = await process.StandardOutput.ReadLineAsync(token)) is not null)
            {
                if (progressReader.Read(line) is { } update) Report(update);
            }
            // Waiting for the error reader before checking the exit code makes sure the failure
            // message holds all of stderr.
            await process.WaitForExitAsync(token);
            await errorTask;
            if (process.ExitCode != 0)
                throw ExportRenderFailure.Create(process.ExitCode, errors.ToString(), plan);
            // A final report at 100% marks the Finalizing stage only after a clean exit.
            Report(new ExportProgress(total, total, 0, 1) { Stage = ExportStage.Finalizing });
        }
        finally
        {
            // Stops the heartbeat whether the run succeeded, failed or was cancelled.
            polling.Cancel();
            try
            {
                await heartbeat;
            }
            finally
            {
                // Reached on cancellation or error while ffmpeg is still running; the whole
                // process tree is killed and awaited without the token.
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                    await process.WaitForExitAsync(CancellationToken.None);
                }
                // The error reader may end by cancellation here, which is ignored so the original
                // exception or result stands.
                try { await errorTask; }
                catch (OperationCanceledException) { }
            }
        }
    }

    /// <summary>
    /// Builds an ffmpeg expression that is 1 while t is in [start, end) and 0 otherwise.
    /// </summary>
    internal static string Active(TimelineClip c, string t) => $"gte({t},{N(c.Start)})*lt({t},{N(c.End)})";

    /// <summary>
    /// Returns the product of the active window, one ramp per transition on this clip, and the
    /// clip's own in and out envelope when no transition covers that side. For an incoming
    /// transition from 2 to 3 s the value at T=2.5 is 0.5.
    /// </summary>
    internal static string Opacity(TimelineClip c, TimelineTrack track, IReadOnlyList<TimelineTransition> fades, string t)
    {
        var terms = new List<string> { Active(c, t) };
        foreach (var f in fades.Where(f => f.Incoming == c || f.Outgoing == c))
        {
            // Incoming transitions ramp from 0 to 1 over their span and outgoing ones from 1 to 0,
            // clamped to 0..1 and left at 1 outside the span.
            var progress = f.Incoming == c ? $"({t}-{N(f.Start)})/{N(f.Duration)}" : $"({N(f.End)}-{t})/{N(f.Duration)}";
            terms.Add($"if(between({t},{N(f.Start)},{N(f.End)}),clip({progress},0,1),1)");
        }
        if (ClipEnvelope.In(c, track) > 0 && !fades.Any(f => f.Incoming == c))
            terms.Add($"clip(({t}-{N(c.Start)})/{N(ClipEnvelope.In(c, track))},0,1)");
        if (ClipEnvelope.Out(c, track) > 0 && !fades.Any(f => f.Outgoing == c))
            terms.Add($"clip(({N(c.End)}-{t})/{N(ClipEnvelope.Out(c, track))},0,1)");
        return string.Join("*", terms.Select(f => "(" + f + ")"));
    }
}
