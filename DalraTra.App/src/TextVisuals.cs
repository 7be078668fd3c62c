/*
 * Builds WPF visuals for text cues: it fills glyphs with a solid colour, an angled gradient or
 * per-letter colours, and it can run a user-written HLSL function over the rendered ink as a pixel
 * shader effect. Create chooses a renderer from the clip's kind and animation settings. Compose
 * draws the background and the ink into separate full-canvas visuals and attaches a TextInkShader
 * to the ink only when the fill mode is Shader. The shader source is wrapped with a fixed header
 * and main function, compiled to ps_2_0 bytecode and cached by its SHA-256 hash. Frame then feeds
 * time, duration and canvas size to the shader.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using System.Globalization;
using DalraTra.Core;
using DalraTra.Gpu;

namespace DalraTra.App;

internal static class TextFillPainter
{
    /// <summary>
    /// Without a gradient fill that has stops, it falls back to the style's solid colour. Otherwise
    /// the angle becomes a line through the centre of the box. For example, 0° gives dx=0.5 and
    /// dy=0, so the gradient runs from (0,.5) to (1,.5), left to right; 90° runs top to bottom
    /// because WPF's y axis points down.
    /// </summary>
    internal static Brush Brush(CueStyle style, Rect? bounds = null)
    {
        var fill = style.Fill;
        if (fill is not { Mode: TextFillMode.Gradient, Stops: { } stops })
            return TextOverlay.ColorBrush(style.Color, Brushes.White);
        double radians = fill.Angle * Math.PI / 180, dx = Math.Cos(radians) / 2, dy = Math.Sin(radians) / 2;
        var brush = new LinearGradientBrush { StartPoint = new Point(.5 - dx, .5 - dy), EndPoint = new Point(.5 + dx, .5 + dy) };
        // Stops are sorted by position, and each colour is taken from the SolidColorBrush that
        // ColorBrush returns, with white as the fallback.
        foreach (var stop in stops.OrderBy(static s => s.Position)) brush.GradientStops.Add(new GradientStop(((SolidColorBrush)TextOverlay.ColorBrush(stop.Color, Brushes.White)).Color, stop.Position));
        // When bounds are given, the same relative endpoints are scaled into absolute coordinates
        // of that rectangle. A 200×50 box at (10,20) with angle 0 then runs from (10,45) to
        // (210,45).
        if (bounds is { } rect)
        {
            brush.MappingMode = BrushMappingMode.Absolute;
            brush.StartPoint = new Point(rect.X + (.5 - dx) * rect.Width, rect.Y + (.5 - dy) * rect.Height);
            brush.EndPoint = new Point(rect.X + (.5 + dx) * rect.Width, rect.Y + (.5 + dy) * rect.Height);
        }
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Colours individual text elements rather than UTF-16 chars, so a base letter plus a combining
    /// mark counts as one index. Entries whose index is past the last element are ignored.
    /// </summary>
    internal static void Letters(FormattedText text, string value, CueStyle style)
    {
        if (style.Fill is not { Mode: TextFillMode.Letters, Letters: { } colors }) return;
        var boundaries = StringInfo.ParseCombiningCharacters(value);
        foreach (var colored in colors)
            if (colored.Index < boundaries.Length)
            {
                int start = boundaries[colored.Index], end = colored.Index + 1 < boundaries.Length ? boundaries[colored.Index + 1] : value.Length;
                text.SetForegroundBrush(TextOverlay.ColorBrush(colored.Color, Brushes.White), start, end - start);
            }
    }

    internal static void Draw(DrawingContext dc, FormattedText text, CueStyle style, Point origin, Rect bounds)
    {
        // A gradient is painted as filled glyph geometry with a brush mapped to the text bounds.
        // Any other fill draws the text directly, with any per-letter brushes already set by
        // Letters.
        if (style.Fill?.Mode == TextFillMode.Gradient) dc.DrawGeometry(Brush(style, bounds), null, text.BuildGeometry(origin));
        else dc.DrawText(text, origin);
    }
}

/// <summary>
/// Exposes the sampled ink as sampler s0. Clock goes to c0 as (time, duration, canvas width, canvas
/// height), and Bounds goes to c1 as (x, y, width, height) of the text in canvas pixels.
/// </summary>
internal sealed class TextInkShader : ShaderEffect
{
    public static readonly DependencyProperty InputProperty = RegisterPixelShaderSamplerProperty("Input", typeof(TextInkShader), 0);
    public static readonly DependencyProperty MaskProperty = RegisterPixelShaderSamplerProperty("Mask", typeof(TextInkShader), 1);
    public static readonly DependencyProperty ClockProperty = DependencyProperty.Register(nameof(Clock), typeof(Point4D), typeof(TextInkShader), new UIPropertyMetadata(default(Point4D), PixelShaderConstantCallback(0)));
    public static readonly DependencyProperty BoundsProperty = DependencyProperty.Register(nameof(Bounds), typeof(Point4D), typeof(TextInkShader), new UIPropertyMetadata(default(Point4D), PixelShaderConstantCallback(1)));
    public Brush? Input { get => (Brush?)GetValue(InputProperty); set => SetValue(InputProperty, value); }
    public Brush? Mask { get => (Brush?)GetValue(MaskProperty); set => SetValue(MaskProperty, value); }
    public Point4D Clock { get => (Point4D)GetValue(ClockProperty); set => SetValue(ClockProperty, value); }
    public Point4D Bounds { get => (Point4D)GetValue(BoundsProperty); set => SetValue(BoundsProperty, value); }
    /// <summary>
    /// Pushes every property's current value to the shader once, so the registers hold their
    /// defaults before any property is set.
    /// </summary>
    internal TextInkShader(string source) { PixelShader = Compile(source); UpdateShaderValue(InputProperty); UpdateShaderValue(MaskProperty); UpdateShaderValue(ClockProperty); UpdateShaderValue(BoundsProperty); }
    internal void Frame(double time, double duration, int width, int height) => Clock = new Point4D(time, duration, width, height);
    /// <summary>
    /// Each preset below defines StudioText, which the wrapper calls per pixel with text-local uv.
    /// This one blends two fixed colours along a sine wave that travels with time and keeps the
    /// original alpha.
    /// </summary>
    internal const string Template = """
        // uv: position within the text (0..1), color: original RGBA (0..1).
        // time: trim offset + local cue seconds; duration: current cue duration.
        float4 StudioText(float2 uv, float4 color, float time, float duration)
        {
            float wave = 0.5 + 0.5 * sin(uv.x * 12.0 - time * 2.0);
            float3 a = float3(0.20, 0.75, 1.00);
            float3 b = float3(1.00, 0.30, 0.65);
            return float4(lerp(a, b, wave), color.a);
        }
        """;
    /// <summary>
    /// The white band's centre cycles across uv.x every 1/0.35 ≈ 2.86 s. The band is nonzero only
    /// within 1/8 of the centre.
    /// </summary>
    internal const string Shine = """
        float4 StudioText(float2 uv, float4 color, float time, float duration)
        {
            float band = max(0.0, 1.0 - abs(uv.x - frac(time * 0.35)) * 8.0);
            return float4(lerp(color.rgb, float3(1,1,1), band), color.a);
        }
        """;
    /// <summary>
    /// The beam moves from x=-0.15 to 1.15 over the first 2.6 s, so it starts and ends off the
    /// text. Glyphs are visible only under the beam until reveal fades in between 2.55 s and 2.95
    /// s.
    /// </summary>
    internal const string LightSweep = """
        // A narrow light sweeps across the glyphs, then the metallic title stays lit.
        float4 StudioText(float2 uv, float4 color, float time, float duration)
        {
            float sweep = saturate(time / 2.6) * 1.3 - 0.15;
            float beam = pow(saturate(1.0 - abs(uv.x - sweep) / 0.14), 2.0);
            float reveal = smoothstep(2.55, 2.95, time);
            float metal = 0.48 + 0.40 * abs(frac(uv.y * 1.5 + uv.x * 0.07) * 2.0 - 1.0);
            float edge = pow(saturate(1.0 - abs(uv.y - 0.42) * 12.0), 2.0);
            float3 ink = lerp(color.rgb * metal, float3(1,1,1), saturate(edge * 0.75 + beam * 0.8));
            return float4(ink, color.a * max(beam, reveal));
        }
        """;
    /// <summary>
    /// This preset is timed by the fraction of the cue elapsed rather than by seconds, so it scales
    /// with any duration. Duration is clamped to 0.001 to avoid dividing by zero.
    /// </summary>
    internal const string PlatinumReflection = """
        // Visible platinum throughout; one white reflection, fully clear before the end.
        float4 StudioText(float2 uv, float4 color, float time, float duration)
        {
            float progress = saturate(time / max(duration, 0.001));
            float reflection = smoothstep(0.10, 0.85, progress) * 1.5 - 0.25;
            float gleam = pow(saturate(1.0 - abs(uv.x + uv.y * 0.1 - reflection) / 0.10), 2.0);
            float metal = 0.43 + 0.45 * abs(frac(uv.y * 1.7 + uv.x * 0.04) * 2.0 - 1.0);
            float edge = pow(saturate(1.0 - abs(uv.y - 0.40) * 16.0), 2.0);
            float3 platinum = float3(0.90, 0.94, 1.0) * metal;
            float3 ink = lerp(platinum, float3(1,1,1), saturate(edge * 0.65 + gleam));
            return float4(ink, color.a);
        }
        """;
    /// <summary>
    /// There are three timed phases: the beam sweep from 0.25 s to 5.45 s, full reveal between 5.35
    /// s and 6.35 s, and the diagonal reflection from 7.4 s to 9.8 s.
    /// </summary>
    internal const string PlatinumSweep = """
        // Slow reveal, cool platinum facets, then one white reflection from left to right.
        float4 StudioText(float2 uv, float4 color, float time, float duration)
        {
            float sweep = saturate((time - 0.25) / 5.2) * 1.3 - 0.15;
            float beam = pow(saturate(1.0 - abs(uv.x - sweep) / 0.13), 2.0);
            float reveal = smoothstep(5.35, 6.35, time);
            float metal = 0.43 + 0.45 * abs(frac(uv.y * 1.7 + uv.x * 0.04) * 2.0 - 1.0);
            float edge = pow(saturate(1.0 - abs(uv.y - 0.40) * 16.0), 2.0);
            float reflection = saturate((time - 7.4) / 2.4) * 1.5 - 0.25;
            float gleam = pow(saturate(1.0 - abs(uv.x + uv.y * 0.1 - reflection) / 0.10), 2.0);
            float3 ink = lerp(color.rgb * metal, float3(1,1,1), saturate(edge * 0.65 + beam * 0.8 + gleam));
            return float4(ink, color.a * max(beam, reveal));
        }
        """;
    /// <summary>
    /// Effects depend only on time and uv, so the same time always gives the same pixels. The text
    /// is returned untouched from max(0.15, duration-0.8); a 3 s cue is clean from 2.2 s.
    /// </summary>
    internal const string GlitchReveal = """
        // Brief missing pixel blocks and scan lines; deterministic when seeking.
        float4 StudioText(float2 uv, float4 color, float time, float duration)
        {
            if(time >= max(0.15, duration - 0.8)) return color;
            float tick = floor(time * 18.0);
            float noise = frac((floor(uv.x * 45.0) * 0.618 + floor(uv.y * 9.0) * 0.33) * (0.35 + tick * 0.17));
            float burst = max(1.0 - smoothstep(0.18, 0.65, time), 1.0 - step(0.12, frac(time * 0.72)));
            float mask = lerp(1.0, step(0.36, noise), burst);
            float scan = 0.88 + 0.12 * step(0.35, frac(uv.y * 45.0));
            return float4(lerp(color.rgb * scan, float3(1,1,1), burst * step(0.85, noise)), color.a * mask * smoothstep(0.0, 0.12, time));
        }
        """;
    /// <summary>
    /// The text is returned unchanged from max(0.2, duration-2.4), so a 5 s cue is clean from 2.6
    /// s. Before that, bursts run for the first 0.8 s and recur in short windows.
    /// </summary>
    internal const string GlitchBurst = """
        // Abrupt digital dropouts, bright fragments and brief colour noise; always resolves cleanly.
        float4 StudioText(float2 uv, float4 color, float time, float duration)
        {
            if(time >= max(0.2, duration - 2.4)) return color;
            float tick = floor(time * 28.0);
            float cell = frac((floor(uv.x * 76.0) * 0.617 + floor(uv.y * 19.0) * 0.371) * (1.7 + tick * 0.137));
            float burst = max(1.0 - step(0.8, time), 1.0 - step(0.28, frac(time * 0.91)));
            float missing = lerp(1.0, step(0.42, cell), burst);
            float stripes = step(0.22, frac(uv.y * 54.0 + tick * 0.31));
            float3 noise = lerp(float3(0.18,0.9,1.0), float3(1.0,0.16,0.7), step(0.68,cell));
            float3 rgb = lerp(color.rgb, noise, burst * step(0.82,cell));
            return float4(rgb, color.a * missing * lerp(1.0,stripes,burst) * saturate(time * 16.0));
        }
        """;
    /// <summary>
    /// screenX converts text-local uv back to a fraction of the canvas width, using the bounds and
    /// canvas width registers directly.
    /// </summary>
    internal const string PixelWake = """
        // Matches the 6-second spatial stream: cue starts 0.65 s before its centre pass.
        // The mask uses canvas coordinates, so separate text rows appear behind the same cloud.
        float4 StudioText(float2 uv, float4 color, float time, float duration)
        {
            float screenX = (uv.x * studioBounds.z + studioBounds.x) / studioClock.z;
            float edge = 0.5 + (time - 1.4) * 0.745098;
            float cell = floor(screenX * 180.0) / 180.0;
            float reveal = smoothstep(cell - 0.004, cell + 0.004, edge);
            float shine = saturate(1.0 - abs(screenX - edge) * 70.0);
            return float4(lerp(color.rgb, float3(0.75,0.96,1.0),shine), color.a * reveal);
        }
        """;
    private const string Header = "sampler2D studioSource : register(s0);\nfloat4 studioClock : register(c0);\nfloat4 studioBounds : register(c1);";
    /// <summary>
    /// The wrapper samples premultiplied ink and un-premultiplies it so StudioText sees straight
    /// colour. It maps the effect's 0..1 uv to canvas pixels and then into the text bounds.
    /// Afterwards it multiplies by the source alpha and premultiplies again.
    /// </summary>
    private const string Footer = """
        float4 main(float2 uv : TEXCOORD) : COLOR
        {
            float4 source = tex2D(studioSource, uv);
            float4 base = float4(source.rgb / max(source.a, 0.00001), 1);
            float2 local = (uv * studioClock.zw - studioBounds.xy) / max(studioBounds.zw, 1);
            float4 result = saturate(StudioText(local, base, studioClock.x, studioClock.y));
            result.a *= source.a;
            return float4(result.rgb * result.a, result.a);
        }
        """;
    [DllImport("d3dcompiler_47.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
    private static extern int D3DCompile(byte[] source, nuint length, string name, nint defines, nint includes, string entry, string target, uint flags, uint flags2, out nint code, out nint errors);
    private static readonly Dictionary<string, PixelShader> Cache = new();
    /// <summary>
    /// Sources over 32,768 chars are rejected before hashing. The #line directives make compiler
    /// errors report positions within the user's source and the wrapper separately.
    /// </summary>
    internal static PixelShader Compile(string source)
    {
        if (source.Length > 32_768) throw new InvalidDataException("Shader: maximal 32.768 Zeichen / maximum 32,768 characters.");
        string key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)));
        // Identical source text reuses one frozen PixelShader; the cache is static and shared by
        // all instances.
        if (Cache.TryGetValue(key, out var cached)) return cached;
        byte[] bytes = Encoding.UTF8.GetBytes(Header + "\n#line 1 \"TextShader\"\n" + source + "\n#line 1 \"StudioWrapper\"\n" + Footer);
        nint code = IntPtr.Zero, errors = IntPtr.Zero;
        try
        {
            // A negative HRESULT means compilation failed. The error blob's text, minus trailing
            // NULs, becomes the exception message.
            if (D3DCompile(bytes, (nuint)bytes.Length, "TextShader", IntPtr.Zero, IntPtr.Zero, "main", "ps_2_0", 0, 0, out code, out errors) < 0)
                throw new InvalidDataException(errors == IntPtr.Zero ? "Shader konnte nicht kompiliert werden / Shader compilation failed." : Encoding.UTF8.GetString(ReadBlob(errors)).TrimEnd('\0'));
            var shader = new PixelShader();
            using (var stream = new MemoryStream(ReadBlob(code))) shader.SetStreamSource(stream);
            shader.Freeze();
            // At 64 entries the whole cache is dropped rather than evicting single entries.
            if (Cache.Count >= 64) Cache.Clear();
            Cache[key] = shader;
            return shader;
        }
        finally
        {
            // Both blobs are COM objects, so they are released whether compilation succeeded,
            // failed or threw.
            if (code != IntPtr.Zero) Marshal.Release(code);
            if (errors != IntPtr.Zero) Marshal.Release(errors);
        }
    }
    /// <summary>
    /// Calls the blob's methods through its vtable: slots 0-2 are IUnknown, 3 is GetBufferPointer
    /// and 4 is GetBufferSize. A size above int.MaxValue throws because of the checked cast.
    /// </summary>
    private static byte[] ReadBlob(nint blob)
    {
        nint vtable = Marshal.ReadIntPtr(blob);
        nint pointerMethod = Marshal.ReadIntPtr(vtable, 3 * IntPtr.Size);
        nint sizeMethod = Marshal.ReadIntPtr(vtable, 4 * IntPtr.Size);
        var pointer = Marshal.GetDelegateForFunctionPointer<BlobPointer>(pointerMethod);
        var size = Marshal.GetDelegateForFunctionPointer<BlobSize>(sizeMethod);
        nint data = pointer(blob);
        int length = checked((int)size(blob));
        byte[] result = new byte[length];
        Marshal.Copy(data, result, 0, length);
        return result;
    }
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate nint BlobPointer(nint self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate nuint BlobSize(nint self);
}

internal static class TextInkVisual
{
    /// <summary>
    /// Wraps content in a visual that carries the appearance transform. The crop clip is in
    /// untransformed frame pixels: with 1920 wide, CropLeft 0.1 and CropRight 0.2, the clip starts
    /// at x=192 and is 1344 wide.
    /// </summary>
    internal static DrawingVisual Position(DrawingVisual content, CueAppearance? appearance, VideoFrameSize frame)
    {
        var value = appearance ?? AppearanceRules.Default;
        var outer = new DrawingVisual { Transform = new MatrixTransform(PreviewTransform.MatrixFor(value, new(frame.Width, frame.Height))) };
        outer.Clip = new RectangleGeometry(new Rect(value.CropLeft * frame.Width, value.CropTop * frame.Height, (1 - value.CropLeft - value.CropRight) * frame.Width, (1 - value.CropTop - value.CropBottom) * frame.Height));
        outer.Children.Add(content);
        return outer;
    }
    /// <summary>
    /// Background and ink each begin with a transparent full-canvas rectangle. This makes their
    /// bounds, and the effect's input, span width×height, which the wrapper's uv-to-pixel mapping
    /// relies on.
    /// </summary>
    internal static DrawingVisual Compose(Action<DrawingContext> background, Action<DrawingContext> ink, CueStyle style, Rect bounds, int width, int height, out TextInkShader? shader)
    {
        var container = new DrawingVisual();
        using (var dc = container.RenderOpen()) { dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, width, height)); background(dc); }
        var content = new DrawingVisual();
        using (var dc = content.RenderOpen()) { dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, width, height)); ink(dc); }
        shader = null;
        if (style.Fill is { Mode: TextFillMode.Shader, ShaderCode: { } code })
        {
            // Bounds width and height are clamped to at least 1, matching the wrapper's
            // max(studioBounds.zw, 1).
            shader = new TextInkShader(code) { Bounds = new Point4D(bounds.X, bounds.Y, Math.Max(1, bounds.Width), Math.Max(1, bounds.Height)) };
            // The clock is seeded with time 0 and duration 1, so the shader can render before any
            // Frame call with real timing.
            shader.Frame(0, 1, width, height); content.Effect = shader;
        }
        container.Children.Add(content);
        return container;
    }
    /// <summary>
    /// Graphic clips go to GraphicOverlay, clips with lyrics timing or text animation go to
    /// KaraokeTextVisual, and all others render as a plain TextOverlay. The text is the override,
    /// then the cue text, then empty, and visibleLength only reaches that last case.
    /// </summary>
    internal static DrawingVisual Create(TimelineClip clip, int width, int height, out TextInkShader? shader, int visibleLength = int.MaxValue)
    {
        if (clip.Source.Kind == MediaKind.Graphic) return GraphicOverlay.CreateVisual(clip, width, height, out shader);
        if (LyricsTiming.Enabled(clip) || TextAnimation.Enabled(clip)) { var visual = new KaraokeTextVisual(clip, width, height); shader = visual.Shader; return visual; }
        return new TextOverlay(clip.TextOverride ?? clip.Cue?.Text ?? "", SubtitleAppearance.Read(clip, true), width, height, visibleLength).CreateVisual(width, height, out shader);
    }
}
