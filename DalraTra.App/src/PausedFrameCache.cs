/*
 * Caches preview frames for a paused video within a byte budget, and reads single frames with
 * ffmpeg. Each entry sits in one of two recency lists. Frames returned by Get or stored by Add are
 * protected in the visited list, and all others wait in the recent list. Eviction takes the oldest
 * recent entry before any visited one, and protected entries are demoted whenever they exceed half
 * the limit. Entries that carry a coverage start also register their time under a per-file
 * identity, so one stored frame can answer requests for earlier times it covers. PausedVideoFrame
 * maps timeline positions to source times and decodes one frame into a frozen bitmap.
 */
using System.IO;
using System.Numerics;
using DalraTra.Core;

namespace DalraTra.App;

/// <summary>A byte-bounded exact source-frame cache. Recency is tracked independently of lookup order.</summary>
internal sealed class PausedFrameCache(long? limit = null) {
    /// <summary>
    /// Equality covers every field, so a different size, write time, height or color makes a
    /// separate entry. The same key with Time set to 0 serves as the per-file identity that groups
    /// frames for range lookups.
    /// </summary>
    internal readonly record struct Key(string Path, long Size, long Modified, double Time, int Height, VideoColor Color);

    /// <summary>
    /// Holds either a frozen bitmap or a raw pixel array, and Bytes is what it is charged against
    /// the limit. Protected tells which recency list owns its node, and Pooled tells whether its
    /// array may go back to the shared ArrayPool.
    /// </summary>
    private sealed class Entry(Key key, System.Windows.Media.Imaging.BitmapSource? image, byte[]? pixels, int width, int height, long bytes) {
        internal readonly Key Key = key;
        internal System.Windows.Media.Imaging.BitmapSource? Image = image;
        internal byte[]? Pixels = pixels;
        internal readonly int Width = width, Height = height;
        internal long Bytes = bytes;
        internal bool Protected, Pooled = true;
        /// <summary>
        /// When set, the entry stands for every requested time after this value up to its own key
        /// time.
        /// </summary>
        internal double? CoverageStart;

        /// <summary>
        /// The array returns to the shared pool only when recycling is asked for and the entry is
        /// Pooled, so evictions from Resize and Clear never return arrays.
        /// </summary>
        internal void Release(bool recycle) {
            if (Pixels is { } bytes) {
                if (recycle && Pooled) System.Buffers.ArrayPool<byte>.Shared.Return(bytes);
                Pixels = null;
            }
            Image = null;
        }
    }

    /// <summary>
    /// ranges holds, per identity, the sorted times of entries that have a coverage start; Find and
    /// Covers search it.
    /// </summary>
    private readonly Dictionary<Key, LinkedListNode<Entry>> entries = [];
    private readonly Dictionary<Key, SortedSet<double>> ranges = [];
    /// <summary>
    /// The front of each list is the most recently used entry; the last node of recent is evicted
    /// first, and visited is used only once recent is empty.
    /// </summary>
    private readonly LinkedList<Entry> recent = [], visited = [];
    /// <summary>
    /// A limit passed to the constructor stays fixed; without one the budget is recomputed by
    /// RefreshBudget.
    /// </summary>
    private readonly bool automatic = limit is null;
    private long limit = limit ?? PreviewMemoryBudget.Current(), protectedBytes;
    private long nextBudgetCheck = Environment.TickCount64 + 1_000;
    internal long Bytes { get; private set; }
    internal long Limit => limit;
    internal int Count => entries.Count;
    internal bool PreloadedBudget { get; private set; }

    /// <summary>
    /// Recomputes at most once per second of TickCount64 unless forced, and a smaller budget evicts
    /// at once through Resize.
    /// </summary>
    internal void RefreshBudget(bool force = false) {
        if (!automatic) return;
        long currentTick = Environment.TickCount64;
        if (!force && currentTick < nextBudgetCheck) return;
        nextBudgetCheck = currentTick + 1_000;
        Resize(PreviewMemoryBudget.Current(Bytes, PreloadedBudget));
    }

    internal void EnablePreloadBudget() {
        PreloadedBudget = true;
        RefreshBudget(true);
    }

    internal void ResetBudget() {
        PreloadedBudget = false;
        RefreshBudget(true);
    }

