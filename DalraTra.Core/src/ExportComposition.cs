/*
 * Lists four export composition choices; Gpu is zero and so the default.
 */
namespace DalraTra.Core;

public enum ExportComposition
{
    Gpu,
    Cpu,
    Mixed,
    GpuColorComposition
}
