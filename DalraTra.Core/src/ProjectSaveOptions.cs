namespace DalraTra.Core;

public sealed record ProjectSaveOptions(
    bool Package,
    bool Video = true,
    bool Audio = true,
    bool Text = true,
    bool Images = true,
    bool History = true)
{
    /// <summary>A plain project file (no package) with every flag set, as an unsaved project is saved.</summary>
    public static ProjectSaveOptions Default { get; } = new(false);

    /// <summary>
    /// Title and Text are never included (their cues live in the project, and opening a package
    /// extracts neither), and nothing is included unless Package is set;
    /// any other kind without its own flag follows Text.
    /// </summary>
    public bool Includes(MediaKind kind) =>
        kind is not (MediaKind.Title or MediaKind.Text) &&
        Package && kind switch
        {
            MediaKind.Video => Video,
            MediaKind.Audio => Audio,
            MediaKind.Image => Images,
            _ => Text
        };
}
