/*
 * Pairs a motion animation with a category label, which defaults to the custom group.
 */
namespace DalraTra.Core;

public sealed record AnimationAsset(MotionAnimation Motion, string Category = "Eigene / Custom");
