/*
 * Picks the one status text and colour shown for the live preview from the capture state. The
 * record carries a text, a brush and an optional detail string, and only the CPU fallback case
 * fills that detail.
 */
namespace DalraTra.App;
using System.Windows.Media;

internal sealed record CapturePreviewNotice(string Text, Brush Color, string? Detail = null)
{
    /// <summary>
    /// The conditions are tested in order, so a hidden preview reports paused or hidden whatever
    /// the GPU flags say. For example, visible and shared with gpu false and a non-null fallback
    /// gives the CPU fallback text with fallback as Detail. With no fallback and gpuEncoding true,
    /// it gives the grey starting message.
    /// </summary>
    internal static CapturePreviewNotice Create(bool visible, bool shared, bool gpu, bool gpuEncoding, string? fallback) =>
        !visible ? new(shared ? UiStrings.T("Live-Vorschau pausiert · Aufnahme läuft weiter", "Live preview paused · recording continues") : UiStrings.T("Live-Vorschau ausgeblendet · Aufnahme läuft weiter", "Live preview hidden · recording continues"), Brushes.LightGray) :
        !shared ? new(UiStrings.T("Live-Vorschau: CPU · Farbpfad für kombinierte Quellen", "Live preview: CPU · colour path for combined sources"), ExportBackendNotice.CpuColor) :
        gpu ? new(UiStrings.T("Live-Vorschau: GPU · Decodierung und Verkleinerung", "Live preview: GPU · decoding and downscaling"), ExportBackendNotice.GpuColor) :
        fallback is not null ? new(UiStrings.T("Live-Vorschau: CPU-Rückfall · GPU-Decodierung nicht verfügbar; Aufnahme läuft weiter", "Live preview: CPU fallback · GPU decoding unavailable; recording continues"), ExportBackendNotice.CpuColor, fallback) :
        !gpuEncoding ? new(UiStrings.T("Live-Vorschau: CPU · NVIDIA-Beschleunigung nicht aktiv", "Live preview: CPU · NVIDIA acceleration is not active"), ExportBackendNotice.CpuColor) :
        new(UiStrings.T("Live-Vorschau startet …", "Live preview starting …"), Brushes.LightGray);
}
