/*
 * Builds the ffmpeg argument list and filter graph that render one export window of the timeline
 * as 10-bit PQ BT.2020 video on a shared Vulkan device named composition, finishing with an NVIDIA
 * encode. Windows picks the cut points for the windows. Plan gives each visible placement its own
 * input, then runs it through colour tags, a frame clock, optional lighting and background
 * removal, placement, alpha and appearance. Each layer is laid over a running canvas label. Effect
 * clips are applied to a transparent sub-canvas, which is then laid over what was behind it.
 * Filter labels come from one counter and input numbers from another, so the order of the calls
 * decides the names and indexes.
 */
namespace DalraTra.Core;

using System.Globalization;
using System.Text;

internal static class GpuScenePipeline
{
    /// <summary>
    /// Uses the invariant culture and at most nine decimals, with trailing zeros dropped, so filter
    /// expressions never get a comma decimal separator; for example 1.5 gives "1.5" and 2.0 gives
    /// "2".
    /// </summary>
    static string N(double number) => number.ToString("0.#########", CultureInfo.InvariantCulture);

    /// <summary>
    /// For every clip on a video, text, graphic or effect track, passes its start, its end, the end
    /// of its fade-in and the start of its fade-out to ExportPartition.Windows, together with the
    /// timeline end, the frame rate and the section cap.
    /// </summary>
    internal static ExportWindow[] Windows(
        ProjectTimeline timeline,
        VideoExportOptions options,
        int maximumSeconds = BoundedHdrExport.MaximumSectionSeconds) => ExportPartition.Windows(
            timeline.End,
            options.FramesPerSecond,
            timeline.Tracks
                .Where(t => t.Kind is TrackKind.Video or TrackKind.Text or TrackKind.Graphic or TrackKind.Effect)
                .SelectMany(t => t.Clips.SelectMany(c =>
                    new[]
                    {
                        c.Start, c.End, c.Start + ClipEnvelope.In(c, t), c.End - ClipEnvelope.Out(c, t)
                    })),
            maximumSeconds);

