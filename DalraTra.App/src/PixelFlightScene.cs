/*
 * Animates a set of drawing parts as a swarm of small spinning cubes that fly along a looping 3-D
 * path, then land at staggered times on each part's place on screen and cross-fade into that
 * part's own drawing. The constructor builds the texture list in a fixed order: one padded texture
 * per part, an optional ready logo, then the face, glow and trail tiles. Those indices decide how
 * Draw paints each tile. Frame turns one moment into projected quads using Motion, Position and
 * PathAt, and sorts them far to near so Draw can paint the list in order. GlyphState and
 * LiveBlocks read the same motion, so their results match the painted frame.
 */
using System.Numerics;
using System.Windows;
using System.Windows.Media;
using DalraTra.Core;

namespace DalraTra.App;

/// <summary>Piece motion and cube geometry behind Pixel Flight.</summary>
internal sealed class PixelFlightScene
{
    private readonly IReadOnlyList<KineticDrawing.Part> parts;
    private readonly KineticSettings settings;
    private readonly double rate;
    private readonly int width;
    private readonly int height;
    /// <summary>
    /// Index of the cube-face texture. Tiles below it are drawn as their own drawings, and this
    /// index and the ones after it are painted as filled polygons.
    /// </summary>
    private readonly int face;
    private readonly int glow;
    private readonly int trail;
    private readonly float focal;
    private readonly Vector3 colour;
    private readonly Vector3 accent;
    private readonly PixelFlightPlan? plan;
    internal IReadOnlyList<Texture> Textures { get; }
    /// <summary>
    /// The extra 2.8 seconds is the late fragment's flight after the build is solved: 0.9 to reach
    /// the mark, 0.7 to ease home, 0.35 of hold, then 0.85 to reach its target, which adds up to
    /// 2.8.
    /// </summary>
    internal double FinishTime => settings.BuildStart + settings.BuildDuration + (LateIndex >= 0 ? 2.8 : 0);
    internal int LateIndex { get; } = -1;
    /// <summary>
    /// Texture index of the last part's shape with the late part cut out. It stays -1 when there is
    /// no late fragment.
    /// </summary>
    private readonly int readyLogo = -1;

