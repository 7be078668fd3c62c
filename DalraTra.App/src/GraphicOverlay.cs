/*
 * Renders a timeline clip's graphic overlay, such as a shape, a speech or thought bubble, a
 * stroked line, a kinetic drawing, a light trail or a spotlight, into WPF drawing contexts and
 * visuals. Layout sizes and centres the graphic in the frame, scaling every setting by one unit,
 * the smaller frame side divided by 1080. Draw paints a static frame. CreateVisual builds the
 * visual and may split the text into a separate ink layer. For playback, Animate or a callback
 * from PrepareDrawingAnimation is run every frame. Kinetic and light-trail drawings are cached per
 * visual in weak tables so they are not rebuilt each frame.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using DalraTra.Core;

namespace DalraTra.App;

internal static class GraphicOverlay
{
    /// <summary>
    /// Keyed weakly by visual, so an entry lives only as long as its visual does. An entry is built
    /// from the clip and size of the first call for that visual, and later arguments are not
    /// compared against it.
    /// </summary>
    private static readonly ConditionalWeakTable<DrawingVisual, KineticDrawing> kinetics = new();
    /// <summary>
    /// Unlike the kinetic table, each entry stores the settings and frame size it was built for, so
    /// Trail can tell when it is stale.
    /// </summary>
    private static readonly ConditionalWeakTable<DrawingVisual, TrailCache> trails = new();

    private sealed record TrailCache(
        GraphicSettings? Settings,
        int Width,
        int Height,
        LightTrailDrawing Drawing);

    private static KineticDrawing Kinetic(DrawingVisual visual, TimelineClip clip, int width, int height) =>
        kinetics.GetValue(visual, _ => new KineticDrawing(clip, width, height));

    /// <summary>
    /// The trail is laid out with the same centred bounds and unit as every other kind, so it lines
    /// up with Measure's result.
    /// </summary>
    internal static LightTrailDrawing PrepareTrail(TimelineClip clip, int width, int height)
    {
        var measured = Measure(clip, width, height);
        return new LightTrailDrawing(
            clip.Appearance.Graphic, measured, Math.Min(width, height) / 1080d);
    }

    private static LightTrailDrawing Trail(
        DrawingVisual visual, TimelineClip clip, int width, int height)
    {
        var settings = clip.Appearance.Graphic;
        // The cached drawing is reused only when the settings compare equal with == and the frame
        // size is unchanged. Any difference rebuilds it.
        if (trails.TryGetValue(visual, out var cached) && cached.Settings == settings &&
            cached.Width == width && cached.Height == height)
            return cached.Drawing;

        var drawing = PrepareTrail(clip, width, height);
        // ConditionalWeakTable.Add throws when the key already exists, so any stale entry is
        // removed first.
        trails.Remove(visual);
        trails.Add(visual, new TrailCache(settings, width, height, drawing));
        return drawing;
    }

    private static void DrawStroke(
        DrawingContext dc, GraphicSettings settings, Rect bounds,
        FormattedText text, double unit, double progress)
    {
        // Builds the whole outline, then keeps only the fraction given by progress. At 1 the full
        // stroke is drawn; at 0.5 roughly half the path is drawn.
        var path = GraphicDrawing.Partial(
            GraphicDrawing.Path(settings, bounds, text, unit), progress);
        DrawStroke(dc, settings, bounds, path, unit);
    }

    private static void DrawStroke(
        DrawingContext dc, GraphicSettings settings, Rect bounds, Geometry path,
        double unit)
    {
        // The stroke is at least one unit wide. A marker is also at least 30% of the box height,
        // so a 100-pixel-tall marker box gives a stroke of at least 30 pixels.
        var width = Math.Max(1, settings.StrokeWidth) * unit;
        if (settings.Kind == GraphicKind.Marker)
            width = Math.Max(width, bounds.Height * .30);
        var pen = new Pen(
            TextOverlay.ColorBrush(settings.Color, Brushes.Orange), width)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round,
        };
        // Pushed before the shadow, so a marker's shadow is also drawn at half opacity. It is
        // popped after the main stroke.
        if (settings.Kind == GraphicKind.Marker)
            dc.PushOpacity(.5);
        if (settings.Shadow > 0d)
        {
            // The shadow is the same path moved right and down by half the shadow setting in
            // units, and drawn with translucent black.
            dc.PushTransform(new TranslateTransform(
                settings.Shadow * unit / 2, settings.Shadow * unit / 2));
            dc.DrawGeometry(
                null,
                new Pen(new SolidColorBrush(Color.FromArgb(90, 0, 0, 0)), width),
                path);
            dc.Pop();
        }
        dc.DrawGeometry(null, pen, path);
        if (settings.Kind == GraphicKind.Marker)
            dc.Pop();
    }

    /// <summary>
    /// Returns a per-frame callback that redraws the visual for an elapsed time. It returns null
    /// when the graphic is not kinetic, not a light trail and does not use the Draw animation, and
    /// the caller must then fall back to Animate.
    /// </summary>
    internal static Action<double>? PrepareDrawingAnimation(
        DrawingVisual visual, TimelineClip clip, int width, int height)
    {
        if (KineticSettings.IsKinetic(clip.Appearance?.Graphic))
        {
            var kinetic = Kinetic(visual, clip, width, height);
            return elapsed =>
            {
                using (var dc = visual.RenderOpen())
                    kinetic.Draw(dc, elapsed);
                // Resets the opacity, scale and clip that Animate's fade, scale or reveal branch
                // may have left on this visual.
                visual.Opacity = 1d;
                visual.Transform = null;
                visual.Clip = null;
            };
        }

        if (clip.Appearance?.Graphic?.Kind == GraphicKind.LightTrail)
        {
            var trail = Trail(visual, clip, width, height);
            return elapsed =>
            {
                using (var dc = visual.RenderOpen())
                    trail.Draw(dc, elapsed, false);
                visual.Opacity = 1d;
                visual.Transform = null;
                visual.Clip = null;
            };
        }

        // Layout and the full stroke path are built once here, so each frame only has to cut the
        // prepared path to the current reveal fraction.
        var settings = clip.Appearance?.Graphic;
        if (settings is null || settings.Animation != GraphicAnimation.Draw)
            return null;

        var (bounds, text) = Layout(clip, width, height);
        var unit = Math.Min(width, height) / 1080d;
        var path = new GraphicDrawing.PreparedPath(
            GraphicDrawing.Path(settings, bounds, text, unit));
        return elapsed =>
        {
            using (var dc = visual.RenderOpen())
            {
                DrawStroke(
                    dc, settings, bounds,
                    path.At(GraphicMotion.At(settings, elapsed).Reveal), unit);
            }
            visual.Opacity = 1d;
            visual.Transform = null;
            visual.Clip = null;
        };
    }

    internal static void Animate(
        DrawingVisual visual, TimelineClip clip, int width, int height, double elapsed)
    {
        if (KineticSettings.IsKinetic(clip.Appearance?.Graphic))
        {
            using (var dc = visual.RenderOpen())
                Kinetic(visual, clip, width, height).Draw(dc, elapsed);
            visual.Opacity = 1d;
            visual.Transform = null;
            visual.Clip = null;
            return;
        }

        if (clip.Appearance?.Graphic?.Kind == GraphicKind.LightTrail)
        {
            using (var dc = visual.RenderOpen())
                Trail(visual, clip, width, height).Draw(dc, elapsed, false);
            visual.Opacity = 1d;
            visual.Transform = null;
            visual.Clip = null;
            return;
        }

        // Reaching this point requires non-null appearance and graphic settings; the
        // null-forgiving operators add no check.
        var settings = clip.Appearance!.Graphic!;
        var motion = GraphicMotion.At(settings, elapsed);
        var bounds = Measure(clip, width, height);
        // Draw-on graphics are repainted with a partial stroke. Every other animation keeps the
        // static drawing and changes only the visual's opacity, transform and clip.
        if (settings.Animation == GraphicAnimation.Draw)
        {
            using (var dc = visual.RenderOpen())
                Draw(dc, clip, width, height, drawProgress: motion.Reveal);
            visual.Opacity = 1d;
            visual.Transform = null;
            visual.Clip = null;
            return;
        }

        // A reveal of zero or less hides the visual entirely, whatever opacity the motion reports.
        visual.Opacity = motion.Reveal <= 0 ? 0 : motion.Opacity;
        // Scales about the centre of the graphic's box, so the graphic grows and shrinks in place.
        visual.Transform = new ScaleTransform(
            motion.Scale, motion.Scale, bounds.X + bounds.Width / 2,
            bounds.Y + bounds.Height / 2);
        // Wipes in from the left. The clip runs from the frame edge to bounds.Left plus the
        // revealed share of the width, for example 660 + 600 × 0.5 = 960 pixels wide, at full
        // frame height. The clip is removed once reveal reaches 1.
        visual.Clip = motion.Reveal >= 1 ? null : new RectangleGeometry(
            new Rect(0, 0, Math.Max(0, bounds.Left + bounds.Width * motion.Reveal), height));
    }

    public static void Draw(
        DrawingContext dc, TimelineClip clip, int width, int height,
        bool includeText = true, double drawProgress = 1)
    {
        // Builds a filled, closed and frozen polygon from the first point through the rest. It
        // needs at least one point.
        Geometry Polygon(IEnumerable<Point> points)
        {
            var p = points.ToArray();
            var g = new StreamGeometry();
            using (var c = g.Open())
            {
                c.BeginFigure(p[0], true, true);
                c.PolyLineTo(p.Skip(1).ToArray(), true, true);
            }
            g.Freeze();
            return g;
        }
        var (bounds, text) = Layout(clip, width, height);
        var g = clip.Appearance.Graphic;
        if (KineticSettings.IsKinetic(g))
        {
            // Static frames of kinetic graphics and light trails are drawn at time zero from fresh
            // objects, not from the per-visual caches.
            new KineticDrawing(clip, width, height).Draw(dc, 0);
            return;
        }
        if (g.Kind == GraphicKind.LightTrail)
        {
            PrepareTrail(clip, width, height).Draw(dc, 0, true);
            return;
        }
        if (g.Kind == GraphicKind.Spotlight)
        {
            SpotlightDrawing.Draw(dc, g, bounds);
            return;
        }

        var unit = Math.Min(width, height) / 1080d;
        var w = bounds.Width;
        var h = bounds.Height;
        // Used only by DrawText, which starts the text this far inside the box's top-left corner.
        var padding = g.Padding * unit;
        // Draw-on graphics and every kind from Checkmark upward are drawn as strokes; the
        // order of GraphicKind values decides this.
        if (g.Animation == GraphicAnimation.Draw ||
            g.Kind >= GraphicKind.Checkmark)
        {
            DrawStroke(dc, g, bounds, text, unit, drawProgress);
            // A draw-on graphic gets no text here, while other stroked kinds get their text drawn
            // after the stroke.
            if (g.Animation != GraphicAnimation.Draw)
                DrawText();
            return;
        }

        Geometry geometry;
        switch (g.Kind)
        {
            case GraphicKind.Heart:
                // The heart outline is defined in a 0 to 1 square, and the matrix stretches it to
                // the box's width and height and moves it to the box's corner.
                geometry = Geometry.Parse("M 0.5,1 C 0.4,0.85 0,0.6 0,0.28 C 0,-0.08 0.4,-0.1 0.5,0.2 C 0.6,-0.1 1,-0.08 1,0.28 C 1,0.6 0.6,0.85 0.5,1 Z").Clone();
                geometry.Transform = new MatrixTransform(w, 0, 0, h, bounds.X, bounds.Y);
                break;
            case GraphicKind.Star:
                // Ten points alternate between outer radius 0.5 and inner radius 0.22, 36 degrees
                // apart, starting straight up. Point 0 is the top tip at (0.5, 0) of the box.
                geometry = Polygon(Enumerable.Range(0, 10).Select(i =>
                {
                    var a = -Math.PI / 2 + i * Math.PI / 5;
                    var r = i % 2 == 0 ? .5 : .22;
                    return P(.5 + Math.Cos(a) * r, .5 + Math.Sin(a) * r);
                }));
                break;
            case GraphicKind.Arrow:
                // The arrow points right. Its shaft fills the middle 40% of the height over the
                // left 60% of the width, and the head spans the full height.
                geometry = Polygon(new[] { P(0, .3), P(.6, .3), P(.6, 0), P(1, .5), P(.6, 1), P(.6, .7), P(0, .7) });
                break;
            case GraphicKind.Smiley:
            case GraphicKind.Circle:
                geometry = new EllipseGeometry(bounds);
                break;
            case GraphicKind.SpeechBubble:
            case GraphicKind.ThoughtBubble:
            {
                // Nonzero filling makes the overlapping body and tail fill as one shape.
                var group = new GeometryGroup { FillRule = FillRule.Nonzero };
                group.Children.Add(new RectangleGeometry(
                    bounds, g.Radius * unit, g.Radius * unit));
                // The tail position is a fraction of the box width, clamped to 5% through 95% so
                // the tail stays under the body.
                var pointer = bounds.X + Math.Clamp(g.PointerPosition, .05, .95) * w;
                var pointerSize = g.PointerSize * unit;
                // The triangle starts one unit above the bottom edge so it overlaps the rounded
                // body, and its tip slants toward the right.
                if (g.Kind == GraphicKind.SpeechBubble)
                    group.Children.Add(Polygon(new[]
                    {
                        new Point(pointer - pointerSize / 2, bounds.Bottom - 1),
                        new Point(pointer + pointerSize / 2, bounds.Bottom - 1),
                        new Point(pointer + pointerSize / 3, bounds.Bottom + pointerSize),
                    }));
                else
                {
                    // The thought bubble's tail is two ellipses, each smaller and further below
                    // the body than the last.
                    group.Children.Add(new EllipseGeometry(new Point(pointer, bounds.Bottom + pointerSize * .35), pointerSize * .30, pointerSize * .25));
                    group.Children.Add(new EllipseGeometry(new Point(pointer + pointerSize * .3, bounds.Bottom + pointerSize), pointerSize * .16, pointerSize * .13));
                }
                geometry = group;
                break;
            }
            default:
                geometry = new RectangleGeometry(bounds);
                break;
        }
        // The fill shadow uses the same half-unit offset as stroke shadows, with a slightly darker
        // alpha of 95.
        if (g.Shadow > 0)
        {
            dc.PushTransform(new TranslateTransform(
                g.Shadow * unit / 2, g.Shadow * unit / 2));
            dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(95, 0, 0, 0)), null, geometry);
            dc.Pop();
        }
        // Stroke width 0 or less means the shape is filled with no outline.
        dc.DrawGeometry(
            TextOverlay.ColorBrush(g.Color, Brushes.LightSkyBlue),
            g.StrokeWidth > 0
                ? new Pen(TextOverlay.ColorBrush(g.Stroke, Brushes.White), g.StrokeWidth * unit)
                : null,
            geometry);

        if (g.Kind == GraphicKind.Smiley)
        {
            // The eyes and mouth use the stroke colour, black by default, and the mouth line is at
            // least two units thick.
            var face = TextOverlay.ColorBrush(g.Stroke, Brushes.Black);
            dc.DrawEllipse(face, null, P(.33, .35), w * .055, h * .075);
            dc.DrawEllipse(face, null, P(.67, .35), w * .055, h * .075);
            var mouth = new StreamGeometry();
            using (var c = mouth.Open())
            {
                c.BeginFigure(P(.25, .59), false, false);
                c.BezierTo(P(.37, .85), P(.63, .85), P(.75, .59), true, false);
            }
            dc.DrawGeometry(
                null,
                new Pen(face, Math.Max(2, g.StrokeWidth) * unit),
                mouth);
        }
        DrawText();
        void DrawText()
        {
            // CreateVisual passes includeText false so it can paint the text on its own layer.
            // Graphics without text also stop here.
            if (!includeText || text is null)
                return;
            var textStyle = g.TextStyle ?? new CueStyle(
                "Segoe UI", 48, "#FFFFFF", "#B0000000");
            TextFillPainter.Draw(
                dc, text, textStyle,
                new Point(
                    bounds.Left + padding,
                    bounds.Top + padding),
                InkBounds(g, bounds, unit));
        }
        // Maps a point given as fractions of the box to frame coordinates.
        Point P(double x, double y) => new(
            bounds.X + x * w, bounds.Y + y * h);
    }

    internal static DrawingVisual CreateVisual(
        TimelineClip clip, int width, int height, out TextInkShader? shader)
    {
        // These kinds are drawn directly onto one visual, and the shader output is null for them.
        if (clip.Appearance.Graphic.Animation == GraphicAnimation.Draw ||
            clip.Appearance.Graphic.Kind == GraphicKind.LightTrail ||
            KineticSettings.IsKinetic(clip.Appearance.Graphic))
        {
            shader = null;
            var plainVisual = new DrawingVisual();
            // The context is closed when the method returns, which commits the drawing before the
            // caller uses the visual.
            using var plainContext = plainVisual.RenderOpen();
            Draw(plainContext, clip, width, height);
            return plainVisual;
        }

        var (bounds, text) = Layout(clip, width, height);
        var settings = clip.Appearance.Graphic;
        var fontStyle = settings.TextStyle ?? new CueStyle(
            "Segoe UI", 48, "#FFFFFF", "#B0000000");
        var inkBounds = InkBounds(settings, bounds, Math.Min(width, height) / 1080d);
        // The shape is drawn without text, and the text is then drawn into the padded ink box as a
        // separate layer for TextInkVisual to combine.
        return TextInkVisual.Compose(
            dc => Draw(dc, clip, width, height, includeText: false),
            dc =>
            {
                if (text is not null)
                    TextFillPainter.Draw(dc, text, fontStyle, inkBounds.TopLeft, inkBounds);
            },
            fontStyle, inkBounds, width, height, out shader);
    }

    /// <summary>
    /// Insets the box by the padding on every side and keeps at least one unit of width and height.
    /// A 400 × 200 box with padding 20 at unit 1 gives a 360 × 160 box, 20 in from the corner.
    /// </summary>
    private static Rect InkBounds(
        GraphicSettings settings, Rect bounds, double unit)
    {
        var padding = settings.Padding * unit;
        return new Rect(
            bounds.X + padding, bounds.Y + padding,
            Math.Max(1, bounds.Width - padding * 2),
            Math.Max(1, bounds.Height - padding * 2));
    }

    public static Rect Measure(
        TimelineClip clip, int width, int height, GraphicSettings? settings = null) =>
        Layout(clip, width, height, settings).Bounds;

    private static (Rect Bounds, FormattedText? Text) Layout(
        TimelineClip clip, int width, int height, GraphicSettings? settings = null)
    {
        // An explicit settings argument replaces the clip's own settings for measurement only.
        var g = settings ?? clip.Appearance.Graphic;
        var style = g.TextStyle ?? new CueStyle(
            "Lato", 48, "#FFFFFF", "#00000000", false, false, false, 50, 50);
        // At 1920 × 1080 the unit is 1. At 1280 × 720 it is about 0.667, so every size setting
        // shrinks to match.
        var unit = Math.Min(width, height) / 1080d;
        var w = g.Width * unit;
        var h = g.Height * unit;
        var padding = g.Padding * unit;
        FormattedText? text = null;
        // Only text-bearing kinds get formatted text. Their box is sized from the text, not from
        // the Width and Height settings.
        if (g.Kind is GraphicKind.SpeechBubble or GraphicKind.ThoughtBubble or GraphicKind.Handwrite)
        {
            text = new FormattedText(
                clip.TextOverride ?? "", System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(FontCatalog.Resolve(style),
                    style.Italic ? FontStyles.Italic : FontStyles.Normal,
                    style.Bold ? FontWeights.Bold : FontWeights.Normal,
                    FontStretches.Normal),
                style.Size * unit, TextOverlay.ColorBrush(style.Color, Brushes.White), 1d)
            {
                MaxTextWidth = Math.Max(1, (g.MaxWidth - g.Padding * 2) * unit),
                TextAlignment = TextAlignment.Center,
            };
            // The width is the text plus padding, limited to MaxWidth and at least 40 units. The
            // height is the text plus padding, also at least 40 units.
            w = Math.Max(40 * unit, Math.Min(g.MaxWidth * unit, text.Width + padding * 2));
            h = Math.Max(40 * unit, text.Height + padding * 2);
            // Narrows the wrapping width to the final inner width, so centred text is centred
            // inside the box actually used.
            text.MaxTextWidth = Math.Max(1, w - padding * 2);
            TextFillPainter.Letters(text, clip.TextOverride ?? "", style);
        }
        // The box is centred in the frame. A 600-wide box in a 1920-wide frame starts at x = 660.
        return (new Rect(
            (width - w) / 2, (height - h) / 2, w, h), text);
    }
}
