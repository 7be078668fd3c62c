using System;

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
        long FileSize,
        TimeSpan? Duration,
        int? Width,
        int? Height,
        double? FrameRate,
        string? VideoCodec,
        string? AudioCodec,
        int? SampleRate,
        int? Channels,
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
        LibrarySoundReference? LibrarySound = null);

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
