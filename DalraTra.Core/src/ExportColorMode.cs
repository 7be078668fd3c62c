/*
 * Declares two export color modes, with Sdr as the zero default.
 */
namespace DalraTra.Core;

public enum ExportColorMode
{
    Sdr,
    Hdr
}
