/*
 * Holds the user's keyboard overrides, keyed by the ids in Ids, and resolves each command's
 * effective gesture against the defaults in StudioShortcuts.All. Set and Import build a proposed
 * copy of Overrides, pass it to Check and only then swap it in, so a rejected change leaves the
 * current map untouched. Load, RestoreOverrides and Reset replace or clear the map without Check.
 * Read is shared by Load and Import and enforces the file limits, and Save writes the schema-1
 * shape back.
 */
using System.Text.Json;

namespace DalraTra.Core;

public sealed partial class StudioKeymap
{
    /// <summary>
    /// Command names map to the ids stored in keymap files; an unknown command makes the indexer
    /// throw KeyNotFoundException in Gesture, Set and Check.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Ids =
        new Dictionary<string, string>
        {
            [nameof(StudioCommands.Save)] = "project.save",
            [nameof(StudioCommands.SaveAs)] = "project.saveAs",
            [nameof(StudioCommands.Open)] = "project.open",
            [nameof(StudioCommands.Reset)] = "project.reset",
            [nameof(StudioCommands.Undo)] = "history.undo",
            [nameof(StudioCommands.Redo)] = "history.redo",
            [nameof(StudioCommands.Copy)] = "cue.copy",
            [nameof(StudioCommands.Paste)] = "cue.paste",
            [nameof(StudioCommands.CopyMetadata)] = "cue.metadataCopy",
            [nameof(StudioCommands.PasteMetadata)] = "cue.metadataPaste",
            [nameof(StudioCommands.LinkTracks)] = "track.link",
            [nameof(StudioCommands.SelectAll)] = "cue.selectAll",
            [nameof(StudioCommands.Delete)] = "cue.delete",
            ["Play"] = "timeline.playPause",
            ["Cancel"] = "interaction.cancel",
            [nameof(StudioCommands.CapturePlay)] = "capture.globalPlayPause",
            [nameof(StudioCommands.CaptureEnd)] = "capture.globalEnd",
        };

    public Dictionary<string, string> Overrides { get; private set; } =
        new(StringComparer.Ordinal);

    public string Gesture(string command)
    {
        // An override wins outright. Otherwise the default is used unless an override on a known
        // id already holds that same gesture, in which case the command shows as unassigned; e.g.
        // if Open is overridden to Save's default, Gesture of Save returns an empty string.
        if (Overrides.TryGetValue(Ids[command], out var gesture)) return gesture;
        var standard = StudioShortcuts.All.Single(s => s.Command == command).Gesture;
        if (!Overrides.Where(p => Ids.Values.Contains(p.Key)).Any(p => p.Value == standard))
            return standard;
        return "";
    }

    public void Set(string command, string? gesture)
    {
        var proposed = new Dictionary<string, string>(Overrides);
        // Null drops the override so the command falls back to its default.
        if (gesture == null) proposed.Remove(Ids[command]);
        else proposed[Ids[command]] = Normalize(gesture);
        Check(proposed);
        Overrides = proposed;
    }

    /// <summary>
    /// Effective gestures are checked across every default shortcut, with overrides applied. A
    /// default already blanked by a kept override is not counted; a new clash with a default is.
    /// Ids that no shortcut uses are not checked.
    /// </summary>
    private void Check(Dictionary<string, string> proposed)
    {
        var used = new HashSet<string>();
        foreach (var shortcut in StudioShortcuts.All)
        {
            // Example: with no prior overrides, setting Open to Save's default gesture leaves
            // Save's default in effect, because that override is not yet in Overrides, so the
            // second Add fails and Check throws.
            var gesture = proposed.TryGetValue(Ids[shortcut.Command], out var own) ? own
                : proposed.Any(p => Ids.Values.Contains(p.Key) && p.Value == shortcut.Gesture && Overrides.GetValueOrDefault(p.Key) == p.Value)
                    ? "" : shortcut.Gesture;
            if (gesture.Length > 0 && !used.Add(gesture))
                throw new InvalidDataException(
                    "Tastenkombination bereits belegt / Shortcut already assigned: " + gesture);
        }
    }

    public void Reset() => Overrides.Clear();
    public void RestoreOverrides(IReadOnlyDictionary<string, string> saved) =>
        Overrides = new(saved, StringComparer.Ordinal);

    public void Import(string file)
    {
        var saved = Read(file);
        var proposed = new Dictionary<string, string>(Overrides);
        // File entries replace current ones key by key, and current overrides absent from the file
        // are kept.
        foreach (var p in saved) proposed[p.Key] = p.Value;
        Check(proposed);
        Overrides = proposed;
    }

    private static Dictionary<string, string> Read(string file)
    {
        if (new FileInfo(file).Length > 262_144)
            throw new InvalidDataException("Keymap zu groß / Keymap too large.");
        var keymap = JsonSerializer.Deserialize<KeymapFile>(File.ReadAllText(file));
        // A null result, any schema other than 1, a missing Overrides map or more than 1000
        // entries raise InvalidDataException.
        if (keymap?.Schema != 1 || keymap.Overrides == null || keymap.Overrides.Count > 1000)
            throw new InvalidDataException("Ungültige Keymap / Invalid keymap.");
        return keymap.Overrides.ToDictionary(p => p.Key, p => Normalize(p.Value));
    }

    public void Load(string file)
    {
        // A missing file is not an error, and the current overrides stay as they are.
        if (!File.Exists(file)) return;
        var saved = Read(file);
        // Only non-empty gestures on known ids must be unique among themselves; a clash with a
        // default is not rejected here but resolved by Gesture, which blanks the displaced
        // default.
        var values = saved.Where(p => Ids.Values.Contains(p.Key) && p.Value.Length > 0)
            .Select(p => p.Value).ToArray();
        if (values.Distinct().Count() != values.Length)
            throw new InvalidDataException("Doppelte Benutzerbelegung / Conflicting user shortcuts.");
        Overrides = saved;
    }

    public void Save(string file)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        // The JSON goes to a uniquely named temporary file beside the target, which is then moved
        // over the target; finally removes the temporary file if the write or the move failed.
        var temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(
                new KeymapFile(1, Overrides), new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temporary, file, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
