/*
 * Runs the AI upscale in a separate worker process. The request is passed to the worker as a
 * temporary JSON file, and the worker's stdout lines are read back as progress reports. The run
 * fails if the worker exits non-zero, reports an "error" stage, or leaves no output file. Cleanup
 * always runs, including on cancellation.
 */
using System.Text.Json;

namespace DalraTra.Core;

public static class AiUpscaleClient {
    public static async Task RunAsync(string executable, AiUpscaleRequest request,
        IProgress<AiUpscaleProgress>? progress, CancellationToken token) {
        // A fresh RunId is set before anything else, so the finally block below can rely on it
        // being present.
        request = request with { RunId = Guid.NewGuid() };
        var job = Path.Combine(Path.GetTempPath(), "albenia-ai-job-" + Guid.NewGuid().ToString("N") + ".json");
        try {
            await File.WriteAllTextAsync(job, JsonSerializer.Serialize(request), token);
            using var process = AiUpscaleJob.NewProcess(executable, ["--ai-upscale-worker", job]);
            process.Start();
            process.StandardInput.Close();
            using var abort = token.Register(() => AiUpscaleJob.Kill(process));
            Task<string> errors = AiUpscaleJob.TailAsync(process.StandardError);
            string? failure = null;
            try {
                while (await process.StandardOutput.ReadLineAsync(token) is { } line) {
                    // Overlong lines and lines that are not valid progress JSON are skipped, so
                    // stray worker output cannot break the loop.
                    if (line.Length > 32768) continue;
                    AiUpscaleProgress? report;
                    try { report = JsonSerializer.Deserialize<AiUpscaleProgress>(line); }
                    catch (JsonException) { continue; }
                    if (report == null) continue;
                    if (report.Stage == "error") failure = report.Detail;
                    progress?.Report(report);
                }
                await process.WaitForExitAsync(token);
                // A cancelled token still throws even if the worker exited after being killed.
                token.ThrowIfCancellationRequested();
                string diagnostic = await errors;
                if (process.ExitCode != 0 || failure != null)
                    throw new IOException(failure ?? "Die KI-Verarbeitung wurde unerwartet beendet. " + diagnostic);
                if (!File.Exists(request.Output)) throw new IOException("Die KI-Ausgabedatei fehlt.");
            } finally { AiUpscaleJob.Kill(process); }
        } finally {
            File.Delete(job);
            // Removes a leftover result file from the run's hidden directory beside the output,
            // and removes the directory only if it is then empty.
            var directory = Path.Combine(Path.GetDirectoryName(request.Output)!,
                ".albenia-ai-" + request.RunId!.Value.ToString("N"));
            var result = Path.Combine(directory, "result" + Path.GetExtension(request.Output));
            if (File.Exists(result)) File.Delete(result);
            if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any())
                Directory.Delete(directory);
        }
    }
}
