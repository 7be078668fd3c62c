/*
 * Works out how an opened project is treated: whether it is a recovery copy, which path, save
 * options and saved signature apply, and which open and save folders go into the returned
 * preferences. IsInternal tests whether a path lies inside the recovery folder, and Resolve uses
 * it to pick the ordinary branch and to reject paths and folders that point back into that folder.
 */
namespace DalraTra.Core;

public sealed record ProjectRecoveryLocation(
    bool IsRecovery,
    string ProjectPath,
    ProjectSaveOptions SaveOptions,
    string SavedSignature,
    StudioPreferences Preferences)
{
    /// <summary>
    /// The match ignores case, and the root gets a trailing separator so that a sibling such as
    /// "Recovery2" does not match "Recovery". The folder itself counts as inside.
    /// </summary>
    public static bool IsInternal(string path, string recoveryFolder)
    {
        try
        {
            string normal = Path.GetFullPath(path);
            string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(recoveryFolder));
            return normal.Equals(root, StringComparison.OrdinalIgnoreCase)
                || normal.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        {
            // A malformed path counts as outside instead of throwing.
            return false;
        }
    }

    public static ProjectRecoveryLocation Resolve(
        StudioProject project,
        string openedPath,
        StudioPreferences preferences,
        string recoveryFolder,
        bool recovering = false)
    {
        // A preference folder is kept only if it is non-blank and outside the recovery folder.
        // Otherwise it is null, so the ?? chains below fall through to the next choice.
        string NormalFolder(string folder) => !string.IsNullOrWhiteSpace(folder) && !IsInternal(folder, recoveryFolder)
            ? folder
            : null;

        // On an ordinary open, the open folder becomes the file's directory and the save folder is
        // left unchanged.
        if (!recovering && project.Recovery is null && !IsInternal(openedPath, recoveryFolder))
        {
            return new ProjectRecoveryLocation(
                false,
                openedPath,
                project.SaveOptions ?? new ProjectSaveOptions(false, true, true, true, true, true),
                null,
                preferences with { OpenFolder = Path.GetDirectoryName(openedPath) });
        }

        string recoveredPath = project.Recovery?.ProjectPath;
        if (recoveredPath is not null)
        {
            try
            {
                // The stored path is kept only if it is fully qualified, outside the recovery
                // folder, and ends in one of the two project extensions.
                recoveredPath = Path.IsPathFullyQualified(recoveredPath)
                    && !IsInternal(recoveredPath, recoveryFolder)
                    && (recoveredPath.EndsWith(".palkasvideo", StringComparison.OrdinalIgnoreCase)
                    || recoveredPath.EndsWith(".palkasvideo.json", StringComparison.OrdinalIgnoreCase))
                        ? Path.GetFullPath(recoveredPath)
                        : null;
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
            {
                recoveredPath = null;
            }
        }
        string recoveredFolder = recoveredPath is null ? null : Path.GetDirectoryName(recoveredPath);
        // For example, with no recovered path, an OpenFolder inside the recovery folder and a
        // SaveFolder of D:\Work, both open and save resolve to D:\Work.
        string open = recoveredFolder ?? NormalFolder(preferences.OpenFolder) ?? NormalFolder(preferences.SaveFolder) ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        string save = NormalFolder(preferences.SaveFolder) ?? recoveredFolder ?? open;
        // With no usable recovered path, the save options and signature are null. The fallback
        // options set their first flag from whether the extension is .palkasvideo rather than
        // .palkasvideo.json.
        return new ProjectRecoveryLocation(
            true,
            recoveredPath,
            recoveredPath is null ? null : project.Recovery?.SaveOptions ?? new ProjectSaveOptions(recoveredPath.EndsWith(".palkasvideo", StringComparison.OrdinalIgnoreCase), true, true, true, true, true),
            recoveredPath is null ? null : project.Recovery?.SavedSignature,
            preferences with { OpenFolder = open, SaveFolder = save });
    }
}
