/*
 * Exports the audio mix of a one-clip timeline as WAV, MP3 and FLAC and checks each file with
 * ffprobe and peak measurements. The timeline is restored from a project, AudioMix.Plan turns it
 * into a filter script plus an ffmpeg plan, the script is written to the path the plan was given,
 * and VideoExport.RunAsync runs it.
 */
using DalraTra.Core;

namespace DalraTra.Core.Tests;

public sealed class AudioMixExportTests : IDisposable
{
    private readonly string folder = ExportMedia.Folder();

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// The audio export dialog with a range: a tone from 1 to 3 s, exported from In 0.5 to Out
    /// 2.0, gives 1.5 s that stay silent for their first half second, in each of the three formats.
    /// </summary>
    [Fact]
    public async Task MixIsWrittenAsWavMp3AndFlacWithinTheRange()
    {
        var tone = await new MediaInspector("ffprobe").InspectAsync(
            ExportMedia.Make(Path.Combine(folder, "tone.wav"), "sine=f=440:r=44100:d=2"));
        var timeline = new ProjectTimeline();
        // One audio track holding a single clip of asset 0, the tone that the summary places from
        // 1 s to 3 s.
        timeline.Restore(new StudioProject(7, "Mix", [tone], [new(TrackKind.Audio, "Audio 1", [new ProjectClip(0, 1, 2, null)])]));

        foreach (var (format, codec) in new[] { (AudioExportFormat.Wav, "pcm_s24le"), (AudioExportFormat.Mp3, "mp3"), (AudioExportFormat.Flac, "flac") })
        {
            var output = Path.Combine(folder, "Mix." + format.ToString().ToLowerInvariant());
            var plan = AudioMix.Plan(timeline, format, 0.5, 2.0, Path.Combine(folder, "audio.ffscript"), output);
            // Plan only receives the script path, so its filter text must be on disk before ffmpeg
            // runs; each format overwrites the same script file.
            await File.WriteAllTextAsync(Path.Combine(folder, "audio.ffscript"), plan.Filter);
            await VideoExport.RunAsync("ffmpeg", plan, null, default);

            var probe = ExportMedia.Probe(output);
            var audio = Assert.Single(probe.GetProperty("streams").EnumerateArray());
            Assert.Equal((codec, "48000", 2), (audio.GetProperty("codec_name").GetString(), audio.GetProperty("sample_rate").GetString(),
                audio.GetProperty("channels").GetInt32()));
            // Out minus In: 2.0 − 0.5 = 1.5 s.
            Assert.Equal(1.5, ExportMedia.Duration(probe), 1);
            if (format == AudioExportFormat.Mp3) Assert.Equal("192000", audio.GetProperty("bit_rate").GetString());
            // Output time 0 is timeline 0.5 s, so output 0–0.4 s lies before the tone at 1 s and
            // must be digital silence (−∞ dB), while output 0.6–1.4 s covers timeline 1.1–1.9 s
            // inside the tone.
            Assert.Equal(double.NegativeInfinity, ExportMedia.PeakDb(output, 0, 0.4));
            Assert.True(ExportMedia.PeakDb(output, 0.6, 0.8) > -30);
        }
    }
}
