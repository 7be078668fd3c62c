/*
 * Builds the exception raised when GPU composition of a section fails. It first writes a UTF-8 log
 * holding the exit code, the serialized plan arguments, the filter graph and the renderer's
 * diagnostic tail, then carries that log's path. FallbackReason turns any IOException into a
 * German and English message that announces the switch to CPU composition.
 */
namespace DalraTra.Core;

/// <summary>Diagnostics for a GPU-composed section whose renderer could not complete.</summary>
public sealed class ExportRenderFailure : IOException
{
    public string? DiagnosticPath { get; }

    private ExportRenderFailure(string? path)
        : base("Der Render-Versuch konnte nicht abgeschlossen werden. / This rendering attempt could not be completed.")
    {
        DiagnosticPath = path;
    }

    internal static ExportRenderFailure Create(int exitCode, string diagnostic, ExportPlan plan, string? directory = null)
    {
        string? path = null;
        try
        {
            // The default folder is under local application data. An I/O or permission error while
            // creating it or writing the log leaves the path null, so a failure object is still
            // returned instead of an exception.
            directory ??= Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DalraTra",
                "Diagnostics");
            Directory.CreateDirectory(directory);
            path = Path.Combine(directory, $"Render-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..8]}.log");
            File.WriteAllText(path,
                $"Exit code: {exitCode}\nArguments:\n{System.Text.Json.JsonSerializer.Serialize(plan.Arguments)}\nFilter:\n{plan.Filter}\nFFmpeg diagnostic tail:\n{diagnostic}",
                new System.Text.UTF8Encoding(false));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            path = null;
        }

        return new ExportRenderFailure(path);
    }

    internal static string FallbackReason(IOException error, ExportPlan plan)
    {
        // Errors that are not already render failures get their own log, written with exit code -1
        // and the error's full text.
        var specific = error as ExportRenderFailure ?? Create(-1, error.ToString(), plan);
        var path = specific.DiagnosticPath is null ? "" : $"\nProtokoll: {specific.DiagnosticPath}";
        // The same log line is reused for the English half, with its label swapped from Protokoll
        // to Log.
        return "GPU-Bildaufbau konnte diesen Abschnitt nicht abschließen. Der Export wird mit CPU-Bildaufbau fortgesetzt." + path
            + " / GPU composition could not complete this section. Export continues with CPU composition."
            + path.Replace("Protokoll:", "Log:");
    }
}
