namespace DalraTra.App;

/// <summary>
/// Windows' advanced-colour state of a monitor. Enabled is null when the state could not be read,
/// for example for a window on no active display.
/// </summary>
internal sealed record MonitorHdrState(bool Supported, bool? Enabled);
