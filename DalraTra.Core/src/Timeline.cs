using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DalraTra.Core;

public sealed class TimelineTrack
{
    public TimelineTrack(TrackKind kind, string name)
    {
        Id = Guid.NewGuid();
        Kind = kind;
        Name = name;
        Height = 64;
        Clips = new List<TimelineClip>();
    }

    /// <summary>A pasted track copy; each copied clip lands at its copied start (Offset), as Paste
    /// places clips. A null id keeps the fresh one.</summary>
    internal TimelineTrack(TrackKind kind, string name, IEnumerable<GroupClip> clips, double height, double fadeIn,
        double fadeOut, bool isMuted, double volumeDb, Guid? parentId, int effectOrder, Guid? linkId, Guid? id)
        : this(kind, name)
    {
        Id = id ?? Id;
        Height = height; FadeIn = fadeIn; FadeOut = fadeOut; IsMuted = isMuted; VolumeDb = volumeDb;
        ParentId = parentId; EffectOrder = effectOrder; LinkId = linkId;
        Clips.AddRange(clips.Select(c => new TimelineClip
        {
            Id = c.Id == Guid.Empty ? Guid.NewGuid() : c.Id, Source = c.Source, Cue = c.Cue, Start = c.Offset,
            Duration = c.Duration, SourceOffset = c.SourceOffset,
            TextOverride = c.TextOverride, StyleOverride = c.StyleOverride, FadeIn = c.FadeIn, FadeOut = c.FadeOut,
            AudioOnly = c.AudioOnly, VttProfile = c.VttProfile, Appearance = c.Appearance, LinkId = c.LinkId,
            SyncGroupId = c.SyncGroupId, CaptureTimeOrigin = c.CaptureTimeOrigin
        }));
    }

    public Guid Id { get; internal set; }
    public TrackKind Kind { get; }
    public string Name { get; internal set; }
    public Guid? ParentId { get; internal set; }
    public int EffectOrder { get; internal set; }
    public Guid? LinkId { get; internal set; }
    public bool IsCollapsed { get; internal set; }
    public double Height { get; internal set; }
    public double FadeIn { get; internal set; } // seconds
    public double FadeOut { get; internal set; } // seconds
    public bool IsMuted { get; internal set; }
    public double VolumeDb { get; internal set; } // dB
    /// <summary>
    /// Converts decibels to linear amplitude. For example, 0 dB gives 1 and -6 dB gives about
    /// 0.501.
    /// </summary>
    public double Gain => Math.Pow(10.0, VolumeDb / 20.0);
    public Guid? CaptureSessionId { get; internal set; }
    public Guid? CaptureInputId { get; internal set; }
    public CaptureSource? CaptureRole { get; internal set; }
    public List<TimelineClip> Clips { get; }
}

public sealed class TimelineClip
{
    public TimelineClip(MediaAsset source, TimeSpan duration, TextCue? cue = null)
    {
        Id = Guid.NewGuid();
        Source = source;
        Cue = cue;
        Duration = duration.TotalSeconds;
    }

    /// <summary>For copies whose initializer sets every member, as Paste does.</summary>
    internal TimelineClip() => Source = null!;

    public Guid? SyncGroupId { get; internal set; }
    public StillInsertion? Still { get; internal set; }
    public Guid? CaptureSessionId { get; internal set; }
    public double? CaptureTimeOrigin { get; internal set; }
    public Guid Id { get; internal set; }
    public MediaAsset Source { get; internal set; }
    public MediaKind Kind => Source.Kind;
    /// <summary>Only a clip whose media is reachable can stand in for a partner.</summary>
    public bool IsEnabled => !Source.IsOffline;
    public Guid? LinkId { get; internal set; }
    public bool SupportsMediaLink => Source.Kind == MediaKind.Video || Source.Capture is not null;
    public bool IsCaptureCue => Source.Capture is not null;
    public TextCue? Cue { get; internal set; }
    public int Number { get; internal set; }

    /// <summary>
    /// A suffix is added only from 2 upward. For example, Number 2 gives "Base (2)", while 0 and 1
    /// give no suffix.
    /// </summary>
    public string Name => BaseName + (Number > 1 ? $" ({Number})" : "");

