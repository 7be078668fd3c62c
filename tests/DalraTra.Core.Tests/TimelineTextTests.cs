/*
 * Imports a two-cue WebVTT file with TextMediaReader, as the window does, and checks word timing,
 * text and style edits, conversion of subtitles into text cues, and karaoke fill overlays. Each
 * test gets a fresh temp folder that Dispose deletes with its contents.
 */
using DalraTra.Core;

namespace DalraTra.Core.Tests;

public sealed class TimelineTextTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("dalratra-text-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>A WebVTT file imported as the window imports it, one clip per cue.</summary>
    async Task<(ProjectTimeline Timeline, TimelineClip[] Clips)> ImportVtt()
    {
        var path = Path.Combine(folder, "lied.vtt");
        // The first cue runs 1–4 s with word stamps at 1, 2 and 3 s; the second runs 9–11 s with
        // line:10%.
        await File.WriteAllTextAsync(path, "WEBVTT\n\n00:00:01.000 --> 00:00:04.000\n<00:00:01.000>Hallo <00:00:02.000>schoene <00:00:03.000>Welt\n\n" +
            "00:00:09.000 --> 00:00:11.000 line:10%\nZweite Zeile\n");
        var timeline = TestTimeline.Empty();
        var first = timeline.AddOnOwnTrack(await TextMediaReader.ReadAsync(path));
        return (timeline, timeline.Tracks[timeline.RowOf(first)].Clips.ToArray());
    }

    [Fact]
    public async Task VttWordStampsRevealWordsAndReturnInTheExport()
    {
        var (_, clips) = await ImportVtt();

        // At 1.5, 2.5 and 3.5 s the visible text is "Hallo " (6 characters), "Hallo schoene " (14)
        // and "Hallo schoene Welt" (18).
        Assert.Equal([6, 14, 18], new[] { 1.5, 2.5, 3.5 }.Select(t => SubtitleTiming.VisibleLength(clips[0], t)));
        // The stamp equal to the cue start at 1 s does not come back in the export.
        Assert.Equal("Hallo <00:00:02.000>schoene <00:00:03.000>Welt", SubtitleTiming.VttMarkup(clips[0]));
        // Stamps must rise: 1.5 s after 2 s is refused.
        Assert.Throws<MediaImportException>(() => SubtitleTiming.Validate(new TextCue(1, 4, "a b", "<00:00:02.000>a <00:00:01.500>b")));
    }

    [Fact]
    public async Task EditedTextAndStylesReachTheCue()
    {
        var (timeline, clips) = await ImportVtt();

        timeline.EditText(clips[0], "Neu", new CueStyle(Size: 40));
        timeline.SetTextStyles(clips, s => s with { Bold = true });

        Assert.Equal("Neu", clips[0].TextOverride);
        Assert.Equal((40.0, true), (clips[0].StyleOverride!.Size, clips[0].StyleOverride!.Bold));
        Assert.Equal(10, clips[1].StyleOverride!.Y); // the cue's own line setting is kept
        Assert.Throws<InvalidDataException>(() => timeline.SetTextStyles(clips, s => s with { Size = 500 }));
        // The refused size leaves the earlier size of 40 in place.
        Assert.Equal(40, clips[0].StyleOverride!.Size);
    }

    [Fact]
    public async Task ConvertedSubtitlesBecomeTextCuesOnTheirOwnTrack()
    {
        var (timeline, clips) = await ImportVtt();
        var original = clips[0].Source;
        timeline.SetVttProfile(timeline.Tracks[timeline.RowOf(clips[0])], VttPreviewProfile.YouTube);

        var converted = timeline.ConvertSubtitlesToText(clips);

        Assert.Equal(2, converted.Length);
        var track = timeline.Tracks[timeline.RowOf(clips[0])];
        Assert.Equal(TrackKind.Text, track.Kind);
        Assert.Equal(clips, track.Clips);
        Assert.All(clips, c => { Assert.Equal(MediaKind.Title, c.Source.Kind); Assert.Equal(VttPreviewProfile.YouTube, c.VttProfile); });
        // The clips get a new source of kind Title, and the imported asset keeps its Text kind.
        Assert.Equal(MediaKind.Text, original.Kind);
        Assert.Equal(1, clips[0].Start);
    }

    [Fact]
    public void KaraokeProgressFillsGapsLongerThanThreeSeconds()
    {
        TextCue[] lyrics = [new(5, 6, "eins"), new(7, 8, "zwei"), new(12, 13, "drei"), new(16, 17, "vier")];

        var overlays = KaraokeProgress.Create(lyrics);

        // Only gaps longer than 3 s get an overlay: 0–5 and 8–12 (4 s) qualify, 6–7 (1 s) does
        // not, and 13–16 (exactly 3 s) does not.
        Assert.Equal([(0.0, 5.0), (8.0, 12.0)], overlays.Select(c => (c.Start, c.End)));
        Assert.All(overlays, c => Assert.Equal(KaraokeMode.Fill, c.Style!.Karaoke!.Mode));
    }
}
