/*
 * Records export performance samples to a timestamped CSV file and, when the export ends, writes a
 * bilingual text summary beside it. The constructor opens the CSV and writes its header. Each
 * Sample call reads the GPU, appends one row and folds the process and GPU values into per-window
 * aggregates keyed by phase, section bounds and process id. Complete turns those aggregates into
 * the summary once, and Dispose closes the writer and any GPU reader this class created. All three
 * take the same lock, and an I/O or access failure on the CSV stops further rows without throwing.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using DalraTra.Core;

namespace DalraTra.App;

internal sealed class ExportDiagnostics : IDisposable
{
    private readonly object sync = new();
    /// <summary>
    /// Set only when the constructor creates its own telemetry reader, so Dispose releases only
    /// that reader and leaves an injected delegate to its caller.
    /// </summary>
    private readonly NvidiaExportTelemetry? gpu;
    private readonly Func<NvidiaExportSample?> readGpu;
    /// <summary>
    /// Aggregates for the summary, one per distinct phase, section number, start, end and process
    /// id; Sample stops adding keys at 2048 entries.
    /// </summary>
    private readonly Dictionary<(string Phase, int? Section, double? Start, double? End, int Pid), Window> windows = [];
    private StreamWriter? writer;
    /// <summary>
    /// completed makes Complete run once; truncated records that a sample's window was left out of
    /// the summary because of the cap.
    /// </summary>
    private bool disposed, completed, truncated;
    internal string? FilePath { get; }
    /// <summary>
    /// The summary uses the CSV's name with a .txt extension, and is null when the CSV could not be
    /// created.
    /// </summary>
    internal string? SummaryPath => FilePath is null ? null : Path.ChangeExtension(FilePath, ".txt");
    internal ExportDiagnostics(string directory, Func<NvidiaExportSample?>? gpuReader = null)
    {
        if (gpuReader is null)
        {
            gpu = new NvidiaExportTelemetry();
            readGpu = gpu.Read;
        }
        else readGpu = gpuReader;
        try
        {
            Directory.CreateDirectory(directory);
            // A local timestamp plus eight hex characters from a new GUID keeps two exports
            // started in the same second from sharing a file.
            var path = Path.Combine(directory, "Export-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N")[..8] + ".csv");
            // The encoding writes a byte order mark, and AutoFlush pushes each row to disk as it
            // is written; the header's column order must match the cells array in Sample.
            writer = new StreamWriter(path, false, new UTF8Encoding(true)) { AutoFlush = true };
            writer.WriteLine("utc,elapsed_seconds,phase,frame,section,project_start,project_end,current_fps,average_fps,max_fps,min_fps,video_clock_mhz,gpu_percent,encoder_percent,vram_used_bytes,vram_total_bytes,temperature_c,clock_reasons,graphics_clock_mhz,decoder_percent,power_watts,composition,fallback,process_id,process_seconds,cpu_percent,working_set_bytes,private_bytes,process_read_bytes_per_second,process_write_bytes_per_second,process_read_bytes,process_write_bytes");
            // Assigned only after the header is written, so on failure FilePath and SummaryPath
            // stay null and Complete does nothing.
            FilePath = path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Disable(); }
    }
    /// <summary>
    /// Returns the GPU sample it read so the caller can display it; after Dispose it returns null
    /// without reading.
    /// </summary>
    internal NvidiaExportSample? Sample(double elapsed, string phase, ExportProgress? progress)
    {
        lock (sync)
        {
            if (disposed) return null;
            var sample = readGpu();
            var speed = progress?.Speed;
            var section = progress?.Section;
            var process = progress?.Process;
            try
            {
                // Null values become empty cells through Text, so rows keep all 32 columns even
                // when progress, section, process or GPU data are missing.
                object?[] cells =
                {
                    DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),elapsed,phase,progress?.Frame,section?.Number,
                    section?.Start,section?.End,speed?.Current,speed?.Average,speed?.Maximum,speed?.Minimum,sample?.VideoClockMHz,
                    sample?.GpuPercent,sample?.EncoderPercent,sample?.UsedBytes,sample?.TotalBytes,sample?.Temperature,
                    sample?.ClockReasons,sample?.GraphicsClockMHz,sample?.DecoderPercent,sample?.PowerWatts,
                    section?.Composition,section?.IsFallback,
                    process?.ProcessId,process?.Elapsed,process?.CpuPercent,process?.WorkingSetBytes,process?.PrivateBytes,
                    process?.ReadBytesPerSecond,process?.WriteBytesPerSecond,process?.ReadBytes,process?.WriteBytes
                };
                writer?.WriteLine(string.Join(",", cells.Select(Cell)));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Disable(); }
            // Samples without process data reach only the CSV and never form a summary window.
            if (process is not null && progress is not null)
            {
                var key = (phase, section?.Number, section?.Start, section?.End, process.ProcessId);
                if (!windows.TryGetValue(key, out var current))
                {
                    // At the cap, new keys are dropped but existing windows still update; this
                    // sample's CSV row is already written.
                    if (windows.Count >= 2048) { truncated = true; return sample; }
                    windows[key] = current = new(elapsed, progress.Frame, process);
                }
                current.Last = Math.Max(current.Last, elapsed);current.LastFrame = Math.Max(current.LastFrame, progress.Frame);current.Samples++;
                current.PeakRam = Math.Max(current.PeakRam, process.WorkingSetBytes);
                // Finalizing is sticky: once any sample in the window reports that stage, the
                // summary prints no window FPS for it.
                current.Finalizing |= progress.Stage == ExportStage.Finalizing;
                if (sample is not null)
                {
                    current.PeakVram = Math.Max(current.PeakVram ?? 0, sample.UsedBytes);
                    // A window with no clock yet takes the first GPU sample's clock as both
                    // minimum and maximum.
                    current.MinClock = Math.Min(current.MinClock ?? sample.VideoClockMHz, sample.VideoClockMHz);
                    current.MaxClock = Math.Max(current.MaxClock ?? sample.VideoClockMHz, sample.VideoClockMHz);
                    // Flags are OR-ed across samples, so the summary lists every flag reported at
                    // least once in the window.
                    if (sample.ClockReasons is { } reasons) current.Reasons = (current.Reasons ?? 0) | reasons;
                }
            }
            return sample;
        }
    }
    internal void Complete(string outcome)
    {
        lock (sync)
        {
            // Skipped if the CSV was never opened or was turned off after a write failure, since
            // the text file sits beside the CSV.
            if (completed || disposed || SummaryPath is null || writer is null) return;
            completed = true;
            var text = new StringBuilder("Video Studio · Lokales Leistungsprotokoll / Local performance report\n");
            text.AppendLine($"Ergebnis / Outcome: {outcome}");
            text.AppendLine("Stichproben, keine vollständigen Abschnittslaufzeiten. / Sampled windows, not complete section durations.");
            text.AppendLine("CPU/RAM/I-O: aktueller Renderprozess. GPU: gesamtes Gerät, auch andere Programme. / Process resources; GPU is device-wide.");
            text.AppendLine("Prozess-I/O enthält Pipes und ist keine Festplattenmessung. / Process I/O includes pipes, not a disk-speed measurement.");
            text.AppendLine("Taktflags zeigen Treibermeldungen, keine bewiesene Ursache. / Clock flags are driver reports, not a proven cause.\n");
            if (windows.Count == 0) text.AppendLine("Keine ausreichenden Prozessmesswerte vorhanden. / No sufficient process samples available.\n");
            foreach (var kvp in windows)
            {
                var ((phase, number, start, end, pid), item) = (kvp.Key, kvp.Value);
                // A missing start or end is printed as time zero through GetValueOrDefault.
                text.AppendLine($"{phase} · Abschnitt / Section {number?.ToString() ?? "—"} · {VideoExport.Time(start.GetValueOrDefault(), '.')} – {VideoExport.Time(end.GetValueOrDefault(), '.')} · PID {pid}");
                var duration = item.Last - item.First;
                text.AppendLine($"  Beobachtet / Observed: {item.First:0.00}–{item.Last:0.00} s · {item.Samples} Messungen / samples");
                // Frames divided by seconds between first and last sample: frame 100 at 2.0 s and
                // frame 400 at 12.0 s give 30.0; a single sample gives zero duration and a dash.
                text.AppendLine($"  Fenster-FPS / Window FPS: {(duration > 0 && !item.Finalizing ? ((item.LastFrame - item.FirstFrame) / duration).ToString("0.0") + " (inkl. Wechselpausen / includes gaps)" : "—")}");
                // Bytes are divided by 1048576 to give MiB.
                text.AppendLine($"  Peak RAM: {item.PeakRam / 1048576.0:0} MiB · Peak VRAM (Gerät / device): {(item.PeakVram is { } vram ? (vram / 1048576.0).ToString("0") : "—")} MiB");
                text.AppendLine($"  Video clock: {item.MinClock?.ToString() ?? "—"}–{item.MaxClock?.ToString() ?? "—"} MHz · {ExportHardwarePanel.ClockReasons(item.Reasons)}");
            }
            if (truncated) text.AppendLine("Zusammenfassung auf 2048 Fenster begrenzt; CSV enthält weitere Messungen. / Summary capped at 2048 windows; CSV contains further samples.");
            // A failed summary write is ignored because the CSV rows were already flushed.
            try { File.WriteAllText(SummaryPath, text.ToString(), new UTF8Encoding(true)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* CSV remains available */ }
        }
    }
    /// <summary>
    /// Closes the writer and clears it so later rows are skipped; a close failure is swallowed.
    /// </summary>
    private void Disable()
    {
        try { writer?.Dispose(); } catch (IOException) { /* best effort */ }
        writer = null;
    }
    public void Dispose()
    {
        lock (sync)
        {
            // Repeated calls return here, so the writer and GPU reader are released once.
            if (disposed) return;
            disposed = true;
            Disable();
            gpu?.Dispose();
        }
    }
    /// <summary>
    /// Formattable values use the invariant culture, so decimals always use a dot and never clash
    /// with the comma separator; null becomes an empty string.
    /// </summary>
    internal static string Text(object? value) => (value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : value?.ToString()) ?? "";
    /// <summary>
    /// A value holding a comma, quote or line break is wrapped in quotes with inner quotes doubled,
    /// so a"b,c becomes "a""b,c".
    /// </summary>
    internal static string Cell(object? value) => Text(value) is var result && result.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? $"\"{result.Replace("\"", "\"\"", StringComparison.Ordinal)}\"" : result;
    /// <summary>
    /// Aggregate for one key, seeded from the first sample that created it.
    /// </summary>
    private sealed class Window(double at, long frame, ExportProcessSample process)
    {
        internal double First = at, Last = at;
        internal long FirstFrame = frame, LastFrame = frame, PeakRam = process.WorkingSetBytes;
        internal ulong? PeakVram, Reasons;
        internal uint? MinClock, MaxClock;
        internal int Samples;
        internal bool Finalizing;
    }
}
