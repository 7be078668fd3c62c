/*
 * Lists three capture performance levels, with Normal as the zero default.
 */
namespace DalraTra.Core;

public enum CapturePerformance
{
    Normal,
    Performance,
    Ultra
}
