/*
 * Turns an audio cue into a light-intensity animation in two stages. AnalyzeAsync runs ffmpeg to
 * decode the part of the source that overlaps the light cue as 24 kHz stereo float PCM, and folds
 * it into RMS buckets of one Step (10 ms) each. Build maps those buckets through gain, a -48 dB
 * floor and attack/release smoothing into a 0..1 curve. It then simplifies the curve to at most
 * 128 keyframes and scales it between the minimum and maximum nits. Both stages share Step and
 * Buckets, so Build accepts an envelope only if its bucket count matches its duration.
 */
namespace DalraTra.Core;

using System.Diagnostics;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Text;

public static class AudioLight {
    const int SampleRate = 24000;
    public const double MaximumDuration = 120, Step = .01;
    /// <summary>
    /// Writes up to nine decimals with the invariant culture, so ffmpeg arguments never get a
    /// locale decimal comma.
    /// </summary>
    static string N(double value) => value.ToString("0.#########", CultureInfo.InvariantCulture);

    /// <summary>
    /// The 1e-9 slack stops a division that lands a hair above a whole number from adding a bucket,
    /// so 0.5 s gives 50 buckets while 0.505 s gives 51.
    /// </summary>
    static int Buckets(double duration) => (int)Math.Ceiling(duration / Step - 1e-9);

    /// <summary>
    /// NaN and infinities fail In. MaximumNits may not be below MinimumNits, attack runs from 5 ms
    /// to 1 s, and release runs from one Step to 2 s.
    /// </summary>
    public static void Validate(AudioLightSettings value) {
        bool In(double v, double lo, double hi) => double.IsFinite(v) && v >= lo && v <= hi;
        if (!In(value.MinimumNits, 0, 10000) || !In(value.MaximumNits, value.MinimumNits, 10000) ||
            !In(value.SensitivityDb, -24, 24) || !In(value.Attack, .005, 1) || !In(value.Release, Step, 2))
            throw new InvalidDataException("Ungültige Audio-Lichteinstellungen / Invalid audio light settings.");
    }

