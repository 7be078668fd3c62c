/*
 * Immutable capture request; Validate rejects out-of-range geometry, frame rates other than 15, 30
 * or 60, and incomplete graphics capture targets.
 */
using System.IO;

namespace DalraTra.Core;

public sealed record ScreenCaptureOptions(
    string DeviceName,int X,int Y,int Width,int Height,int Fps=30,bool Cursor=true,
    bool IsRegion=false,
    long WindowHandle=0,
    bool GraphicsCapture=false,long MonitorHandle=0,int CropX=0,int CropY=0,int CropRight=0,int CropBottom=0)
{
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(DeviceName)||DeviceName.Length>256||Width is<2 or>16384||
            Height is<2 or>16384||X is<-131072 or>131072||Y is<-131072 or>131072||
            Fps is not(15 or 30 or 60)||WindowHandle<0)
            throw new InvalidDataException("Choose an available display and frame rate.");
        // Graphics capture needs a window or monitor handle, and each crop edge must lie in
        // 0–16384.
        if (GraphicsCapture && ((WindowHandle==0 && MonitorHandle==0)||
            new[]{CropX,CropY,CropRight,CropBottom}.Any(c=>c<0||c>16384)))
            throw new InvalidDataException("Invalid graphics capture target.");
    }
}
