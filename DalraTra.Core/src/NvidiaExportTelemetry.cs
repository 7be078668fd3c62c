/*
 * Samples live statistics of the first NVIDIA GPU through the NVML native library, on Windows
 * only. The constructor starts NVML and looks up device index 0, Read polls that device once per
 * call, and Dispose shuts NVML down. Two fields carry the shared state: a zero device handle means
 * there is nothing to poll, and initialized records whether a shutdown is still owed. A missing
 * library or entry point disables any further reads by zeroing the handle instead of throwing.
 */
using System.Runtime.InteropServices;

namespace DalraTra.Core;

public sealed record NvidiaExportSample(
    uint VideoClockMHz, uint GpuPercent, uint EncoderPercent,
    ulong UsedBytes, ulong TotalBytes, uint Temperature, ulong? ClockReasons)
{ 
    /// <summary>
    /// These optional readings are set only when their own query succeeds and stay null otherwise.
    /// </summary>
    public uint? GraphicsClockMHz { get; init; }
    public uint? DecoderPercent { get; init; }
    public double? PowerWatts { get; init; }
}
public sealed class NvidiaExportTelemetry : IDisposable
{
    /// <summary>
    /// Stays true after a successful init even if the handle lookup fails, so Dispose still calls
    /// nvmlShutdown.
    /// </summary>
    private bool initialized;
    /// <summary>
    /// Zero means no usable device, and Read then returns null without touching NVML.
    /// </summary>
    private nint device;
    [StructLayout(LayoutKind.Sequential)] private struct Utilization { public uint Gpu, Memory; }
    [StructLayout(LayoutKind.Sequential)] private struct Memory { public ulong Total, Free, Used; }
    /// <summary>
    /// Every binding loads nvml.dll from System32 only and returns an NVML status, where 0 means
    /// success.
    /// </summary>
    [DllImport("nvml.dll", CallingConvention = CallingConvention.Cdecl)][DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int nvmlInit_v2();
    [DllImport("nvml.dll", CallingConvention = CallingConvention.Cdecl)][DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int nvmlShutdown();
    [DllImport("nvml.dll", CallingConvention = CallingConvention.Cdecl)][DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int nvmlDeviceGetHandleByIndex_v2(uint index, out nint device);
    [DllImport("nvml.dll", CallingConvention = CallingConvention.Cdecl)][DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int nvmlDeviceGetClockInfo(nint device, uint type, out uint clock);
    [DllImport("nvml.dll", CallingConvention = CallingConvention.Cdecl)][DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int nvmlDeviceGetUtilizationRates(nint device, out Utilization utilization);
    [DllImport("nvml.dll", CallingConvention = CallingConvention.Cdecl)][DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int nvmlDeviceGetEncoderUtilization(nint device, out uint utilization, out uint period);
    [DllImport("nvml.dll", CallingConvention = CallingConvention.Cdecl)][DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int nvmlDeviceGetMemoryInfo(nint device, out Memory memory);
    [DllImport("nvml.dll", CallingConvention = CallingConvention.Cdecl)][DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int nvmlDeviceGetTemperature(nint device, uint sensor, out uint temperature);
    [DllImport("nvml.dll", CallingConvention = CallingConvention.Cdecl)][DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int nvmlDeviceGetCurrentClocksThrottleReasons(nint device, out ulong reasons);
    [DllImport("nvml.dll", CallingConvention = CallingConvention.Cdecl)][DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int nvmlDeviceGetDecoderUtilization(nint device, out uint utilization, out uint period);
    [DllImport("nvml.dll", CallingConvention = CallingConvention.Cdecl)][DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int nvmlDeviceGetPowerUsage(nint device, out uint power);
    public NvidiaExportTelemetry()
    {
        // On other systems device stays 0, so every Read returns null.
        if (!OperatingSystem.IsWindows()) return;
        // If the handle lookup fails, device is reset to 0 while initialized stays true.
        try { initialized = nvmlInit_v2() == 0; if (initialized && nvmlDeviceGetHandleByIndex_v2(0, out device) != 0) device = 0; }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException) { device = 0; }
    }
    public NvidiaExportSample? Read()
    {
        if (device == 0) return null;
        // A missing library, missing entry point or wrong image format zeroes device here, so all
        // later calls return null at once.
        try
        {
            // These five queries are required: any non-zero status drops the whole sample. Clock
            // type 3 fills VideoClockMHz and type 0 fills GraphicsClockMHz.
            if (nvmlDeviceGetClockInfo(device, 3, out var video) != 0 || nvmlDeviceGetUtilizationRates(device, out var util) != 0 ||
                nvmlDeviceGetEncoderUtilization(device, out var encoder, out _) != 0 || nvmlDeviceGetMemoryInfo(device, out var memory) != 0 ||
                nvmlDeviceGetTemperature(device, 0, out var temperature) != 0) return null;
            // Throttle reasons are optional, so a failed query gives null rather than discarding
            // the sample.
            var reasons = nvmlDeviceGetCurrentClocksThrottleReasons(device, out var reasonBits) == 0 ? reasonBits : (ulong?)null;
            var graphics = nvmlDeviceGetClockInfo(device, 0, out var graphicsClock) == 0 ? graphicsClock : (uint?)null;
            uint? decoder = null; double? power = null;
            // The inner catch means an older driver without this entry point loses only this
            // field, instead of reaching the outer catch, which disables the device.
            try
            {
                if (nvmlDeviceGetDecoderUtilization(device, out var value, out _) == 0) decoder = value;
            }
            catch (EntryPointNotFoundException) { }
            try
            {
                // NVML reports milliwatts, so 215000 becomes 215.0 W.
                if (nvmlDeviceGetPowerUsage(device, out var value) == 0) power = value / 1000d;
            }
            catch (EntryPointNotFoundException) { }
            return new(video, util.Gpu, encoder, memory.Used, memory.Total, temperature, reasons)
            {
                GraphicsClockMHz = graphics,
                DecoderPercent = decoder,
                PowerWatts = power
            };
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException) { device = 0; return null; }
    }
    public void Dispose()
    {
        // Zeroing device first stops further reads, and clearing initialized makes a second
        // Dispose do nothing.
        device = 0; if (!initialized) return; initialized = false;
        try { nvmlShutdown(); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException) { }
    }
}
