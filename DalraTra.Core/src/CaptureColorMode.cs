/*
 * Declares capture color modes and HDR processing targets; each enum defaults to its first member,
 * Sdr and Cpu.
 */
namespace DalraTra.Core;

public enum CaptureColorMode
{
    Sdr,
    HdrToSdr,
    PreserveHdr
}

public enum CaptureHdrProcessing
{
    Cpu,
    Gpu
}
