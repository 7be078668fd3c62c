/*
 * Stops a preview child process and confirms that it exited. FinishAsync first kills it through
 * TryStop and then waits up to two seconds. A timeout or OS error becomes an IOException, while an
 * InvalidOperationException, meaning no process is attached, counts as finished.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace DalraTra.App;

internal static class PreviewProcess
{
    internal static bool TryStop(Process process)
    {
        return TryStop(() =>
        {
            if (!process.HasExited) process.Kill();
        });
    }

    /// <summary>
    /// Returns true when the stop action ran or threw InvalidOperationException, and false on
    /// Win32Exception; any other exception propagates.
    /// </summary>
    internal static bool TryStop(Action stop)
    {
        try
        {
            stop();
            return true;
        }
        catch (InvalidOperationException)
        {
            return true;
        }
        catch (Win32Exception)
        {
            return false;
        }
    }

    internal static async Task FinishAsync(Process process)
    {
        TryStop(process);
        try
        {
            await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
        }
        catch (InvalidOperationException)
        {
        }
        catch (Exception exception) when (exception is TimeoutException or Win32Exception)
        {
            throw new IOException(
                "Vorschauprozess konnte nicht beendet werden / Could not stop preview process.", exception);
        }
    }
}