    /// <summary>
    /// An exact key wins. Otherwise only the first stored time at or after the requested time is
    /// checked, and it matches when the request lies strictly after that entry's coverage start.
    /// Example: an entry at 2.0 covering from 1.5 answers 1.8 but not 1.5.
    /// </summary>
    private LinkedListNode<Entry>? Find(Key key) {
        if (entries.TryGetValue(key, out var exact)) return exact;
        if (!ranges.TryGetValue(key with { Time = 0 }, out var times))
            return null;
        foreach (var next in times.GetViewBetween(key.Time, double.MaxValue)) {
            var node = entries[key with { Time = next }];
            if (node.Value.CoverageStart is not { } start || key.Time <= start)
                return null;
            return node;
        }
        return null;
    }

    internal bool Contains(Key key) => Find(key) is not null;

    /// <summary>Range lookup avoids encoding and huge identity strings on a scrub hit/miss.</summary>
    internal bool Covers(MediaAsset source, Key identity, double start, double end) {
        // For captures with a usable frame rate, every frame index in the half-open range must be
        // cached exactly. Example: at 30 fps, 1.0 to 1.1 gives first 30 and last 33, so frames
        // 1.0, 1.0333… and 1.0667 are checked. The .0001 slack keeps float error from adding or
        // dropping a frame.
        if (source.Capture is not null && source.FrameRate is { } rate && rate is > 0 and <= 240) {
            double frameRate = rate;
            long first = (long)Math.Floor(start * frameRate + .0001),
                 last = (long)Math.Ceiling(end * frameRate - .0001);
            for (long frame = first; frame < last; frame++)
                if (!entries.ContainsKey(identity with { Time = SourceTime(source, frame / frameRate) })) return false;
            return true;
        }
        // Otherwise the coverage spans must chain without gaps. The first must begin strictly
        // before start, each later one must begin no later than where the last ended (within
        // 1e-7), and success comes once an entry time reaches end.
        if (!ranges.TryGetValue(identity with { Time = 0 }, out var times))
            return false;
        double covered = start;
        bool first_range = true;
        foreach (double next in times.GetViewBetween(start, double.MaxValue)) {
            if (entries[identity with { Time = next }].Value.CoverageStart is not { } previous
                || previous > covered + .0000001 || first_range && previous >= start)
                return false;
            first_range = false;
            if ((covered = next) >= end - .0000001) return true;
        }
        return false;
    }

    /// <summary>
    /// Only lowers the start of an entry that already has coverage; ranges needs no change because
    /// it stores the entry's own time.
    /// </summary>
    internal void ExtendCoverage(Key key, double start) {
        if (entries.TryGetValue(key, out var node) && node.Value.CoverageStart is { } coverage)
            node.Value.CoverageStart = Math.Min(coverage, start);
    }
    /// <summary>
    /// Preloads may only use free room under the budget; unlike MakeRoom, this never evicts.
    /// </summary>
    internal bool CanPreload(long bytes) {
        RefreshBudget();
        return bytes <= limit - Bytes;
    }

    /// <summary>
    /// Evictions here pass false, so the arrays of dropped entries are not returned to the pool.
    /// </summary>
    internal void Resize(long bytes) {
        limit = Math.Max(0, bytes);
        DemoteVisited();
        while (Bytes > limit) Evict(false);
    }

    /// <summary>
    /// Moves the node to the front of its list. With protect set, an unprotected entry is promoted
    /// into visited and its bytes are counted as protected.
    /// </summary>
    private void Touch(LinkedListNode<Entry> node, bool protect) {
        var entry = node.Value;
        (entry.Protected ? visited : recent).Remove(node);
        if (protect && !entry.Protected) { entry.Protected = true; protectedBytes += entry.Bytes; }
        (entry.Protected ? visited : recent).AddFirst(node);
        DemoteVisited();
    }

    /// <summary>
    /// Keeps protected bytes at no more than half the limit by moving the oldest visited entries to
    /// the front of recent, so they are evicted after the entries already there.
    /// </summary>
    private void DemoteVisited() {
        while (protectedBytes > limit / 2 && visited.Last is { } node) {
            visited.RemoveLast();
            node.Value.Protected = false;
            protectedBytes -= node.Value.Bytes;
            recent.AddFirst(node);
        }
    }

