namespace DalraTra.Core;
/// <summary>Identifies where a frozen still occurrence must be copied. <see cref="AudioTrackId" /> is <see langword="null" /> when no neighboring source audio exists.</summary>
public sealed record StillInsertion(Guid VideoTrackId, Guid? AudioTrackId = null);
