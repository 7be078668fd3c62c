using DalraTra.Core;

namespace DalraTra.App;

internal static class GpuPreparedPixelFlight
{
    public static GpuFrameSession? Create(PixelFlightScene scene, VideoFrameSize frame, Action<LayerRenderBackend>? report, bool straight = false) =>
        new Gpu.GpuPreparedLayerFrame(new Gpu.GpuPrepareRequest(Id: "pixel-flight", Usage: "preview-cache"),
            (device, _) =>
            {
                if (!Gpu.GpuPaintRenderer.TryCreate(out var r, out var reason))
                {
                    report?.Invoke(new LayerRenderBackend(false, UiStrings.T($"GPU-Bildsystem im Fallback: {reason}", $"Falling back GPU paint system: {reason}"), true));
                    return null;
                }
                return new Gpu.SharedLayerTexture(device, frame.Width, frame.Height, null, (time, _, pixels, token) =>
                    {
                        // Quads are rebuilt from the scene on every frame, so their count may vary
                        // between frames.
                        var quads = scene.Frame(time).Select(q => new Gpu.GpuPaintQuad(q.Tile, q.A, q.B, q.C, q.D, q.Tint)).ToArray();
                        // An empty quad array is still passed to the renderer.
                        try { r.RenderQuads(quads, pixels, straight, token); }
                        catch (SharpGen.Runtime.SharpGenException exception) { throw new GpuRenderUnavailableException($"Direct3D: {exception.ResultCode}", exception); }
                    }, () => { r.Dispose(); device.Dispose(); });
            });
}
