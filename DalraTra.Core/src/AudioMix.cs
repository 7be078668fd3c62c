/*
 * Builds the ffmpeg arguments and filter graph that render the timeline's audio mix, plus records
 * used for audio-driven light curves. Plan validates the range, walks the audible clips of unmuted
 * tracks that overlap it, adds one seeked input per clip and uses ClipFilter to build that clip's
 * chain. Each chain normalizes the format, pads and trims to the clip length, applies a gain
 * expression and delays the audio to the clip's timeline start. The chains and a silent bed are
 * mixed, limited and cut to the requested range.
 */
using System.Globalization;

namespace DalraTra.Core;

public static class AudioMix
{
    /// <summary>
    /// Invariant culture with at most nine decimals and no trailing zeros, so 2.0 becomes "2" and
    /// 1.5 stays "1.5".
    /// </summary>
    private static string N(double v) => v.ToString("0.#########", CultureInfo.InvariantCulture);

    public static string ClipFilter(TimelineClip clip, TimelineTrack track, IReadOnlyList<TimelineTransition> fades, int input, string output)
    {
        // After asetpts the filter time t starts at 0, so adding Start turns it into timeline
        // seconds: with Start 3, t=0.5 gives 3.5.
        string time = $"(t+{N(clip.Start)})";
        // The final gain is the product of every window, so any factor at 0 silences the sample.
        List<string> windows = [$"gte({time},{N(clip.Start)})*lt({time},{N(clip.End)})"];

        foreach (TimelineTransition transition in fades.Where(f => ReferenceEquals(f.Incoming, clip) || ReferenceEquals(f.Outgoing, clip)))
        {
            // Incoming clips ramp from 0 to 1 and outgoing clips from 1 to 0: for a transition
            // from 10 to 11 at time 10.25, the incoming value is 0.25.
            string value = ReferenceEquals(transition.Incoming, clip)
                ? $"({time}-{N(transition.Start)})/{N(transition.Duration)}"
                : $"({N(transition.End)}-{time})/{N(transition.Duration)}";
            windows.Add($"if(between({time},{N(transition.Start)},{N(transition.End)}),clip({value},0,1),1)");
        }

        // The clip's own envelope fade is used only on an edge that no transition already fades.
        if (ClipEnvelope.In(clip, track) > 0 && !fades.Any(f => ReferenceEquals(f.Incoming, clip)))
            windows.Add($"clip(({time}-{N(clip.Start)})/{N(ClipEnvelope.In(clip, track))},0,1)");
        if (ClipEnvelope.Out(clip, track) > 0 && !fades.Any(f => ReferenceEquals(f.Outgoing, clip)))
            windows.Add($"clip(({N(clip.End)}-{time})/{N(ClipEnvelope.Out(clip, track))},0,1)");
        int faded = AudioContinuity.FadedProcessingEntryFrames(clip, track);
        // Counts processed frames with n: faded=4 gives 0.25, 0.5, 0.75 and then 1.
        if (faded > 0)
            windows.Add($"clip((n+1)/{faded},0,1)");

        string gain = "(" + string.Join('*', windows.Select(w => "(" + w + ")")) + ")*" + N(track.Gain);
        // Any extra window gets a per-channel aeval; the plain window alone uses volume evaluated
        // once per frame.
        string volume = windows.Count > 1
            ? $"aeval=exprs='val(0)*({gain})|val(1)*({gain})':c=stereo"
            : "volume='" + gain + "':eval=frame";
        // Delay is in samples at 48 kHz: Start 1.5 gives 72000.
        double delay = Math.Round(clip.Start * 48000);
        // apad followed by atrim makes each chain exactly Duration long even when the source ends
        // early.
        return $"[{input}:a]asetpts=PTS-STARTPTS,aresample=48000,aformat=channel_layouts=stereo,{AudioProcessing.Filter(clip.Appearance?.Playback)}," +
               $"apad,atrim=duration={N(clip.Duration)},asetpts=PTS-STARTPTS,{volume},adelay={delay.ToString(CultureInfo.InvariantCulture)}S:all=1[{output}]";
    }

