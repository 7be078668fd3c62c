/*
 * Runs FFmpeg from PATH to check that the filter graphs the timeline builds are accepted, and
 * checks changes to playback rate, reverse and audio processing. TestFfmpeg starts ffmpeg with the
 * banner and stdin off and returns the exit code with the error text. AssertFilterRuns feeds a
 * short generated test source through a graph and sends the result to the null muxer.
 */
using System.Diagnostics;
using DalraTra.Core;

namespace DalraTra.Core.Tests;

/// <summary>Runs the ffmpeg on PATH; returns its exit code and error text.</summary>
internal static class TestFfmpeg
{
    public static (int Code, string Errors) Run(params string[] arguments)
    {
        var start = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var argument in (string[])["-hide_banner", "-nostdin", .. arguments]) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        // Standard output is read in the background while standard error is read to its end, so
        // neither full pipe can stall ffmpeg.
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEnd();
        // A stuck run fails the test instead of holding up the suite.
        if (!process.WaitForExit(TimeSpan.FromMinutes(2))) process.Kill(true);
        // After a kill this waits without a limit so that ExitCode can be read.
        process.WaitForExit();
        output.Wait();
        return (process.ExitCode, errors);
    }

    /// <summary>Runs a filter graph with one input label [0:a] or [0:v] on a short generated source.</summary>
    public static void AssertFilterRuns(string graph, string output, bool video = false)
    {
        // The source is a 0.2 s, 160x90, 25 fps test picture or a 0.5 s 440 Hz sine.
        var (code, errors) = Run("-f", "lavfi", "-i", video ? "testsrc2=size=160x90:rate=25:duration=0.2" : "sine=frequency=440:duration=0.5",
            "-filter_complex", graph, "-map", "[" + output + "]", "-f", "null", "-");
        // The failure message holds the graph and at most the last 1500 characters of the error
        // text.
        Assert.True(code == 0, graph + "\n" + errors[Math.Max(0, errors.Length - 1500)..]);
    }
}

public class TimelinePlaybackTests
{
    [Fact]
    public void SlowerRateStretchesVideoAndAudioAndRipplesAfterConsent()
    {
        var timeline = TestTimeline.Empty();
        var video = timeline.AddOnOwnTrack(TestTimeline.Video());
        var audio = TestTimeline.Audio(timeline, video);
        var still = timeline.AddOnOwnTrack(TestTimeline.Image());
        // The still is moved 10 s along and onto the video's row, right after its 10 s.
        Assert.True(timeline.DropCues([still], 10, timeline.RowOf(video) - timeline.RowOf(still)));
        timeline.SetClipFades(video, 1, 0);

        // Stretching the video would run it into the still, so the change is refused until a
        // ripple is confirmed.
        Assert.Throws<InvalidDataException>(() => timeline.SetPlaybackRate([video], .5));
        timeline.SetPlaybackRate([video], .5, rippleConfirmed: true);

        // At rate 0.5 the 10 s video and its audio last 20 s, and the still is pushed from 10 to
        // 20 s.
        Assert.All(new[] { video, audio }, c => { Assert.Equal(.5, c.PlaybackRate); Assert.Equal(20, c.Duration); });
        // The 1 s fade-in is stretched with the clip to 2 s.
        Assert.Equal(2, video.FadeIn);
        Assert.Equal(20, still.Start);
    }

    [Fact]
    public void ReverseAndAudioProcessingReachOnlyClipsTheyApplyTo()
    {
        var timeline = TestTimeline.Empty();
        var video = timeline.AddOnOwnTrack(TestTimeline.Video());
        var audio = TestTimeline.Audio(timeline, video);
        var still = timeline.AddOnOwnTrack(TestTimeline.Image());

        timeline.SetReverse([video, still], true);
        // Audio processing never changes the speed, even when asked to.
        timeline.SetAudioProcessing([video, audio], p => p with { Echo = .5, Rate = 2 });

        Assert.True(video.IsReversed);
        Assert.Null(still.Appearance);
        Assert.Equal((.5, 1.0), (audio.Appearance!.Playback!.Echo, audio.PlaybackRate));
        Assert.Equal(0, video.Appearance!.Playback!.Echo);
    }

    /// <summary>The audio chain of one clip, with every effect on, runs in FFmpeg.</summary>
    [Fact]
    public void ClipFilterWithEveryAudioEffectRunsInFfmpeg()
    {
        var timeline = TestTimeline.Empty();
        var audio = timeline.AddOnOwnTrack(new MediaAsset(Path.Combine(Path.GetTempPath(), "tone.wav"), MediaKind.Audio, 0, TimeSpan.FromSeconds(1)));
        var track = timeline.Tracks[timeline.RowOf(audio)];
        timeline.SetTrackVolume(track, -6);
        timeline.SetClipFades(audio, .1, .1);
        timeline.SetPlaybackRate([audio], 1.25);
        var effects = new AudioEffects(GainDb: 2, Pan: .3, StereoWidth: 1.4, Compressor: true, Limiter: true, Gate: true,
            Denoise: .5, DeEsser: .5, HighPassHz: 80, LowPassHz: 12000, Reverb: .5, RoomSize: 1.5, Delay: .3, Chorus: .4,
            Flanger: .3, Phaser: .3, Overdrive: .2, Bitcrusher: .3, Character: AudioCharacter.Radio);
        timeline.SetAudioProcessing([audio], p => p with { PitchSemitones = 2, Distortion = .3, Echo = .4, LowDb = 3, MidDb = -2, HighDb = 4, Effects = effects });

        var graph = AudioMix.ClipFilter(audio, track, timeline.Transitions(track), 0, "out");

        // The tempo equals the 1.25 rate, and 1.122 is 2^(2/12), two semitones up.
        Assert.Contains("rubberband=tempo=1.25:pitch=1.122", graph);
        TestFfmpeg.AssertFilterRuns(graph, "out");
    }
}
