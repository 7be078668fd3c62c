using System.IO;
using System.Threading;
using System.Windows;
using DalraTra.Core;

namespace DalraTra.App;

public partial class MainWindow
{
    // Keep visible progress while reversed source material is made ready.
    private static async Task PrepareReverseExportAsync(IEnumerable<TimelineClip> selection, string staging, CancellationToken token,
        Action<string, double> progress, bool preserveHdr = false)
    {
        // The selection is copied to an array before the awaits, so a change during the loop
        // cannot disturb the enumeration.
        foreach (var clip in selection.Where(c => c.IsReversed).ToArray())
        {
            // Clips with audio are rendered to WAV, others to MKV, and each file is named by clip
            // id.
            var path = Path.Combine(staging, "reverse-" + clip.Id + (ProjectTimeline.HasAudio(clip) ? ".wav" : ".mkv"));
            var output = new Progress<double>(v => progress(UiStrings.T("Rückwärts-Wiedergabe vorbereiten: ", "Preparing reverse playback: ") + clip.Name, v));
            // HDR is kept when requested or when the clip uses local light.
            bool keepHdr = preserveHdr || clip.Appearance?.LocalLight != null;
            await ReverseMedia.RenderAsync(clip, path, 0, token, output, keepHdr);
            ReverseMedia.UsePreparedSource(clip, path, keepHdr);
        }
    }
}