    /// <summary>
    /// Takes the oldest recent node, or the oldest visited one when recent is empty, and removes
    /// the entry from every index and counter; with nothing cached it does nothing.
    /// </summary>
    private void Evict(bool recycle) {
        if ((recent.Last ?? visited.Last) is not { } node) return;
        var entry = node.Value;
        (entry.Protected ? visited : recent).Remove(node);
        entries.Remove(entry.Key);
        if (entry.CoverageStart is not null && ranges.TryGetValue(entry.Key with { Time = 0 }, out var times)) {
            times.Remove(entry.Key.Time);
            if (times.Count == 0) ranges.Remove(entry.Key with { Time = 0 });
        }
        Bytes -= entry.Bytes;
        if (entry.Protected) protectedBytes -= entry.Bytes;
        entry.Release(recycle);
    }

    /// <summary>
    /// For captures with a rate in (0, 240], the time snaps down to the start of its frame, and
    /// every time is then rounded to 9 decimals so equal positions give equal keys. Example: 30 fps
    /// and 1.05 give floor(31.5001) = 31, so 1.033333333.
    /// </summary>
    internal static double SourceTime(MediaAsset source, double time) {
        if (source.Capture is not null && source.FrameRate is { } rate and > 0 and <= 240)
            time = Math.Floor(Math.Max(0, time) * rate + .0001) / rate;
        return Math.Round(time, 9);
    }

    /// <summary>The modified time and exact size make an overwritten recording a new cache identity.</summary>
    internal static Key For(MediaAsset source, double time, int height) {
        var file = new FileInfo(source.FilePath);
        return new Key(Path.GetFullPath(source.FilePath).ToUpperInvariant(), file.Length, file.LastWriteTimeUtc.Ticks,
            SourceTime(source, time), height, source.Color);
    }
    /// <summary>
    /// A hit is promoted into the protected list. On its first Get, a raw-pixel entry becomes a
    /// frozen 96-dpi Bgra32 bitmap and its array is released. Its charge changes to width × height
    /// × 4, for example 8,294,400 bytes for 1920 × 1080, and no eviction follows this change.
    /// </summary>
    internal System.Windows.Media.Imaging.BitmapSource? Get(Key key) {
        RefreshBudget();
        if (Find(key) is not { } node) return null;
        Touch(node, true);
        var entry = node.Value;
        if (entry.Image is null) {
            var image = System.Windows.Media.Imaging.BitmapSource.Create(entry.Width, entry.Height, 96, 96,
                System.Windows.Media.PixelFormats.Bgra32, null, entry.Pixels!, entry.Width * 4);
            image.Freeze();
            entry.Release(true);
            entry.Image = image;
            long decoded = (long)entry.Width * entry.Height * 4;
            Bytes += decoded - entry.Bytes;
            if (entry.Protected) protectedBytes += decoded - entry.Bytes;
            entry.Bytes = decoded;
        }
        return entry.Image;
    }