    internal PixelFlightScene(IReadOnlyList<KineticDrawing.Part> parts, GraphicSettings graphic, int width, int height)
    {
        // Reads a colour string through the overlay's brush parser, falling back to cyan, and
        // scales each channel from 0–255 to 0–1.
        static Vector3 RGB(string value)
        {
            var brush = (SolidColorBrush)TextOverlay.ColorBrush(value, Brushes.Cyan);
            return new(brush.Color.R / 255f, brush.Color.G / 255f, brush.Color.B / 255f);
        }
        this.parts = parts;
        settings = graphic.Kinetic ?? new(KineticMode.PixelStream3D, 17, 2, 3, 3, 4, 1, .15, .45, 96, 4, 6, 1, .85, false, .7, false, true);
        rate = graphic.AnimationRate;
        this.width = width;
        this.height = height;
        // Focal length in pixels for the pinhole projection. A point at depth Z moves focal / Z
        // pixels per world unit, so at depth 3.4 one unit covers about 0.28 × width.
        focal = width * .95f;
        if (settings.VariedFlight) plan = new PixelFlightPlan(settings, width, height);
        colour = RGB(graphic.Color);
        accent = RGB(graphic.Stroke);
        // Each part texture covers the part's bounds snapped outward to whole pixels plus 2 pixels
        // on every side. Frame later maps this padding back around the glyph.
        var textures = parts.Select(p => new Texture(p.Drawing, new(Math.Floor(p.Bounds.X) - 2, Math.Floor(p.Bounds.Y) - 2,
            Math.Ceiling(p.Bounds.Right) - Math.Floor(p.Bounds.X) + 4, Math.Ceiling(p.Bounds.Bottom) - Math.Floor(p.Bounds.Y) + 4))).ToList();
        if (settings.LateFragment && parts.Count > 1)
        {
            // Picks the late part from every part except the last, choosing the largest bounds
            // area. Parts whose top-left sits in the lower right (past 55% of the width and 50% of
            // the height) count ten times. For example, a 40×40 part there scores 16000 and beats
            // a 100×100 part elsewhere.
            LateIndex = Enumerable.Range(0, parts.Count - 1).OrderByDescending(i => parts[i].Bounds.Width * parts[i].Bounds.Height *
                (parts[i].Bounds.X > width * .55 && parts[i].Bounds.Y > height * .5 ? 10 : 1)).First();
            // Only the first GeometryDrawing of each drawing is used. The ready logo is the last
            // part's shape with the late part's area removed, and it shares the last texture's
            // bounds.
            var rest = parts[^1].Drawing.Children.OfType<GeometryDrawing>().First();
            var late = parts[LateIndex].Drawing.Children.OfType<GeometryDrawing>().First();
            var ready = new DrawingGroup();
            using (var dc = ready.Open()) dc.DrawGeometry(rest.Brush, null,
                Geometry.Combine(rest.Geometry, late.Geometry, GeometryCombineMode.Exclude, null, 0.01, ToleranceType.Absolute));
            ready.Freeze();
            readyLogo = textures.Count;
            textures.Add(new(ready, textures[^1].Bounds));
        }
        // The face, glow and trail tiles are appended after the part textures, so their indices
        // depend on whether the ready logo was added.
        face = textures.Count;
        var bitmap = new DrawingGroup();
        using (var dc = bitmap.Open())
        {
            dc.DrawRectangle(new LinearGradientBrush(Colors.White, Color.FromRgb(115, 140, 160), 45),
                new(Brushes.White, 1.2), new(1, 1, 30, 30));
            dc.DrawLine(new(new SolidColorBrush(Color.FromArgb(110, 255, 255, 255)), .6), new(3, 11), new(29, 11));
            dc.DrawLine(new(new SolidColorBrush(Color.FromArgb(80, 255, 255, 255)), .6), new(20, 3), new(20, 29));
        }
        Add(bitmap, 32, 32);
        glow = textures.Count;
        var glowing = new DrawingGroup();
        using (var dc = glowing.Open())
        {
            var brush = new RadialGradientBrush();
            brush.GradientStops.Add(new(Color.FromArgb(210, 255, 255, 255), 0));
            brush.GradientStops.Add(new(Color.FromArgb(48, 255, 255, 255), .3));
            brush.GradientStops.Add(new(Colors.Transparent, 1));
            dc.DrawEllipse(brush, null, new(32, 32), 32, 32);
        }
        Add(glowing, 64, 64);
        trail = textures.Count;
        var comet = new DrawingGroup();
        using (var dc = comet.Open())
        {
            var brush = new LinearGradientBrush { StartPoint = new(0, 0), EndPoint = new(0, 1) };
            brush.GradientStops.Add(new(Colors.Transparent, 0));
            brush.GradientStops.Add(new(Color.FromArgb(190, 255, 255, 255), .5));
            brush.GradientStops.Add(new(Colors.Transparent, 1));
            dc.DrawRectangle(brush, null, new(0, 0, 64, 16));
        }
        Add(comet, 64, 16);
        Textures = textures;
        return;
        void Add(DrawingGroup drawing, int w, int h) { drawing.Freeze(); textures.Add(new(drawing, new(0, 0, w, h))); }
    }

    /// <summary>
    /// Deterministic value per particle index and seed. Different offsets give separate values for
    /// the same particle.
    /// </summary>
    private double Noise(int i, int offset = 0) => KineticSettings.Noise(i + offset, settings.Seed);

    /// <summary>
    /// Smoothstep: maps t from [a, b] onto 0–1 with zero slope at both ends. For example,
    /// Smooth(.72, .98, .85) gives u = 0.5 and a result of 0.5.
    /// </summary>
    private static double Smooth(double a, double b, double t) { var u = Math.Clamp((t - a) / (b - a), 0, 1); return u * u * (3 - 2 * u); }

