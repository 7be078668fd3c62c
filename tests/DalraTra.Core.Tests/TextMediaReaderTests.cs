/*
 * Feeds sample files of each lyrics and subtitle format through TextMediaReader.ReadAsync and
 * checks the cues, word timing and styles it returns, plus the messages for refused files. Read
 * writes the content to a temporary file under the given name and unwraps the TextDocument from
 * the returned media asset; the names' extensions are what set the formats apart in these tests.
 */
using DalraTra.Core;

namespace DalraTra.Core.Tests;

public sealed class TextMediaReaderTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("dalratra-text-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    async Task<TextDocument> Read(string name, string content)
    {
        var path = Path.Combine(folder, name);
        await File.WriteAllTextAsync(path, content);
        return (await TextMediaReader.ReadAsync(path)).TextDocument!;
    }

    [Fact]
    public async Task ReadsLyricsProject()
    {
        var document = await Read("song.palkaslyrics", """
            {"version":1,"style":{"size":60,"karaoke":{"mode":3}},"lines":[
              {"text":"Zweite","start":4,"end":6},
              {"text":"Hallo Welt","words":[
                {"id":"w1","text":"Hallo ","start":1,"end":2,"characters":[{"id":"c1","text":"Hallo ","start":1,"end":2}]},
                {"id":"w2","text":"Welt","start":2,"end":3}]}]}
            """);
        // Cues come back ordered by start: "Zweite" is listed first but starts at 4, after "Hallo
        // Welt".
        Assert.Equal(["Hallo Welt", "Zweite"], document.Cues.Select(c => c.Text));
        var first = document.Cues[0];
        // A line without its own times takes them from its words, here 1 to 3.
        Assert.Equal((1d, 3d), (first.Start, first.End));
        Assert.Equal(["Hallo ", "Welt"], first.DetailTiming!.Words.Select(w => w.Text));
        Assert.Equal(60, first.Style!.Size);
        Assert.Equal(KaraokeMode.Fill, first.Style.Karaoke!.Mode);
        Assert.Null(document.Cues[1].DetailTiming);
    }

    [Fact]
    public async Task ReadsKaraokeHtml()
    {
        // Only the JSON in the script with id "karaoke-data" is read; the other script does not
        // show up in the result.
        var document = await Read("song.html", """
            <!DOCTYPE html><html><body><script>alert(1)</script>
            <script type="application/json" id="karaoke-data">
            {"karaoke":true,"colors":{"pending":"#111111","active":"#222222","sung":"#333333"},"cues":[
              {"text":"Hi du","start":1,"end":2,"placement":{"x":40,"y":80},"words":[
                {"id":"w1","text":"Hi ","start":1,"end":1.5,"characters":[{"id":"c1","text":"H","start":1,"end":1.2},{"id":"c2","text":"i ","start":1.2,"end":1.5}]},
                {"id":"w2","text":"du","start":1.5,"end":2,"characters":[{"id":"c3","text":"du","start":1.5,"end":2}]}]}]}
            </script></body></html>
            """);
        var cue = Assert.Single(document.Cues);
        Assert.Equal("Hi du", cue.Text);
        Assert.Equal(3, cue.DetailTiming!.Words.Sum(w => w.Characters!.Length));
        // The cue's placement becomes the style's X and Y, and the "active" colour becomes the
        // karaoke ActiveColor.
        Assert.Equal((40d, 80d, "#222222"), (cue.Style!.X, cue.Style.Y, cue.Style.Karaoke!.ActiveColor));
        Assert.StartsWith("HTML-Karaoke-Player als Untertitel importiert.", document.TimingNote);
    }

    /// <summary>Each timed format through the import path; cues are written "start-end text".</summary>
    [Theory]
    [InlineData("a.srt", "1\n00:00:01,000 --> 00:00:02,500\n<i>Hallo</i>\n\n2\n00:00:03,000 --> 00:00:04,000\nWelt &amp; mehr\n", "1-2.5 Hallo|3-4 Welt & mehr")]
    [InlineData("a.sbv", "0:00:01.000,0:00:02.500\nHallo\n\n0:00:03.000,0:00:04.000\nWelt\n", "1-2.5 Hallo|3-4 Welt")]
    [InlineData("a.vtt", "WEBVTT\n\nNOTE skip\n\n00:01.000 --> 00:02.500 align:start\nHallo\n\nzwei\n00:00:03.000 --> 00:00:04.000\nWelt\n", "1-2.5 Hallo|3-4 Welt")]
    [InlineData("a.lrc", "[ar:Jemand]\n[offset:+500]\n[00:01.50]Hallo\n[00:03.50]Welt\n", "1-3 Hallo|3-5 Welt")]
    [InlineData("a.ttml", "<tt xmlns=\"http://www.w3.org/ns/ttml\"><body><div begin=\"1s\"><p end=\"1.5s\">Hallo</p><p begin=\"2s\" dur=\"1s\">Welt<br/>zwei</p></div></body></tt>", "1-2.5 Hallo|3-4 Welt\nzwei")]
    [InlineData("b.ttml", "<tt xmlns=\"http://www.w3.org/ns/ttml\"><body><p begin=\"1t\" end=\"3t\">Hallo</p></body></tt>", "1-3 Hallo")]
    [InlineData("a.txt", "Hallo\n\nWelt\n", "0-5 Hallo|5-10 Welt")]
    public async Task ReadsTimedFormats(string name, string content, string expected)
    {
        // In the cases: SRT loses the <i> tag and decodes &amp;; VTT skips the NOTE block, a cue
        // identifier and cue settings; the LRC offset of +500 moves 1.50 to 1 and a line ends
        // where the next begins; TTML adds the div's begin of 1s to each p, so end 1.5s gives 2.5
        // and begin 2s with dur 1s gives 3 to 4, and <br/> becomes a line break; plain text gets 5
        // s per paragraph.
        var document = await Read(name, content);
        // Invariant formatting keeps "2.5" with a dot whatever the machine's culture.
        Assert.Equal(expected, string.Join("|", document.Cues.Select(c => FormattableString.Invariant($"{c.Start}-{c.End} {c.Text}"))));
    }

    [Fact]
    public async Task RefusesVttWithoutHeader()
    {
        // Without the WEBVTT first line the file is refused even though its cue is well-formed.
        var error = await Assert.ThrowsAsync<MediaImportException>(() => Read("a.vtt", "00:01.000 --> 00:02.500\nHallo\n"));
        Assert.Equal("Die WebVTT-Kopfzeile fehlt.", error.Message);
    }

    /// <summary>
    /// An ASS file as the lyrics editor signs it: the hash covers the visible lines and the embedded
    /// project; any change to a visible line is refused.
    /// </summary>
    [Fact]
    public async Task ReadsSignedAssAndRefusesAnEditedOne()
    {
        var data = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("""{"version":1,"lines":[{"text":"Hallo","start":1,"end":2}]}"""));
        string[] visible = ["[Script Info]", "Title: Lied", "", "[Events]", "Dialogue: 0,0:00:01.00,0:00:02.00,Default,,0,0,0,,Hallo"];
        // The signature is lowercase hex SHA-256 over the visible lines joined with LF, then an LF
        // and the Base64 project data.
        var hash = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(string.Join('\n', visible) + "\n" + data)));
        // The file itself is joined with CRLF, so the accepted read shows the check does not hinge
        // on the written line endings.
        string Signed(IEnumerable<string> lines) => string.Join("\r\n", lines.Concat(["; AlbeniaLyricsVersion: 1", "; AlbeniaAssSHA256: " + hash, "; AlbeniaLyricsData: " + data]));

        var document = await Read("song.ass", Signed(visible));
        Assert.Equal((1d, 2d, "Hallo"), (document.Cues.Single().Start, document.Cues.Single().End, document.Cues.Single().Text));
        // Only the visible text changes while the old hash and data are kept, so the hash no
        // longer matches and the import is refused.
        var error = await Assert.ThrowsAsync<MediaImportException>(() => Read("edited.ass", Signed(visible.Select(l => l.Replace("Hallo", "Hullo")))));
        Assert.StartsWith("Die ASS-Effekte wurden außerhalb des Lyrics Studios verändert.", error.Message);
    }
}