    public static async Task<AudioLightEnvelope> AnalyzeAsync(
        string ffmpeg, AudioLightSource source, double start, double duration, bool bass,
        IProgress<double>? progress, CancellationToken token
    ) {
        bool valid(double v) => double.IsFinite(v) && v >= 0 && v <= 604800;
        // All times are capped at 604800 s (one week), and the playback rate must lie between 0.25
        // and 4.
        if (!valid(start) || !double.IsFinite(duration) || duration < Step || duration > MaximumDuration ||
            start + duration > 604800 || !valid(source.Start) || !valid(source.Duration) ||
            source.Duration <= 0 || !valid(source.Offset) || !double.IsFinite(source.Rate) ||
            source.Rate is < .25 or > 4)
            throw new InvalidDataException("Audio-Licht benötigt einen Cue von 0,01 bis 120 Sekunden / Audio light requires a cue of 0.01 to 120 seconds.");
        // [a, b] is the overlap of the light cue and the audio cue in timeline seconds; for a
        // light cue of 10..15 and audio from 12 to 20 it is 12..15.
        var a = Math.Max(start, source.Start);
        var b = Math.Min(start + duration, source.End);
        if (b <= a) throw new InvalidDataException("Die Audio-Cue überlappt den Licht-Cue nicht / The audio cue does not overlap the light cue.");
        if (!File.Exists(source.Path)) throw new FileNotFoundException("Audioquelle fehlt / Audio source missing.", source.Path);
        token.ThrowIfCancellationRequested();
        // Gives the seek position in the file, in source seconds. When reversed it counts back
        // from the audio end, because the decoded span is reversed afterwards: with Offset 3, rate
        // 2, End 20 and b 15 it gives 3 + 5·2 = 13.
        var timeline = source.Offset + (source.Reverse ? source.End - b : a - source.Start) * source.Rate;
        // A 3 s overlap at rate 2 needs 6 s of source audio.
        var decodeDuration = (b - a) * source.Rate;
        // atrim caps the output before areverse, so only the trimmed span is reversed. The
        // optional 180 Hz lowpass keeps just the bass.
        var filter = $"aresample={SampleRate},aformat=channel_layouts=stereo,atrim=duration={N(decodeDuration)}";
        if (source.Reverse) filter += ",areverse";
        if (bass) filter += ",lowpass=f=180";
        var startInfo = new ProcessStartInfo(ffmpeg) {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        // ArgumentList passes each argument on its own, so paths with spaces need no quoting.
        // Putting -ss before -i seeks the input, and raw f32le goes to stdout.
        foreach (var argument in new[] { "-hide_banner", "-loglevel", "error", "-nostdin", "-threads", "2",
            "-ss", N(timeline), "-t", N(decodeDuration), "-i", source.Path, "-map", "0:a:0",
            "-vn", "-af", filter, "-ar", SampleRate.ToString(CultureInfo.InvariantCulture),
            "-ac", "2", "-c:a", "pcm_f32le", "-f", "f32le", "pipe:1" })
            startInfo.ArgumentList.Add(argument);
        using var process = new Process { StartInfo = startInfo };
        process.Start();
        // Exceptions are swallowed because the process may exit between the HasExited check and
        // Kill.
        using var cancel = token.Register(() => {
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) { }
        });
        var errors = new StringBuilder();
        // Stderr is drained on its own task so ffmpeg cannot stall on a full pipe; only the last
        // 12000 characters are kept for the error message.
        var errorTask = Task.Run(async () => {
            while (await process.StandardError.ReadLineAsync() is { } line) {
                errors.AppendLine(line);
                if (errors.Length > 12000) errors.Remove(0, errors.Length - 12000);
            }
        });
        // Buckets span the whole light cue, not just the overlap; buckets outside the overlap
        // receive no samples and come out as silence.
        var sums = new double[Buckets(duration)];
        var counts = new int[sums.Length];
        // Bytes of an incomplete 8-byte stereo frame stay at the front of pending and are
        // completed by the next read.
        var pending = new byte[8192];
        int pendingCount = 0;
        long sampleIndex = 0;
        var reported = -1.0;
        Exception? secondary = null;
        AudioLightEnvelope? result = null;
        try {
            while (true) {
                var read = await process.StandardOutput.BaseStream.ReadAsync(pending.AsMemory(pendingCount), token);
                if (read == 0) break;
                var total = pendingCount + read;
                // Rounds down to whole frames: 3 carried bytes plus 8189 read gives 8192 usable
                // and 0 left, while 8190 read leaves 1 byte carried.
                var usable = total / 8 * 8;
                for (var offset = 0; offset < usable; offset += 8) {
                    // ffmpeg's f32le is always little-endian regardless of host endianness.
                    var left = System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(pending.AsSpan(offset, 4));
                    var right = System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(
                        pending.AsSpan(offset + 4, 4)
                    );
                    if (!float.IsFinite(left) || !float.IsFinite(right))
                        throw new InvalidDataException("Nicht endliche Audiowerte / Non-finite audio samples.");
                    // Maps the sample to light-cue seconds. Each decoded sample covers
                    // 1/(24000·rate) s, so with a − start = 2 and rate 2, sample 48000 sits at 3 s
                    // and lands in bucket 300.
                    var time = a - start + sampleIndex++ / (SampleRate * source.Rate);
                    var index = (int)Math.Floor(time / Step);
                    // Adds the mean square of both channels; samples past the last bucket are
                    // dropped.
                    if (index < sums.Length) { sums[index] += (left * (double)left + right * (double)right) / 2; counts[index]++; }
                }
                pendingCount = total - usable;
                if (pendingCount > 0) Buffer.BlockCopy(pending, usable, pending, 0, pendingCount);
                // Fails as soon as ffmpeg delivers more than 0.1 s beyond the requested decode
                // length.
                if (sampleIndex > (decodeDuration + .1) * SampleRate)
                    throw new InvalidDataException("Audiobereich überschritten / Audio exceeded the requested range.");
                var done = Math.Clamp(sampleIndex / (decodeDuration * SampleRate), 0, 1);
                // Progress is reported only when it has advanced by at least 2%.
                if (done - reported >= .02) { progress?.Report(done); reported = done; }
            }
            await process.WaitForExitAsync(token);
            await errorTask;
            token.ThrowIfCancellationRequested();
            if (process.ExitCode != 0)
                throw new IOException($"Audioanalyse fehlgeschlagen / Audio analysis failed.\n{errors}");
            // A leftover partial frame, or output more than 30 ms short of the request, is an
            // error; at least one sample is always required.
            if (pendingCount != 0 || sampleIndex < Math.Max(1, (decodeDuration - .03) * SampleRate))
                throw new InvalidDataException("Audioquelle endet vor dem benötigten Bereich / Audio source ends before the requested range.");
            // Each sum is divided by at least the sample count of a fully covered bucket (a
            // shorter last bucket expects fewer). Partly covered buckets therefore read quieter
            // instead of inflated: at rate 1 a bucket expects 240 samples, so 120 samples are
            // still divided by 240.
            for (var i = 0; i < sums.Length; i++)
                sums[i] = Math.Sqrt(
                    sums[i] / Math.Max(
                        counts[i],
                        SampleRate * source.Rate * Math.Min(Step, duration - i * Step)
                    )
                );
            progress?.Report(1);
            result = new AudioLightEnvelope(duration, Step, sums);
        } catch (Exception ex) {
            secondary = ex;
        }
        // The process can still be running after an error mid-stream. This wait takes no token, so
        // cleanup cannot itself be cancelled.
        if (!process.HasExited) {
            process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync();
        }
        await errorTask;
        // Rethrows with the original stack trace preserved.
        if (secondary != null) ExceptionDispatchInfo.Capture(secondary).Throw();
        return result!;
    }

