/*
 * Builds the preview of a clip's local HDR light from two parts: a pixel shader whose HLSL text
 * has the clip's tone-curve constants written into it, and a grayscale mask of the light's weight.
 * SourceBounds, SourcePoint and the mask loop all normalize positions against the same fitted
 * source rectangle, so a light's position means the same thing in each.
 */
using DalraTra.Core;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DalraTra.App;

internal static class LocalHdrPreview {
    internal static Rect SourceBounds(TimelineClip clip, Size frame) {
        // Fits the source inside the frame while keeping its aspect ratio, using 1920x1080 when
        // the size is unknown. For example, a 1080x1920 source in a 1920x1080 frame gives scale
        // 0.5625 and width 607.5, centred at x=656.25.
        double scale = Math.Min(frame.Width / Math.Max(1, clip.Source.Width ?? 1920), frame.Height / Math.Max(1, clip.Source.Height ?? 1080));
        double width = (clip.Source.Width ?? 1920) * scale, height = (clip.Source.Height ?? 1080) * scale;
        return new Rect((frame.Width - width) / 2, (frame.Height - height) / 2, width, height);
    }

    internal static System.Windows.Point SourcePoint(TimelineClip clip, Size frame, System.Windows.Point point) {
        // Undoing the preview transform turns a point on the transformed preview back into frame
        // coordinates before normalizing, so the source maps to 0..1.
        var inverse = PreviewTransform.MatrixFor(clip.Appearance ?? AppearanceRules.Default, frame);
        inverse.Invert();
        point = inverse.Transform(point);
        var bounds = SourceBounds(clip, frame);
        return new System.Windows.Point((point.X - bounds.X) / bounds.Width, (point.Y - bounds.Y) / bounds.Height);
    }

    internal static TextInkShader Create(ProjectTimeline timeline, TimelineClip clip, VideoFrameSize canvas) {
        // The invariant culture keeps '.' as the decimal separator in the HLSL text.
        string N(double value) => value.ToString("0.#########", CultureInfo.InvariantCulture);
        var light = clip.Appearance.LocalLight;
        var frame = new Size(canvas.Width, canvas.Height);
        var bounds = SourceBounds(clip, frame);
        bool source = clip.Source.Color?.IsHdr == true;
        (double roll, double denominator, double white) = GeneratedHdr.PreviewCurve(source ? 10d : 100d);
        // For HDR sources above 0.3, this solves mapped=white*(peak+roll)/(peak+denominator) for
        // peak, which inverts the curve the shader applies later.
        string originalPeak = source
            ? $"float originalLight=originalPeak<=0.3?originalPeak:({N(white * roll)}-originalPeak*{N(denominator)})/(originalPeak-{N(white)});"
            : $"float originalLight=originalPeak*{N(timeline.SdrReferenceWhiteNits / 100d)};";
        var shader = new TextInkShader($@"sampler2D studioMask : register(s1);
float4 StudioText(float2 uv,float4 color,float time,float duration)
{{
    float weight=tex2D(studioMask,uv).r;
    float3 light=lerp(color.rgb/12.92,pow((color.rgb+0.055)/1.055,2.4),step(0.04045,color.rgb));
    float originalPeak=max(max(light.r,light.g),max(light.b,0.000001));
    {originalPeak}
    float gain=min(time/{N(GeneratedHdr.White(timeline, clip))},{N(light.PeakNits / 100d)}/originalLight);
    float peak=originalLight*(1+(gain-1)*weight);
    float mapped=peak<=0.3?peak:{N(white)}*(peak+{N(roll)})/(peak+{N(denominator)});
    light*=mapped/originalPeak;
    return float4(lerp(light*12.92,1.055*pow(light,1.0/2.4)-0.055,step(0.0031308,light)),1);
}}");
        // This caps the mask's longer side at 768 and keeps the aspect ratio. For example,
        // 1080x1920 gives 768x1365 first, then 432x768.
        int width = Math.Min(768, canvas.Width);
        int height = Math.Max(1, (int)Math.Round(canvas.Height * ((double)width / canvas.Width)));
        if (height > 768) { width = Math.Max(1, (int)Math.Round(width * 768.0 / height)); height = 768; }
        byte[] pixels = new byte[width * height * 4];
        for (int y=0;y<height;y++)
            for (int x=0;x<width;x++) {
                var point = new System.Windows.Point((x + .5) * canvas.Width / width, (y + .5) * canvas.Height / height);
                // The weight goes into the B, G and R bytes, and the shader reads only the red
                // channel.
                byte value = (byte)Math.Round(light.Weight((point.X-bounds.X)/bounds.Width,(point.Y-bounds.Y)/bounds.Height)*255);
                int at=(y*width+x)*4; pixels[at]=pixels[at+1]=pixels[at+2]=value; pixels[at+3]=255;
            }
        var map=BitmapSource.Create(width,height,96,96,PixelFormats.Bgra32,null,pixels,width*4);
        // Stretch.Fill makes the mask cover the shader's whole uv range.
        map.Freeze(); var brush=new ImageBrush(map){Stretch=Stretch.Fill}; brush.Freeze();
        shader.Mask=brush;
        shader.Bounds=new System.Windows.Media.Media3D.Point4D(0,0,canvas.Width,canvas.Height);
        // This sets the shader's first frame from the light at clip time 0.
        shader.Frame(light.At(LocalHdrLight.SourceTime(clip,0)),1,canvas.Width,canvas.Height);
        return shader;
    }

    internal static string Number(double n) => n.ToString("0.#########", CultureInfo.InvariantCulture);
}
