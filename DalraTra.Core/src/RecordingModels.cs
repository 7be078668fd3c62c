/*
 * Immutable records describing a capture setup and the state of a capture storage journal.
 * CaptureConfiguration.Validate checks settings and sources in turn, throwing InvalidDataException
 * at the first problem.
 */
namespace DalraTra.Core;

public sealed record CaptureConfiguration(
    string Folder,
    CapturePerformance Performance,
    CaptureInput[] Sources,
    int PreviewFps = 10,
    int LivePreviewHeight = 540,
    bool GlobalShortcuts = true,
    string? FallbackFolder = null)
{
    /// <summary>
    /// Performance caps the height at 720 (1080 becomes 720), Ultra always gives 540, and other
    /// modes keep the configured value.
    /// </summary>
    public int EffectiveLivePreviewHeight => Performance switch
    {
        CapturePerformance.Performance => Math.Min(LivePreviewHeight, 720),
        CapturePerformance.Ultra => 540,
        _ => LivePreviewHeight
    };

    /// <summary>
    /// Only Folder and Performance reach CaptureOptions, so the result depends on them and current,
    /// not on this record's preview settings.
    /// </summary>
    public int PreviewHeight(int current) => new CaptureOptions(null, null, null, Folder, Performance,
        null, null, null, null, null).PreviewHeight(current);

    public void Validate()
    {
        if (FallbackFolder != null) CaptureStorageBuffer.ValidateFolders(Folder, FallbackFolder);
        // The null check on Sources comes before Length and Select, so null input gets this
        // message instead of a null reference error.
        if (LivePreviewHeight is not (540 or 720 or 1080) || PreviewFps is not (10 or 15 or 30 or 60)
            || !Path.IsPathFullyQualified(Folder) || !Enum.IsDefined(Performance) || Sources == null
            || Sources.Length == 0 || Sources.Select(s => s.Id).Distinct().Count() != Sources.Length) throw new InvalidDataException("Choose recording sources and a folder.");
        for (var index = 0; index < Sources.Length; index++)
        {
            Sources[index].Validate(Folder);
            // Each source is compared only with earlier ones, so every pair is checked once.
            if (Sources.Take(index).Any(Sources[index].Duplicates)) throw new InvalidDataException("This source is already selected.");
        }
        // Audio conflicts are judged across the whole source set, after each source passes on its
        // own.
        var conflict = CaptureAudioRules.Conflict(Sources);
        if (conflict != CaptureAudioConflict.None) throw new InvalidDataException(CaptureAudioRules.Message(conflict));
    }
}

public sealed record ProjectCaptureSession(Guid Id, long Sequence);

public sealed record CaptureStorageFile(string Source, string Target, string Partial, bool Closed = false,
    bool Copied = false, bool Released = false, long Length = 0L, long Modified = 0L, long TargetModified = 0L);

public sealed record CaptureStorageJournal(string Primary, string Buffer, CaptureStorageFile[] Files,
    string Marker, int Failovers = 0, int Returns = 0, bool Finished = false, bool PrimaryAvailable = true);
