/*
 * Names four catalog kinds; Fonts is zero and so the default value.
 */
namespace DalraTra.Core;

public enum CatalogKind
{
    Fonts,
    Sounds,
    Templates,
    Presets
}
