/*
 * Lists three encoding speeds; Fast is zero and the default value.
 */
namespace DalraTra.Core;

public enum EncodingSpeed
{
    Fast,
    Balanced,
    Thorough
}