    /// <summary>
    /// Envelope time t maps to sourceAtStart + t·sourceRate. A negative rate is allowed, but the
    /// whole mapped span must stay within 0..604800.
    /// </summary>
    public static AudioLightResult Build(AudioLightEnvelope envelope, AudioLightSettings settings, double sourceAtStart, double sourceRate = 1) {
        Validate(settings);
        if (!double.IsFinite(envelope.Duration) || envelope.Duration < Step || envelope.Duration > MaximumDuration ||
            envelope.Step != Step || envelope.Rms == null || envelope.Rms.Length != Buckets(envelope.Duration) ||
            envelope.Rms.Any(v => !double.IsFinite(v) || v < 0) || !double.IsFinite(sourceAtStart) ||
            sourceAtStart < 0 || sourceAtStart > 604800 || !double.IsFinite(sourceRate) ||
            Math.Abs(sourceRate) is < .25 or > 4 ||
            Math.Min(sourceAtStart, sourceAtStart + envelope.Duration * sourceRate) < -1e-9 ||
            Math.Max(sourceAtStart, sourceAtStart + envelope.Duration * sourceRate) > 604800.000000001)
            throw new InvalidDataException("Ungültige Audio-Lichtzeit / Invalid audio light clock.");
        // A setting of +6 dB roughly doubles the RMS; the floor of -48 dB is about 0.00398.
        var gain = Math.Pow(10, settings.SensitivityDb / 20);
        var floor = Math.Pow(10, -48 / 20.0);
        const double anchor = 0.5;
        double smoothed = 0;
        var raw = new List<(double Time, double Value)> { (0, 0) };
        for (var i = 0; i < envelope.Rms.Length; i++) {
            // Maps RMS linearly from the floor (0) to 0.5 RMS (1). For example, RMS 0.1 at 0 dB
            // gives (0.1 − 0.00398)/(0.5 − 0.00398) ≈ 0.194.
            var contrast = Math.Clamp((envelope.Rms[i] * gain - floor) / (anchor - floor), 0, 1);
            // When the minimum equals the maximum nits, the curve is held at 0, since it could not
            // change the brightness anyway.
            var target = settings.MinimumNits == settings.MaximumNits ? 0 : contrast;
            var dt = Math.Min(Step, envelope.Duration - i * Step);
            var tau = target > smoothed ? settings.Attack : settings.Release;
            // One-pole smoothing toward the target uses attack while rising and release while
            // falling; the last bucket uses its shorter dt.
            smoothed = target + (smoothed - target) * Math.Exp(-dt / tau);
            // Each point marks the end of its bucket, clamped to the cue duration.
            raw.Add((Math.Min(envelope.Duration, (i + 1) * Step), smoothed));
        }
        // Sorting puts the times in ascending order again after a negative rate reverses them.
        var points = raw.Select(p => (Time: Math.Clamp(sourceAtStart + p.Time * sourceRate, 0, 604800), p.Value)).OrderBy(p => p.Time).ToList();
        // If the curve does not start at 0, a point holding its first value is added at 0.
        var inserted = points[0].Time > 0;
        if (inserted) points.Insert(0, (0, points[0].Value));
        // Both ends, the first real point after an inserted one, and a point exactly at
        // sourceAtStart are never dropped.
        var keep = new SortedSet<int> { 0, points.Count - 1 };
        if (inserted) keep.Add(1);
        if (sourceAtStart > 0) { var cue = points.FindIndex(p => p.Time == sourceAtStart); if (cue >= 0) keep.Add(cue); }
        double error;
        // Each round adds the interior point that deviates most from linear interpolation between
        // its kept neighbours. It stops at an error of 0.015 or less, at 128 kept points, or when
        // no interior points remain.
        while (true) {
            error = 0; var worst = -1;
            var ordered = keep.ToArray();
            for (var i = 1; i < ordered.Length; i++) {
                var a = ordered[i - 1]; var b = ordered[i]; var pa = points[a]; var pb = points[b];
                for (var j = a + 1; j < b; j++) {
                    var predicted = pa.Value + (pb.Value - pa.Value) * (points[j].Time - pa.Time) / (pb.Time - pa.Time);
                    var d = Math.Abs(points[j].Value - predicted);
                    if (d > error) { error = d; worst = j; }
                }
            }
            if (error <= .015 || keep.Count >= 128 || worst < 0) break;
            keep.Add(worst);
        }
        // Curve values from 0 to 1 are scaled linearly into the MinimumNits..MaximumNits range.
        var animation = new HdrLightAnimation(keep.Select(i => new HdrLightKeyframe(
            points[i].Time,
            settings.MinimumNits + (settings.MaximumNits - settings.MinimumNits) * points[i].Value
        )).ToArray(), 1, MotionRepeat.Once, false, EffectEasing.Linear);
        HdrLightAnimation.Validate(animation);
        // error is the largest deviation, in 0..1 units, measured against the final keyframe set.
        return new AudioLightResult(animation, error, envelope.Peak);
    }
}
