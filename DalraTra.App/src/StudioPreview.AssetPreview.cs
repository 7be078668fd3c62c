using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using DalraTra.Core;

namespace DalraTra.App;

public sealed partial class StudioPreview : FrameworkElement, IDisposable
{
    private TimelineClip? assetSample;
    private DrawingVisual? assetLayer;
    private TextInkShader? assetInk;
    private Effect? assetEffect;
    private readonly System.Diagnostics.Stopwatch assetClock = new();
    private readonly DispatcherTimer assetTimer = new() { Interval = TimeSpan.FromMilliseconds(33) };

    /// <summary>
    /// Shows a library asset over the paused frame while the pointer rests on it: a graphic on top of
    /// the picture, an effect or an animation applied to it, looping. The sample lives on a scratch
    /// timeline, so the project is never touched; StopPreview returns to the plain frame. Playback,
    /// capture and assets of other kinds are left alone.
    /// </summary>
    public void Preview(object? asset)
    {
        StopPreview();
        if (disposed || timeline is null || IsPlaying || CaptureTransport || frameMemorySuspended) return;
        var sample = new ProjectTimeline();
        try
        {
            assetSample = asset switch
            {
                GraphicAsset graphic => GraphicSample(sample, new GraphicSettings(graphic.Kind, Animation: graphic.Animation)),
                GraphicKind kind => GraphicSample(sample, new GraphicSettings(kind)),
                EffectKind.MetadataSwap => null,
                EffectKind effect => EffectSample(sample, new EffectSettings(effect)),
                AnimationAsset animation => EffectSample(sample, new EffectSettings(EffectKind.Animation, Motion: animation.Motion), animation.Motion.Duration / animation.Motion.Speed),
                _ => null
            };
        }
        catch (Exception error) when (error is InvalidOperationException or InvalidDataException) { assetSample = null; }
        if (assetSample is null) return;
        var size = VideoExport.FrameSize(timeline, default, 1080);
        if (assetSample.Appearance?.Graphic is not null)
            assetLayer = TextInkVisual.Create(assetSample, size.Width, size.Height, out assetInk);
        else if (assetSample.Appearance?.Effect is { Kind: EffectKind.Blur })
            assetEffect = new BlurEffect { KernelType = KernelType.Gaussian, RenderingBias = RenderingBias.Quality };
        else assetEffect = new StudioShader((int)assetSample.Appearance!.Effect!.Kind);
        assetClock.Restart();
        assetTimer.Tick -= AssetTick;
        assetTimer.Tick += AssetTick;
        assetTimer.Start();
        AssetTick(null, EventArgs.Empty);
    }

    public void StopPreview()
    {
        assetTimer.Stop();
        assetClock.Reset();
        if (assetSample is null) return;
        if (assetLayer is not null && VisualTreeHelper.GetParent(assetLayer) is ContainerVisual parent) parent.Children.Remove(assetLayer);
        if (scene is not null && assetEffect is not null && ReferenceEquals(scene.Effect, assetEffect)) scene.Effect = null;
        assetSample = null;
        assetLayer = null;
        assetInk = null;
        assetEffect = null;
        InvalidateVisual();
    }

    /// <summary>Graphics that carry text show a short sample word.</summary>
    private static TimelineClip GraphicSample(ProjectTimeline sample, GraphicSettings graphic) =>
        sample.AddGenerated(sample.AddGraphicTrack(), 0, 3, AppearanceRules.Default with { Graphic = graphic },
            graphic.Kind is GraphicKind.SpeechBubble or GraphicKind.ThoughtBubble or GraphicKind.Handwrite or GraphicKind.KineticText ? UiStrings.T("Beispiel", "Sample") : null);

    /// <summary>An effect plays its whole envelope, at least two seconds, on an effect row of the scratch timeline.</summary>
    private static TimelineClip EffectSample(ProjectTimeline sample, EffectSettings effect, double? seconds = null) =>
        sample.AddGenerated(sample.AddEffectTrack(sample.AddGraphicTrack()), 0,
            Math.Clamp(seconds ?? effect.FadeIn + effect.Hold + effect.FadeOut, 2, 30), AppearanceRules.Default with { Effect = effect });

    private void AssetTick(object? sender, EventArgs e)
    {
        if (disposed || assetSample is not { } clip || timeline is null) { StopPreview(); return; }
        var size = VideoExport.FrameSize(timeline, default, 1080);
        // The sample loops over its own length.
        var elapsed = assetClock.Elapsed.TotalSeconds % clip.Duration;
        if (assetLayer is not null)
        {
            GraphicOverlay.Animate(assetLayer, clip, size.Width, size.Height, elapsed);
            assetInk?.Frame(elapsed, clip.Duration, size.Width, size.Height);
        }
        else if (assetEffect is BlurEffect blur) blur.Radius = Math.Clamp(clip.Appearance!.Effect!.Intensity, 0, 100) * EffectEnvelope.Weight(clip.Appearance.Effect, elapsed, clip.Duration);
        else if (assetEffect is StudioShader shader) shader.Update(clip, elapsed, size);
        InvalidateVisual();
    }

    /// <summary>Hangs the asset sample into the current scene, which a rebuild may have replaced.</summary>
    private void ShowAssetSample()
    {
        if (scene is null || assetSample is null) return;
        if (assetLayer is not null && !scene.Children.Contains(assetLayer))
        {
            if (VisualTreeHelper.GetParent(assetLayer) is ContainerVisual old) old.Children.Remove(assetLayer);
            scene.Children.Add(assetLayer);
        }
        if (assetEffect is not null && !ReferenceEquals(scene.Effect, assetEffect)) scene.Effect = assetEffect;
    }
}