    /// <summary>
    /// Cubic Bézier through a with control points b and c, ending at d. t is clamped, so values
    /// outside 0–1 stick to the end points.
    /// </summary>
    private static Vector3 Curve(Vector3 a, Vector3 b, Vector3 c, Vector3 d, double t)
    {
        var u = (float)Math.Clamp(t, 0, 1); var v = 1 - u;
        return v * v * v * a + 3 * v * v * u * b + 3 * v * u * u * c + u * u * u * d;
    }

    internal Vector3 PathAt(double time)
    {
        // Before entering the loop, the path curves in from above and near the camera to the
        // loop's start at (-4, 0, 3.4).
        if (plan != null) return plan.PathAt(time);
        Vector3 p;
        var entrance = settings.FirstPass - settings.PassInterval * .25;
        if (time < entrance)
            p = Curve(new(0, 2.5f, .65f), new(1.5f, .4f, 1.3f), new(3.5f, -1.8f, 7), new(-4, 0, 3.4f), time / Math.Max(.1, entrance));
        else
        {
            // Each pass is one period of PassInterval: a straight sweep left to right for the
            // first half, a swoop in close to the camera for the next quarter, and a wide arc back
            // to (-4, 0, 3.4) for the last quarter. Each segment ends where the next begins. The
            // C# % operator keeps the sign of the dividend, so the next line wraps a negative
            // remainder back into 0–1.
            var local = ((time - entrance) / settings.PassInterval) % 1;
            if (local < 0) local++;
            if (local < .5) p = Vector3.Lerp(new(-4, 0, 3.4f), new(4, 0, 3.4f), (float)(local * 2));
            else if (local < .75) p = Curve(new(4, 0, 3.4f), new(3, -1.5f, 1.8f), new(.45f, -.6f, .55f), new(-.7f, .8f, .7f), (local - .5) * 4);
            else p = Curve(new(-.7f, .8f, .7f), new(-2.7f, 2.7f, 1.7f), new(-6, 1, 8), new(-4, 0, 3.4f), (local - .75) * 4);
        }
        // Travel stretches the path sideways and Depth stretches it away from the camera, while Y
        // keeps its size.
        p.X *= (float)settings.Travel; p.Z *= (float)settings.Depth; return p;
    }

    internal Vector3 Position(int i, double time)
    {
        var lateness = Noise(i);
        var edge = Noise(i, 371);
        var depth = Noise(i, 917);
        if (plan != null)
        {
            // With a plan, each particle is pushed off the planned path sideways, along the
            // in-plane normal of its direction of travel. The direction is a finite difference
            // 0.01 each side of the particle's time, and UnitY is used when the path is not
            // moving.
            var planned = plan.ParticleTime(i, time);
            var path = plan.PathAt(planned);
            var travel = plan.PathAt(planned + .01) - plan.PathAt(planned - .01);
            var side = new Vector3(-travel.Y, travel.X, 0);
            side = side.LengthSquared() > .000001f ? Vector3.Normalize(side) : Vector3.UnitY;
            // weight is 0.35 at lateness 0 and peaks at 1.25 at lateness 0.5, so mid-stream
            // particles spread widest.
            var weight = .35 + .9 * Math.Pow(Math.Sin(lateness * Math.PI), .65);
            var width = .9 + .75 * Math.Abs(side.X);
            path += side * (float)((depth + Noise(i, 139) - 1) * width * weight);
            path.Z += (float)((Noise(i, 1019) - .5) * .34);
            return path;
        }
        // Without a plan, each particle follows the same path delayed by up to 0.82 of lateness,
        // so the swarm strings out behind its leaders. The offsets below spread it in X, Y and
        // depth.
        var center = PathAt(time - lateness * .82);
        var lift = .35 + .9 * Math.Pow(Math.Sin(lateness * Math.PI), .65);
        return center + new Vector3((float)((edge - .5) * .4), (float)((depth + Noise(i, 139) - 1) * .9 * lift), (float)((Noise(i, 1019) - .5) * .34));
    }

    /// <summary>
    /// Pinhole projection with the camera at the origin looking down +Z. Z is kept for depth
    /// sorting, and callers drop points with Z near or below zero before projecting.
    /// </summary>
    private Vector3 Project(Vector3 p) => new(width / 2f + p.X / p.Z * focal, height / 2f + p.Y / p.Z * focal, p.Z);