    public static ExportPlan Plan(ProjectTimeline timeline, AudioExportFormat format, double start, double end, string script, string output)
    {
        // Allows a tiny tolerance for end past the timeline end.
        if (!Enum.IsDefined(format) || !double.IsFinite(start) || !double.IsFinite(end) || start < 0 || end <= start || end > timeline.End + 0.000001)
            throw new InvalidDataException("Ungültiger Audiobereich / Invalid audio range.");

        List<string> args = ["-hide_banner", "-loglevel", "error", "-nostdin", "-n"];
        // A silent bed lasting until end keeps the mix covering the whole range when clips leave
        // gaps.
        List<string> filters = ["anullsrc=r=48000:cl=stereo,atrim=duration=" + N(end) + "[silence]"];
        List<string> labels = ["[silence]"];
        int index = 0;
        foreach (TimelineTrack track in timeline.Tracks.Where(t => !t.IsMuted))
        {
            foreach (TimelineClip clip in track.Clips.Where(c => ProjectTimeline.HasAudio(c) && c.Start < end && c.End > start))
            {
                if (clip.IsReversed)
                    throw new InvalidDataException("Rückwärts-Medien müssen vor dem Export vorbereitet werden / Prepare reversed media before export.");
                if (clip.Source.IsOffline || !File.Exists(clip.Source.FilePath))
                    throw new IOException("Quelle fehlt / Source missing: " + clip.Source.FilePath);
                // Reads Duration × PlaybackRate source seconds: a 4 s clip at rate 2 reads 8 s.
                args.AddRange(["-ss", N(clip.SourceOffset), "-t", N(clip.Duration * clip.PlaybackRate), "-i", clip.Source.FilePath]);
                string label = "a" + index.ToString(CultureInfo.InvariantCulture);
                // The input index follows the order of the -i arguments.
                filters.Add(ClipFilter(clip, track, timeline.Transitions(track), index++, label));
                labels.Add("[" + label + "]");
            }
        }

        // normalize=0 keeps each input's level unscaled when summed; the limiter then caps the
        // peaks.
        filters.Add($"{string.Join("", labels)}amix=inputs={labels.Count}:normalize=0:duration=longest,alimiter=limit=0.98:latency=1," +
                    $"atrim=start={N(start)}:end={N(end)},asetpts=PTS-STARTPTS[audio]");
        args.AddRange(["-filter_complex_script", script, "-map", "[audio]", "-vn", "-c:a",
            format == AudioExportFormat.Wav ? "pcm_s24le" : format == AudioExportFormat.Mp3 ? "libmp3lame" : "flac"]);
        if (format == AudioExportFormat.Mp3)
            args.AddRange(["-b:a", "192k"]);
        if (format == AudioExportFormat.Wav)
            args.AddRange(["-rf64", "auto"]);
        args.AddRange(["-t", N(end - start), "-progress", "pipe:1", "-nostats", output]);
        return new(args.ToArray(), string.Join(";\n", filters), end - start, 30);
    }
}

public sealed record AudioLightSource(string Path, double Start, double Duration, double Offset = 0, double Rate = 1, bool Reverse = false)
{
    public double End => Start + Duration;
    public static AudioLightSource From(TimelineClip clip) => new(clip.Source.FilePath, clip.Start, clip.Duration,
        clip.SourceOffset, clip.PlaybackRate, clip.IsReversed);
}

public sealed record AudioLightEnvelope(double Duration, double Step, double[] Rms)
{
    public double Peak => Rms.DefaultIfEmpty(0).Max();
}

public sealed record AudioLightSettings(double MinimumNits = 80,
    double MaximumNits = 1000, double SensitivityDb = 0, double Attack = 0.02, double Release = 0.18);

public sealed record AudioLightResult(HdrLightAnimation Curve, double MaximumError, double PeakRms)
{
    /// <summary>
    /// The curve fits when its maximum error is at most 0.05.
    /// </summary>
    public bool Fits => MaximumError <= 0.05;
}
