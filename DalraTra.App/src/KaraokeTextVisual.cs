/*
 * Draws a clip's lyrics as two layers: the background is drawn into this visual itself, and the
 * text ink into a child visual that can carry a shader effect. The constructor reads the karaoke
 * style, the text animation and the appearance once, builds a TextOverlay sized to the output, and
 * draws the frame at the clip's start. Each Frame call redraws both layers from scratch for one
 * timeline time.
 */
using System.Windows;
using System.Windows.Media;
using DalraTra.Core;

namespace DalraTra.App;

/// <summary>
/// Karaoke lyrics visual whose ink layer may be rendered by a GPU effect shader.
/// </summary>
internal sealed class KaraokeTextVisual : DrawingVisual
{
    private readonly TimelineClip clip;
    private readonly TextOverlay overlay;
    private readonly IReadOnlyList<LyricsSpan> parts;
    private readonly KaraokeStyle? style;
    private readonly TextAnimation? animation;
    private readonly IReadOnlyList<LyricsSpan> animationParts;
    private readonly string value;
    internal TextInkShader? Shader { get; }
    private readonly DrawingVisual ink = new();

    internal KaraokeTextVisual(TimelineClip clip, int width, int height)
    {
        this.clip = clip;
        style = LyricsTiming.Enabled(clip) ? LyricsTiming.Style(clip) : null;
        value = clip.TextOverride ?? clip.Cue.Text;
        var shared = SubtitleAppearance.Read(clip, true);
        animation = TextAnimation.Enabled(clip) ? TextAnimation.Read(clip) : null;
        overlay = new TextOverlay(value, shared, width, height, int.MaxValue);
        parts = LyricsTiming.Parts(clip.Cue);
        animationParts = animation is null ? [] : TextAnimation.Parts(clip, animation.Level);
        Children.Add(ink);
        // The shader is attached only when no karaoke style is active and the fill asks for shader
        // mode with code present; otherwise the ink layer has no effect.
        if (style is null && shared.Fill is { Mode: TextFillMode.Shader } fill && fill.ShaderCode is string code)
        {
            var b = overlay.Bounds;
            Shader = new TextInkShader(code) { Bounds = new(b.X, b.Y, b.Width, b.Height) };
            Shader.Frame(0, 1, width, height);
            ink.Effect = Shader;
        }
        Frame(clip.Start);
    }

    internal void Frame(double timelineTime)
    {
        // RenderOpen replaces this visual's previous content, so the background is rebuilt on
        // every frame rather than layered.
        using (var dc = RenderOpen()) overlay.DrawBackground(dc, animation is null);
        using var ink = this.ink.RenderOpen();
        var source = LyricsTiming.SourceTime(clip, timelineTime);
        if (animation is not null) overlay.DrawTimed(ink, value, parts, style, animationParts, animation, source);
        else overlay.DrawKaraoke(ink, value, parts, style!, source, false);
    }
}
