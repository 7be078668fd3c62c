/*
 * Keeps a local library of downloadable assets, such as fonts and sounds, under one root
 * directory. Each kind has a cached manifest file and a folder of installed assets laid out as
 * kind/id/version. RefreshAsync fetches a manifest over HTTPS and caches it after Validate passes;
 * Cached reads that copy back. DownloadAsync fetches an asset's files into its folder and writes
 * asset.json last, and Installed lists only folders whose asset.json and file sizes still check
 * out. Every download passes CheckUrl and a size and SHA-256 check before a temporary file is
 * moved into place, and previews go to a separate folder with random names.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DalraTra.Core;

public sealed class AssetCatalog
{
    private readonly string root;
    /// <summary>
    /// Redirects are not followed, so a 3xx reply fails EnsureSuccessStatusCode instead of leading
    /// away from the hosts CheckUrl allows. The client has no overall timeout because each request
    /// sets its own through a linked token: 25 seconds for a manifest and 10 minutes per file.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan };
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
    /// <summary>
    /// Used for ids, versions and file names: 1 to 96 characters, starting with a letter or digit,
    /// then letters, digits, dot, underscore or hyphen, so no path separator can reach
    /// Path.Combine.
    /// </summary>
    private static readonly Regex Identifier = new(@"^[a-zA-Z0-9][a-zA-Z0-9._-]{0,95}$", RegexOptions.CultureInvariant);

    public AssetCatalog(string directory) => root = Path.GetFullPath(directory);
    /// <summary>
    /// The lowercase enum name is both the folder name and the manifest file prefix; an undefined
    /// enum value throws instead of producing a path.
    /// </summary>
    private static string Folder(CatalogKind kind) => Enum.IsDefined(kind)
        ? kind.ToString().ToLowerInvariant() : throw new InvalidDataException("Invalid catalog kind.");
    public static Uri ManifestUri(CatalogKind kind, bool english) => new($"https://video-{(english ? "com" : "de")}.studio-library.example/assets/{Folder(kind)}-manifest.json");
    /// <summary>
    /// The bool overloads here and below map true to Fonts and false to Sounds and forward to the
    /// kind-based methods.
    /// </summary>
    public static Uri ManifestUri(bool fonts, bool english) => ManifestUri(fonts ? CatalogKind.Fonts : CatalogKind.Sounds, english);
    /// <summary>
    /// A missing minimum always passes. Build metadata after '+' and a prerelease suffix after '-'
    /// are cut before comparing, and a prerelease of exactly the required version fails: with
    /// minimum 2.1.0, "2.1.0+abc" passes, "2.1.0-beta" fails and "2.2.0-beta" passes.
    /// </summary>
    public static bool Supports(CatalogAsset asset, string appVersion) => asset.MinimumVersion is not { } minimum || Version.TryParse(minimum, out var required) && Version.TryParse(appVersion.Split('+')[0].Split('-')[0], out var current) && (current > required || (current == required && !appVersion.Contains('-')));
    public static void Validate(AssetManifest manifest, bool fonts) => Validate(manifest, fonts ? CatalogKind.Fonts : CatalogKind.Sounds);

    public AssetManifest Cached(bool fonts) => Cached(fonts ? CatalogKind.Fonts : CatalogKind.Sounds);
    public Task<AssetManifest> RefreshAsync(bool fonts, bool english, CancellationToken token) => RefreshAsync(fonts ? CatalogKind.Fonts : CatalogKind.Sounds, english, token);

    public InstalledAsset[] Installed(bool fonts) => Installed(fonts ? CatalogKind.Fonts : CatalogKind.Sounds);
    public Task<InstalledAsset> DownloadAsync(CatalogAsset asset, bool fonts, IProgress<double>? progress, CancellationToken token) => DownloadAsync(asset, fonts ? CatalogKind.Fonts : CatalogKind.Sounds, progress, token);

    /// <summary>
    /// Accepts only absolute https URLs with no user info, the default port and one of two fixed
    /// hosts; anything else throws InvalidDataException.
    /// </summary>
    private static void CheckUrl(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var u) || u.Scheme != "https" || u.UserInfo.Length > 0 || !u.IsDefaultPort ||
            u.Host is not ("video-de.studio-library.example" or "video-com.studio-library.example")) throw new InvalidDataException("Die Asset-Adresse gehört nicht zur Studio-Bibliothek.");
    }

    /// <summary>
    /// Throws InvalidDataException on the first broken rule, so a manifest is accepted whole or not
    /// at all. It is also run on single-asset manifests built from asset.json files and download
    /// requests.
    /// </summary>
    public static void Validate(AssetManifest manifest, CatalogKind kind)
    {
        var fonts = kind == CatalogKind.Fonts;
        // Evaluated only for its check, so an undefined kind fails before any entry is examined.
        _ = Folder(kind);
        if (manifest.Version != 1 || manifest.Assets is null || manifest.Assets.Length > 10000) throw new InvalidDataException("Ungültiger Bibliothekskatalog.");
        // Ids are compared case-insensitively because they become folder names.
        HashSet<string> ids = new(StringComparer.OrdinalIgnoreCase);
        foreach (var a in manifest.Assets)
        {
            // Each entry needs a valid id and version, a unique id, a name of 1 to 300 non-blank
            // characters, a license, 1 to 64 files, a family for fonts, and a finite positive
            // duration when one is given.
            if (a is null || !Identifier.IsMatch(a.Id ?? "") || !Identifier.IsMatch(a.Version ?? "") || !ids.Add(a.Id) ||
            string.IsNullOrWhiteSpace(a.Name) || a.Name.Length > 300 || string.IsNullOrWhiteSpace(a.License) || a.Files is null ||
            a.Files.Length is < 1 or > 64 || (fonts && string.IsNullOrWhiteSpace(a.Family)) || a.Duration is { } duration && (!double.IsFinite(duration) || duration <= 0)) throw new InvalidDataException("Ungültiger Bibliothekseintrag.");
            if (!Uri.TryCreate(a.LicenseUrl, UriKind.Absolute, out var licenseUrl) || licenseUrl.Scheme != "https") throw new InvalidDataException("Ungültiger Lizenzlink.");
                if (a.Tags is { } tags && (tags.Length > 64 || Array.Exists(tags, t => string.IsNullOrWhiteSpace(t) || t.Length > 100))) throw new InvalidDataException("Ungültige Asset-Tags.");
                // A minimum version must be exactly three numeric parts such as 1.4.0, and
                // Templates and Presets entries must have one.
                if (a.MinimumVersion is { } minimum && (!Regex.IsMatch(minimum, @"\A[0-9]+\.[0-9]+\.[0-9]+\z") || !Version.TryParse(minimum, out _)) ||
                    kind is CatalogKind.Templates or CatalogKind.Presets && a.MinimumVersion is null) throw new InvalidDataException("Invalid minimum studio version.");
            // Only Sounds entries may carry a preview; every other kind rejects it.
            if (kind != CatalogKind.Sounds && a.Preview is not null) throw new InvalidDataException("Fonts unterstützen keine Audio-Hörprobe.");
            if (a.Preview is { } previewForSize && previewForSize.Size > 16_777_216) throw new InvalidDataException("Die komprimierte Hörprobe darf höchstens 16 MiB groß sein.");
            HashSet<string> files = new(StringComparer.OrdinalIgnoreCase);
            // The preview is checked together with the files, so it gets the same name, size, hash
            // and URL rules, and its name must differ from every file name.
            foreach (var f in a.Preview is null ? a.Files : a.Files.Append(a.Preview))
            {
                if (f is null || !Identifier.IsMatch(f.Name ?? "") || !files.Add(f.Name) || f.Size is <= 0 or > 512L * 1024 * 1024 ||
                    f.Sha256 is null || !Regex.IsMatch(f.Sha256, @"\A[0-9a-fA-F]{64}\z")) throw new InvalidDataException("Ungültige Asset-Datei.");
                var ext = Path.GetExtension(f.Name).ToLowerInvariant();
                // The allowed type depends on the kind: font and audio extensions are matched
                // case-insensitively after lowering, and templates and presets need a full name
                // suffix plus a lower size cap of 16 MiB and 4 MiB.
                var allowed = kind switch
                {
                    CatalogKind.Fonts => ext is ".ttf" or ".otf",
                    CatalogKind.Sounds => ext is ".wav" or ".mp3" or ".ogg" or ".m4a" or ".aac" or ".aif" or ".flac" or ".opus" or ".aiff",
                    CatalogKind.Templates => f.Name.EndsWith(".palkasvideo.json", StringComparison.OrdinalIgnoreCase) && f.Size <= 16_777_216,
                    CatalogKind.Presets => f.Name.EndsWith(".palkaspresets.json", StringComparison.OrdinalIgnoreCase) && f.Size <= 4_194_304,
                    _ => false
                };
                if (!allowed) throw new InvalidDataException("Unzulässiger Dateityp in der Bibliothek.");
                CheckUrl(f.Url);
            }
        }
    }

    private string CatalogPath(CatalogKind kind) => Path.Combine(root, Folder(kind) + "-manifest.json");
    /// <summary>
    /// Returns the cached manifest for a kind only if it still passes Validate.
    /// </summary>
    public AssetManifest Cached(CatalogKind kind)
    {
        try
        {
            var value = JsonSerializer.Deserialize<AssetManifest>(File.ReadAllText(CatalogPath(kind)), Json);
            Validate(value!, kind);
            return value!;
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or JsonException or InvalidDataException or NullReferenceException)
        {
            // A missing, unreadable, malformed or invalid cache all give the same empty version-1
            // manifest. A null deserialization result ends up here through the
            // NullReferenceException Validate raises.
            return new(1, Array.Empty<CatalogAsset>());
        }
    }

    /// <summary>
    /// Downloads and validates a manifest, then replaces the cached copy; a failure at any step
    /// throws and leaves the old cache untouched.
    /// </summary>
    public async Task<AssetManifest> RefreshAsync(CatalogKind kind, bool english, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(25));
        using var response = await Http.GetAsync(ManifestUri(kind, english), HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        response.EnsureSuccessStatusCode();
        await using var input = await response.Content.ReadAsStreamAsync(timeout.Token);
        using MemoryStream output = new();
        byte[] buffer = new byte[16 * 1024];
        int read;
        while ((read = await input.ReadAsync(buffer, timeout.Token)) > 0)
        {
            // The body is read in 16 KiB chunks and rejected as soon as it would pass 4 MiB,
            // whatever the server claims its length is.
            if (output.Length + read > 4L * 1024 * 1024) throw new InvalidDataException("Bibliothekskatalog ist zu groß.");
            output.Write(buffer, 0, read);
        }
        var data = output.ToArray();
        AssetManifest manifest = JsonSerializer.Deserialize<AssetManifest>(data, Json) ?? throw new InvalidDataException("Leerer Bibliothekskatalog.");
        Validate(manifest, kind);
        Directory.CreateDirectory(root);
        // The cache holds the re-serialized validated manifest rather than the raw bytes, and the
        // write uses the caller's token, not the 25-second one.
        await AtomicWrite(CatalogPath(kind), JsonSerializer.SerializeToUtf8Bytes(manifest, Json), token);
        return manifest;
    }

    /// <summary>
    /// Finds every asset.json below the kind's folder, skipping reparse points and inaccessible
    /// entries. Entries that fail to parse or validate are dropped silently.
    /// </summary>
    public InstalledAsset[] Installed(CatalogKind kind)
    {
        var directory = Path.Combine(root, Folder(kind));
        if (!Directory.Exists(directory)) return [];
        List<InstalledAsset> result = [];
        foreach (var asset in Directory.EnumerateFiles(directory, "asset.json", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint }))
        {
            try
            {
                var a = JsonSerializer.Deserialize<CatalogAsset>(File.ReadAllText(asset), Json);
                Validate(new(1, [a!]), kind);
                string[] files = a!.Files.Select(f => Path.Combine(Path.GetDirectoryName(asset)!, f.Name)).ToArray();
                // An asset counts as installed when every listed file exists with the catalog
                // size; hashes are not recomputed here.
                if (files.Select((file, index) => File.Exists(file) && new FileInfo(file).Length == a.Files[index].Size).All(v => v)) result.Add(new(a, files));
            }
            catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or JsonException or InvalidDataException or NullReferenceException) { }
        }
        // Sorted newest version first across all ids; versions that do not parse as Version sort
        // as 0.0.
        return result.OrderByDescending(a => Version.TryParse(a.Asset.Version, out var v) ? v : new()).ToArray();
    }

    /// <summary>
    /// Installs an asset into root/kind/id/version, reusing files already there whose size and hash
    /// match, and returns the asset with its local paths.
    /// </summary>
    public async Task<InstalledAsset> DownloadAsync(CatalogAsset asset, CatalogKind kind, IProgress<double>? progress, CancellationToken token)
    {
        Validate(new(1, [asset]), kind);
        var folder = Path.Combine(root, Folder(kind), asset.Id, asset.Version);
        Directory.CreateDirectory(folder);
        List<string> paths = [];
        // Validation makes every size positive, so total is never zero in the progress divisions
        // below.
        long total = asset.Files.Sum(f => f.Size), completed = 0;
        foreach (var file in asset.Files)
        {
            string path = Path.Combine(folder, file.Name);
            // A file already on disk is kept only if both its length and the hash from
            // ProjectStorage.HashAsync match the catalog.
            bool reuse = File.Exists(path) && new FileInfo(path).Length == file.Size && (await ProjectStorage.HashAsync(path, token)).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase);
            if (!reuse)
            {
                long offset = completed;
                // Progress is the share of all bytes, counting earlier files as done: with files
                // of 100 and 300 bytes, halfway through the second reports (100 + 150) / 400 =
                // 0.625.
                await DownloadFile(file, path, new Progress<long>(bytes => progress?.Report((double)(offset + bytes) / total)), token);
            }
            completed += file.Size;
            paths.Add(path);
            progress?.Report((double)completed / total);
        }
        // asset.json is written only after every file is in place, so an interrupted download
        // never appears in Installed.
        await AtomicWrite(Path.Combine(folder, "asset.json"), JsonSerializer.SerializeToUtf8Bytes(asset, Json), token);
        return new(asset, paths.ToArray());
    }

    /// <summary>
    /// Points a media asset that references a library sound at the installed sound file. An
    /// existing fully qualified path is kept; otherwise the path is rebuilt under root/sounds and
    /// the asset is marked offline when that file is missing.
    /// </summary>
    public MediaAsset Resolve(MediaAsset source)
    {
        if (source.LibrarySound is not { } reference) return source;
        LibrarySoundReference.Validate(source);
        if (Path.IsPathFullyQualified(source.FilePath) && File.Exists(source.FilePath)) return source;
        string path = Path.Combine(root, "sounds", reference.Asset.Id, reference.Asset.Version, reference.FileName);
        return source with { FilePath = path, IsOffline = !File.Exists(path) };
    }

    /// <summary>
    /// Validates the asset as a sound, then downloads its preview, or its first file when it has
    /// none, to a new random name in the previews folder and returns the path.
    /// </summary>
    public async Task<string> PreviewAsync(CatalogAsset asset, CancellationToken token)
    {
        Validate(new(1, [asset]), false);
        var directory = Path.Combine(root, "previews");
        Directory.CreateDirectory(directory);
        var file = asset.Preview ?? asset.Files[0];
        var path = Path.Combine(directory, Guid.NewGuid().ToString("N") + Path.GetExtension(file.Name));
        await DownloadFile(file, path, null, token);
        return path;
    }

    /// <summary>
    /// Deletes preview files last written more than a day ago; I/O and permission errors stop the
    /// sweep quietly.
    /// </summary>
    public void RemoveStalePreviews()
    {
        var directory = Path.Combine(root, "previews");
        if (!Directory.Exists(directory)) return;
        try
        {
            foreach (var file in Directory.EnumerateFiles(directory))
                if (File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddDays(-1)) DeletePreview(file);
        }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    public void DeletePreview(string? path)
    {
        // Only paths inside root/previews are deleted; adding the separator keeps a sibling folder
        // whose name merely starts with "previews" from matching.
        if (path is null || !Path.GetFullPath(path).StartsWith(Path.Combine(root, "previews") + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return;
        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Streams one catalog file to a temporary file while counting bytes and hashing, and moves it
    /// to the destination only if size and SHA-256 both match.
    /// </summary>
    private static async Task DownloadFile(CatalogFile file, string destination, IProgress<long>? progress, CancellationToken token)
    {
        CheckUrl(file.Url);
        // A random suffix keeps concurrent downloads of the same destination from sharing a
        // temporary file.
        string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".partial";
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromMinutes(10));
        try
        {
            using var response = await Http.GetAsync(file.Url, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            response.EnsureSuccessStatusCode();
            // A declared Content-Length that differs from the catalog size is rejected before any
            // body is read.
            if (response.Content.Headers.ContentLength is { } length && length != file.Size) throw new InvalidDataException("Die Dateigröße stimmt nicht mit dem Katalog überein.");
            await using var input = await response.Content.ReadAsStreamAsync(timeout.Token);
            using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long received = 0;
            // CreateNew fails rather than overwrite if the temporary name already exists.
            await using (FileStream output = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, true))
            {
                byte[] buffer = new byte[128 * 1024];
                int read;
                while ((read = await input.ReadAsync(buffer, timeout.Token)) > 0)
                {
                    received += read;
                    if (received > file.Size) throw new InvalidDataException("Download überschreitet die erwartete Größe.");
                    hash.AppendData(buffer.AsSpan(0, read));
                    await output.WriteAsync(buffer.AsMemory(0, read), timeout.Token);
                    progress?.Report(received);
                }
            }
            // A short body or a wrong hash throws here, and the finally block then removes the
            // temporary file.
            if (received != file.Size || !Convert.ToHexString(hash.GetHashAndReset()).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Download unvollständig oder Prüfsumme falsch.");
            File.Move(temporary, destination, true);
        }
        finally
        {
            // After a successful move the temporary file is gone; after any failure or
            // cancellation it is deleted here.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Writes to a uniquely named temporary file and then moves it over the target, so readers see
    /// the old file or the complete new one.
    /// </summary>
    private static async Task AtomicWrite(string path, byte[] data, CancellationToken token)
    {
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
            await File.WriteAllBytesAsync(temporary, data, token);
            File.Move(temporary, path, true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
