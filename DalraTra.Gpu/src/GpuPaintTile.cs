/*
 * Records for a pixel tile and its float placement rectangle.
 */
namespace DalraTra.Gpu;

public sealed record GpuPaintTile(int X, int Y, int Width, int Height, byte[] Pixels, byte[]? EndPixels = null);
public readonly record struct GpuPaintPlacement(float X, float Y, float Width, float Height);
