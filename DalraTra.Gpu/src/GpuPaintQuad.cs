/*
 * Immutable value: a tile number, four 3D corners and a four-component tint.
 */
using System.Numerics;

namespace DalraTra.Gpu;

public readonly record struct GpuPaintQuad(
    int Tile,
    Vector3 A,
    Vector3 B,
    Vector3 C,
    Vector3 D,
    Vector4 Tint);
