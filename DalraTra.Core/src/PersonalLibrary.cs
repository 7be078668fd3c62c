/*
 * Keeps a personal library of studio presets as one versioned, indented JSON file and validates
 * every item whenever a file is read. Put, Delete, Clear, Export and Import each read the whole
 * list, change it in memory and save it through Write. Write saves to a temporary file beside the
 * target and then moves it over the target. Duplicates are found by a SHA-256 signature of each
 * preset serialized with its id, name, save time and tags blanked. Presets that differ only in
 * those fields therefore count as the same. Capture builds a new preset from a timeline clip,
 * choosing its category from what the clip carries.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace DalraTra.Core;
public sealed class PersonalLibrary(string path)
{
    /// <summary>
    /// Disallowing unmapped members makes a file with unknown properties fail to load rather than
    /// lose those properties on the next save.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true, MaxDepth = 24, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
    /// <summary>
    /// A missing file reads as an empty library, so the first Put creates it.
    /// </summary>
    public StudioPreset[] Read() => File.Exists(path) ? ReadFile(path) : [];
    public static StudioPreset[] ReadFile(string file)
    {
        // The size is checked before the text is read into memory.
        if (new FileInfo(file).Length > 32 * 1024 * 1024) throw new InvalidDataException("Library is too large.");
        var library = JsonSerializer.Deserialize<PersonalLibraryFile>(File.ReadAllText(file), Json) ?? throw new InvalidDataException("Empty library.");
        if (library.Version != 1 || library.Items is null || library.Items.Length > 10_000) throw new InvalidDataException("Invalid library format.");
        foreach (var item in library.Items) Validate(item);
        return library.Items;
    }
    public static void Validate(StudioPreset item)
    {
        if (item is null || item.Id == Guid.Empty || string.IsNullOrWhiteSpace(item.Name) || item.Name.Length > 160 || !Enum.IsDefined(item.Kind) || item.Tags is null || item.Tags.Length > 40 || item.Tags.Any(t => t is null || t.Length > 100) || item.Text?.Length > 100_000) throw new InvalidDataException("Invalid preset.");
        // Duration is optional, but when present it must be finite, positive and no more than
        // 604,800 seconds, which is seven days.
        if (item.Duration is { } duration && (!double.IsFinite(duration) || duration <= 0 || duration > 604_800)) throw new InvalidDataException("Invalid preset duration.");
        AppearanceRules.Validate(item.Appearance);
        AppearanceRules.ValidateStyle(item.Style);
        PlaybackSettings.Validate(item.Audio);
        MotionAnimation.Validate(item.Motion);
        if (item.Appearance?.LocalLight is not null && item.Kind != PresetKind.VideoAppearance) throw new InvalidDataException("Light areas require a media appearance preset.");
        if (item.Appearance?.HdrLight is not null && item.Kind is not (PresetKind.Text or PresetKind.Graphic)) throw new InvalidDataException("HDR light curves require a text or graphic preset.");
        // Each category must carry its own payload, for example a Text preset needs both a style
        // and non-blank text.
        if ((item.Kind == PresetKind.Text && (item.Style is null || string.IsNullOrWhiteSpace(item.Text))) || (item.Kind == PresetKind.Animation && item.Motion is null) || (item.Kind == PresetKind.Graphic && item.Appearance?.Graphic is null) || (item.Kind == PresetKind.VideoEffect && item.Appearance?.Effect is null) || (item.Kind == PresetKind.AudioEffect && item.Audio is null) || (item.Kind == PresetKind.VideoAppearance && item.Appearance is null)) throw new InvalidDataException("Preset contents do not match its category.");
    }
    /// <summary>
    /// The signature relies on the same serializer options as the file, so equal content always
    /// hashes equally.
    /// </summary>
    static string Signature(StudioPreset item) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(item with { Id = Guid.Empty, Name = "", SavedAt = default, Tags = [] }, Json)));
    public void Put(StudioPreset item)
    {
        Validate(item);
        var entries = Read().ToList();
        var signature = Signature(item);
        // Removing by either id or signature makes saving an edited or identical preset replace
        // the old entry, and Insert puts the newest first.
        entries.RemoveAll(p => p.Id == item.Id || Signature(p) == signature);
        entries.Insert(0, item);
        // The limit is checked after duplicates are removed, so replacing an entry in a full
        // library still succeeds, and throwing here leaves the file unchanged.
        if (entries.Count > 10_000) throw new InvalidDataException("Library contains 10,000 entries. Remove unused presets before adding more.");
        Write(path, entries.ToArray());
    }
    public void Delete(Guid id) => Write(path, Read().Where(p => p.Id != id).ToArray());
    public void Clear() => Write(path, []);
    public void Export(string file) => Write(file, Read());
    public int Import(string file)
    {
        // Seeding the set with existing signatures also skips duplicates inside the imported file,
        // because Add returns false on a repeat.
        var imported = ReadFile(file); var entries = Read().ToList(); var signatures = entries.Select(Signature).ToHashSet(); var added = 0;
        foreach (var item in imported)
        {
            // A new content whose id is already taken gets a fresh Guid rather than replacing the
            // existing entry.
            if (signatures.Add(Signature(item))) { entries.Add(entries.Any(p => p.Id == item.Id) ? item with { Id = Guid.NewGuid() } : item); added++; }
        }
        if (entries.Count > 10_000) throw new InvalidDataException("Merged library exceeds 10,000 entries.");
        // The merged list is reordered by save time, newest first, and the return value counts
        // only newly added presets.
        Write(path, entries.OrderByDescending(p => p.SavedAt).ToArray());
        return added;
    }
    static void Write(string file, StudioPreset[] entries)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(file))!; Directory.CreateDirectory(directory);
        var temp = Path.Combine(directory, ".presets-" + Guid.NewGuid().ToString("N") + ".tmp");
        // If serializing or moving fails, the finally block removes the temporary file and the
        // target keeps its old contents.
        try { File.WriteAllText(temp, JsonSerializer.Serialize(new PersonalLibraryFile(1, entries), Json)); File.Move(temp, file, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    public static StudioPreset? Capture(TimelineClip clip)
    {
        // Clip names are cut to 80 characters, well under the 160 that Validate allows.
        var name = clip.BaseName.Length > 80 ? clip.BaseName[..80] : clip.BaseName; var id = Guid.NewGuid(); var now = DateTimeOffset.Now;
        // A motion effect takes precedence and is saved under the motion's own name, not the clip
        // name.
        if (clip.Appearance?.Effect?.Motion is { } motion) return new(id, motion.Name, PresetKind.Animation, now, [], null, null, null, null, motion);
        if (clip.Appearance?.Effect is { } effect) return new(id, name, PresetKind.VideoEffect, now, [], new CueAppearance(1, 1, 0, 0, 1, 1, 0, 0, 0, 0, 0, effect with { SwapTrackId = null }));
        // Rate and Reverse are reset so an audio preset carries only tone and effect settings, and
        // it is captured only when playback differs from the defaults.
        if (ProjectTimeline.HasAudio(clip) && clip.Appearance?.Playback is { } playback && playback != PlaybackSettings.Default) return new(id, name, PresetKind.AudioEffect, now, [], null, null, null, playback with { Rate = 1, Reverse = false });
        if (clip.Appearance?.Graphic is not null) return new(id, name, PresetKind.Graphic, now, [], clip.Appearance, null, clip.TextOverride);
        if (clip.Cue is { } cue) return new(id, name, PresetKind.Text, now, [], clip.Appearance, SubtitleAppearance.Read(clip, true), clip.TextOverride ?? cue.Text);
        if (clip.Source.Kind is MediaKind.Video or MediaKind.Image && clip.Appearance is { } video && video != AppearanceRules.Default) return new(id, name, PresetKind.VideoAppearance, now, [], video with { Playback = null });
        // Null means the clip has nothing that differs from defaults worth saving.
        return null;
    }
}
