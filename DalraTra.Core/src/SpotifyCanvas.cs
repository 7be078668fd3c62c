/*
 * Defines the 576×1024 canvas size, detects whether an export targets it directly or through Auto,
 * and counts frames for 3–8 s clips at 30 or 60 fps.
 */
namespace DalraTra.Core;
public static class SpotifyCanvas
{
  public static readonly VideoFrameSize Size = new(576, 1024);
  public static bool Selected(ProjectTimeline timeline,VideoExportOptions options)=>options.AspectRatio==VideoAspectRatio.SpotifyCanvas||options.AspectRatio==VideoAspectRatio.Auto&&timeline.AspectRatio==VideoAspectRatio.SpotifyCanvas;
  public static int Frames(double seconds,int fps){
    if(!double.IsFinite(seconds)||seconds<3||seconds>8.0001||fps is not 30 and not 60)throw new InvalidOperationException("Spotify Canvas benötigt einen Ausschnitt von 3 bis 8 Sekunden. / Spotify Canvas needs a 3–8 second clip.");
    // For example, 8 s at 30 fps gives 240, which is capped at 239.
    return Math.Min(8*fps-1,(int)Math.Floor(seconds*fps+1e-8));
  }
}
