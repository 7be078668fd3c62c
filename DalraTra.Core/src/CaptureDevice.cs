/*
 * Immutable record holding a device's name, address and a video flag.
 */
namespace DalraTra.Core;

public sealed record CaptureDevice(string Name,string Address,bool Video);