    /// <summary>Copies an exact source-frame hit without allocating an intermediate bitmap.</summary>
    internal bool CopyTo(Key key, System.Windows.Media.Imaging.WriteableBitmap target) {
        RefreshBudget();
        if (Find(key) is not { } node) return false;
        // Copying refreshes recency without promoting, so frames that are only copied stay in
        // recent.
        Touch(node, false);
        var entry = node.Value;
        var area = new System.Windows.Int32Rect(0, 0, entry.Width, entry.Height);
        // Raw arrays are written with a stride of width × 4. Bitmaps are converted to Bgra32 when
        // needed and copied into the locked back buffer, and the dirty rect marks that region for
        // redraw.
        if (entry.Pixels is { } pixels) target.WritePixels(area, pixels, entry.Width * 4, 0);
        else {
            var image = entry.Image!;
            if (image.Format != System.Windows.Media.PixelFormats.Bgra32) image = new System.Windows.Media.Imaging.FormatConvertedBitmap(
                        image, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            target.Lock();
            try {
                image.CopyPixels(area, target.BackBuffer, target.BackBufferStride * target.PixelHeight, target.BackBufferStride);
                target.AddDirtyRect(area);
            } finally { target.Unlock(); }
        }
        return true;
    }

    /// <summary>
    /// Charges width × height × whole bytes per pixel (1280 × 720 Bgra32 is 3,686,400 bytes) and
    /// inserts the frame as protected. Duplicates and frames larger than the whole limit are
    /// dropped without notice.
    /// </summary>
    internal void Add(Key key, System.Windows.Media.Imaging.BitmapSource image) {
        long bytes = (long)image.PixelWidth * image.PixelHeight * ((image.Format.BitsPerPixel + 7) / 8);
        if (!MakeRoom(key, bytes)) return;
        Insert(new Entry(key, image, null, image.PixelWidth, image.PixelHeight, bytes), true);
    }

    /// <summary>
    /// The entry stays Pooled, so a recycling eviction hands the array to the shared ArrayPool; the
    /// cache takes the array over only when this returns true.
    /// </summary>
    internal bool AddPixels(Key key, byte[] pixels, int width, int height) {
        long bytes = pixels.Length;
        if (!MakeRoom(key, bytes)) return false;
        Insert(new Entry(key, null, pixels, width, height, bytes), false);
        return true;
    }

    /// <summary>
    /// Contains also counts range coverage, so a time already answered by a covering entry is
    /// rejected. The array is marked as not pooled.
    /// </summary>
    internal bool AddPreloaded(Key key, byte[] pixels, int width, int height, double? coverageStart) {
        if (Contains(key) || !CanPreload(pixels.Length)) return false;
        var entry = new Entry(key, null, pixels, width, height, pixels.Length) { Pooled = false, CoverageStart = coverageStart };
        Insert(entry, false);
        return true;
    }

    /// <summary>
    /// An exact duplicate only widens its coverage; otherwise room is made by evicting, unlike
    /// AddPreloaded.
    /// </summary>
    internal void AddDecoded(Key key, PreviewPreload.Frame frame, double? coverageStart) {
        if (entries.ContainsKey(key)) {
            if (coverageStart is { } end) ExtendCoverage(key, end);
            return;
        }
        if (MakeRoom(key, frame.Pixels.Length))
            Insert(new Entry(key, null, frame.Pixels, frame.Width, frame.Height, frame.Pixels.Length) {
                Pooled = false, CoverageStart = coverageStart }, false);
    }

    /// <summary>
    /// Scans every entry of the identity in time order. Each spans from its coverage start, or its
    /// own time, to its time plus one frame for captures, and spans that touch within 1e-6 are
    /// merged. Example: a 30 fps capture with frames at 1.0 and 1.0333 gives one span, 1.0 to
    /// 1.0667.
    /// </summary>
    internal (double Start, double End)[] Coverage(MediaAsset source, Key identity) {
        var result = new List<(double Start, double End)>();
        foreach (var entry in entries.Values.Select(n => n.Value).Where(e => e.Key with { Time = 0 } == identity with { Time = 0 }).OrderBy(e => e.Key.Time)) {
            double start = entry.CoverageStart ?? entry.Key.Time;
            double end = source.Capture is null
                ? entry.Key.Time
                : entry.Key.Time + 1d / Math.Clamp(source.FrameRate ?? 30, 1, 240);
            if (result.Count > 0 && start <= result[^1].End + 0.000001)
                result[^1] = (result[^1].Start, Math.Max(end, result[^1].End));
            else
                result.Add((Math.Max(0, start), end));
        }
        return [.. result];
    }

    /// <summary>
    /// Refusing an existing key or a size above the whole limit keeps the eviction loop finite;
    /// evicted arrays are recycled.
    /// </summary>
    private bool MakeRoom(Key key, long bytes) {
        RefreshBudget();
        if (entries.ContainsKey(key) || bytes > limit) return false;
        while (Bytes + bytes > limit) Evict(true);
        return true;
    }

    /// <summary>
    /// Callers check for duplicates first, because Dictionary.Add throws on an existing key.
    /// </summary>
    private void Insert(Entry entry, bool protect) {
        entry.Protected = protect;
        var node = (protect ? visited : recent).AddFirst(entry);
        entries.Add(entry.Key, node);
        Bytes += entry.Bytes;
        if (entry.CoverageStart is not null) {
            var identity = entry.Key with { Time = 0 };
            if (!ranges.TryGetValue(identity, out var times)) ranges.Add(identity, times = []);
            times.Add(entry.Key.Time);
        }
        if (protect) protectedBytes += entry.Bytes;
        DemoteVisited();
    }

    /// <summary>
    /// Arrays are not returned to the pool here, and the limit and budget mode stay as they were.
    /// </summary>
    internal void Clear() {
        foreach (var node in entries.Values) node.Value.Release(false);
        entries.Clear(); ranges.Clear(); recent.Clear(); visited.Clear(); Bytes = protectedBytes = 0;
    }
}

internal static class PausedVideoFrame {
    /// <summary>
    /// The position is clamped into the clip and scaled by the playback rate, and reversed clips
    /// count back from the source end less one frame. The result is clamped to 0 and, when the
    /// source duration is known, to one frame before that duration. Example: Start 10, SourceOffset
    /// 2, Duration 5, rate 1, 25 fps and position 11 give 3 forward and 5.96 reversed.
    /// </summary>
    internal static double SourceTime(TimelineClip clip, double position) {
        // Return the named source frame, not its end boundary: the preview cache and media
        // decoder both expose start times, so the ending boundary can only round belatedly.
        const double exactFrameBias = 1;
        double frameDuration = exactFrameBias / Math.Clamp(clip.Source.FrameRate ?? 30, 1, 240);
        double elapsed = Math.Clamp(position - clip.Start, 0, clip.Duration) * clip.PlaybackRate;
        double source = clip.IsReversed
            ? clip.SourceOffset + clip.Duration * clip.PlaybackRate - frameDuration - elapsed
            : clip.SourceOffset + elapsed;
        return Math.Clamp(source, 0, Math.Max(0, (clip.Source.Duration?.TotalSeconds ?? source + frameDuration) - frameDuration));
    }

