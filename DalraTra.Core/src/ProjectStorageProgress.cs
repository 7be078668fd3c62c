/*
 * Immutable progress report: a phase name, optional file, item counts and lengths, defaulting to
 * zero.
 */
namespace DalraTra.Core;

public sealed record ProjectStorageProgress(string Phase, string File = null, int Completed = 0, int Total = 0, long Bytes = 0, long Length = 0);
