/*
 * Converts between three 10-bit planes stored as little-endian ushorts (6 bytes per pixel) and one
 * packed uint per pixel, in both directions.
 */
using System.Runtime.InteropServices;

namespace DalraTra.Core;

public static class AiUpscalePixels
{
    public static void Pack(byte[] planar,byte[] packed)
    {
        int n=packed.Length/4;
        if(!BitConverter.IsLittleEndian||packed.Length%4!=0||planar.Length!=n*6)throw new ArgumentException("Invalid 10-bit frame.");
        var p=MemoryMarshal.Cast<byte,ushort>(planar.AsSpan()); var o=MemoryMarshal.Cast<byte,uint>(packed.AsSpan());
        // Bits 0–9 take the third plane, 10–19 the first and 20–29 the second, and the top two
        // bits are set; Unpack drops them.
        for(int i=0;i<n;i++)o[i]=(uint)(p[i+n*2]&0x3ff) | (uint)((p[i]&0x3ff)<<10) | (uint)((p[i+n]&0x3ff)<<20) | 0xC0000000u;
    }
    public static void Unpack(byte[] packed,byte[] planar)
    {
        int n=packed.Length/4;
        if(!BitConverter.IsLittleEndian||packed.Length%4!=0||planar.Length!=n*6)throw new ArgumentException("Invalid 10-bit frame.");
        var i=MemoryMarshal.Cast<byte,uint>(packed.AsSpan());var o=MemoryMarshal.Cast<byte,ushort>(planar.AsSpan());
        for(int p=0;p<n;p++){uint v=i[p];o[p]=(ushort)((v>>10)&0x3ff);o[p+n]=(ushort)((v>>20)&0x3ff);o[p+n*2]=(ushort)(v&0x3ff);}
    }
}