    /// <summary>
    /// Precedence runs from motion name to effect kind, then graphic kind with any override text,
    /// then override text, cue text, and finally the file name. Newlines become spaces.
    /// </summary>
    public string BaseName => Appearance?.Effect?.Motion?.Name
        ?? (Appearance?.Effect?.Kind.ToString()
        ?? ((Appearance?.Graphic is { } graphic ? graphic.Kind.ToString() + (string.IsNullOrEmpty(TextOverride) ? "" : " · " + TextOverride.Replace('\n', ' ')) : null)
        ?? (TextOverride ?? Cue?.Text.Replace('\n', ' ') ?? Path.GetFileName(Source.FilePath) + (AudioOnly ? " · Audio" : ""))));

    public double Start { get; internal set; }
    public double Duration { get; internal set; }
    public double SourceOffset { get; internal set; }

    /// <summary>
    /// Rate and reverse apply only to clips with source bounds; every other clip plays at 1 and
    /// forward.
    /// </summary>
    public double PlaybackRate =>
        ProjectTimeline.HasSourceBounds(this) ? Appearance?.Playback?.Rate ?? 1 : 1;

    public bool IsReversed =>
        ProjectTimeline.HasSourceBounds(this) && (Appearance?.Playback?.Reverse ?? false);

    /// <summary>
    /// For example, SourceOffset 10 at rate 2 gives 5. A reversed clip always starts its preview at
    /// 0.
    /// </summary>
    public double PreviewOffset =>
        IsReversed ? 0 : SourceOffset / PlaybackRate;
    public string? TextOverride { get; internal set; }
    public CueStyle? StyleOverride { get; internal set; }
    public double? FadeIn { get; internal set; }   // seconds
    public double? FadeOut { get; internal set; }  // seconds
    public bool AudioOnly { get; internal set; }
    public CueAppearance? Appearance { get; internal set; }
    internal (double Position, double Scale)? LocalLightClockOverride { get; set; }
    public VttPreviewProfile VttProfile { get; internal set; }
    public double End => Start + Duration;
}

/// <summary>
/// One transition interval between two clips, from the outgoing clip to
/// the incoming one.
/// </summary>
public sealed record TimelineTransition(
    TimelineClip Outgoing,
    TimelineClip Incoming,
    double Start,
    double End)
{
    public double Duration => End - Start;

    /// <summary>Incoming mix at a timeline instant: 0 before
    /// the interval, 1 at its end, and clamped exposure within it.</summary>
    public double IncomingWeight(double time) =>
        Math.Clamp((time - Start) / Duration, 0, 1);

    /// <summary>Complementary outgoing mix of
    /// <see cref="IncomingWeight"/>.</summary>
    public double OutgoingWeight(double time) => 1 - IncomingWeight(time);
}

public sealed record RecoveryBackup(string Path, DateTime Modified, long Bytes, bool Closed, bool Active);

