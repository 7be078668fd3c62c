/*
 * Pairs a width and a height in one record that compares by value.
 */
namespace DalraTra.Core;

public sealed record VideoFrameSize(int Width, int Height);