    /// <summary>
    /// Runs ffmpeg with input seeking before -i and asks for one frame of the first video stream,
    /// encoded as a BGRA BMP on stdout. A height of 0 or less keeps the source size through the
    /// null filter.
    /// </summary>
    internal static async Task<System.Windows.Media.Imaging.BitmapSource> ReadAsync(MediaAsset source, double time, int height, CancellationToken token) {
        using var process = new System.Diagnostics.Process {
            StartInfo = new System.Diagnostics.ProcessStartInfo(MediaTools.Find("ffmpeg")) {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true }};
        var arguments = new List<string> {
            "-hide_banner", "-loglevel", "error", "-nostdin", "-threads", "2",
            "-ss", time.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture),
            "-i", source.FilePath, "-map", "0:v:0", "-an", "-sn", "-dn" };
        string filter = VideoColorConversion.PrefixForSdr(source) + (height > 0 ? CaptureSession.PreviewScale(height) : "null");
        arguments.AddRange(["-vf", filter, "-frames:v", "1", "-c:v", "bmp", "-threads", "1",
            "-pix_fmt", "bgra", "-f", "image2pipe", "pipe:1"]);
        // ArgumentList passes each item as its own argument, so paths with spaces need no quoting.
        foreach (string argument in arguments) process.StartInfo.ArgumentList.Add(argument);
        token.ThrowIfCancellationRequested();
        process.Start();
        // Stderr is drained alongside stdout, so a full error pipe cannot stall the process while
        // stdout is being read.
        var errors = process.StandardError.ReadToEndAsync();
        using var output = new System.IO.MemoryStream();
        try {
            await process.StandardOutput.BaseStream.CopyToAsync(output, token);
            await process.WaitForExitAsync(token);
            string error = await errors;
            // A non-zero exit or empty output throws an IOException that carries ffmpeg's error
            // text.
            if (process.ExitCode != 0 || output.Length == 0)
                throw new System.IO.IOException($"Vorschaubild konnte nicht geladen werden / Could not load preview frame. {error}");
            token.ThrowIfCancellationRequested();
            output.Position = 0;
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            // OnLoad decodes the whole stream during EndInit, and freezing lets the bitmap be used
            // from other threads.
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.StreamSource = output;
            image.EndInit();
            image.Freeze();
            return image;
        } finally {
            // Runs on success, failure and cancellation alike; awaiting errors afterwards ensures
            // the stderr read has finished.
            await PreviewProcess.FinishAsync(process);
            await errors;
        }
    }
}
