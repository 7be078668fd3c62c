/*
 * Applies a WPF pixel-shader effect, chosen by an integer kind, to rendered content and drives it
 * over time. Compiled shader programs are loaded from pack resources once per kind and shared
 * through a static cache. Six dependency properties feed shader constant registers 0 to 5, and the
 * input brush feeds sampler 0. Update turns a timeline clip's effect settings, the current time
 * and the frame size into register values. Setting the properties pushes those values to the
 * shader through the constant callbacks.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using DalraTra.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;

namespace DalraTra.App;

internal sealed class StudioShader : ShaderEffect
{
    /// <summary>
    /// Static cache keyed by kind, so each effect resource is loaded and frozen once and then
    /// reused by later instances of that kind.
    /// </summary>
    static readonly Dictionary<int, PixelShader> Programs = [];
    /// <summary>
    /// Bound to sampler register 0, which WPF fills with the rendered element when the effect is
    /// applied.
    /// </summary>
    public static readonly DependencyProperty InputProperty =
        RegisterPixelShaderSamplerProperty(nameof(Input), typeof(StudioShader), 0);
    /// <summary>
    /// Register c0 holds scaleX, scaleY, rotation in radians and opacity on the motion path, and
    /// intensity, zoom, output mix and seed otherwise.
    /// </summary>
    public static readonly DependencyProperty SettingsProperty =
        DependencyProperty.Register(nameof(Settings), typeof(Point4D), typeof(StudioShader), new UIPropertyMetadata(default(Point4D), PixelShaderConstantCallback(0)));
    public static readonly DependencyProperty GeometryProperty =
        DependencyProperty.Register(nameof(Geometry), typeof(Point4D), typeof(StudioShader), new UIPropertyMetadata(new Point4D(1920, 1080, .5, .5), PixelShaderConstantCallback(1)));
    public static readonly DependencyProperty DetailProperty =
        DependencyProperty.Register(nameof(Detail), typeof(Point4D), typeof(StudioShader), new UIPropertyMetadata(new Point4D(.7, .4, 24, 1), PixelShaderConstantCallback(2)));
    public static readonly DependencyProperty TintProperty =
        DependencyProperty.Register(nameof(Tint), typeof(Color), typeof(StudioShader), new UIPropertyMetadata(Colors.Black, PixelShaderConstantCallback(3)));
    public static readonly DependencyProperty ExtraProperty =
        DependencyProperty.Register(nameof(Extra), typeof(Point4D), typeof(StudioShader), new UIPropertyMetadata(new Point4D(1, 0, 2, 0), PixelShaderConstantCallback(4)));
    public static readonly DependencyProperty Tint2Property =
        DependencyProperty.Register(nameof(Tint2), typeof(Color), typeof(StudioShader), new UIPropertyMetadata(Colors.White, PixelShaderConstantCallback(5)));

    public StudioShader(int kind)
    {
        // Blur has no shader resource of its own and is rejected before any pack URI is built.
        if (kind == (int)EffectKind.Blur)
            throw new ArgumentException("Blur uses the native Gaussian BlurEffect.", nameof(kind));
        if (!Programs.TryGetValue(kind, out var program))
        {
            program = new PixelShader { UriSource = new($"pack://application:,,,/DalraTra.App;component/Assets/Shaders/effect-{kind}.ps") };
            // Freezing makes the shader immutable, so one instance can be shared by every effect
            // of the same kind.
            program.Freeze();
            Programs[kind] = program;
        }
        PixelShader = program;
        // Constant callbacks fire only on change, so each register is seeded here with its current
        // or default value.
        UpdateShaderValue(InputProperty);
        UpdateShaderValue(SettingsProperty);
        UpdateShaderValue(GeometryProperty);
        UpdateShaderValue(DetailProperty);
        UpdateShaderValue(TintProperty);
        UpdateShaderValue(ExtraProperty);
        UpdateShaderValue(Tint2Property);
    }

    public Brush Input
    {
        get => (Brush)GetValue(InputProperty);
        set => SetValue(InputProperty, value);
    }

    public Point4D Settings
    {
        get => (Point4D)GetValue(SettingsProperty);
        set => SetValue(SettingsProperty, value);
    }

    public Point4D Geometry
    {
        get => (Point4D)GetValue(GeometryProperty);
        set => SetValue(GeometryProperty, value);
    }

    public Point4D Detail
    {
        get => (Point4D)GetValue(DetailProperty);
        set => SetValue(DetailProperty, value);
    }

    public Color Tint
    {
        get => (Color)GetValue(TintProperty);
        set => SetValue(TintProperty, value);
    }

    public Point4D Extra
    {
        get => (Point4D)GetValue(ExtraProperty);
        set => SetValue(ExtraProperty, value);
    }

    public Color Tint2
    {
        get => (Color)GetValue(Tint2Property);
        set => SetValue(Tint2Property, value);
    }

    public void Update(TimelineClip clip, double time, VideoFrameSize frame)
    {
        var fx = clip.Appearance.Effect;
        // Times are measured from the clip start, and the envelope weight scales the effect across
        // the clip's duration.
        var local = time - clip.Start;
        var weight = EffectEnvelope.Weight(fx, local, clip.Duration);
        var intensity = fx.Intensity * weight;
        // Kinds other than zoom pass clip-local seconds in c0.y, not a scale.
        var zoom = local;
        var opacity = 1d;
        var outputMix = 1d;
        // The motion path returns early and writes only c0 to c2, so Tint, Extra and Tint2 keep
        // their earlier values.
        if (fx.Motion is { } motion)
        {
            var m = motion.At(local + clip.SourceOffset);
            Settings = new(m.ScaleX, m.ScaleY, m.Rotation * Math.PI / 180d, m.Opacity);
            Geometry = new(frame.Width, frame.Height, m.X, m.Y);
            Detail = new(m.Reveal, m.Dissolve, m.Brightness, 1);
            return;
        }
        if (fx.Kind is EffectKind.ZoomIn or EffectKind.ZoomOut)
            zoom = EffectEnvelope.ZoomScale(fx, local, clip.Duration);
        if (fx.Kind == EffectKind.Shake)
            intensity = 1 + (fx.Intensity - 1) * weight;
        if (fx.Kind is EffectKind.FlipHorizontal or EffectKind.FlipVertical or EffectKind.Invert or EffectKind.Grayscale or
            EffectKind.Sepia)
            intensity = weight;
        if (fx.Kind == EffectKind.Strobe)
        {
            // The strobe is lit when phase lies inside the duty cycle, with linear edges. For
            // example, Frequency 2, DutyCycle 0.5 and Softness 0.2 give edge 0.05. At local 1.1
            // the phase is 0.2, so min(4, 6) clamps to 1 (lit). At local 1.3 the phase is 0.6, so
            // min(12, −2) clamps to 0 (dark).
            var cycle = Math.Max(0, local) * fx.Frequency;
            var phase = cycle - Math.Floor(cycle);
            var edge = fx.DutyCycle * fx.Softness / 2;
            var shine = Math.Clamp(Math.Min(phase / edge, (fx.DutyCycle - phase) / edge), 0, 1);
            // A positive Pulses count stops the strobe after that many whole cycles.
            if (fx.Pulses > 0 && cycle >= fx.Pulses)
                shine = 0;
            intensity *= shine;
            // Alternate gives mix 1 on even cycles and 0 on odd ones; otherwise Black forces 0.
            outputMix = fx.Alternate ? Math.Floor(cycle) % 2 == 0 ? 1 : 0 : fx.Black ? 0 : 1;
        }
        Settings = new(intensity, zoom, outputMix, fx.Seed);
        Geometry = new(frame.Width, frame.Height, fx.CenterX, fx.CenterY);
        Detail = new(fx.Radius, fx.Softness, fx.PixelSize, 1);
        Tint = ((SolidColorBrush)TextOverlay.ColorBrush(fx.Color, Brushes.Black)).Color;
        // The angle is passed as its cosine and sine, then frequency, then radians; for example,
        // 90° gives (0, 1, Frequency, π/2).
        Extra = new(Math.Cos(fx.Angle * Math.PI / 180), Math.Sin(fx.Angle * Math.PI / 180), fx.Frequency, fx.Angle * Math.PI / 180);
        Tint2 = ((SolidColorBrush)TextOverlay.ColorBrush(fx.Color2, Brushes.White)).Color;
    }
}
