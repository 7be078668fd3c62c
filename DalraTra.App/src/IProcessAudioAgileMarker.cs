using System.Runtime.InteropServices;

namespace DalraTra.App;

/// <summary>
/// COM's IAgileObject marker. ActivateAudioInterfaceAsync calls its completion handler on a
/// worker thread and requires the handler to declare itself agile (free-threaded); NAudio keeps
/// its own copy of this interface internal.
/// </summary>
[ComImport, Guid("94ea2b94-e9cc-49e0-c0ff-ee64ca8f5b90"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IProcessAudioAgileMarker
{
}