    internal static ExportPlan Plan(
        ProjectTimeline timeline,
        VideoExportOptions options,
        IReadOnlyDictionary<Guid, string> titles,
        string script,
        string output,
        IReadOnlySet<Guid> positioned,
        IReadOnlyDictionary<Guid, VideoLayerRegion> regions,
        ExportWindow window)
    {
        // Rejects anything other than 10-bit HDR on an NVIDIA encoder before any argument is
        // built.
        if (options.ColorMode != ExportColorMode.Hdr || options.HdrBitDepth != 10 || !ExportEncoding.IsNvidia(options.Encoder))
        {
            throw new NotSupportedException("This GPU scene renderer requires an HDR10 NVIDIA output.");
        }
        var fps = options.FramesPerSecond;
        var origin = window.Start(fps);
        window.End(fps);
        // Every trim in the graph uses this frame count, so all streams stop on the same output
        // frame.
        var count = window.FrameCount;
        var canvas = VideoExport.FrameSize(timeline, options.AspectRatio, options.Resolution);
        var baseline = VideoExport.FrameSize(timeline, VideoAspectRatio.Auto, 1080);
        var spotify = timeline.AspectRatio == VideoAspectRatio.SpotifyCanvas;
        // Scale for appearance values. On a Spotify canvas it is the ratio of the shorter sides
        // against the 1080 baseline; otherwise it is resolution over 1080, so 2160 gives 2.
        var unit = spotify
            ? (double)Math.Min(canvas.Width, canvas.Height) / Math.Min(baseline.Width, baseline.Height)
            : options.Resolution / 1080d;
        // -n refuses to overwrite the output. The Vulkan device composition is shared by every
        // libplacebo filter and by hardware decoding.
        var arguments = new List<string>
        {
            "-hide_banner", "-loglevel", "info", "-nostdin", "-n", "-copyts", "-start_at_zero",
            "-filter_complex_threads", "4",
            "-init_hw_device", "vulkan=composition:NVIDIA",
            "-filter_hw_device", "composition"
        };
        var filters = new List<string>();
        // Input index; it must advance in step with each -i added below, because chains refer to
        // inputs by this number.
        var inputs = 0;
        var sequence = 0;
        string Label() => "scene" + sequence++;
        // Repeats the first frame lead times before the source and holds the last frame forever,
        // then cuts to exactly count frames. Timestamps are renumbered as frame indexes at 1/fps,
        // so a source with lead 12 first appears on output frame 12.
        string FrameClock(int lead = 0) => "tpad=start_mode=clone:start=" + lead + ":stop_mode=clone:stop=-1,trim=end_frame=" + count + ",settb=1/" + fps + ",setpts=N";
        // Half-open overlap test in frame numbers: the interval counts only if it starts before
        // the window's last frame ends and stops after the window's first frame.
        bool Active(double start, double stop) => ExportPartition.At(start, fps) < window.StartFrame + count &&
            ExportPartition.At(stop, fps) > window.StartFrame;
        // Makes a 2x2 black colour source, fully transparent when requested, tags it as full-range
        // PQ BT.2020 RGBA, and upscales it with nearest sampling to the canvas size on the GPU for
        // count frames.
        string BuildCanvas(bool transparent)
        {
            var label = Label();
            filters.Add("color=c=black" + (transparent ? "@0" : "") + ":s=2x2:r=" + fps + ",format=rgba," +
                "format=rgba64le,setparams=color_primaries=bt2020:color_trc=smpte2084:" +
                "colorspace=gbr:range=full,trim=end_frame=" + count + "," +
                "libplacebo=w=" + canvas.Width + ":h=" + canvas.Height + ":" +
                "upscaler=nearest:downscaler=nearest:format=rgba64le:colorspace=gbr:" +
                "color_primaries=bt2020:color_trc=smpte2084:range=pc:alpha_mode=straight:" +
                "peak_detect=0:tonemapping=clip:gamut_mode=clip:contrast_recovery=0:" +
                "apply_filmgrain=0:apply_dolbyvision=0:deband=0:dithering=none:disable_linear=1,format=vulkan,setsar=1" +
                "[" + label + "]");
            return label;
        }
        // Blends over onto under with libplacebo. Results that are not opaque are unpremultiplied,
        // so a transparent sub-canvas keeps straight alpha for later effects.
        string Composite(string under, string over, bool opaque = true)
        {
            var label = Label();
            filters.Add("[" + under + "][" + over + "]libplacebo=inputs=2:format=rgba64le:colorspace=gbr:" +
                "color_primaries=bt2020:color_trc=smpte2084:range=pc:alpha_mode=straight:" +
                "peak_detect=0:tonemapping=clip:gamut_mode=clip:contrast_recovery=0:apply_filmgrain=0:apply_dolbyvision=0:deband=0:dithering=none:disable_linear=1:disable_fbos=1,format=vulkan" +
                (opaque ? "" : GpuHdrFilters.Unpremultiply) + ",setsar=1" +
                "[" + label + "]");
            return label;
        }
        // Filter time T starts at zero at the window origin, so every timeline time is shifted by
        // origin.
        string T(double value) => N(value - origin);
        // Multiplies gates and ramps. The 1e-7 nudge keeps exact frame boundaries inside the gate.
        // For a transition, an incoming clip ramps up from the fade start and an outgoing clip
        // ramps down to the fade end; a 2 s fade from 10 to 12 gives 0.5 at T=11. The clip's own
        // in and out envelopes apply only on a side with no transition.
        string Envelope(TimelineClip c, TimelineTrack track, IReadOnlyList<TimelineTransition> fades)
        {
            var factors = new List<string> { "gte(T+0.0000001," + T(c.Start) + ")*lt(T+0.0000001," + T(c.End) + ")" };
            foreach (var fade in fades.Where(f => f.Incoming == c || f.Outgoing == c))
            {
                factors.Add("if(between(T," + T(fade.Start) + "," + T(fade.End) + ")," +
                    "clip(" + (fade.Incoming == c
                        ? "(T-(" + T(fade.Start) + "))"
                        : "((" + T(fade.End) + ")-T)") + "/" + N(fade.Duration) + ",0,1),1)");
            }
            if (ClipEnvelope.In(c, track) > 0 && !fades.Any(f => f.Incoming == c))
            {
                factors.Add("clip((T-(" + T(c.Start) + "))/" + N(ClipEnvelope.In(c, track)) + ",0,1)");
            }
            if (ClipEnvelope.Out(c, track) > 0 && !fades.Any(f => f.Outgoing == c))
            {
                factors.Add("clip(((" + T(c.End) + ")-T)/" + N(ClipEnvelope.Out(c, track)) + ",0,1)");
            }
            return string.Join('*', factors.Select(f => "(" + f + ")"));
        }
        // cue always names the latest composite and starts as an opaque black canvas.
        var cue = BuildCanvas(false);

        IReadOnlyDictionary<Guid, VisualPlacement[]> placements = MetadataSwap.Placements(timeline);
        // Video tracks are listed first, then text and graphic tracks, so titles and graphics are
        // laid over all video.
        foreach (var track in timeline.Tracks.Where(t => t.Kind == TrackKind.Video)
            .Concat(timeline.Tracks.Where(t => t.Kind is TrackKind.Text or TrackKind.Graphic)))
        {
            // Without metadata-swap placements, each clip becomes one placement covering its own
            // span, in start order.
            var layouts = placements.GetValueOrDefault(track.Id) ??
                [.. track.Clips.OrderBy(c => c.Start).Select(c => new VisualPlacement(c, c, [new(c.Start, c.End)]))];
            // A track with no placement in the window is skipped, along with its effects.
            var frames = layouts.Where(p => p.Intervals.Any(r => Active(r.Start, r.End))).ToArray();
            if (frames.Length == 0)
            {
                continue;
            }

            // Effect clips on this track that are active in the window, other than metadata-swap
            // effects; KeepActive keeps an effect running until the timeline end.
            var background = timeline.EffectTracks(track)
                .SelectMany(t => t.Clips.OrderBy(c => c.Start))
                .Where(c => c.Appearance is not { Effect.Kind: EffectKind.MetadataSwap } &&
                    Active(c.Start, c.Appearance?.Effect?.KeepActive == true ? timeline.End : c.End))
                .ToArray();
            // behind keeps the composite so far; with effects, this track's layers are built on a
            // fresh transparent canvas and later laid over behind.
            var behind = cue;
            if (background.Length > 0)
            {
                cue = BuildCanvas(true);
            }
            var fades = timeline.Transitions(track);
            // Collects layout clips in the order met, including those outside the window, for the
            // overlap normalisation below.
            var folded = new List<TimelineClip>();
            foreach (var layout in layouts)
            {
                var layoutClip = layout.Layout;
                if (!folded.Contains(layoutClip))
                {
                    folded.Add(layoutClip);
                }
                if (!frames.Contains(layout))
                {
                    continue;
                }

                var clip = layout.Content;
                var generated = clip.Source.Kind is MediaKind.Title or MediaKind.Graphic;
                var path = generated ? titles[clip.Id] : clip.Source.FilePath;
                // Reversed, offline or missing sources throw IOException.
                if (clip.IsReversed || clip.Source.IsOffline || !File.Exists(path))
                {
                    throw new IOException("Prepared scene source unavailable: " + path);
                }
                // A generated PNG or an image asset is looped at the output rate instead of
                // seeked.
                var stillInput = generated
                    ? Path.GetExtension(path).Equals(".png", StringComparison.OrdinalIgnoreCase)
                    : clip.Source.Kind == MediaKind.Image;
                var clock = ExportSourceClock.For(clip, fps, window, stillInput, generated);
                // Frames from the window start to the clip's first frame; the checked cast throws
                // OverflowException if this does not fit in an int.
                var leadFrames = checked((int)(clock.First - window.StartFrame));
                // Hardware decoding is used only for H.264, HEVC or AV1 video at least 144 pixels
                // on each side.
                if (!generated && clip.Source.Kind == MediaKind.Video && clip.Source.Width is >= 144 &&
                    clip.Source.Height is >= 144 &&
                    clip.Source.VideoCodec is "h264" or "hevc" or "av1")
                {
                    arguments.AddRange(["-hwaccel", "vulkan", "-hwaccel_device", "composition",
                        "-hwaccel_output_format", "vulkan"]);
                }
                if (stillInput)
                {
                    arguments.AddRange(["-loop", "1", "-framerate", fps.ToString(CultureInfo.InvariantCulture)]);
                }
                else
                {
                    arguments.AddRange(["-ss", N(clock.Seek)]);
                }
                // -t limits how much of the source is read to the span the clock needs.
                arguments.AddRange(["-threads", "2", "-t", N(clock.Take), "-i", path]);
                var appearance = layoutClip.Appearance;
                if (generated && positioned.Contains(clip.Id) && appearance is not null)
                {
                    // Positioning transform metadata owns this layer's intrinsic placement.
                    appearance = appearance with
                    {
                        X = 0, Y = 0, ScaleX = 1, ScaleY = 1, Rotation = 0,
                        CropLeft = 0, CropRight = 0, CropTop = 0, CropBottom = 0
                    };
                }
                // On Spotify canvases the offsets are scaled per axis here, so Base is later given
                // a unit of 1.
                if (spotify && appearance is not null)
                {
                    appearance = appearance with
                    {
                        X = appearance.X * canvas.Width / baseline.Width,
                        Y = appearance.Y * canvas.Height / baseline.Height
                    };
                }
                // inputs++ matches the -i just added, so the chain reads its own stream.
                var chain = "[" + inputs++ + ":v]" + clock.Filter + ",setpts=PTS-STARTPTS," +
                    InputTags(clip.Source, generated) + "," + FrameClock(leadFrames);
                // Local light decodes the source at its own white level and applies per-pixel
                // channel expressions at source time T+(origin−start).
                if (clip.Appearance?.LocalLight is { } light)
                {
                    var white = GeneratedHdr.White(timeline, clip);
                    var decode = GpuHdrFilters.SourceOutput(white, "1", fps);
                    chain += ",libplacebo=format=rgba64le:colorspace=gbr:color_primaries=bt2020:" +
                        "color_trc=smpte2084:range=pc:alpha_mode=straight:" +
                        "peak_detect=0:tonemapping=clip:gamut_mode=clip:contrast_recovery=0:" +
                        "apply_filmgrain=0:apply_dolbyvision=0:deband=0:dithering=none:disable_linear=1" +
                        decode +
                        ",format=vulkan" + GpuHdrFilters.Pixels(
                            light.Channels(white, LocalHdrLight.SourceExpression(clip, "T+" + N(origin - clip.Start))),
                            0, fps);
                }
                // Removal runs here on straight alpha, and is cleared from the appearance copy so
                // Base does not apply it again.
                if (appearance?.BackgroundRemoval is { } removal)
                {
                    chain += ",libplacebo=format=rgba64le:colorspace=gbr:color_primaries=bt2020:color_trc=smpte2084:" +
                        "range=pc:alpha_mode=straight:peak_detect=0:tonemapping=clip:gamut_mode=clip:" +
                        "contrast_recovery=0:apply_filmgrain=0:apply_dolbyvision=0:deband=0:dithering=none:" +
                        "disable_linear=1" + GpuHdrFilters.StraightOutput + ",format=vulkan" +
                        GpuHdrFilters.Geq(BackgroundRemoval.Filter(removal, true), origin, fps);
                    appearance = appearance with { BackgroundRemoval = null };
                }
                var fit = "fit_mode=contain";
                // A region replaces contain-fit with an explicit rectangle, checked against the
                // canvas. It is allowed only for generated clips with native positioning.
                if (regions.TryGetValue(clip.Id, out var region))
                {
                    if (!generated || !positioned.Contains(clip.Id))
                    {
                        throw new InvalidDataException("Prepared layer region requires native positioning.");
                    }
                    region.Validate(canvas);
                    fit = "pos_x=" + region.X + ":pos_y=" + region.Y + ":" +
                        "pos_w=" + region.Width + ":pos_h=" + region.Height;
                }
                var ownAlpha = Envelope(layoutClip, track, fades);
                // Where two clip gates overlap, alpha is divided by the sum of the envelopes of
                // the clips folded so far. For two clips at 0.5, the first draws at 0.5/0.5=1 and
                // the second at 0.5/1=0.5, which gives an even mix. The max avoids division by
                // zero.
                if (track.Kind == TrackKind.Video && fades.Count > 0)
                {
                    var canonicalEnvelopes = string.Join('+', track.Clips.OrderBy(c => c.Start).Select(c => "gte(T+0.0000001," +
                        T(c.Start) + ")*lt(T+0.0000001," + T(c.End) + ")"));
                    var folding = string.Join('+', folded.Select(c => "(" + Envelope(c, track, fades) + ")"));
                    ownAlpha = "if(gt(" + canonicalEnvelopes + ",1),(" + ownAlpha + ")/max(0.000001," + folding + ")," + ownAlpha + ")";
                }
                // A placement shows only during its own intervals, summed as gates.
                var visibility = string.Join('+', layout.Intervals.Select(r =>
                    "gte(T+0.0000001," + T(r.Start) + ")*lt(T+0.0000001," + T(r.End) + ")"));
                // Scales to the canvas and sets the output white level. It uses 203 once local
                // light has run; otherwise it uses the clip's white expression at source time,
                // including SourceOffset. Alpha is the envelope times the visibility.
                chain += ",libplacebo=w=" + canvas.Width + ":h=" + canvas.Height + ":" + fit + ":" +
                    "format=rgba64le:colorspace=gbr:color_primaries=bt2020:color_trc=smpte2084:range=pc:alpha_mode=straight:" +
                    "peak_detect=0:tonemapping=clip:gamut_mode=clip:contrast_recovery=0:apply_filmgrain=0:apply_dolbyvision=0:deband=0:dithering=none:disable_linear=1" +
                    ExportScaling.Vulkan(options) +
                    GpuHdrFilters.SourceOutput(
                        clip.Appearance?.LocalLight is not null ? "203" : GeneratedHdr.WhiteExpression(timeline, clip, "T+" + N(origin - clip.Start + clip.SourceOffset)),
                        "(" + ownAlpha + ")*(" + visibility + ")", fps) +
                    ",format=vulkan,setsar=1";
                chain += GpuHdrFilters.Base(appearance, spotify ? 1 : unit, origin, fps);
                var layer = Label();
                filters.Add(chain + "[" + layer + "]");
                // The result is opaque unless it is on the transparent effect sub-canvas.
                cue = Composite(cue, layer, background.Length == 0);
            }
            if (background.Length > 0)
            {
                var foreground = Label();
                // null passes the sub-canvas through each effect in start order, then the result
                // is laid over behind.
                filters.Add("[" + cue + "]null" + string.Concat(background.Select(c => GpuHdrFilters.Effect(c, unit, canvas, origin, fps))) + "[" + foreground + "]");
                cue = Composite(behind, foreground, true);
            }
        }
        // Converts to limited-range P010 in the BT.2020 non-constant matrix and downloads it. It
        // then trims to count again and renumbers timestamps before tagging the output as [video].
        filters.Add("[" + cue + "]" +
            "libplacebo=format=p010le:colorspace=bt2020nc:color_primaries=bt2020:color_trc=smpte2084:" +
            "range=tv:peak_detect=0:tonemapping=clip:gamut_mode=clip:" +
            "contrast_recovery=0:apply_filmgrain=0:apply_dolbyvision=0:deband=0:dithering=none" +
            ",format=vulkan,hwdownload,format=p010le,trim=end_frame=" + count + "," +
            "settb=1/" + fps + ",setpts=N," + ExportColor.FinalHdrTags(options) + "[video]");
        // ffmpeg reads the graph from the file at script; the graph text is returned as the plan's
        // second value.
        arguments.AddRange(["-filter_complex_script", script, "-map", "[video]"]);
        arguments.AddRange(ExportEncoding.Arguments(options));
        // Overrides the pixel format chosen by ExportEncoding.Arguments with p010le, which matches
        // the downloaded frames.
        arguments[arguments.LastIndexOf("-pix_fmt") + 1] = "p010le";
        arguments.AddRange([
            "-gpu", "0", "-color_primaries", "bt2020", "-color_trc", "smpte2084",
            "-colorspace", "bt2020nc", "-color_range", "tv",
            "-an", "-frames:v", count.ToString(CultureInfo.InvariantCulture),
            "-progress", "pipe:1", "-nostats", output
        ]);
        // Duration is count over fps; for example, 240 frames at 24 gives 10 s.
        return new(arguments.ToArray(), string.Join(";\n", filters), (double)count / fps, fps);
    }

