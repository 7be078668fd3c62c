using DalraTra.Core;
using DalraTra.Gpu;

namespace DalraTra.App;

/// <summary>Compiles CPU-visible HDR desktop composition into software recording.</summary>
internal static class CaptureCpuPlatform {
    /// <summary>Installs the rendering authority without making Core reference Gpu.</summary>
    internal static void Configure() => CaptureSession.HdrFramesFactory = (screen, clock) => new NativeHdrFrames(screen, clock);
}