/// <summary>Owns the namespace of a DalraTra recovery folder.
/// Backup names are machine-generated, so only those exact journal/partial
/// siblings are accepted; an unrelated shared-folder file is never scanned as
/// recoverable or deleted by a bulk cleanup.</summary>
public sealed class RecoveryBackupFiles
{
    private static readonly System.Text.RegularExpressions.Regex owned =
        new("^(?<base>\\d{8}-\\d{6}-[a-f0-9]{32}\\.palkasvideo\\.json)(?:\\.(?:running|closed)|\\.[a-f0-9]{32}\\.partial)?$",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    private readonly string directory;
    private readonly HashSet<string> protectedFiles;

    public RecoveryBackupFiles(string folder, params string[] protectedPaths)
    {
        directory = Path.GetFullPath(folder);
        // Protected paths are normalised to full paths and compared case-insensitively, matching
        // OwnedPath.
        protectedFiles = protectedPaths.Select(Path.GetFullPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    private FileInfo[] Files()
    {
        var info = new DirectoryInfo(directory);
        // A missing folder or a folder that is a reparse point yields no files, so Scan and Clear
        // then find nothing.
        if (!info.Exists || info.Attributes.HasFlag(FileAttributes.ReparsePoint)) return Array.Empty<FileInfo>();
        return info.GetFiles().Where(f => owned.IsMatch(f.Name) && !f.Attributes.HasFlag(FileAttributes.ReparsePoint)).ToArray();
    }

    private bool OwnedPath(string path)
    {
        // The comparison is case-insensitive and trims a trailing separator, so `folder\` and
        // `folder` both count as the same directory.
        if (!Path.GetDirectoryName(Path.GetFullPath(path))!.Equals(Path.TrimEndingDirectorySeparator(directory), StringComparison.OrdinalIgnoreCase)) return false;
        var match = owned.Match(Path.GetFileName(path));
        // Only the bare base name is accepted. A `.running`, `.closed` or `.partial` sibling
        // matches the pattern, but its `base` group differs from the whole name, so it is
        // rejected.
        return match.Success && match.Groups["base"].Value == Path.GetFileName(path);
    }

    /// <summary>Opens, or with <paramref name="create"/> creates, the
    /// advisory lease file beside a backup.
    ///
    /// The returned handle /is/ the liveness proof. <see cref="Scan"/> and
    /// <see cref="Clear"/> take the same lease, so a backup whose lease is
    /// held elsewhere cannot be taken.
    ///
    /// <para>
    /// Symlinks (reparse points) are refused: they cannot be owned by
    /// construction, and a lease file being one could be pointed at another
    /// process's lease or at an arbitrary file, forging liveness.</para>
    /// </summary>
    public FileStream? TryLease(string path, bool create = false)
    {
        if (!OwnedPath(path) || !Directory.Exists(directory) ||
            File.GetAttributes(directory).HasFlag(FileAttributes.ReparsePoint)) return null;
        string lease = path + ".running";
        if (File.Exists(lease) && File.GetAttributes(lease).HasFlag(FileAttributes.ReparsePoint)) return null;
        try
        {
            // The only share mode is Delete, so while this handle is open, any other attempt to
            // open the lease fails. Without `create`, a missing lease file gives null rather than
            // creating one.
            return new FileStream(lease, create ? FileMode.Create : FileMode.Open,
                FileAccess.ReadWrite, FileShare.Delete);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public RecoveryBackup[] Scan()
    {
        static bool Leased(FileStream? stream)
        {
            // Returns true only when no handle could be opened, which means another process holds
            // the lease. A handle we did get is disposed at once, so scanning never keeps a lease.
            using (stream) return stream is null;
        }
        return Files().GroupBy(f => owned.Match(f.Name).Groups["base"].Value)
            .Select(group =>
            {
                string path = Path.Combine(directory, group.Key);
                return new RecoveryBackup(path,
                    group.Max(f => f.LastWriteTime), group.Sum(f => f.Length),
                    File.Exists(path + ".closed") || !File.Exists(path),
                    protectedFiles.Contains(path) || File.Exists(path + ".running") && Leased(TryLease(path)));
            })
            .OrderByDescending(b => b.Modified).ToArray();
    }

    public (long bytes, int removed, int skipped) Clear(IEnumerable<RecoveryBackup> selected, bool includeUnrecovered)
    {
        long removedBytes = 0;
        int removed = 0, skipped = 0;
        // Duplicate selections of the same path, in any letter case, are handled once.
        foreach (var backup in selected.DistinctBy(b => b.Path, StringComparer.OrdinalIgnoreCase))
        {
            string path = Path.GetFullPath(backup.Path);
            if (!OwnedPath(path) || protectedFiles.Contains(path) || backup.Active)
            {
                skipped++;
                continue;
            }
            // Exclusive, and released only once every owned member has gone.
            // FileShare.Delete lets a member be unlinked through the
            // handle while keeping the lease itself alive.
            using var lease = TryLease(path, true);
            if (lease is null) { skipped++; continue; }
            // Unless `includeUnrecovered` is set, a backup whose main file still exists without a
            // `.closed` marker is kept. This check runs after the lease is taken, so the state
            // cannot change between check and delete.
            if (!includeUnrecovered && File.Exists(path) && !File.Exists(path + ".closed"))
            {
                skipped++;
                continue;
            }
            // The main file sorts first, so it goes before its journal and partial members. The
            // `.running` lease is among the members and is unlinked while our handle is still
            // open.
            var members = Files().Where(f => owned.Match(f.Name).Groups["base"].Value == Path.GetFileName(path))
                .OrderBy(f => f.FullName.Equals(path, StringComparison.OrdinalIgnoreCase) ? 0 : 1).ToArray();
            bool failed = false;
            foreach (var file in members)
            {
                // Length is read before Delete. Only bytes actually removed are counted. The first
                // failure stops this backup and counts it as skipped.
                try { long size = file.Length; file.Delete(); removedBytes += size; }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException) { failed = true; break; }
            }
            if (failed) skipped++; else removed++;
        }
        return (removedBytes, removed, skipped);
    }
}
