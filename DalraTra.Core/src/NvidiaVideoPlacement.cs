namespace DalraTra.Core;

/// <summary>Pixel rectangle of a video layer on the export canvas; all values are even for 4:2:0 frames.</summary>
public sealed record NvidiaVideoPlacement(int X, int Y, int Width, int Height)
{
    /// <summary>
    /// Fits the source inside the canvas with its aspect ratio kept, applies the layer's scale and
    /// centres it on the canvas centre moved by the layer offset in canvas units. No appearance is
    /// the identity: a 1280x720 source on a 1920x1080 canvas fills it at 0,0.
    /// </summary>
    public static NvidiaVideoPlacement For(MediaAsset source, CueAppearance? appearance, VideoFrameSize canvas, double unit)
    {
        // Nearest even integer, halves away from zero, never below 2 for a size.
        static int Even(double value) => (int)Math.Round(value / 2, MidpointRounding.AwayFromZero) * 2;
        var a = appearance ?? AppearanceRules.Default;
        double fit = Math.Min(canvas.Width / (double)source.Width!.Value, canvas.Height / (double)source.Height!.Value);
        int width = Math.Max(2, Even(source.Width.Value * fit * a.ScaleX));
        int height = Math.Max(2, Even(source.Height.Value * fit * a.ScaleY));
        return new(Even((canvas.Width - width) / 2d + a.X * unit), Even((canvas.Height - height) / 2d + a.Y * unit), width, height);
    }
}
