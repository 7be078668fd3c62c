/*
 * Names two export stages, with Rendering as zero and the default.
 */
namespace DalraTra.Core;

public enum ExportStage
{
    Rendering,
    Finalizing
}