    /// <summary>
    /// The inverse of Project at depth 3.4, so the part's bounds centre projects exactly back onto
    /// itself. GlyphState's 3.4 / Z scale is then exactly 1 on arrival.
    /// </summary>
    private Vector3 Target(KineticDrawing.Part part)
    {
        var b = part.Bounds;
        return new((float)((b.X + b.Width / 2 - width / 2) / focal * 3.4), (float)((b.Y + b.Height / 2 - height / 2) / focal * 3.4), 3.4f);
    }

    /// <summary>
    /// World point at depth z that projects to the screen fraction (x, y). For example,
    /// ScreenPoint(.59, .28, 1.25) lands 59% across and 28% down the screen.
    /// </summary>
    private Vector3 ScreenPoint(double x, double y, double z) => new((float)((x - .5) * width / focal * z),
        (float)((y - .5) * height / focal * z), (float)z);

    private Pose Motion(KineticDrawing.Part part, double t)
    {
        var solved = settings.BuildStart + settings.BuildDuration;
        var target = Target(part);
        // The late part keeps streaming until the build is solved, then flies a separate route: to
        // a mark, eased to a home point, held, and finally dropped onto its target.
        if (LateIndex >= 0 && part.Index == parts[LateIndex].Index)
        {
            if (t < solved) return new(Position(part.Index, t), 0, 1, 0);
            var u = t - solved;
            var mark = ScreenPoint(.59, .28, 1.25);
            var home = ScreenPoint(.8, .34, 1.65);
            if (u < .9)
            {
                var start = Position(part.Index, solved);
                // Velocities are measured per second with a central difference. A Bézier of 0.9 s
                // whose control points sit 0.3 × velocity from its ends has end speeds of 3 × 0.3
                // / 0.9 = 1 × velocity. So the curve leaves the stream at the particle's own
                // velocity and meets the next segment's starting speed.
                var startVelocity = (Position(part.Index, solved + .01) - Position(part.Index, solved - .01)) / .02f;
                // 5.714286 is 4 / 0.7. The next segment eases out with 1 - (1 - v)^4, whose
                // starting slope is 4, over 0.7 s.
                var endVelocity = (home - mark) * 5.714286f;
                return new(Curve(start, start + startVelocity * .3f, mark - endVelocity * .3f, mark, u / .9), 0, 1, 0);
            }
            if (u < 1.6) { var v = (u - .9) / .7; return new(Vector3.Lerp(mark, home, (float)(1 - Math.Pow(1 - v, 4))), Smooth(0, 1, v), 1, 0); }
            if (u < 1.95) return new(home, 1, 1, 0);
            var w = Math.Clamp((u - 1.95) / .85, 0, 1);
            // The Y offset is subtracted, so the part arcs upward on screen on its way to the
            // target. Over the last 22% of the drop the cube fades out as the glyph fades in.
            var position = Vector3.Lerp(home, target, (float)Smooth(0, 1, w)); position.Y -= (float)(Math.Sin(w * Math.PI) * .55);
            return new(position, 1, (float)(1 - Smooth(.78, 1, w)), (float)Smooth(.78, 1, w));
        }
        // Each other part freezes its stream position at a noise-driven start within the first 70%
        // of the build. It then eases to its target over 30% of the build, settling its spin and
        // swapping cube for glyph between 72% and 98% of that ramp.
        var start2 = settings.BuildStart + Noise(part.Index) * settings.BuildDuration * .7;
        var weight = Math.Clamp((t - start2) / (settings.BuildDuration * .3), 0, 1);
        return new(Vector3.Lerp(Position(part.Index, Math.Min(t, start2)), target, (float)Smooth(0, 1, weight)),
            Smooth(0, 1, weight), (float)(1 - Smooth(.72, .98, weight)), (float)Smooth(.72, .98, weight));
    }

    /// <summary>
    /// Counts parts that are not Whole and still show a cube at this elapsed time, scaled by the
    /// animation rate.
    /// </summary>
    internal int LiveBlocks(double elapsed) => parts.Where(p => !p.Whole).Count(p => Motion(p, elapsed * rate).Cube > 0);

