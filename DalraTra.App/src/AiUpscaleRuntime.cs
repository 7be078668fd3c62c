using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;

namespace DalraTra.App;

/// <summary>
/// The optional NVIDIA super-resolution runtime: the folder that AiUpscaleRequest.RuntimeDirectory
/// names for AiUpscaleNative, and the one step that downloads and installs it.
/// </summary>
internal static class AiUpscaleRuntime
{
    /// <summary>The libraries AiUpscaleNative loads besides the npp*.dll set.</summary>
    private static readonly string[] Libraries = ["cudart64_12.dll", "NVCVImage.dll", "nvngxruntime.dll", "NVVideoEffects.dll", "nvngx_vsr.dll", "nvVFXVideoSuperRes.dll"];

    /// <summary>
    /// NVIDIA's Windows package of the super-resolution runtime (416 MiB, about 700 MiB unpacked),
    /// pinned by address, size and SHA-256 so that nothing else is ever unpacked as the runtime.
    /// </summary>
    internal const string PackageUrl = "";
    internal const long PackageSize = 0;
    internal const string PackageSha256 = "";

    internal static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalraTra", "AiUpscale");

    /// <summary>The runtime folder, or null while any library AiUpscaleNative loads is missing.</summary>
    internal static string? Find() => Complete(Folder) ? Folder : null;

    private static bool Complete(string folder) =>
        Directory.Exists(folder) && Libraries.All(name => File.Exists(Path.Combine(folder, name))) && Directory.GetFiles(folder, "npp*.dll").Length > 0;

    /// <summary>
    /// Downloads the pinned package, checks its size and digest, unpacks it beside the runtime
    /// folder and only then replaces that folder, so a failed or cancelled install leaves the
    /// previous state. Progress runs from 0 to 1; the download takes the first 90 %.
    /// </summary>
    internal static async Task InstallAsync(IProgress<double> progress, CancellationToken token)
    {
        var parent = Path.GetDirectoryName(Folder)!;
        Directory.CreateDirectory(parent);
        var staging = Path.Combine(parent, ".ai-upscale-" + Guid.NewGuid().ToString("N"));
        var archive = staging + ".zip";
        try
        {
            using (var client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan })
            using (var response = await client.GetAsync(PackageUrl, HttpCompletionOption.ResponseHeadersRead, token))
            {
                response.EnsureSuccessStatusCode();
                if (response.Content.Headers.ContentLength is { } announced && announced != PackageSize)
                    throw new IOException(UiStrings.T("Das NVIDIA-Paket hat eine unerwartete Größe.", "The NVIDIA package has an unexpected size."));
                await using var input = await response.Content.ReadAsStreamAsync(token);
                await using var output = new FileStream(archive, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20, true);
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[1 << 20];
                long total = 0;
                for (int read; (read = await input.ReadAsync(buffer, token)) > 0;)
                {
                    total += read;
                    // A server that sends more than the pinned size is cut off at once.
                    if (total > PackageSize) throw new IOException(UiStrings.T("Das NVIDIA-Paket hat eine unerwartete Größe.", "The NVIDIA package has an unexpected size."));
                    hash.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), token);
                    progress.Report(0.9 * total / PackageSize);
                }
                if (total != PackageSize || !Convert.ToHexString(hash.GetHashAndReset()).Equals(PackageSha256, StringComparison.OrdinalIgnoreCase))
                    throw new IOException(UiStrings.T("Das NVIDIA-Paket konnte nicht bestätigt werden.", "The NVIDIA package could not be verified."));
            }
            token.ThrowIfCancellationRequested();
            // ExtractToDirectory refuses entries that would land outside the staging folder. The
            // package's licence texts are unpacked with the libraries and models.
            await Task.Run(() => ZipFile.ExtractToDirectory(archive, staging), token);
            if (!Complete(staging))
                throw new IOException(UiStrings.T("Das NVIDIA-Paket enthält die KI-Laufzeit nicht vollständig.", "The NVIDIA package does not contain the complete AI runtime."));
            token.ThrowIfCancellationRequested();
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
            Directory.Move(staging, Folder);
            progress.Report(1);
        }
        finally
        {
            if (File.Exists(archive)) File.Delete(archive);
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }
    }
}
