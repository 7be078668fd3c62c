/*
 * Immutable snapshot of one capture input's state, audio flags, start, error and signal peak.
 */
using DalraTra.Core;

namespace DalraTra.App;

internal sealed record CaptureTrackStatus(CaptureInputState State, bool Audio, bool Muted,
    double? Start, string? Error, double Peak = 0, string? SignalWarning = null);
