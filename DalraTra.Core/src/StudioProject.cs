/*
 * Describes a whole project as one immutable record serialized with System.Text.Json; optional
 * parts default to null, and Recovery and ColorMode are omitted from written JSON whenever null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalraTra.Core;

/// <summary>
/// Version, Name, Sources and Tracks have no defaults, so every construction must supply them.
/// </summary>
public sealed record StudioProject(
    int Version,
    string Name,
    MediaAsset[] Sources,
    ProjectTrack[] Tracks,
    ProjectView View = null,
    ProjectHistory History = null,
    VideoAspectRatio AspectRatio = VideoAspectRatio.Auto,
    ProjectSaveOptions SaveOptions = null,
    ProjectCaptureSession[] CaptureSessions = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    ProjectRecoveryOrigin Recovery = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    ExportColorMode? ColorMode = null,
    double SdrReferenceWhiteNits = 203d);
