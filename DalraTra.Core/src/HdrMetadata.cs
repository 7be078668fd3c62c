/*
 * Groups HDR static metadata into immutable records with value equality; HdrStaticMetadata pairs
 * one mastering record with one light-level record.
 */
namespace DalraTra.Core;

internal sealed record HdrMastering(
    ushort Rx, ushort Ry,   // red primary
    ushort Gx, ushort Gy,   // green
    ushort Bx, ushort By,   // blue
    ushort Wx, ushort Wy,   // white point
    uint Maximum,
    uint Minimum);

internal sealed record HdrLightLevel(ushort Maximum, ushort Average);

internal sealed record HdrStaticMetadata(HdrMastering Mastering, HdrLightLevel Light);
