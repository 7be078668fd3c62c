/*
 * Builds a GPU frame session for a light trail whose segments were drawn once as paint tiles. On
 * each frame it asks the trail for every kept part's opacity at that time, and the paint renderer
 * fades the tiles by it. Parts and tiles must line up index by index, as the caller builds them,
 * and the opacity array is sized once and reused.
 */
using DalraTra.Core;

namespace DalraTra.App;

internal static class GpuPreparedLightTrail
{
    public static GpuFrameSession? Create(LightTrailDrawing trail, System.Collections.Generic.List<LightTrailDrawing.Part> parts,
        IReadOnlyList<Gpu.GpuPaintTile> tiles, VideoFrameSize frame, Action<LayerRenderBackend>? report, bool straightAlpha = true,
        uint? requiredVendor = null, bool highPrecision = false)
    {
        var opacity = new float[parts.Count];
        return GpuFrameSession.Prepare(new Gpu.GpuPrepareRequest(Id: "light-trail", Usage: "preview-cache"),
            (device, _) =>
            {
                // If the paint renderer cannot start, the reason is reported and null returned so
                // the layer takes another path.
                // Each part's segment is one tile, in the order of parts.
                if (!Gpu.GpuPaintRenderer.TryCreate(device, frame.Width, frame.Height, tiles, out var r, out var reason))
                {
                    report?.Invoke(new LayerRenderBackend(false, UiStrings.T($"GPU-Bildsystem im Fallback: {reason}", $"Falling back GPU paint system: {reason}"), true));
                    return null;
                }
                return new Gpu.SharedLayerTexture(device, frame.Width, frame.Height, (time, _, pixels, token) =>
                    {
                        // Only the kept parts are asked, so a segment the caller left out never
                        // gets an opacity.
                        for (var index = 0; index < parts.Count; index++) opacity[index] = trail.Opacity(parts[index], time);
                        try { r.Render(opacity, pixels, straightAlpha, token); }
                        catch (SharpGen.Runtime.SharpGenException exception) { throw new GpuRenderUnavailableException($"Direct3D: {exception.ResultCode}", exception); }
                    }, () => { r.Dispose(); device.Dispose(); });
            }, report, requiredVendor, highPrecision);
    }
}
