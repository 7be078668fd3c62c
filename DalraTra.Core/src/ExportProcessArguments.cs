using System.Diagnostics;
using System.Text;

namespace DalraTra.Core;

public static class ExportProcessArguments
{
    /// <summary>
    /// Arguments travel as a list, never as one command line. Stdout carries the -progress lines
    /// and stderr the diagnostics; both are read as UTF-8 so file names survive in messages.
    /// </summary>
    public static ProcessStartInfo Prepare(string executable, string[] arguments)
    {
        var info = new ProcessStartInfo(executable)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
        };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        return info;
    }
}
