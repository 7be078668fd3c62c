/*
 * Names three kinetic modes, with Assemble as zero and the default.
 */
namespace DalraTra.Core;

public enum KineticMode { Assemble, FlyAndAssemble, PixelStream3D }
