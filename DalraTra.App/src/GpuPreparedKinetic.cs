/*
 * Builds a GPU frame session that draws each kinetic part once into a fixed box tile, then moves,
 * scales and fades those tiles on every frame. The caller passes boxes made from motion.Parts in
 * the same order, plus an empty placements array of the same length. The tiles are drawn before
 * preparing. The prepared device then gets a paint renderer and a shared layer texture, whose
 * callback fills placements and alpha for the frame time and calls Render. Both arrays are reused
 * from frame to frame.
 */
using System.Windows;
using DalraTra.Core;

namespace DalraTra.App;

internal static class GpuPreparedKinetic
{
    public static GpuFrameSession? Create(KineticDrawing motion, List<Rect> boxes, Gpu.GpuPaintPlacement[] placements,
        System.Windows.Media.Matrix transform, VideoFrameSize frame, Action<LayerRenderBackend>? report, bool straight = false,
        uint? requiredVendor = null, bool highPrecision = false)
    {
        // One opacity per box, overwritten each frame. Its length also bounds the per-frame loop,
        // so boxes must match motion.Parts one to one.
        var alpha = new float[boxes.Count];
        // Each part is drawn once into its box; the placements move and scale it every frame.
        var tiles = motion.Parts.Select((part, index) => GpuLayerTiles.Box(part.Drawing, boxes[index])).ToArray();
        return GpuFrameSession.Prepare(new Gpu.GpuPrepareRequest(Id: "kinetic-paint", Usage: "preview-cache"),
            (device, _) =>
            {
                // If the paint renderer cannot start, the reason is reported as a CPU fallback and
                // null goes back to the caller.
                if (!Gpu.GpuPaintRenderer.TryCreate(device, frame.Width, frame.Height, tiles, out var r, out var reason))
                {
                    report?.Invoke(new LayerRenderBackend(false, UiStrings.T($"GPU-Bildsystem im Fallback: {reason}", $"Falling back GPU paint system: {reason}"), true));
                    return null;
                }
                return new Gpu.SharedLayerTexture(device, frame.Width, frame.Height,
                    (time, _, pixels, token) =>
                    {
                        for (var index = 0; index < alpha.Length; index++)
                        {
                            var source = motion.Parts[index].Bounds;
                            var current = motion.At(motion.Parts[index], time);
                            var target = current.Bounds;
                            var box = boxes[index];
                            // Growth of the part from its first bounds; for example, width 40 now
                            // drawn 80 wide gives scale 2.
                            var scaleX = target.Width / source.Width;
                            var scaleY = target.Height / source.Height;
                            // Keeps each box at the same offset from its part, scaled with the
                            // part; e.g. offset 10 under scale 2 becomes 20 from the new origin.
                            // The layout then scales and moves the placed box onto the output.
                            var placed = Rect.Transform(new Rect(target.X + (box.X - source.X) * scaleX,
                                target.Y + (box.Y - source.Y) * scaleY, box.Width * scaleX, box.Height * scaleY), transform);
                            // The placement is written in place, so the renderer reads this
                            // frame's values through the same array.
                            placements[index] = new Gpu.GpuPaintPlacement((float)placed.X, (float)placed.Y, (float)placed.Width, (float)placed.Height);
                            alpha[index] = current.Opacity;
                        }
                        // A Direct3D failure becomes a GpuRenderUnavailableException carrying its
                        // result code.
                        try { r.Render(alpha, pixels, straight, token, placements); }
                        catch (SharpGen.Runtime.SharpGenException exception) { throw new GpuRenderUnavailableException($"Direct3D: {exception.ResultCode}", exception); }
                    },
                    () => { r.Dispose(); device.Dispose(); });
            }, report, requiredVendor, highPrecision);
    }
}
