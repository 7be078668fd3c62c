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
        Assert.Equal(["Hallo Welt", "Zweite"], document.Cues.Select(c => c.Text));
        var first = document.Cues[0];
        Assert.Equal((1d, 3d), (first.Start, first.End));
        Assert.Equal(["Hallo ", "Welt"], first.DetailTiming!.Words.Select(w => w.Text));
        Assert.Equal(60, first.Style!.Size);
        Assert.Equal(KaraokeMode.Fill, first.Style.Karaoke!.Mode);
        Assert.Null(document.Cues[1].DetailTiming);
    }

    [Fact]
    public async Task ReadsKaraokeHtml()
    {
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
        Assert.Equal((40d, 80d, "#222222"), (cue.Style!.X, cue.Style.Y, cue.Style.Karaoke!.ActiveColor));
        Assert.StartsWith("HTML-Karaoke-Player als Untertitel importiert.", document.TimingNote);
    }
}
