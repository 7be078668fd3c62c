/*
 * Builds the ffmpeg argument list and filter graph for an HDR10 export on an NVIDIA encoder.
 * `Unsupported` decides whether a timeline, or the window around selected scenes, fits this path.
 * `Sections` cuts the timeline into scenes wherever a video clip starts or ends. `Plan` then gives
 * each layer of each scene its own input and filter chain, so every scene yields one CUDA p010le
 * stream, and concatenates them. Audio is mixed over a silence track, and subtitle inputs are
 * placed after all media inputs. Input indices are assigned by a running counter, so each filter's
 * `[n:v]` label depends on `-i` arguments being appended in exactly the same order.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace DalraTra.Core;

// HDR10 NVIDIA export that decodes, places and encodes plain video scenes on the GPU where their layout allows.
internal static class HybridHdrPipeline
{
    // Returns why the timeline needs another exporter, or null when this pipeline can encode it.
    internal static string? Unsupported(ProjectTimeline timeline, VideoExportOptions options,
        ExportWindow? window = null)
    {
        // True when no window is given, or when the span converted to frames intersects the
        // window's half-open frame range. Example: a window starting at 100 with 50 frames covers
        // 100–149, and a span at frames 140–200 overlaps it because 140 < 150 and 200 > 100.
        bool Overlap(double start, double end) => window is null ||
            ExportPartition.At(start, options.FramesPerSecond) < window.StartFrame + window.FrameCount &&
            ExportPartition.At(end, options.FramesPerSecond) > window.StartFrame;
        // Capture settings are checked first, so no other reason is reported for a non-HDR10 or
        // non-NVIDIA export.
        if (options.ColorMode != ExportColorMode.Hdr || options.HdrBitDepth != 10 ||
            !ExportEncoding.IsNvidia(options.Encoder)) return "Not an HDR10 NVIDIA capture export.";
        foreach (TimelineTrack track in timeline.Tracks.Where(t =>
            t.Kind is TrackKind.Video or TrackKind.Text or TrackKind.Graphic))
        {
            // Tracks with nothing inside the window are skipped, so effects or transitions
            // elsewhere on them do not disqualify the export.
            if (!track.Clips.Any(c => Overlap(c.Start, c.End))) continue;
            // An effect kept active is treated as lasting to the timeline end, so one that starts
            // before the window still blocks it.
            if (timeline.EffectTracks(track).SelectMany(t => t.Clips).Any(c => Overlap(c.Start,
                    c.Appearance?.Effect?.KeepActive == true ? timeline.End : c.End)) ||
                timeline.Transitions(track).Any(t => Overlap(t.Start, t.End)))
                return "Effects or crossfades require the scene compositor.";
            foreach (TimelineClip clip in track.Clips.Where(c => Overlap(c.Start, c.End)))
            {
                // The `is not >= 144` tests also reject a missing width or height. A fade only
                // disqualifies the clip when its faded stretch itself falls inside the window.
                if (clip.AudioOnly || clip.Source.Kind != MediaKind.Video || clip.Source.IsOffline ||
                    clip.IsReversed || clip.Source.Width is not >= 144 || clip.Source.Height is not >= 144 ||
                    clip.Source.VideoCodec is not ("h264" or "hevc" or "av1") ||
                    ClipEnvelope.In(clip, track) > 0 && Overlap(clip.Start, clip.Start + ClipEnvelope.In(clip, track)) ||
                    ClipEnvelope.Out(clip, track) > 0 && Overlap(clip.End - ClipEnvelope.Out(clip, track), clip.End))
                    return "Unsupported source or fade.";
                // HDR sources must be HEVC or AV1 and match the NVIDIA HDR colour rules, while SDR
                // sources are checked against the SDR pipeline.
                if (clip.Source.Color?.IsHdr == true ? !(clip.Source.VideoCodec is "hevc" or "av1") ||
                    !NvidiaHdrPipeline.SupportedColor(clip.Source.Color) :
                    !NvidiaVideoPipeline.SupportedColor(clip.Source.Color)) return "Unsupported colour format.";
                // KeepInsideFrame and Playback are reset before comparing, so differences in those
                // two fields alone still count as the default appearance.
                if (clip.Appearance is { } modified && modified with { KeepInsideFrame = false, Playback = null } != AppearanceRules.Default)
                    return "Modified appearance requires the reference compositor.";
            }
        }
        // No rule matched, so this pipeline can encode the timeline or window.
        return null;
    }

    // True when the source has the canvas aspect ratio and so fills the whole frame.
    internal static bool FullFrame(TimelineClip c, VideoFrameSize canvas) => (
        long)c.Source.Width!.Value * canvas.Height == (long)c.Source.Height!.Value * canvas.Width;

    // Splits the timeline at every video clip edge into scenes with the same layering.
    internal static Section[] Sections(ProjectTimeline timeline, VideoExportOptions options)
    {
        int fps = options.FramesPerSecond;
        VideoFrameSize canvas = VideoExport.FrameSize(timeline, options.AspectRatio, options.Resolution);
        // Only video tracks form layers. Array order (track order, then start time) is the
        // stacking order, and later entries are composited on top.
        TimelineClip[] clips = timeline.Tracks.Where(t => t.Kind == TrackKind.Video)
            .SelectMany(t => t.Clips.OrderBy(c => c.Start)).ToArray();
        // At least one frame, so an empty timeline still yields a single black scene.
        long total = Math.Max(1, Frame(timeline.End));
        long Frame(double t) => ExportPartition.At(t, fps);
        // Boundaries are frame 0, every clip edge and the end. Example: clips at frames 0–48 and
        // 24–96 give 0, 24, 48, 96, and thus scenes with one, two and one layers.
        long[] times = [0, ..clips.SelectMany(c => new[] { Frame(c.Start), Frame(c.End) }), total];
        // Edges past the end are dropped and duplicates removed, so no scene has zero length.
        times = times.Where(t => t <= total).Distinct().Order().ToArray();
        // Adjacent scenes with the same layers are merged so the same scene is not encoded twice.
        var sections = new List<Section>();
        for (int i = 0; i < times.Length - 1; i++)
        {
            long start = times[i], end = times[i + 1];
            // Because every clip edge is a boundary, a clip covering a scene's first frame covers
            // the whole scene.
            TimelineClip[] layers = clips.Where(c => Frame(c.Start) <= start && Frame(c.End) > start).ToArray();
            // The last full-frame clip is the topmost opaque one. A result of 0 or -1 leaves every
            // layer in place.
            int first = Array.FindLastIndex(layers, c => FullFrame(c, canvas));
            if (first > 0) layers = layers[first..]; // layers below a full-frame clip cannot be seen
            // Scenes are merged only when they touch and hold the same clips in the same order.
            if (sections.LastOrDefault() is { } previous && previous.End == start &&
                previous.Layers.SequenceEqual(layers)) sections[^1] = previous with { End = end };
            else sections.Add(new Section(start, end, layers));
        }
        return sections.ToArray();
    }

    /// <summary>One scene with identical video layering; start inclusive, end exclusive, in project frames.</summary>
    internal sealed record Section(long Start, long End, TimelineClip[] Layers);

    /// <summary>
    /// Throws NotSupportedException when `Unsupported` rejects the timeline. When scenes are
    /// selected, only those scenes are encoded, and videoOnly drops audio, subtitles and faststart.
    /// </summary>
    internal static ExportPlan Plan(ProjectTimeline timeline, VideoExportOptions options, IReadOnlyList<string> subtitles,
        string script, string output, Section[]? selected = null, bool videoOnly = false)
    {
        // Invariant culture with up to nine decimals keeps a '.' separator in seek and duration
        // values on every locale.
        static string N(double value) => value.ToString("0.#########", CultureInfo.InvariantCulture);
        // The window runs from the first selected start to the last selected end, so frames
        // between selected scenes are checked too.
        ExportWindow? window = selected is { Length: > 0 } ? new ExportWindow(selected[0].Start, selected[^1].End - selected[0].Start) : null;
        string? unsupported = Unsupported(timeline, options, window);
        if (unsupported is not null) throw new NotSupportedException(unsupported);
        VideoFrameSize canvas = VideoExport.FrameSize(timeline, options.AspectRatio, options.Resolution);
        int fps = options.FramesPerSecond, inputIndex = 0;
        // `-n` stops ffmpeg from overwriting an existing output. The CUDA device named "studio" is
        // the one the hwaccel and hwupload steps below refer to.
        List<string> arguments = ["-hide_banner", "-loglevel", "info", "-nostdin", "-n", "-copyts", "-start_at_zero",
            "-filter_complex_threads", "4",
            "-init_hw_device", "cuda=studio:0", "-filter_hw_device", "studio"];
        // The audio list starts with the silence label, so amix always has a base input that lasts
        // the whole timeline.
        List<string> filters = [], labels = [], audio = ["[silence]"];
        Section[] sections = selected ?? Sections(timeline, options);
        // tpad clones the last frame without limit and trim then keeps exactly `count` frames, so
        // a short source still fills its scene. setpts renumbers frames from zero.
        string Trim(long count) => $"tpad=stop_mode=clone:stop=-{'1'}," +
            $"trim=end_frame={count},settb=1/{fps},setpts=N";
        // Each placement is computed at scale 1. Example: a 1440-wide source on a 1920 canvas
        // leaves 480, which is divisible by 4, so it stays aligned.
        bool FrameLocked(TimelineClip c)
        {
            NvidiaVideoPlacement p = NvidiaVideoPlacement.For(c.Source, null, canvas, 1);
            // Offsets on a 4-pixel grid keep 4:2:0 chroma aligned when padding and overlaying.
            return (canvas.Width - p.Width) % 4 == 0 && (canvas.Height - p.Height) % 4 == 0;
        }
        // Each scene ends in one `[sectionN]` label, and the labels are concatenated in this order
        // at the end.
        for (int sectionIndex = 0; sectionIndex < sections.Length; sectionIndex++)
        {
            Section section = sections[sectionIndex];
            long count = section.End - section.Start;
            string prefix = "section" + sectionIndex;
            labels.Add("[" + prefix + "]");
            // One black frame is uploaded and then cloned by Trim to the scene length.
            if (section.Layers.Length == 0)
            {
                filters.Add($"color=black:s={canvas.Width}x{canvas.Height}:r={fps}," +
                    $"format=p010le,trim=end_frame=1,hwupload,{Trim(count)}[{prefix}]");
                continue;
            }
            // Single full-frame scenes stay on the GPU; frame-aligned stacks are scaled on the GPU and overlaid
            // as 10-bit 4:2:0. Other stacked media use GBRAP16 alpha exactly as the reference compositor.
            bool directCuda = section.Layers.Length == 1 && FullFrame(section.Layers[0], canvas);
            // Every layer must be grid-aligned for the GPU-scaled stack. directCuda is tested
            // first in the branches below, so it wins when both hold.
            bool alignedCuda = section.Layers.All(FrameLocked);
            string? composite = null;
            for (int layerIndex = 0; layerIndex < section.Layers.Length; layerIndex++)
            {
                TimelineClip layer = section.Layers[layerIndex];
                string layerLabel = prefix + "layer" + layerIndex;
                // Each layer takes its own input, even when the same file appears in another
                // scene.
                int input = inputIndex++;
                if (!File.Exists(layer.Source.FilePath))
                    throw new IOException("Source missing: " + layer.Source.FilePath);
                // The clock maps this scene's frame window onto the source and supplies the seek,
                // duration and filter used below.
                ExportSourceClock clock = ExportSourceClock.For(layer, fps,
                    new ExportWindow(section.Start, count), false, false);
                bool hdr = layer.Source.Color?.IsHdr == true;
                // Only HDR sources are decoded straight to CUDA frames. SDR sources must first
                // pass through the CPU conversion to PQ below.
                if ((directCuda || alignedCuda) && hdr) arguments.AddRange(["-hwaccel", "cuda", "-hwaccel_device",
                    "studio", "-hwaccel_output_format", "cuda"]);
                // Placed before `-i`, the seek and duration act as input options for this source
                // only.
                arguments.AddRange(["-ss", N(clock.Seek), "-threads", "2", "-t", N(clock.Take),
                    "-i", layer.Source.FilePath]);
                // Rebasing to zero makes each scene start at time 0 even though `-copyts` keeps
                // source timestamps.
                string chain = $"[{input}:v]{clock.Filter},setpts=PTS-STARTPTS";
                if (directCuda || alignedCuda)
                {
                    NvidiaVideoPlacement p = NvidiaVideoPlacement.For(layer.Source,
                        null, canvas, 1);
                    // SDR layers are converted on the CPU to BT.2020 PQ limited-range p010le and
                    // then uploaded.
                    if (!hdr) chain += "," + GeneratedHdr.Hdr(timeline, layer) +
                        "zscale=pin=bt2020:tin=smpte2084:min=gbr:rin=full:p=bt2020:" +
                        "t=smpte2084:m=bt2020nc:r=limited,format=p010le,hwupload";
                    chain += $",scale_cuda=w={p.Width}:h={p.Height}:format=p010le" +
                        ExportScaling.Cuda(options) + ":passthrough=0,setsar=1";
                    // A single full-frame layer is already the finished scene and skips
                    // compositing.
                    if (directCuda) filters.Add(chain + $",{Trim(count)}[{prefix}]");
                    else
                    {
                        // Aligned stacks are downloaded and overlaid on the CPU as 10-bit 4:2:0.
                        filters.Add($"{chain},hwdownload,format=p010le,format=yuv420p10le,{Trim(count)}[{layerLabel}]");
                        if (composite is null)
                        {
                            composite = layerLabel;
                            // A first layer smaller than the canvas is padded with black at its
                            // placement offset to form the base.
                            if (p.Width != canvas.Width || p.Height != canvas.Height)
                            {
                                composite = prefix + "base";
                                filters.Add($"[{layerLabel}]pad={canvas.Width}:{canvas.Height}:{p.X}:{p.Y}:color=black[{composite}]");
                            }
                        }
                        else
                        {
                            string mixed = prefix + "mix" + layerIndex;
                            // eof_action=repeat keeps a layer's last frame if its stream ends
                            // before the base does.
                            filters.Add($"[{composite}][{layerLabel}]overlay=x={p.X}:y={p.Y}:" +
                                $"format=yuv420p10:eof_action=repeat:repeatlast=1[{mixed}]");
                            composite = mixed;
                        }
                    }
                    continue;
                }
                // On the general path, each layer is fitted inside the canvas with its aspect
                // kept. It is centred on transparent padding and carried as 16-bit GBR with alpha
                // for blending.
                filters.Add(chain + "," + GeneratedHdr.Hdr(timeline, layer) +
                    $"scale={canvas.Width}:{canvas.Height}:force_original_aspect_ratio=decrease:" +
                    $"force_divisible_by=2{ExportScaling.Cpu(options)}:" +
                    $"in_range=full:out_range=full,pad={canvas.Width}:{canvas.Height}:(ow-iw)/2:(oh-ih)/2" +
                    ":color=black@0,setsar=1,format=gbrap16le," +
                    Trim(count) + $"[{layerLabel}]");
                if (composite is null) composite = layerLabel;
                else
                {
                    string mixed = prefix + "mix" + layerIndex;
                    // Each further layer is blended over the running composite under a new label,
                    // which becomes the next composite.
                    HdrComposition.Append(filters, composite, layerLabel, mixed, 0, "1", 0);
                    composite = mixed;
                }
            }
            // Composited scenes are cut to length, converted to limited-range p010le and uploaded,
            // so every scene label is a CUDA stream for the concat.
            if (!directCuda) filters.Add($"[{composite}]trim=end_frame={count}," +
                (alignedCuda ? "format=p010le" :
                    "zscale=pin=bt2020:tin=smpte2084:min=gbr:rin=full:p=bt2020:t=smpte2084:m=bt2020nc:r=limited,format=p010le") +
                $",hwupload,settb=1/{fps},setpts=N[{prefix}]");
        }
        // Silence spans the full timeline so the mix keeps that length even where no clip plays.
        if (!videoOnly) filters.Add("anullsrc=r=48000:cl=stereo,atrim=duration=" + N(timeline.End) + "[silence]");
        foreach (TimelineTrack track in timeline.Tracks.Where(t => t.Kind == TrackKind.Audio && !t.IsMuted && !videoOnly))
            foreach (TimelineClip clip in track.Clips)
            {
                int input = inputIndex++;
                string label = "audio" + input;
                // The source duration read is the clip length times its playback rate. Example: a
                // 10 s clip at 1.5× reads 15 s of source.
                arguments.AddRange(["-ss", N(clip.SourceOffset), "-threads", "2",
                    "-t", N(clip.Duration * clip.PlaybackRate), "-i", clip.Source.FilePath]);
                filters.Add(AudioMix.ClipFilter(clip, track, timeline.Transitions(track), input, label));
                audio.Add("[" + label + "]");
            }
        // With selected scenes this counts only their frames, not the whole timeline.
        long totalFrames = sections.Sum(s => s.End - s.Start);
        // A single scene passes through `null`, while several are concatenated. The final
        // scale_cuda keeps frames in p010le on the GPU before the HDR tags are set.
        filters.Add(string.Join("", labels) + (labels.Count == 1 ? "null" : $"concat=n={labels.Count}:v=1:a=0") +
            $",settb=1/{fps},setpts=N,scale_cuda=format=p010le:passthrough=0,{ExportColor.FinalHdrTags(options)}[video]");
        if (!videoOnly) filters.Add(string.Join("", audio) +
            $"amix=inputs={audio.Count}:normalize=0:duration=longest,alimiter=limit=0.98:latency=1,atrim=duration={N(timeline.End)}[audio]");
        // Subtitle inputs follow all video and audio inputs, so their indices start at the
        // counter's current value.
        int firstSubtitle = inputIndex;
        int subtitleCount = !videoOnly && options.EmbedSubtitles ? subtitles.Count : 0;
        foreach (string path in subtitles.Take(subtitleCount)) arguments.AddRange(["-i", path]);
        arguments.AddRange(["-filter_complex_script", script, "-map", "[video]"]);
        if (!videoOnly) arguments.AddRange(["-map", "[audio]"]);
        // Only the first subtitle stream of each subtitle input is mapped.
        for (int i = 0; i < subtitleCount; i++) arguments.AddRange(["-map", $"{firstSubtitle + i}:s:0"]);
        arguments.AddRange(ExportEncoding.Arguments(options));
        // The pixel format given by ExportEncoding is replaced at its last occurrence.
        arguments[arguments.LastIndexOf("-pix_fmt") + 1] = "cuda"; // frames reach the encoder as CUDA surfaces
        arguments.AddRange(["-gpu", "0", "-color_primaries", "bt2020", "-color_trc", "smpte2084",
            "-colorspace", "bt2020nc", "-color_range", "tv"]);
        if (!videoOnly) arguments.AddRange(["-c:a", "aac", "-b:a", "192k"]);
        else arguments.AddRange(["-an"]);
        if (subtitleCount > 0) arguments.AddRange(["-c:s", "mov_text", "-disposition:s", "0"]);
        // Both the duration and the frame count cap the output at the scenes' total frames.
        arguments.AddRange(["-t", N(totalFrames / (double)fps), "-frames:v",
            totalFrames.ToString(CultureInfo.InvariantCulture)]);
        if (!videoOnly) arguments.AddRange(["-movflags", "+faststart"]);
        arguments.AddRange(["-progress", "pipe:1", "-nostats", output]);
        // The reported duration is the selected frames' length for video-only runs, and the
        // timeline length otherwise.
        return new ExportPlan(arguments.ToArray(), string.Join(";\n", filters),
            videoOnly ? totalFrames / (double)fps : timeline.End, fps);
    }
}
