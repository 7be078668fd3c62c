/*
 * Records a region's position inside a canvas, with bounds checking, and describes a GPU adapter.
 */
namespace DalraTra.Gpu;

using System;

public sealed record GpuTextRegion(int X, int Y, int CanvasWidth, int CanvasHeight, int OffsetX = 0, int OffsetY = 0) {
    internal void Validate(int width, int height) {
        // Canvas sides must be 1 to 8192, and X+width and Y+height must fit the canvas; the long
        // addition keeps large values from wrapping past the check.
        if (CanvasWidth is < 1 or > 8192 || CanvasHeight is < 1 or > 8192 || X < 0 || Y < 0 || X + (long)width > CanvasWidth || Y + (long)height > CanvasHeight)
            throw new ArgumentOutOfRangeException(nameof(GpuTextRegion), "GPU texture must lie inside its original canvas.");
    }
}
public sealed record GpuAdapter(string Name, uint VendorId, long DedicatedMemory, string FeatureLevel);
