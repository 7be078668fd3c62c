/*
 * Builds a GPU frame session for a pixel-flight scene. Each scene texture is drawn once into a
 * tile, and on every frame the scene's quads for that time go to the paint renderer. Each quad
 * names its tile by index and carries four corners and a tint. Tiles are made inside the prepare
 * callback, and frames are drawn with RenderQuads instead of by opacity.
 */
using DalraTra.Core;

namespace DalraTra.App;

internal static class GpuPreparedPixelFlight
{
    public static GpuFrameSession? Create(PixelFlightScene scene, VideoFrameSize frame, Action<LayerRenderBackend>? report, bool straight = false,
        uint? requiredVendor = null, bool highPrecision = false) =>
        GpuFrameSession.Prepare(new Gpu.GpuPrepareRequest(Id: "pixel-flight", Usage: "preview-cache"),
            (device, _) =>
            {
                // The scene's textures become the tiles its quads name by index.
                var tiles = scene.Textures.Select(texture => GpuLayerTiles.Box(texture.Drawing, texture.Bounds)).ToArray();
                if (!Gpu.GpuPaintRenderer.TryCreate(device, frame.Width, frame.Height, tiles, out var r, out var reason))
                {
                    report?.Invoke(new LayerRenderBackend(false, UiStrings.T($"GPU-Bildsystem im Fallback: {reason}", $"Falling back GPU paint system: {reason}"), true));
                    return null;
                }
                return new Gpu.SharedLayerTexture(device, frame.Width, frame.Height, (time, _, pixels, token) =>
                    {
                        // A new quad array is built each frame, because the scene may give a
                        // different number of quads at each time.
                        var quads = scene.Frame(time).Select(q => new Gpu.GpuPaintQuad(q.Tile, q.A, q.B, q.C, q.D, q.Tint)).ToArray();
                        try { r.RenderQuads(quads, pixels, straight, token); }
                        catch (SharpGen.Runtime.SharpGenException exception) { throw new GpuRenderUnavailableException($"Direct3D: {exception.ResultCode}", exception); }
                    }, () => { r.Dispose(); device.Dispose(); });
            }, report, requiredVendor, highPrecision);
}
