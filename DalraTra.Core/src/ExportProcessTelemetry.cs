/*
 * Samples a running process's CPU, memory and I/O on each Read call, turning cumulative counters
 * into rates by comparing them with the values stored at the previous successful Read. Io supplies
 * byte counters from the Windows API or Linux /proc, and nulls elsewhere. Calls should come with
 * increasing elapsed times.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DalraTra.Core;

/// <summary>Samples the CPU, memory and I/O of one export process; each Read compares with the previous one.</summary>
public sealed class ExportProcessTelemetry(Process process)
{
    [StructLayout(LayoutKind.Sequential)]
    private struct IoCounters { public ulong ReadOperations, WriteOperations, OtherOperations, ReadBytes, WriteBytes, OtherBytes; }
    [DllImport("kernel32", SetLastError = true)] private static extern bool GetProcessIoCounters(SafeProcessHandle process, out IoCounters counters);

    /// <summary>
    /// Null until the first sample is stored, which keeps CPU percent null on the first Read.
    /// </summary>
    private TimeSpan? cpu;
    private double at;
    private long? read, write;

    /// <summary>Null once the process has exited or can no longer be queried.</summary>
    public ExportProcessSample? Read(double elapsed)
    {
        try
        {
            process.Refresh();
            if (process.HasExited) return null;
            var cpuTime = process.TotalProcessorTime;
            var (readBytes, writeBytes) = Io();
            var span = elapsed - at;
            // Null when either count is missing or no time has passed; a shrinking count gives 0.
            // For example, 10,000,000 more bytes over 2 s gives 5,000,000 bytes per second.
            double? Rate(long? now, long? before) => now is { } n && before is { } b && span > 0 ? Math.Max(0, (n - b) / span) : null;
            // CPU is divided by the core count: 1.6 s of CPU over 2 s on 8 cores gives 10 %.
            var sample = new ExportProcessSample(process.Id, elapsed,
                cpu is { } previous && span > 0 ? Math.Max(0, (cpuTime - previous).TotalSeconds / span / Environment.ProcessorCount * 100) : null,
                process.WorkingSet64, process.PrivateMemorySize64, readBytes, writeBytes, Rate(readBytes, read), Rate(writeBytes, write));
            (cpu, at, read, write) = (cpuTime, elapsed, readBytes, writeBytes);
            return sample;
        }
        catch (Exception error) when (error is InvalidOperationException or Win32Exception or NotSupportedException) { return null; }
    }

    /// <summary>Bytes read and written so far: the process I/O counters on Windows, rchar/wchar of /proc on Linux.</summary>
    private (long?, long?) Io()
    {
        if (OperatingSystem.IsWindows())
            return GetProcessIoCounters(process.SafeHandle, out var counters) ? ((long)counters.ReadBytes, (long)counters.WriteBytes) : (null, null);
        if (!OperatingSystem.IsLinux()) return (null, null);
        try
        {
            // Parses the text after "name:", where leading spaces are accepted; a missing or
            // unparsable line gives null.
            long? Field(string[] lines, string name) =>
                lines.FirstOrDefault(l => l.StartsWith(name + ":", StringComparison.Ordinal)) is { } line && long.TryParse(line[(name.Length + 1)..], out var value) ? value : null;
            var lines = File.ReadAllLines($"/proc/{process.Id}/io");
            return (Field(lines, "rchar"), Field(lines, "wchar"));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return (null, null); }
    }
}
