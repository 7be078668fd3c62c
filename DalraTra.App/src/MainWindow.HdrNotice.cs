using System.Linq;

namespace DalraTra.App;

public partial class MainWindow
{
    /// <summary>
    /// While HDR media is in the project, the status line says once that the preview shows it
    /// tone mapped to SDR; the check repeats on the HDR timer, so media added later is noticed.
    /// </summary>
    private void InitializeHdrNotice()
    {
        hdrMonitorTimer.Tick += (_, _) =>
        {
            var notice = timeline.AllClips.Any(clip => clip.Source.Color?.IsHdr == true)
                ? UiStrings.T("HDR-Quellen im Projekt · die Vorschau ist nach SDR umgerechnet. Volle Lichtwirkung im HDR-Export prüfen.",
                    "HDR sources in the project · the preview is tone mapped to SDR. Check full luminance in the HDR export.")
                : "";
            if (notice == hdrPreviewNotice) return;
            hdrPreviewNotice = notice;
            if (notice.Length > 0) Status = notice;
        };
        hdrMonitorTimer.Start();
    }
}
