/*
 * Declares track kinds and VTT export profiles, which default to Video and WebVtt.
 */
namespace DalraTra.Core;

public enum TrackKind { Video, Audio, Subtitle, Text, Effect, Graphic }

public enum VttExportProfile { WebVtt, YouTube }
