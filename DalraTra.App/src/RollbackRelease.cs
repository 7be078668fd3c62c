namespace DalraTra.App;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Velopack;

/// Update 5 verifies by announced version and full package hash before trusting a channel.
internal static class RollbackRelease
{
    internal const string Version = "0.7.0";
    internal const string Id = "beta-0.7.0-2026-10-10";
    internal const string Sha256 = "249C6FEFC10E2537695403F5551124365329F6DF0DB048C212AA845FA694BC65";
    internal const long Size = 159106538L;

    internal static string Feed(bool english) =>
        $"https://{(english ? "en" : "de")}.video-updates.example/updates/windows/rollback/{Id}/";

    internal static string Page(bool english) =>
        $"https://{(english ? "en" : "de")}.video-updates.example/#rollback";

    /// <summary>
    /// True when the installed version is newer than the rollback target; an unparsable version
    /// yields false.
    /// </summary>
    internal static bool IsOlderThan(string installed) =>
        SemanticVersion.TryParse(installed, out SemanticVersion? current)
        && current > SemanticVersion.Parse(Version);

    /// A manifest cannot impersonate an older binary, wrong product size or altered digest.
    internal static bool Matches(UpdateInfo? update, string installed)
    {
        // Only a downgrade carrying a full release can qualify, and only from a newer install.
        if (!IsOlderThan(installed) || update is not { IsDowngrade: true, TargetFullRelease: { } asset })
        {
            return false;
        }
        // Package id, version, type, file name, size and digest must all match; the digest is
        // compared case-insensitively.
        return asset.PackageId == "DalraTra"
            && asset.Version == SemanticVersion.Parse(Version)
            && asset.Type == VelopackAssetType.Full
            && asset.FileName == "DalraTra-0.7.0-full.nupkg"
            && asset.Size == Size
            && string.Equals(asset.SHA256, Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// Nothing is trusted unless this verified target still matches when its exact bytes arrive.
    internal static async Task DownloadAsync(UpdateManager manager, UpdateInfo target,
        string installed, Action<int> progress, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // The target is checked again just before download, so an unverified UpdateInfo throws
        // instead of being fetched.
        if (!Matches(target, installed))
        {
            throw new IOException("Rollback package does not match the verified restore point.");
        }
        await manager.DownloadUpdatesAsync(target, progress, token).ConfigureAwait(true);
        // A cancellation arriving while the download finishes still surfaces as cancelled.
        token.ThrowIfCancellationRequested();
    }
}
