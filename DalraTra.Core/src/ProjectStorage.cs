/*
 * Saves and loads a studio project either as a plain JSON file or as a zip package that holds
 * copies of chosen media next to a project.json entry. Both directions treat every state alike
 * (the current one plus the undo and redo snapshots that States lists) through Upgrade and
 * MapSources, so source records and font references stay consistent across history. SaveAsync
 * validates, upgrades and hashes each distinct source, writes to a uniquely named partial file and
 * moves it over the target only at the end. LoadAsync reads and upgrades, extracts packaged media
 * into a fresh cache folder, then re-checks hashes and fills in missing video color data, marking
 * unreachable sources offline.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DalraTra.Core;

public static partial class ProjectStorage
{
    /// <summary>
    /// The same indented options serve writing and reading, so both the loose .json file and the
    /// package entry are human-readable.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static byte[] Serialize(StudioProject project) => JsonSerializer.SerializeToUtf8Bytes(project, JsonOptions);

    /// <summary>
    /// Hashes "id|scope" with SHA-256 and keeps the first 16 bytes, so the same input always yields
    /// the same id and repeated upgrades of one project give identical ids to split-off audio clips
    /// and tracks.
    /// </summary>
    internal static Guid DeriveId(Guid id, string scope)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(id.ToString() + "|" + scope));
        return new Guid(hash.AsSpan(0, 16));
    }

    public static StudioProject Upgrade(StudioProject project)
    {
        // Upgrades one state. States at version 3 or later only have their version raised to at
        // least 7. Older ones get an audio track inserted after each video track whose clips use
        // sources with an audio codec. History is cleared here because the snapshots are upgraded
        // separately and reattached below.
        StudioProject State(StudioProject state)
        {
        if (state.Version >= 3) return state with { Version = Math.Max(7, state.Version), History = null };
        var tracks = state.Tracks.ToList();
        // Names of new tracks continue after the existing audio tracks: with two audio tracks
        // present, the first inserted one is "Audio 3".
        var nextAudio = tracks.Count(t => t.Kind == TrackKind.Audio);
        foreach (var track in state.Tracks.Where(t => t.Kind == TrackKind.Video))
        {
            // The index i counts only clips that pass the filter, so each copy gets its own scope
            // "trackname|i" and therefore its own derived id. The copies are audio-only with
            // Number reset to 0. c.Source is used as an index into state.Sources.
            var audio = track.Clips.Where(c => !string.IsNullOrWhiteSpace(state.Sources[c.Source].AudioCodec))
                .Select((c, i) => c with { Id = DeriveId(c.Id, track.Name + "|" + i), AudioOnly = true, Number = 0 }).ToArray();
            if (audio.Length == 0) continue;
            // The position is searched in the growing list rather than the original array, so each
            // audio track lands right after its own video track even when earlier insertions have
            // shifted the indices.
            tracks.Insert(tracks.FindIndex(t => t == track) + 1, new ProjectTrack(TrackKind.Audio,
                $"Audio {++nextAudio}", audio, DeriveId(track.Id, track.Name), track.Height, track.FadeIn, track.FadeOut));
        }
        var view = state.View;
        // The active row indexes the old track order; it is remapped through the old track object
        // so inserted tracks do not move the selection onto a different track. Indices outside the
        // old range are left unchanged.
        if (view is not null && view.ActiveRow >= 0 && view.ActiveRow < state.Tracks.Length)
            view = view with { ActiveRow = tracks.IndexOf(state.Tracks[view.ActiveRow]) };
        return state with { Version = 7, Tracks = tracks.ToArray(), View = view, History = null };
        }
        var upgraded = State(project) with { };
        var history = project.History;
        // Undo and redo snapshots go through the same local function, so every history state
        // matches the new track layout.
        upgraded = upgraded with { History = history is null ? null : new(history.Undo.Select(State).ToArray(), history.Redo.Select(State).ToArray()) };
        // Validation runs only once the history is reattached, so it sees the whole upgraded
        // project.
        Validate(upgraded);
        return upgraded;
    }

    /// <summary>
    /// The current state comes first, then undo, then redo; a null history adds nothing.
    /// </summary>
    public static IEnumerable<StudioProject> States(StudioProject project) => new[] { project }
        .Concat(project.History?.Undo ?? [])
        .Concat(project.History?.Redo ?? []);

    /// <summary>
    /// Applies map to every source of every state. Font file paths in clip appearances and style
    /// overrides that match an old source path (case-insensitive) are rewritten to that source's
    /// new path. This is how saving and loading relocate media into and out of a package.
    /// </summary>
    public static StudioProject MapSources(StudioProject project, Func<MediaAsset, MediaAsset> map)
    {
        StudioProject State(StudioProject state)
        {
            var sources = state.Sources.Select(map).ToArray();
            // Old and new paths are paired by position, which works because Select keeps the order
            // of the sources.
            var paths = state.Sources.Select((s, i) => (old: s.FilePath, path: sources[i].FilePath)).ToDictionary(s => s.old, s => s.path, StringComparer.OrdinalIgnoreCase);
            return state with
            {
                Sources = sources,
                History = null,
                Tracks = state.Tracks.Select(track => track with
                {
                    Clips = track.Clips
                        .Select(clip => clip.Appearance?.Graphic?.TextStyle?.FontFile is { } old && paths.TryGetValue(old, out var path)
                            ? clip with { Appearance = clip.Appearance with { Graphic = clip.Appearance.Graphic with { TextStyle = clip.Appearance.Graphic.TextStyle with { FontFile = path } } } }
                            : clip)
                        .Select(clip => clip.StyleOverride?.FontFile is { } old && paths.TryGetValue(old, out var path)
                            ? clip with { StyleOverride = clip.StyleOverride with { FontFile = path } } : clip)
                        .ToArray()
                }).ToArray()
            };
        }
        var mapped = State(project) with { };
        var history = project.History;
        mapped = mapped with { History = history is null ? null : new(history.Undo.Select(State).ToArray(), history.Redo.Select(State).ToArray()) };
        return mapped;
    }

    /// <summary>
    /// This overload sets every option flag other than the media one to true.
    /// </summary>
    public static long EstimateSize(StudioProject project, bool includeMedia)
        => EstimateSize(project, new ProjectSaveOptions(includeMedia, true, true, true, true, true));

    public static long EstimateSize(StudioProject project, ProjectSaveOptions options)
    {
        // A package without history drops undo and redo before measuring, as SaveAsync does when
        // writing.
        if (options.Package && !options.History) project = project with { History = null };
        // Packages add, for each distinct included source, its size plus 256 bytes, then a fixed
        // 4096. For example, two 1,000-byte files add 2,512 + 4,096 = 6,608 bytes to the JSON
        // length.
        return Serialize(project).Length + (options.Package
        ? States(project).SelectMany(p => p.Sources).DistinctBy(s => s.FilePath, StringComparer.OrdinalIgnoreCase).Where(s => options.Includes(s.Kind)).Sum(s => s.FileSize + 256) + 4096
        : 0);
    }

    /// <summary>
    /// Returns the uppercase hex SHA-256 of the file, reading it in 1 MiB chunks. Progress fires
    /// once at least 16 MiB have been read since the last report, and again at the end. A 40 MiB
    /// file therefore reports at 16, 32 and 40 MiB.
    /// </summary>
    public static async Task<string> HashAsync(string path, CancellationToken token = default, Action<long, long>? progress = null)
    {
        await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, true);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[1024 * 1024];
        long total = 0, last = 0;
        for (int read; (read = await input.ReadAsync(buffer, token)) > 0;)
        {
            hash.AppendData(buffer, 0, read);
            total += read;
            if (total - last >= 16 * 1024 * 1024) { progress?.Invoke(total, input.Length); last = total; }
        }
        progress?.Invoke(total, input.Length);
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>
    /// Like the other boolean overload, this one sets all remaining flags to true.
    /// </summary>
    public static Task SaveAsync(string path, StudioProject project, bool includeMedia, CancellationToken token = default)
        => SaveAsync(path, project, new ProjectSaveOptions(includeMedia, true, true, true, true, true), token);

    public static async Task SaveAsync(string path, StudioProject project, ProjectSaveOptions options, CancellationToken token = default, IProgress<ProjectStorageProgress>? progress = null)
    {
        // Plain JSON always keeps history; only packages may leave it out.
        if (!options.Package) options = options with { History = true };
        // Recovery data is stripped from every saved project.
        project = project with { SaveOptions = options, Recovery = null };
        if (options.Package && !options.History) project = project with { History = null };
        Validate(project);
        // The incoming project is validated before Upgrade, and Upgrade checks its own result
        // again.
        project = Upgrade(project);
        path = Path.GetFullPath(path);
        var all = States(project).SelectMany(s => s.Sources).DistinctBy(s => s.FilePath, StringComparer.OrdinalIgnoreCase).ToArray();
        // Refuses a target that resolves to any absolute source path, compared case-insensitively,
        // so a save can never replace a media file with the project.
        if (all.Any(s => Path.IsPathFullyQualified(s.FilePath) && string.Equals(Path.GetFullPath(s.FilePath), path, StringComparison.OrdinalIgnoreCase)))
            throw new IOException("Eine Quelldatei darf nicht als Projekt überschrieben werden.");
        var mapped = new Dictionary<string, MediaAsset>(StringComparer.OrdinalIgnoreCase);
        var verified = 0;
        foreach (var source in all)
        {
            // verified is reported before it is incremented, so progress shows the zero-based
            // index of the file being checked. The hash callback uses verified - 1 for the same
            // reason.
            progress?.Report(new("verify", source.FilePath, verified++, all.Length));
            token.ThrowIfCancellationRequested();
            // Title and text sources have no backing file and are always treated as online.
            if (source.Kind is MediaKind.Title or MediaKind.Text) { mapped[source.FilePath] = source with { IsOffline = false }; continue; }
            var digest = source.ContentHash;
            var offline = source.IsOffline || !File.Exists(source.FilePath);
            if (!offline)
            {
                var currentDigest = await HashAsync(source.FilePath, token, (bytes, length) =>
                    progress?.Report(new("verify", source.FilePath, verified - 1, all.Length, bytes, length)));
                // If a stored hash differs from the file, the source becomes offline and keeps its
                // stored hash. If there is no stored hash, the fresh one is adopted.
                if (digest is not null && !digest.Equals(currentDigest, StringComparison.OrdinalIgnoreCase)) offline = true;
                else digest = currentDigest;
            }
            // Missing or changed sources stop the save only when their kind is being packaged.
            // Sources of other kinds are saved as offline.
            if (offline && options.Includes(source.Kind)) throw new IOException("Eine gewählte Quelldatei fehlt oder wurde verändert: " + source.FilePath);
            mapped[source.FilePath] = source with { ContentHash = digest, IsOffline = offline };
        }
        // mapped holds every distinct path from all states, so this lookup finds each source.
        project = MapSources(project, s => mapped[s.FilePath]) with
        {
            Version = Math.Max(7, project.Version)
        };
        // Writing goes to a unique sibling file first. The finally deletes it if the move never
        // happened, so an existing project stays untouched on failure or cancellation.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, true))
            {
                if (options.Package)
                {
                    // leaveOpen keeps output open after the archive is disposed; the outer using
                    // then closes the stream itself.
                    using var archive = new ZipArchive(output, ZipArchiveMode.Create, true);
                    int index = 0;
                    // The values are copied to an array because the loop replaces entries in
                    // mapped.
                    foreach (var source in mapped.Values.ToArray().Where(s => options.Includes(s.Kind)))
                    {
                        progress?.Report(new("copy", source.FilePath, 0, 0));
                        // Each file gets its own numbered folder, so equal file names from
                        // different folders do not collide, for example media/00000/a.mp4 and
                        // media/00001/a.mp4.
                        var name = $"media/{index++:D5}/{Path.GetFileName(source.FilePath)}";
                        await using var input = new FileStream(source.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, true);
                        var entry = archive.CreateEntry(name, CompressionLevel.NoCompression);
                        await using var stream = entry.Open();
                        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                        var buffer = new byte[128 * 1024];
                        for (int read; (read = await input.ReadAsync(buffer, token)) > 0;)
                        {
                            hash.AppendData(buffer, 0, read);
                            await stream.WriteAsync(buffer.AsMemory(0, read), token);
                        }
                        // The copy is hashed while it streams and compared with the hash from
                        // verification. Included sources always carry a hash at this point,
                        // because offline ones already threw above.
                        if (!Convert.ToHexString(hash.GetHashAndReset()).Equals(source.ContentHash, StringComparison.OrdinalIgnoreCase)) throw new IOException("Eine Quelle wurde während des Speicherns geändert.");
                        // The record now points at the entry name. Its FileSize is what LoadAsync
                        // checks against the entry length.
                        mapped[source.FilePath] = source with { FilePath = name, FileSize = input.Length, IsOffline = false };
                    }
                    // project.json is written after all media entries, so it stores the rewritten
                    // entry names.
                    project = MapSources(project, s => mapped[s.FilePath]);
                    var projectEntry = archive.CreateEntry("project.json", CompressionLevel.Optimal);
                    await using var json = projectEntry.Open();
                    await json.WriteAsync(Serialize(project), token);
                }
                else
                {
                    progress?.Report(new("write", null, 0, 0));
                    await output.WriteAsync(Serialize(project), token);
                }
            }
            // One more cancellation check before the move, so a cancelled save never replaces the
            // target.
            token.ThrowIfCancellationRequested();
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    public static async Task<StudioProject> LoadAsync(string path, string cacheRoot, CancellationToken token = default,
        Func<MediaAsset, MediaAsset>? resolveSource = null, IProgress<ProjectStorageProgress>? progress = null)
    {
        progress?.Report(new("read", null, 0, 0));
        var mapped = new Dictionary<string, MediaAsset>(StringComparer.OrdinalIgnoreCase);
        // Reads the whole text in 8192-character chunks and fails once it exceeds 256 Mi
        // characters. It then deserializes, validates and upgrades.
        async Task<StudioProject> read(Stream stream)
        {
            using var reader = new StreamReader(stream);
            var text = new StringBuilder();
            var chars = new char[8192];
            for (int count; (count = await reader.ReadAsync(chars.AsMemory(), token)) > 0;)
            {
                text.Append(chars, 0, count);
                if (text.Length > 256 * 1024 * 1024) throw new InvalidDataException("Die Projektinformationen sind zu groß.");
            }
            var loaded = JsonSerializer.Deserialize<StudioProject>(text.ToString(), JsonOptions)
                ?? throw new InvalidDataException("Die Projektdatei ist leer.");
            Validate(loaded);
            return Upgrade(loaded);
        }
        StudioProject project;
        if (path.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
        {
            await using var input = File.OpenRead(path);
            project = await read(input);
            // A loose JSON file is recorded as a non-package with every include flag set.
            project = project with { SaveOptions = new(false, true, true, true, true, true) };
            // Loose JSON must refer to media by absolute paths, except for sources that
            // LibrarySoundReference.IsPortable accepts.
            if (States(project).SelectMany(s => s.Sources).Any(s => !Path.IsPathFullyQualified(s.FilePath) && !LibrarySoundReference.IsPortable(s)))
                throw new InvalidDataException("Das Projekt enthält keine vollständigen Dateipfade.");
        }
        else
        {
            using var archive = ZipFile.OpenRead(path);
            var entry = archive.GetEntry("project.json") ?? throw new InvalidDataException("Im Projektpaket fehlen die Projektinformationen.");
            await using (var json = entry.Open()) project = await read(json);
            if (project.SaveOptions is null)
            {
                // Packages without stored options get them inferred from the kinds that have
                // relative paths: video, audio, any kind other than video, audio or image, and
                // image. The last flag comes from whether history is present.
                var media = States(project).SelectMany(s => s.Sources).Where(s => !Path.IsPathFullyQualified(s.FilePath)).Select(s => s.Kind).ToHashSet();
                project = project with { SaveOptions = new(true, media.Contains(MediaKind.Video), media.Contains(MediaKind.Audio), media.Any(k => k is not (MediaKind.Video or MediaKind.Audio or MediaKind.Image)), media.Contains(MediaKind.Image), project.History is not null) };
            }
            else project = project with { SaveOptions = project.SaveOptions with { Package = true } };
            var root = Path.GetFullPath(cacheRoot);
            // Each load extracts into a new GUID-named folder under the cache root, so repeated
            // loads never overwrite earlier extractions.
            var directory = Path.Combine(root, Guid.NewGuid().ToString("N"));
            int index = 0;
            foreach (var source in States(project).SelectMany(s => s.Sources).DistinctBy(s => s.FilePath, StringComparer.OrdinalIgnoreCase))
            {
                token.ThrowIfCancellationRequested();
                if (source.Kind is MediaKind.Title or MediaKind.Text) continue;
                if (LibrarySoundReference.IsPortable(source)) continue;
                if (Path.IsPathFullyQualified(source.FilePath)) continue;
                var relative = source.FilePath.Replace('\\', '/');
                // Entry paths must lie under media/ and contain no empty, "." or ".." segments and
                // no colon, which keeps every extracted file inside the cache folder.
                if (!relative.StartsWith("media/", StringComparison.Ordinal) || relative.Split('/').Any(p => p is "" or "." or ".." || p.Contains(':'))) throw new InvalidDataException("Ungültiger Dateipfad im Projektpaket.");
                var mediaEntry = archive.GetEntry(relative) ?? throw new InvalidDataException("Eine Mediendatei fehlt im Projektpaket.");
                // The size is checked against the entry before any bytes are extracted.
                if (mediaEntry.Length != source.FileSize) throw new InvalidDataException("Die Dateigröße im Projektpaket stimmt nicht.");
                var target = Path.Combine(directory, index++.ToString("D5"), Path.GetFileName(relative));
                progress?.Report(new("extract", source.FilePath, 0, 0));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                await using (var input = mediaEntry.Open()) await using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, true))
                    await input.CopyToAsync(output, token);
                var digest = source.ContentHash;
                // The extracted file is compared only when the record has a hash.
                if (digest is not null && !digest.Equals(await HashAsync(target, token), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Eine Datei im Projektpaket stimmt nicht mit dem Original überein.");
                mapped[source.FilePath] = source with { FilePath = target, IsOffline = false };
            }
            // Sources that were not extracted (titles, text, portable and absolute ones) keep
            // their records through the default value.
            project = MapSources(project, s => mapped.GetValueOrDefault(s.FilePath, s));
        }
        // The caller's resolver runs before the final check, so relinked paths are the ones that
        // get verified.
        if (resolveSource is not null) project = MapSources(project, resolveSource);
        // mapped is reused to collect the verified records.
        mapped.Clear();
        var allSources = States(project).SelectMany(p => p.Sources).DistinctBy(s => s.FilePath, StringComparer.OrdinalIgnoreCase).ToArray();
        var checkedSources = 0;
        foreach (var source in allSources)
        {
            progress?.Report(new("verify", source.FilePath, checkedSources++, allSources.Length));
            if (source.Kind is MediaKind.Title or MediaKind.Text) { mapped[source.FilePath] = source with { IsOffline = false }; continue; }
            bool offline = !File.Exists(source.FilePath);
            string? digest = source.ContentHash;
            // Hashing happens only when a hash is stored. I/O and access errors mark the source
            // offline instead of failing the load, while cancellation still propagates.
            if (!offline && digest is not null) try
            {
                if (!digest.Equals(await HashAsync(source.FilePath, token, (bytes, length) =>
                    progress?.Report(new("verify", source.FilePath, checkedSources - 1, allSources.Length, bytes, length))), StringComparison.OrdinalIgnoreCase)) offline = true;
            }
            catch (IOException) { offline = true; }
            catch (UnauthorizedAccessException) { offline = true; }

            VideoColor? color = source.Color;
            // Color data is inspected only for reachable videos that lack it. If the inspection
            // fails, the value stays null.
            if (!offline && color is null && source.Kind == MediaKind.Video) try
            {
                var inspected = await new MediaInspector().InspectAsync(source.FilePath, token);
                color = inspected.Color;
            }
            catch (MediaImportException) { }
            mapped[source.FilePath] = source with { IsOffline = offline, Color = color };
        }
        // Every state receives the verified records, which are looked up by their path after
        // resolution.
        return MapSources(project, s => mapped[s.FilePath]);
    }
}
