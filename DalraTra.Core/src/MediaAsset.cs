using System;
using System.Text.Json.Serialization;

namespace DalraTra.Core
{
    /// <summary>
    /// Positional record, so two assets compare equal only when every field matches, including the
    /// capture identifiers and offline flag; "with" copies keep the trailing optional fields unless
    /// named.
    /// </summary>
    public sealed record MediaAsset(
        string FilePath,
        MediaKind Kind,
        long FileSize = 0,
        TimeSpan? Duration = null,
        int? Width = null,
        int? Height = null,
        double? FrameRate = null,
        string? VideoCodec = null,
        string? AudioCodec = null,
        int? SampleRate = null,
        int? Channels = null,
        TextDocument? TextDocument = null,
        string? ContentHash = null,
        bool IsOffline = false,
        CaptureOrigin? Capture = null,
        CaptureSource? CaptureSource = null,
        Guid? CaptureSessionId = null,
        Guid? CaptureInputId = null,
        string? CaptureDeviceId = null,
        VideoColor? Color = null,
        CaptureInputKind? CaptureKind = null,
        LibrarySoundReference? LibrarySound = null)
    {
        /// <summary>True for a file a live capture input writes, which must never be disposed as a
        /// temporary preview file. Written only when set, so stored projects keep their shape.</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public bool IsCaptureInput { get; init; }
    }

    public sealed class MediaImportException : Exception
    {
        /// <summary>
        /// The inner exception is optional; passing null leaves InnerException null.
        /// </summary>
        public MediaImportException(string message, Exception? inner = null)
            : base(message, inner)
        {
        }
    }
}