    internal KineticDrawing.State GlyphState(KineticDrawing.Part part, double elapsed)
    {
        var time = Math.Max(0, elapsed) * rate;
        var finished = FinishTime;
        // Whole parts appear only once the animation has finished, and every other glyph is hidden
        // from that moment, so the two never overlap.
        if (part.Whole) return new(part.Bounds, time >= finished ? 1 : 0);
        if (time >= finished) return new(part.Bounds, 0);
        var pose = Motion(part, time);
        var b = part.Bounds;
        var projected = Project(pose.Center);
        // Glyph size shrinks with distance: 3.4 / Z is 1 at the target depth, so a glyph lands at
        // its exact bounds.
        var scale = 3.4 / projected.Z;
        return new(new(projected.X - b.Width * scale / 2, projected.Y - b.Height * scale / 2, b.Width * scale, b.Height * scale), pose.Glyph);
    }

    /// <summary>
    /// Each face lists its corners so that the cross product of the first two edges points outward.
    /// This lets Frame cull faces whose normal points away from the camera.
    /// </summary>
    private static readonly int[][] Faces = [[0, 3, 2, 1], [4, 5, 6, 7], [0, 4, 7, 3], [1, 2, 6, 5], [0, 1, 5, 4], [3, 7, 6, 2]];
    private static readonly Vector3[] Corners =
    [
        new(-1, -1, -1), new(1, -1, -1), new(1, 1, -1), new(-1, 1, -1),
        new(-1, -1, 1), new(1, -1, 1), new(1, 1, 1), new(-1, 1, 1)
    ];

    /// <summary>
    /// Sequence records insertion order and breaks depth ties in Frame's sort, so earlier quads
    /// stay underneath.
    /// </summary>
    internal readonly record struct Quad(int Tile, Vector3 A, Vector3 B, Vector3 C, Vector3 D, Vector4 Tint, int Sequence)
    { internal float Depth => (A.Z + B.Z + C.Z + D.Z) * .25f; }

    private readonly record struct Pose(Vector3 Center, double RotationSettled, float Cube, float Glyph);

    internal sealed record Texture(DrawingGroup Drawing, Rect Bounds);

