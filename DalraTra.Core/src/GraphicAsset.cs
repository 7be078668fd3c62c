/*
 * Immutable record pairing a graphic's kind with its animation.
 */
namespace DalraTra.Core;

public sealed record GraphicAsset(GraphicKind Kind, GraphicAnimation Animation);