    /// <summary>
    /// Builds colour tags for a source. Prepared sources are full-range RGB with the sRGB transfer.
    /// Unknown transfers fall back to sRGB for RGB and to bt709 otherwise, and unknown matrices
    /// fall back to bt709. Range is full for RGB or pc/jpeg.
    /// </summary>
    static string InputTags(MediaAsset source, bool prepared)
    {
        var color = prepared ? null : source.Color;
        var rgb = prepared || source.Kind == MediaKind.Image ||
            color?.Matrix is "gbr" or "rgb" || (color?.PixelFormat?.StartsWith("gbr", StringComparison.Ordinal) ?? false);
        var transfer = color?.Transfer switch
        {
            "smpte2084" => "smpte2084",
            "arib-std-b67" => "arib-std-b67",
            "iec61966-2-1" => "iec61966-2-1",
            _ => rgb ? "iec61966-2-1" : "bt709"
        };
        var matrix = rgb ? "gbr" : color?.Matrix switch
        {
            "bt2020nc" => "bt2020nc",
            "bt2020c" => "bt2020c",
            "smpte170m" => "smpte170m",
            "bt470bg" => "bt470bg",
            _ => "bt709"
        };
        var range = rgb || color?.Range is "pc" or "jpeg" ? "full" : "limited";
        return "setparams=color_primaries=" + ExportColor.SourcePrimaries(color) +
            ":color_trc=" + transfer + ":colorspace=" + matrix +
            ":range=" + range + ":alpha_mode=straight";
    }
}