    internal Quad[] Frame(double elapsed)
    {
        var output = new List<Quad>(parts.Count * 6);
        int sequence = 0;
        var time = Math.Max(0, elapsed) * rate;
        var solved = settings.BuildStart + settings.BuildDuration;
        // The final part is treated as the whole drawing. Once finished, only it is drawn, at full
        // opacity and at the target depth.
        if (parts.Count == 0) return [];
        if (time >= FinishTime)
        {
            Add(parts.Count - 1, Textures[parts.Count - 1].Bounds, 3.4f, Vector4.One);
            return output.ToArray();
        }
        if (time >= solved && readyLogo >= 0) Add(readyLogo, Textures[readyLogo].Bounds, 3.4f, Vector4.One);
        // The loop skips the last part. After the build is solved, only the late fragment is still
        // animated, and the ready logo stands in for the rest.
        for (int i = 0; i < parts.Count - 1; i++)
        {
            if (time >= solved && i != LateIndex) continue;
            var part = parts[i];
            var lateness = Noise(part.Index);
            var begin = settings.BuildStart + lateness * settings.BuildDuration * .7;
            var pose = Motion(part, time);
            var settledRotation = pose.RotationSettled;
            var b = part.Bounds;
            var center = pose.Center;
            if (center.Z < .2) continue;
            var projected = Project(center);
            // The tint moves up to 32% from the base colour toward the accent by per-part noise,
            // then 18% toward white.
            var tint = Vector3.Lerp(Vector3.Lerp(colour, accent, (float)(Noise(part.Index, 67) * .32)), Vector3.One, .18f);
            // size is the cube's half-edge in world units, because the corner table spans -1 to 1.
            var size = (float)(.018 + Noise(part.Index, 557) * .016);
            var cube = pose.Cube;
            if (i == LateIndex && time >= solved) size *= 1.3f;
            if (cube > 0)
            {
                // The glow is 5.5 times the cube's projected half-size. Its depth is pushed
                // slightly farther away, so after sorting it paints just behind the cube.
                var haze = size * focal / center.Z * 5.5;
                Add(glow, new(projected.X - haze, projected.Y - haze, haze * 2, haze * 2), center.Z + .005f,
                    new(tint, (float)Math.Min(1, cube * settings.Glow * .55)));
                // Trails are shown only while a part is still streaming, or for the late part on
                // its whole route, and once more than 0.1 s has passed so the look-back time stays
                // positive.
                if (settings.Trails && (time < begin || i == LateIndex) && time > .1)
                {
                    var earlier = i == LateIndex ? Motion(part, time - .085).Center : Position(part.Index, time - .085);
                    if (earlier.Z > .2)
                    {
                        var previous = Project(earlier);
                        var motion = new Vector2(projected.X - previous.X, projected.Y - previous.Y);
                        // Trails need more than 2 pixels of motion, which also keeps Normalize
                        // away from a zero vector. The ribbon's half-width follows the cube's
                        // projected size, clamped to 1–10 pixels.
                        if (motion.Length() > 2)
                        {
                            var direction = Vector2.Normalize(new(-motion.Y, motion.X)) * (float)Math.Clamp(size * focal / center.Z * .45, 1, 10);
                            Quad(trail, new(previous.X - direction.X, previous.Y - direction.Y, previous.Z),
                                new(projected.X - direction.X, projected.Y - direction.Y, center.Z),
                                new(projected.X + direction.X, projected.Y + direction.Y, center.Z),
                                new(previous.X + direction.X, previous.Y + direction.Y, previous.Z), new(tint, (float)(settings.Glow * .28)));
                        }
                    }
                }
                // All three spin angles are multiplied by 1 - RotationSettled, so a settled cube
                // ends square to the axes.
                var rotation = Matrix4x4.CreateFromYawPitchRoll((float)((time * .8 + lateness * 6.28) * (1 - settledRotation)),
                    (float)((time * 1.1 + Noise(part.Index, 99) * 6.28) * (1 - settledRotation)), (float)((time * .65 + lateness * 4) * (1 - settledRotation)));
                var corners = Corners.Select(q => Vector3.Transform(q * size, rotation) + center).ToArray();
                foreach (var f in Faces)
                {
                    var a = corners[f[0]]; var bCorner = corners[f[1]]; var c = corners[f[2]]; var d = corners[f[3]];
                    var normal = Vector3.Normalize(Vector3.Cross(bCorner - a, c - a));
                    // Culls back faces, whose outward normal points away from the camera at the
                    // origin, and faces with any corner too close to the camera plane.
                    if (Vector3.Dot(normal, a) >= 0 || new[] { a, bCorner, c, d }.Any(p => p.Z < .18)) continue;
                    // Lighting is 66% ambient plus up to 34% diffuse from a fixed light direction.
                    var light = .66f + .34f * Math.Max(0, Vector3.Dot(normal, Vector3.Normalize(new(-.4f, -.65f, -1))));
                    Quad(face, Project(a), Project(bCorner), Project(c), Project(d), new(tint * light, cube));
                }
            }
            var glyph = GlyphState(part, elapsed);
            if (glyph.Opacity <= 0) continue;
            var uv = Textures[i].Bounds;
            // The glyph quad covers the padded texture rect scaled like the glyph bounds, so the
            // padding stays around the drawing at the same scale.
            var scale = glyph.Bounds.Width / b.Width;
            Add(i, new(glyph.Bounds.X + (uv.X - b.X) * scale, glyph.Bounds.Y + (uv.Y - b.Y) * scale, uv.Width * scale, uv.Height * scale),
                center.Z, new(1, 1, 1, glyph.Opacity));
        }
        // Painter's order: largest depth first, with equal depths kept in insertion order.
        output.Sort((a, b) => { var d = b.Depth.CompareTo(a.Depth); return d == 0 ? a.Sequence.CompareTo(b.Sequence) : d; });
        return output.ToArray();
        void Add(int tile, Rect r, float depth, Vector4 ink) => Quad(tile,
            new((float)r.Left, (float)r.Top, depth), new((float)r.Right, (float)r.Top, depth),
            new((float)r.Right, (float)r.Bottom, depth), new((float)r.Left, (float)r.Bottom, depth), ink);
        void Quad(int tile, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector4 ink)
        {
            // Quads are dropped if invisible, too close to the camera, at extreme coordinates, or
            // whose bounding box lies wholly off screen.
            if (ink.W <= 0 || a.Z < .18 || b.Z < .18 || c.Z < .18 || d.Z < .18) return;
            if (new[] { a, b, c, d }.Any(p => Math.Abs(p.X) > 65536 || Math.Abs(p.Y) > 65536)) return;
            if (Math.Max(Math.Max(a.X, b.X), Math.Max(c.X, d.X)) < 0 || Math.Min(Math.Min(a.X, b.X), Math.Min(c.X, d.X)) > width ||
                Math.Max(Math.Max(a.Y, b.Y), Math.Max(c.Y, d.Y)) < 0 || Math.Min(Math.Min(a.Y, b.Y), Math.Min(c.Y, d.Y)) > height) return;
            output.Add(new(tile, a, b, c, d, ink, sequence++));
        }
    }

