/*
 * Builds a list of frozen drawing parts for a kinetic graphic and computes, for any elapsed time,
 * where each part sits and how opaque it is. Energy-orbit graphics yield centred glowing particles
 * plus three ring drawings; other graphics yield the text cut into grid fragments, optional
 * outlined squares, and one whole-text drawing. Each part keeps its original bounds and an index
 * that seeds its delay and direction. Draw maps every visible part from its original bounds onto
 * its animated bounds with a scale and translate. Kinetic text in PixelStream3D mode hands both
 * state and drawing to a PixelFlightScene.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Runtime.CompilerServices;
using System.Globalization;
using System.IO;
using DalraTra.Core;

namespace DalraTra.App;

sealed class KineticDrawing
{
    readonly KineticSettings settings; readonly GraphicSettings graphic; readonly int width, height; readonly Rect box;
    internal IReadOnlyList<Part> Parts { get; } internal PixelFlightScene? Flight { get; }
    /// <summary>
    /// Sizes are authored for a 1080-pixel short side; for example 1920x1080 gives unit 1.0 and
    /// 1280x720 gives about 0.667.
    /// </summary>
    readonly double unit;
    /// <summary>
    /// Whole marks drawings shown in full (orbit rings, final text); Pixel marks the outlined
    /// squares used by FlyAndAssemble.
    /// </summary>
    internal sealed record Part(DrawingGroup Drawing, Rect Bounds, int Index, bool Whole = false, bool Pixel = false);
    internal readonly record struct State(Rect Bounds, float Opacity);
    internal KineticDrawing(TimelineClip clip, int width, int height)
    {
        this.width = width; this.height = height; unit = Math.Min(width, height) / 1080.0; graphic = clip.Appearance.Graphic;
        settings = graphic.Kinetic ?? new(KineticMode.Assemble, 17, 2, 3, 3, 4, 1, .15, .45, 96, 4, 6, 1, .85, false, .7, false, true);
        // The graphic size is scaled by unit, capped at 94% of the width and 85% of the height,
        // then centred; at 1920 wide a 2000-unit graphic width is capped to 1804.8.
        double bw = Math.Min(width * .94, graphic.Width * unit), bh = Math.Min(height * .85, graphic.Height * unit);
        box = new((width - bw) / 2, (height - bh) / 2, bw, bh);
        var result = new List<Part>();
        if (graphic.Kind == GraphicKind.EnergyOrbit)
        {
            for (int i = 0; i < settings.Count; i++)
            {
                double size = (3 + KineticSettings.Noise(i, settings.Seed) * 3) * unit;
                var g = new DrawingGroup();
                using (var dc = g.Open())
                {
                    var brush = TextOverlay.ColorBrush(i % 3 == 0 ? graphic.Stroke : graphic.Color, Brushes.Gold);
                    // Four faint halos are drawn from largest to smallest, j=4 giving radius
                    // 5*size at opacity .14 and j=1 radius 2*size at .035.
                    for (int j = 4; j > 0; j--)
                    {
                        dc.PushOpacity(.035 * j);
                        dc.DrawEllipse(brush, null, new Point(width / 2.0, height / 2.0), size * (1 + j), size * (1 + j));
                        dc.Pop();
                    }
                    dc.DrawEllipse(brush, null, new Point(width / 2.0, height / 2.0), size, size);
                    dc.DrawEllipse(Brushes.White, null, new Point(width / 2.0, height / 2.0), size * .3, size * .3);
                }
                // All particles are drawn at the frame centre; At moves them onto the orbit by
                // transforming these bounds.
                g.Freeze(); result.Add(new(g, g.Bounds, i));
            }
            for (int ring = 0; ring < 3; ring++)
            {
                var g = new DrawingGroup();
                using (var dc = g.Open())
                {
                    var brush = TextOverlay.ColorBrush(ring == 1 ? graphic.Stroke : graphic.Color, Brushes.Gold);
                    // The three wide, faint glow pens are drawn first and the thin 1.2-unit pen at
                    // .65 opacity last, on top.
                    for (int j = 3; j >= 0; j--)
                    {
                        dc.PushOpacity(j == 0 ? .65 : .035);
                        // Ring radii match the orbit used in At: horizontally .48 of the box
                        // width, vertically .25, .36 or .47 of the box height for rings 0 to 2.
                        dc.DrawEllipse(null, new(brush, (1.2 + j * 5) * unit), new Point(width / 2.0, height / 2.0), box.Width * .48, box.Height * (.25 + ring * .11));
                        dc.Pop();
                    }
                }
                g.Freeze(); result.Add(new(g, g.Bounds, ring, true));
            }
        }
        else
        {
            string text = clip.TextOverride ?? "Your Logo";
            // Blank text yields no parts and no Flight, so Draw paints nothing.
            if (string.IsNullOrWhiteSpace(text)) { Parts = Array.Empty<Part>(); return; }
            KineticSettings.ValidateText(graphic, text);
            var style = graphic.TextStyle ?? new("Lato", 150, "#FFFFFF", "#B0000000", true, false, false, 50, 90, "center", "auto", "center", 94, null, false, "#000000", 0, 0, null, null, null);
            var formatted = new FormattedText(text, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface(FontCatalog.Resolve(style), style.Italic ? FontStyles.Italic : FontStyles.Normal, style.Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
                style.Size * unit, Brushes.White, 1) { TextAlignment = TextAlignment.Center, MaxTextWidth = box.Width };
            // The font shrinks in proportion so the text height fits the box; a 300-high block in
            // a 200-high box gets two thirds of the size.
            if (formatted.Height > box.Height) formatted.SetFontSize(style.Size * unit * box.Height / formatted.Height);
            var origin = new Point(box.Left, (height - formatted.Height) / 2); var outline = formatted.BuildGeometry(origin); outline.Freeze();
            if (outline.Bounds.IsEmpty) { Parts = Array.Empty<Part>(); return; }
            var gleamBrush = new LinearGradientBrush { StartPoint = new(0, 0), EndPoint = new(.1, 1) };
            var gleam = ((SolidColorBrush)TextOverlay.ColorBrush(graphic.Color, Brushes.Gold)).Color;
            gleamBrush.GradientStops.Add(new(gleam, 0));
            gleamBrush.GradientStops.Add(new(Colors.White, .38));
            gleamBrush.GradientStops.Add(new(gleam, .48));
            // The dark stop uses 45% of each colour channel; for example (200,100,0) becomes
            // (90,45,0).
            gleamBrush.GradientStops.Add(new(Color.FromRgb((byte)(gleam.R * .45), (byte)(gleam.G * .45), (byte)(gleam.B * .45)), .7));
            gleamBrush.GradientStops.Add(new(gleam, 1)); gleamBrush.Freeze();
            // Text elements keep combining sequences together as one glyph; each length runs to
            // the next element's start, or to the end of the string.
            var indexes = StringInfo.ParseCombiningCharacters(text);
            for (int glyph = 0; glyph < indexes.Length; glyph++)
            {
                int length = (glyph + 1 < indexes.Length ? indexes[glyph + 1] : text.Length) - indexes[glyph];
                if (string.IsNullOrWhiteSpace(text.Substring(indexes[glyph], length))) continue;
                var cell = formatted.BuildHighlightGeometry(origin, indexes[glyph], length)?.Bounds ?? Rect.Empty;
                if (cell.IsEmpty) continue;
                // Each glyph cell is split into Rows by Columns sub-rectangles intersected with
                // the full outline; sub-rectangles that miss the ink are skipped.
                for (int r = 0; r < settings.Rows; r++) for (int c = 0; c < settings.Columns; c++)
                    {
                        var sub = new Rect(cell.X + c * cell.Width / settings.Columns, cell.Y + r * cell.Height / settings.Rows, cell.Width / settings.Columns, cell.Height / settings.Rows);
                        var part = Geometry.Combine(outline, new RectangleGeometry(sub), GeometryCombineMode.Intersect, null, 0.05, ToleranceType.Absolute);
                        if (part.Bounds.IsEmpty) continue;
                        var g = new DrawingGroup();
                        using (var dc = g.Open()) dc.DrawGeometry(gleamBrush, null, part);
                        // The index is taken before adding, so a FlyAndAssemble square shares its
                        // fragment's index and therefore its delay and direction.
                        g.Freeze(); int index = result.Count; result.Add(new(g, g.Bounds, index));
                        if (settings.Mode == KineticMode.FlyAndAssemble)
                        {
                            var square = new DrawingGroup();
                            using (var dc = square.Open())
                                dc.DrawRectangle(gleamBrush, new Pen(TextOverlay.ColorBrush(graphic.Stroke, Brushes.White), unit * .7), g.Bounds);
                            square.Freeze(); result.Add(new(square, g.Bounds, index, false, true));
                        }
                    }
            }
            var final = new DrawingGroup();
            using (var dc = final.Open()) dc.DrawGeometry(gleamBrush, null, outline);
            // The whole-text part comes last, with an index equal to the fragment count.
            final.Freeze(); result.Add(new(final, final.Bounds, result.Count, true));
        }
        // The limit counts fragments, squares and the final part together.
        if (result.Count > 1024) throw new InvalidDataException("Too many kinetic fragments.");
        Parts = result;
        if (graphic.Kind == GraphicKind.KineticText && settings.Mode == KineticMode.PixelStream3D) Flight = new(result, graphic, width, height);
    }

    internal State At(Part part, double elapsed)
    {
        if (Flight is not null) return Flight.GlyphState(part, elapsed);
        // Negative elapsed time is treated as zero before AnimationRate scales it.
        double eased = Math.Max(0, elapsed) * graphic.AnimationRate;
        double delay = KineticSettings.Noise(part.Index, settings.Seed);
        // The offset of 371 makes direction a different noise value from delay for the same index,
        // while staying deterministic for a given seed.
        double direction = KineticSettings.Noise(part.Index + 371, settings.Seed);
        var start = part.Bounds;
        if (graphic.Kind == GraphicKind.EnergyOrbit)
        {
            int ring = part.Index % 3;
            double step = (double)part.Index / settings.Count;
            double speed = settings.Speed + Math.Min(8, eased) * settings.Acceleration;
            // Ring opacity follows speed: (speed - .7) / 1.2 clamped to [0, .8], so speed 1.3
            // gives .5.
            if (part.Whole) return new(start, (float)Math.Clamp((speed - .7) / 1.2, 0, .8));
            // The angle integrates speed: Speed*t plus Acceleration*t²/2 for the first 8 units,
            // then a constant extra rate of 8*Acceleration; rings are offset by about a third of a
            // turn and particles trail by their step.
            double angle = 2 * Math.PI * (settings.Speed * eased + .5 * settings.Acceleration * Math.Min(eased, 8) * Math.Min(eased, 8) +
                Math.Max(0, eased - 8) * 8 * settings.Acceleration) + ring * 2.094 - step * Math.Min(6.28, 1 + speed * 2);
            double x = width / 2.0 + Math.Cos(angle) * box.Width * .48;
            // Ring 1 stays flat, while rings 0 and 2 tilt in opposite directions through the (ring
            // - 1) term.
            double y = height / 2.0 + Math.Sin(angle) * box.Height * (.25 + ring * .11) + Math.Cos(angle) * box.Height * (ring - 1) * .12;
            // Particles scale between .7 and 1.0 as they pass around, and later particles in the
            // list fade more.
            double scale = .7 + .3 * (Math.Sin(angle) + 1) / 2; float opacity = (float)((1 - step) * (.5 + .5 * scale));
            return new(new(x - start.Width * scale / 2, y - start.Height * scale / 2, start.Width * scale, start.Height * scale), opacity);
        }
        double buildEnd = settings.BuildStart + settings.BuildDuration;
        // At buildEnd the whole text appears and every fragment disappears, so the two hand over
        // in a single frame.
        if (part.Whole) return new(start, eased >= buildEnd ? 1 : 0);
        if (eased >= buildEnd) return new(start, 0);
        double arrival = settings.BuildStart + delay * settings.BuildDuration * .75;
        // Arrivals spread over the first 75% of the build and each part settles over its last 25%;
        // with BuildStart 2, BuildDuration 4 and delay .5, arrival is 3.5 and progress at 4 is .5.
        double progress = Math.Clamp((eased - arrival) / (settings.BuildDuration * .25), 0, 1);
        if (settings.Mode == KineticMode.Assemble)
        {
            if (eased < arrival) return new(start, 0);
            double eject = Math.Pow(1 - progress, 3), angle = direction * Math.PI * 2;
            // The offset shrinks with (1 - progress)³ from 100 by 70 units times Travel; at
            // progress .5 only 12.5% of it remains.
            return new(new(start.X + Math.Cos(angle) * 100 * unit * eject * settings.Travel, start.Y + Math.Sin(angle) * 70 * unit * eject * settings.Travel, start.Width, start.Height), 1);
        }
        // FlyAndAssemble squares show until 82% progress, then the matching glyph fragment takes over; in
        // other modes Pixel is false, so fragments appear from 82%.
        if (part.Pixel != progress < .82) return new(start, 0);
        // Capping at arrival freezes the flight target once a part begins settling, so only decay
        // moves it toward its place.
        double settling = Math.Min(eased, arrival), pass = (settling - settings.FirstPass) / settings.PassInterval;
        double sweep = Math.Sin(pass * Math.PI);
        double fly = .4 + 1.1 * Math.Pow(Math.Max(0, Math.Cos(pass * Math.PI)), 8);
        double toX = width * .5 + sweep * width * .65 * settings.Travel + (delay - .5) * width * .5;
        double toY = height * .48 + Math.Sin(pass * Math.PI + delay * 3) * height * .2;
        // During the first 2 time units parts enter from below the frame and shrink from 6x toward
        // .4x, staggered by up to half a unit through direction.
        if (settling < 2) { double t = Math.Clamp((settling - direction * .5) / 1.5, 0, 1), e = 1 - Math.Pow(1 - t, 2); fly = 6 - 5.6 * e; toX = width * .5 + (delay - .5) * width * (2.2 - 1.7 * e); toY = height * (1.4 - 1.05 * e); }
        // With decay 1 the rectangle is centred on (toX, toY) and scaled by fly; as progress
        // reaches 1 it returns to the original bounds exactly.
        double decay = Math.Pow(1 - progress, 3), size = 1 + (fly - 1) * decay;
        return new(new(start.X + (toX - (start.X + start.Width / 2)) * decay - (size - 1) * start.Width / 2,
            start.Y + (toY - (start.Y + start.Height / 2)) * decay - (size - 1) * start.Height / 2, start.Width * size, start.Height * size), 1);
    }

    internal void Draw(DrawingContext dc, double time)
    {
        if (Flight is not null) { Flight.Draw(dc, time); return; }
        foreach (var part in Parts)
        {
            var state = At(part, time); if (state.Opacity <= 0) continue;
            var o = part.Bounds; var n = state.Bounds; double sx = n.Width/o.Width, sy = n.Height/o.Height;
            // The matrix maps the original bounds onto the animated ones (x' = x*sx + n.X -
            // o.X*sx); the two pushes are popped in reverse order.
            dc.PushOpacity(state.Opacity); dc.PushTransform(new MatrixTransform(sx,0,0,sy,n.X-o.X*sx,n.Y-o.Y*sy)); dc.DrawDrawing(part.Drawing); dc.Pop(); dc.Pop();
        }
    }
}
