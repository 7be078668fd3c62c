/*
 * Declares two light mask shapes; Rectangle is zero and thus the default.
 */
namespace DalraTra.Core;

public enum LightMaskShape { Rectangle, Ellipse }