    internal void Draw(DrawingContext dc, double time)
    {
        foreach (var tile in Frame(time))
        {
            // Texture tiles map the texture's bounds onto the quad with scale and translate only,
            // reading width from A to B and height from A to D. This fits the axis-aligned quads
            // that Add builds.
            if (tile.Tile < face)
            {
                var uv = Textures[tile.Tile].Bounds;
                var sx = (tile.B.X - tile.A.X) / uv.Width;
                var sy = (tile.D.Y - tile.A.Y) / uv.Height;
                dc.PushOpacity(tile.Tint.W);
                dc.PushTransform(new MatrixTransform(sx, 0, 0, sy, tile.A.X - uv.X * sx, tile.A.Y - uv.Y * sy));
                dc.DrawDrawing(Textures[tile.Tile].Drawing);
                dc.Pop();
                dc.Pop();
                continue;
            }
            // The face, glow and trail tiles are painted as filled quads with brushes built from
            // the tint, and the tint's W becomes the opacity.
            var geometry = new StreamGeometry();
            using (var g = geometry.Open())
            {
                g.BeginFigure(new(tile.A.X, tile.A.Y), true, true);
                g.PolyLineTo([new(tile.B.X, tile.B.Y), new(tile.C.X, tile.C.Y), new(tile.D.X, tile.D.Y)], true, false);
            }
            geometry.Freeze();
            var c = Color.FromRgb((byte)Math.Clamp(tile.Tint.X * 255, 0, 255), (byte)Math.Clamp(tile.Tint.Y * 255, 0, 255), (byte)Math.Clamp(tile.Tint.Z * 255, 0, 255));
            Brush brush;
            Pen? pen = null;
            if (tile.Tile == glow)
            {
                var focus = new RadialGradientBrush();
                focus.GradientStops.Add(new(c, 0));
                focus.GradientStops.Add(new(Color.FromArgb(58, c.R, c.G, c.B), .3));
                focus.GradientStops.Add(new(Colors.Transparent, 1));
                brush = focus;
            }
            else if (tile.Tile == trail)
            {
                var tail = new LinearGradientBrush { StartPoint = new(0, 0), EndPoint = new(0, 1) };
                tail.GradientStops.Add(new(Colors.Transparent, 0));
                tail.GradientStops.Add(new(c, .5));
                tail.GradientStops.Add(new(Colors.Transparent, 1));
                brush = tail;
            }
            else
            {
                brush = new LinearGradientBrush(c, Color.FromRgb((byte)(c.R * .5), (byte)(c.G * .5), (byte)(c.B * .5)), 45);
                // Cube faces shade from the tint to half brightness. The outline width scales with
                // the smaller screen side, so it is 0.7 pixels at 1080.
                pen = new(new SolidColorBrush(c), .7 * Math.Min(width, height) / 1080);
            }
            dc.PushOpacity(tile.Tint.W);
            dc.DrawGeometry(brush, pen, geometry);
            dc.Pop();
        }
    }
}
