using DalraTra.Core;
using DalraTra.Gpu;
using System.Windows;
using System.Windows.Media;
using WpfMatrix = System.Windows.Media.Matrix;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using WpfSize = System.Windows.Size;

namespace DalraTra.App;

/// <summary>
/// IsFallback defaults to true; the only construction shown passes a CPU backend, so it reads as a
/// fallback report.
/// </summary>
internal sealed record LayerRenderBackend(bool UsesGpu, string Detail, bool IsFallback = true);

// Wraps one GPU render callback. After the first device failure it releases its resources,
// reports that the layer continues on the CPU and refuses every further frame.
internal sealed class GpuFrameSession : IDisposable
{
    private readonly string adapter;
    private readonly Action<double, double, byte[], CancellationToken> render;
    private readonly Action release;
    private readonly Action<LayerRenderBackend>? report;
    private bool disposed;

    public GpuFrameSession(string adapter, Action<double, double, byte[], CancellationToken> render, Action release, Action<LayerRenderBackend>? report)
    {
        this.adapter = adapter;
        this.render = render;
        this.release = release;
        this.report = report;
    }

    /// <summary>
    /// A prepared layer's session: opens a GPU device on the calling thread, which is the thread
    /// that renders (Direct3D contexts are thread-affine), and lets create build the layer on it.
    /// Null when no device opens or create declines; the layer is then drawn on the CPU. Widened
    /// sessions hand 8-bit frames on as 16-bit RGBA, the form a high-precision export pipes.
    /// </summary>
    internal static GpuFrameSession? Prepare(Gpu.GpuPrepareRequest request,
        Func<Gpu.GpuHardware, Gpu.GpuPrepareRequest, Gpu.SharedLayerTexture?> create, Action<LayerRenderBackend>? report = null,
        uint? requiredVendor = null, bool widen = false)
    {
        Gpu.GpuHardware device;
        try { device = Gpu.GpuHardware.Open(requiredVendor); }
        catch (Exception exception) when (exception is NotSupportedException or SharpGen.Runtime.SharpGenException or DllNotFoundException)
        {
            report?.Invoke(new(false, UiStrings.T($"GPU-Ebene {request.Id} im Fallback: ", $"Falling back GPU layer {request.Id}: ") + exception.Message));
            return null;
        }
        Gpu.SharedLayerTexture? layer;
        try { layer = create(device, request); }
        catch { device.Dispose(); throw; }
        // A declined layer never took the device, so it is released here.
        if (layer is null) { device.Dispose(); return null; }
        report?.Invoke(new(true, layer.Adapter, false));
        if (!widen) return new GpuFrameSession(layer.Adapter, layer.Render, layer.Dispose, report);
        // The paint renderer's wide output is half floats, so the layer renders 8-bit and is widened
        // like the CPU path's WPF frames.
        var narrow = new byte[layer.Width * layer.Height * 4];
        return new GpuFrameSession(layer.Adapter, (time, duration, pixels, token) =>
        {
            layer.Render(time, duration, narrow, token);
            ExportPixels.ToRgba64(narrow, pixels);
        }, layer.Dispose, report);
    }

    internal bool TryRender(double time, double duration, byte[] pixels, CancellationToken token)
    {
        // Cancellation is checked before the disposed test, so a cancelled token throws even after
        // the session has given up on the GPU.
        token.ThrowIfCancellationRequested();
        if (disposed) { return false; }
        try
        {
            render(time, duration, pixels, token);
            return true;
        }
        catch (GpuRenderUnavailableException ex)
        {
            // Dispose runs before the report, so a handler that renders again sees the session
            // already closed and gets false.
            Dispose();
            // Only GpuRenderUnavailableException switches to the CPU; any other exception from the
            // callback propagates and leaves the session usable.
            report?.Invoke(new(false, UiStrings.T("GPU-Verarbeitung auf ", "GPU processing on ") + adapter + UiStrings.T(" ausgefallen. Dieselbe Ebene wird auf der CPU fortgesetzt. Grund: ", " failed. This layer continues on the CPU. Reason: ") + ex.Message));
            return false;
        }
    }

    public void Dispose()
    {
        // Guards the release callback so it runs at most once, whether disposal comes from a
        // device failure or from the owner.
        if (disposed) { return; }
        disposed = true;
        release();
    }
}
