using System;
using System.Collections.Generic;
using System.Linq;
using DalraTra.Core;

namespace DalraTra.App;

internal sealed record CaptureSourceSelection(
    CaptureInput Source, CaptureInput? Audio = null, Guid[] RemoveAudio = null)
{
    /// <summary>
    /// The chosen audio input, unless there is none or one of <paramref name="existing"/> already
    /// duplicates it.
    /// </summary>
    internal CaptureInput[] NewAudio(IEnumerable<CaptureInput> existing) =>
        Audio is not { } a || existing.Any(a.Duplicates) ? [] : [a];

    /// <summary>
    /// The inputs after the selection: the existing ones without the source and the removed audio,
    /// then the source, then any new audio input.
    /// </summary>
    internal CaptureInput[] ApplyTo(IEnumerable<CaptureInput> existing)
    {
        // Dropping the source's id first keeps a reselected source from appearing twice.
        var kept = existing.Where(s =>
            s.Id != Source.Id && (RemoveAudio is not { } l || !l.Contains(s.Id))).Append(Source).ToArray();
        // Checked against the kept list, which includes the new source, so an audio input it
        // duplicates is not added.
        var audio = NewAudio(kept);
        return [.. kept, .. audio];
    }

    /// <summary>
    /// For an audio exclusion, the existing inputs that duplicate it as application audio; otherwise none.
    /// </summary>
    internal static CaptureInput[] IncludedByExclusion(
        CaptureInput exclusion, IEnumerable<CaptureInput> existing) =>
        exclusion.Kind == CaptureInputKind.OtherAudio
            ? [.. existing.Where((exclusion with { Kind = CaptureInputKind.ApplicationAudio }).Duplicates)]
            : [];
}
