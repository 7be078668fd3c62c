/*
 * Lists four text fill modes; Solid is zero and the default.
 */
namespace DalraTra.Core;

public enum TextFillMode
{
    Solid,
    Gradient,
    Letters,
    Shader
}
