namespace DalraTra.Core;

/// <summary>Rekonstruiert eine kontinuierliche Position der Aufnahmezeit; rückwärts verlaufende Meldungen wirken wie ihr letzter Stand.</summary>
public sealed class TitleCaptureTake
{
    readonly List<CapturedTitle> segments = [];
    double start;
    double lastTime;
    string text = "";

    public void Sample(double time, string value)
    {
        if (!double.IsFinite(time) || time < 0)
            throw new ArgumentOutOfRangeException(nameof(time));
        // Time is clamped to the latest value seen, so a backwards report extends the current
        // title instead of producing a negative-length segment.
        time = Math.Max(lastTime, time);
        lastTime = time;
        value = value.Trim();
        if (value.Length > 2_000)
            value = value[..2_000];
        if (value == text)
            return;
        // An empty title opens no segment, and a zero-length span is dropped when the title
        // changes at the same instant it started.
        if (text.Length > 0 && time > start)
            segments.Add(new(start, time, text));
        start = time;
        text = value;
    }

    public IReadOnlyList<CapturedTitle> Finish(double time)
    {
        if (!double.IsFinite(time) || time < 0)
            throw new ArgumentOutOfRangeException(nameof(time));
        // Abschnitte nach der Endmarke fallen weg; ein über die Endmarke reichender Abschnitt wird gekürzt.
        var result = segments.Where(s => s.Start < time).Select(s => s with { End = Math.Min(time, s.End) }).ToList();
        // The open title is closed at the end mark; if the end precedes its start, nothing is
        // added for it.
        if (text.Length > 0 && time > start)
            result.Add(new(start, time, text));
        return result;
    }
}
