/*
 * An immutable description of one capture source, which derives its capture role from its kind. It
 * decides whether two sources follow the same application or duplicate each other. It turns itself
 * into capture options and checks its own fields before use. Validate builds those options for
 * every kind except media titles, so options validation runs last.
 */
using System.Linq;

namespace DalraTra.Core;

/// <summary>One source in the desired source graph.</summary>
public sealed record CaptureInput(
    Guid Id,
    CaptureInputKind Kind,
    string Name,
    string DeviceId,
    ScreenCaptureOptions? Screen = null,
    CaptureFormat? Format = null,
    long[]? ApprovedWindows = null,
    CaptureWindowIdentity[]? WindowIdentities = null,
    string[]? ApplicationPaths = null,
    CaptureVideoSettings? VideoSettings = null,
    CaptureAudioSettings? AudioSettings = null,
    CueAppearance? Layout = null,
    CueStyle? TitleStyle = null,
    bool IncludeTitleArtist = false,
    string? SelectedApplicationPath = null,
    bool? IncludeApplicationAudio = null,
    CaptureColorMode? LastHdrColorMode = null
)
{
    /// <summary>
    /// Any kind not listed here falls to Screen, so Window, Region and MediaTitle all take the
    /// screen role.
    /// </summary>
    public CaptureSource Role =>
        Kind switch
        {
            CaptureInputKind.Camera => CaptureSource.Camera,
            CaptureInputKind.Microphone => CaptureSource.Microphone,
            CaptureInputKind.SystemAudio or CaptureInputKind.ApplicationAudio or
                CaptureInputKind.OtherAudio => CaptureSource.SystemAudio,
            _ => CaptureSource.Screen
        };
    public bool IsAudio => Role is CaptureSource.Microphone or CaptureSource.SystemAudio;
    public bool IsProcessAudio => Kind is CaptureInputKind.ApplicationAudio or CaptureInputKind.OtherAudio;
    public bool IsTitle => Kind == CaptureInputKind.MediaTitle;
    /// <summary>
    /// Window-following kinds are matched by window handles, process ids and application paths
    /// rather than by DeviceId.
    /// </summary>
    public bool FollowsWindow =>
        Kind is CaptureInputKind.Window or CaptureInputKind.MediaTitle || IsProcessAudio;

    /// <summary>
    /// A null ApprovedWindows stands for just the current handle, so a source with handle 5 and no
    /// list matches one listing only [5]. Null identity and path lists count as empty, and paths
    /// compare case-insensitively.
    /// </summary>
    public bool UsesSameApplicationGroup(CaptureInput other) =>
        FollowsWindow && other.FollowsWindow && Screen is not null && other.Screen is not null &&
        Screen.WindowHandle == other.Screen.WindowHandle &&
        (ApprovedWindows ?? new[] { Screen.WindowHandle }).ToHashSet().SetEquals(
            other.ApprovedWindows ?? new[] { other.Screen.WindowHandle }) &&
        (WindowIdentities ?? []).ToHashSet().SetEquals(other.WindowIdentities ?? []) &&
        (ApplicationPaths ?? []).ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(
            other.ApplicationPaths ?? []);

    public bool Duplicates(CaptureInput other)
    {
        // Regions are never treated as duplicates, and sources of different kinds never duplicate
        // each other.
        if (Kind == CaptureInputKind.Region || Kind != other.Kind) return false;
        // Devices are the same if their ids match, ignoring case.
        if (!FollowsWindow)
            return string.Equals(DeviceId, other.DeviceId,
                StringComparison.OrdinalIgnoreCase);
        // With no approved list, the current window handle is used, or 0 when Screen is null.
        var first = ApprovedWindows ?? [Screen?.WindowHandle ?? 0];
        var second = other.ApprovedWindows ?? [other.Screen?.WindowHandle ?? 0];
        // Any shared window counts as a duplicate. So does any shared application path, or, for
        // process audio only, any shared process id.
        return first.Intersect(second).Any() ||
               (IsProcessAudio && (WindowIdentities ?? []).Select(w => w.ProcessId)
                   .Intersect((other.WindowIdentities ?? []).Select(w => w.ProcessId)).Any()) ||
               (ApplicationPaths ?? []).Intersect(
                   other.ApplicationPaths ?? [],
                   StringComparer.OrdinalIgnoreCase).Any();
    }

    /// <summary>
    /// Device ids are passed only in the slot matching the kind, and screen options only for the
    /// screen role. Preview settings are fixed. The process-audio target takes the process id of
    /// the identity whose handle equals the current window, or 0 if none matches. The flag is set
    /// only for OtherAudio.
    /// </summary>
    public CaptureOptions Options(string folder, CapturePerformance performance) =>
        new(Kind == CaptureInputKind.Camera ? DeviceId : null,
            null,
            Format,
            folder,
            performance,
            Role == CaptureSource.Screen ? Screen : null,
            Kind == CaptureInputKind.SystemAudio ? DeviceId : null,
            Kind == CaptureInputKind.Microphone ? DeviceId : null,
            VideoSettings,
            AudioSettings,
            Nvidia: false,
            LivePreview: false,
            PreviewFps: 10,
            LivePreviewHeight: 540,
            SharedPreview: false,
            PreviewInitiallyEnabled: true,
            ProcessAudio: !IsProcessAudio ? null :
                new ProcessAudioTarget(WindowIdentities?.FirstOrDefault(w =>
                    w.Handle == Screen?.WindowHandle)?.ProcessId ?? 0,
                    Kind == CaptureInputKind.OtherAudio));

    public void Validate(string folder)
    {
        AppearanceRules.Validate(Layout);
        if (LastHdrColorMode is { } colorMode &&
            !Enum.IsDefined(colorMode))
            throw new InvalidDataException("Invalid previous capture colour mode.");
        // Audio sources may not carry a layout, and no layout may set Playback, Effect or Graphic.
        if (Layout is not null && (IsAudio || Layout.Playback is not null ||
            Layout.Effect is not null || Layout.Graphic is not null)) throw new InvalidDataException(
            "Invalid capture layout.");
        if (Id == Guid.Empty || !Enum.IsDefined(Kind) ||
            string.IsNullOrWhiteSpace(Name) || Name.Length > 500 ||
            string.IsNullOrWhiteSpace(DeviceId) || DeviceId.Length > 2048 ||
            DeviceId.Any(char.IsControl))
            throw new InvalidDataException("Invalid capture source.");
        // Window and media-title sources need a nonzero handle, and other screen kinds need a zero
        // one. A Region with handle 7 therefore throws.
        if (Role == CaptureSource.Screen && (Screen is null ||
            (Kind is CaptureInputKind.Window or CaptureInputKind.MediaTitle) !=
                (Screen.WindowHandle != 0)))
            throw new InvalidDataException("Choose a display, window or region.");
        // Every approved handle must be positive, while a null list passes.
        if (ApprovedWindows?.Any(h => h <= 0) == true)
            throw new InvalidDataException("Invalid approved window.");
        // Process audio needs a positive current handle with a matching identity whose process id
        // is positive. This is the id that Options passes on.
        if (IsProcessAudio && (Screen is null || Screen.WindowHandle <= 0 ||
            WindowIdentities?.Any(w => w.Handle == Screen.WindowHandle
                && w.ProcessId > 0) != true))
            throw new InvalidDataException("Choose an available application for its audio.");
        // Each path must be fully qualified, at most 32767 characters long, and free of control
        // characters.
        if (ApplicationPaths?.Any(p => !Path.IsPathFullyQualified(p) || p.Length > 32767 ||
            p.Any(char.IsControl)) == true)
            throw new InvalidDataException("Invalid approved application path.");
        if (SelectedApplicationPath is not null &&
            (!Path.IsPathFullyQualified(SelectedApplicationPath) ||
             SelectedApplicationPath.Length > 32767 ||
             SelectedApplicationPath.Any(char.IsControl)))
            throw new InvalidDataException("Invalid selected application path.");
        // Media titles check their style and window identity instead of building capture options.
        // Every other kind is validated through Options with Normal performance.
        if (IsTitle)
        {
            AppearanceRules.ValidateStyle(TitleStyle);
            if (WindowIdentities?.Any(w => w.Handle == Screen?.WindowHandle &&
                    w.ProcessId > 0) != true)
                throw new InvalidDataException("Choose a window for its title.");
        }
        else Options(folder, CapturePerformance.Normal).Validate();
    }
}
