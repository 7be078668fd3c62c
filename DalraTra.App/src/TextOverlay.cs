/*
 * Lays out one caption string as WPF FormattedText and maps the CueStyle percentages and anchors
 * to a pixel box in a frame. Plain drawing paints the background box, then the shadow and outline
 * decorations, then the fill ink, clipped to the first visibleLength characters when only part of
 * the text is shown. Karaoke drawing splits timed spans into per-grapheme cells and colours each
 * cell by its share of the span's progress. Timed animation either prebuilds frozen per-span
 * layers (glow, colour, reveal) or draws each span with per-frame transforms. Glyph and cell
 * geometries are built on first use and cached, so later calls reuse the spans from the first
 * call.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using DalraTra.Core;

namespace DalraTra.App;

public sealed class TextOverlay
{
    /// <summary>
    /// MaxTextWidth is set again once Bounds is known, so the geometry built for drawing follows
    /// the final box width, not the width used to measure it.
    /// </summary>
    private readonly FormattedText text;
    private readonly Brush background;
    private readonly bool youtubeBox;
    private readonly CueStyle style;
    /// <summary>
    /// Outline geometry of every glyph at Origin, built on first use and shared by the decorations,
    /// karaoke and animation paths.
    /// </summary>
    private Geometry? lettering;
    /// <summary>
    /// Scale relative to a 1080-pixel short side: a 1280x720 frame gives 720/1080 ≈ 0.667, so a
    /// Size of 48 renders at 32 px.
    /// </summary>
    private readonly double unit;
    private readonly int visibleLength;
    /// <summary>
    /// Clip for a partial reveal; it stays null when the whole text or none of it is visible.
    /// </summary>
    private readonly Geometry? visibleInk;
    /// <summary>
    /// Each grapheme cell stores where it starts and how wide it is, as fractions of its span's
    /// total width.
    /// </summary>
    private List<(Geometry ink,Rect bounds,LyricsSpan span,double start,double weight)>? karaokeCells;
    private List<(Geometry ink,Rect bounds,LyricsSpan span)>? motionCells;
    public Rect Bounds { get; }
    public TextOverlay(string value,CueStyle style,int frameWidth=1920,int frameHeight=1080,int visibleLength=int.MaxValue)
    {
        // A negative length shows nothing; a length past the end shows the whole text.
        this.style=style;this.visibleLength=Math.Clamp(visibleLength,0,value.Length);
        unit=Math.Min(frameWidth,frameHeight)/1080d;
        var typeface=new Typeface(FontCatalog.Resolve(style),style.Italic?FontStyles.Italic:FontStyles.Normal,style.Bold?FontWeights.Bold:FontWeights.Normal,FontStretches.Normal);
        // Font size is clamped to 8..300 before scaling, and BoxWidth is a percentage of the frame
        // width clamped to 1..100.
        text=new FormattedText(value,CultureInfo.CurrentCulture,FlowDirection.LeftToRight,typeface,
            Math.Clamp(style.Size,8,300)*unit,ColorBrush(style.Color,Brushes.White),1.0)
        {MaxTextWidth=Math.Clamp(style.BoxWidth,1,100)*frameWidth/100.0,
         TextAlignment=style.Align is "start" or "left"?TextAlignment.Left:style.Align is "end" or "right"?TextAlignment.Right:TextAlignment.Center};
        if (style.Underline) text.SetTextDecorations(TextDecorations.Underline);
        TextFillPainter.Letters(text,value,style);
        youtubeBox=style.YouTubeBox;
        if (youtubeBox) text.LineHeight=style.Size*unit*1.25;
        // The underline karaoke modes need taller lines to leave room for the bar below the
        // letters; this replaces the YouTube line height.
        if (style.Karaoke?.Mode is KaraokeMode.Under or KaraokeMode.FillUnder) text.LineHeight=style.Size*unit*1.6;
        // Caption text wraps, so the drawable box follows the rendered lines.
        var width=Math.Min(text.MaxTextWidth,text.Width);
        var height=text.Height;
        if(youtubeBox)
        {
            // The YouTube box adds 11.52 units of padding on each side, is at least 38.4 units
            // wide and at most 94% of the frame: 500 px of text at unit 1 gives 523.04.
            width=Math.Min(frameWidth*.94,Math.Max(38.4*unit,width+23.04*unit));
            // Adds 5.76 units of padding above and below, matching the offset in Origin.
            height+=11.52*unit;
        }
        // An "auto" XAnchor falls back to the text alignment.
        var x=style.XAnchor=="auto"?style.Align:style.XAnchor;
        var anchorX=style.X*frameWidth/100.0;
        // With X=50 on a 1920 frame, anchorX is 960, and a centred box 400 wide starts at 760.
        var left=x is "start" or "left" or "line-left"?anchorX:
            x is "end" or "right" or "line-right"?anchorX-width:anchorX-width/2;
        // YAnchor "start" pins the top edge and "end" the bottom; any other value centres the box:
        // Y=90, height 100 on 1080 gives 972-50=922.
        var top=style.Y*frameHeight/100.0-(style.YAnchor=="start"?0:style.YAnchor=="end"?height:height/2);
        // Clamping keeps the box inside the frame, and a box wider than the frame is pinned at 0.
        // Only the width gets a minimum of 1.
        Bounds=new(Math.Clamp(left,0,Math.Max(0,frameWidth-width)),Math.Clamp(top,0,Math.Max(0,frameHeight-height)),
            Math.Max(1,width),height);
        // Narrows wrapping to the box's inner width by removing the YouTube padding; the extra
        // pixel keeps the measured width from wrapping its own last word.
        text.MaxTextWidth=Math.Max(1,width+1-(youtubeBox?23.04*unit:0));
        background=ColorBrush(style.Background,Brushes.Transparent);
        if(this.visibleLength>0&&this.visibleLength<value.Length) visibleInk=text.BuildHighlightGeometry(Origin,0,this.visibleLength);
    }
    public void Draw(DrawingContext dc)
    {
        DrawBackground(dc);
        DrawInk(dc);
    }
    private Point Origin=>youtubeBox?new(Bounds.X+11.52*unit,Bounds.Y+5.76*unit):Bounds.TopLeft;
    internal void DrawBackground(DrawingContext dc,bool decorations=true)
    {
        if(visibleLength==0) return;
        // A plain box reaches 8 units past Bounds horizontally and 4 vertically, with radius-6
        // corners; a YouTube box fills Bounds exactly, with square corners.
        dc.DrawRoundedRectangle(background,null,youtubeBox?Bounds:new(Bounds.X-8*unit,Bounds.Y-4*unit,
            Bounds.Width+16*unit,Bounds.Height+8*unit),youtubeBox?0:6,youtubeBox?0:6);
        if(decorations) DrawDecorations(dc);
    }
    private void DrawDecorations(DrawingContext dc)
    {
            if(visibleLength==0)return;
            // Clipping limits shadow and outline to the visible characters; each PushClip is
            // paired with the Pop below.
            if(visibleInk!=null)dc.PushClip(visibleInk);
            var origin=Origin;
            if(style.OutlineWidth>0||style.Shadow>0)
            {
                lettering??=text.BuildGeometry(origin);
                if(style.Shadow>0)
                {dc.PushTransform(new TranslateTransform(style.Shadow*unit/2,style.Shadow*unit/2));
                    dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(130,0,0,0)),null,lettering);dc.Pop();}
                // The pen is centred on the glyph edge, so half its width falls outside the glyph;
                // the fill drawn afterwards covers the inner half.
                if(style.OutlineWidth>0)dc.DrawGeometry(null,new Pen(ColorBrush(style.OutlineColor,Brushes.Black),style.OutlineWidth*unit*2),lettering);
            }
            if(visibleInk!=null)dc.Pop();
    }
    private void DrawInk(DrawingContext dc)
    {
            if(visibleLength==0)return;
            if(visibleInk!=null)dc.PushClip(visibleInk);
            TextFillPainter.Draw(dc,text,style,Origin,Bounds);
            if(visibleInk!=null)dc.Pop();
    }
    internal void DrawKaraoke(DrawingContext dc,string value,IReadOnlyList<LyricsSpan> parts,KaraokeStyle karaoke,double sourceTime,
        bool background=true)
    {
        lettering??=text.BuildGeometry(Origin);
            // Cells come only from the first call's parts; later parts lists are ignored.
            if (karaokeCells==null)
        {
            karaokeCells=new();
            foreach(var part in parts)
        {
            var partText=value.Substring(part.Offset,part.Length);
            // Appending the length turns grapheme start indices into boundary pairs: "ab" gives
            // [0,1,2], so the cells are "a" and "b".
            var offsets=StringInfo.ParseCombiningCharacters(partText).Append(partText.Length).ToArray();
            var source=new List<(Geometry ink,Rect bounds)>();
            for(var i=0;i+1<offsets.Length;i++)
        {var cell=partText.Substring(offsets[i],offsets[i+1]-offsets[i]);
            if(cell.Contains('\n')||cell.Contains('\r'))continue;
            // Whitespace cells are kept only in Background mode, where the boxed highlight covers
            // the gap between words. Other modes skip them so spaces take no share of the fill.
            if(string.IsNullOrWhiteSpace(cell)&&karaoke.Mode!=KaraokeMode.Background)continue;
            var ink=text.BuildHighlightGeometry(Origin,part.Offset+offsets[i],offsets[i+1]-offsets[i]);
            // Cells with no visible ink are dropped, so total stays above zero whenever the loop
            // below runs.
            if(ink is not null && !ink.Bounds.IsEmpty && ink.Bounds.Width>0)source.Add((ink,ink.Bounds));
            }
            // Widths 20, 30 and 50 give starts 0, .2 and .5 with weights .2, .3 and .5.
            var total=source.Sum(c=>c.bounds.Width);var x=0d;
            foreach(var cell in source){karaokeCells.Add((cell.ink,cell.bounds,part,x/total,cell.bounds.Width/total));x+=cell.bounds.Width;}
        }}
        var pending=ColorBrush(karaoke.PendingColor,Brushes.LightGray);
        var active=ColorBrush(karaoke.ActiveColor,Brushes.Orange);
        var sung=ColorBrush(karaoke.SungColor,Brushes.Cyan);
        // DrawTimed passes false so the ink group it records holds no box.
        if(background)DrawBackground(dc);
            var boxed=karaoke.Mode==KaraokeMode.Background;
            var vertical=karaoke.Mode is KaraokeMode.Under or KaraokeMode.FillUnder;
            var clipped=karaoke.Mode is KaraokeMode.Fill or KaraokeMode.FillUnder;
            if(karaoke.Mode is KaraokeMode.Under or KaraokeMode.Through or KaraokeMode.Background or KaraokeMode.FillUnder)
        {
            // Cell highlights sit behind the caption inks.
            foreach(var cell in karaokeCells!)
        {
            // The span's progress is rescaled to this cell: span progress .35 with start .2 and
            // weight .3 gives .5, half the cell.
            var frame=LyricsTiming.Frame(cell.span.Start,cell.span.End,sourceTime);
            var progress=Math.Clamp((frame.Progress-cell.start)/cell.weight,0,1);
            // Under-style bars are .16 of the font size tall, and the Through bar is .22.
            var height=style.Size*unit*(vertical?.16:.22);
            // Background mode highlights the whole cell, the Under modes place a bar at its
            // bottom, and Through centres a strike bar.
            var box=boxed?cell.bounds:new Rect(cell.bounds.X,vertical?cell.bounds.Bottom-height:cell.bounds.Y+(cell.bounds.Height-height)/2,cell.bounds.Width,height);
            // The pending track is drawn faintly at 28% opacity, then the sung or active part is
            // drawn over it up to the progress width.
            dc.PushOpacity(.28);dc.DrawRectangle(pending,null,box);dc.Pop();
            dc.DrawRectangle(frame.Sung?sung:active,null,new(box.X,box.Y,box.Width*progress,box.Height));
        }}
            // Base letters are in the pending colour, except in Background mode, where they keep
            // the style colour.
            dc.DrawGeometry(boxed?ColorBrush(style.Color,Brushes.White):pending,null,lettering);
            // In Background mode the letters sit on a filled box, so their colour is chosen to
            // contrast with the box colour instead of matching it.
            var overlayInk=boxed?ContrastingInk(active):active;
            var overlaySung=boxed?ContrastingInk(sung):sung;
            foreach(var cell in karaokeCells!)
        {
            var frame=LyricsTiming.Frame(cell.span.Start,cell.span.End,sourceTime);
            // Cells that have not started keep the base colour.
            if(!frame.Active&&!frame.Sung)continue;
            var progress=Math.Clamp((frame.Progress-cell.start)/cell.weight,0,1);
            // Clipping to the cell keeps the full lettering geometry from recolouring other cells.
            dc.PushClip(cell.ink);
            // Fill, FillUnder and boxed modes reveal the sung colour left to right by the
            // cell's progress. The other modes recolour the whole cell at once.
            if(clipped||boxed)dc.PushClip(new RectangleGeometry(new(cell.bounds.X,cell.bounds.Y,cell.bounds.Width*progress,cell.bounds.Height)));
            dc.DrawGeometry(frame.Sung?overlaySung:overlayInk,null,lettering);
            if(clipped||boxed)dc.Pop();
            dc.Pop();
        }
    }
    private static Brush ContrastingInk(Brush fill)
    {static double Linear(byte value){var c=value/255.0;return c<=.04045?c/12.92:Math.Pow((c+.055)/1.055,2.4);}
        if(fill is not SolidColorBrush brush)return Brushes.White;
        var color=brush.Color;
        // Compares sRGB relative luminance with .179: orange (255,165,0) gives about
        // .2126+.7152*.376 ≈ .48, so the ink is black. Non-solid brushes get white.
        return .2126*Linear(color.R)+.7152*Linear(color.G)+.0722*Linear(color.B)>.179?Brushes.Black:Brushes.White;}
    internal DrawingVisual CreateVisual(int width,int height,out TextInkShader shader)
        =>TextInkVisual.Compose(dc=>DrawBackground(dc),DrawInk,style,Bounds,width,height,out shader);
    internal IReadOnlyList<TextAnimationPaint> PrepareTimedPaint(IReadOnlyList<LyricsSpan> parts,TextAnimation animation)
    {if(animation.Kind is not(TextAnimationKind.Glow or TextAnimationKind.Color or TextAnimationKind.Reveal))throw new
            NotSupportedException("Moving glyphs need their vector rasterizer.");
            var layers=new List<TextAnimationPaint>();
            // The background goes in without decorations; they go into baseInk instead, so the
            // per-span clip cuts them too.
            var background=Snapshot(dc=>DrawBackground(dc,false));
            var baseInk=Snapshot(dc=>{DrawDecorations(dc);DrawInk(dc);});
            // The first layer is the background, with no span, and is never revealed or swapped.
            layers.Add(new(background,null,false,null));
            if(motionCells==null)
                motionCells=parts.Select(p=>(text.BuildHighlightGeometry(Origin,p.Offset,p.Length),p))
                .Where(p=>p.Item1!=null&&!p.Item1!.Bounds.IsEmpty).Select(p=>(p.Item1!,p.Item1!.Bounds,p.Item2)).ToList();
            lettering??=text.BuildGeometry(Origin);
            foreach(var cell in motionCells)
            {
                // Snapshots the span's base ink clipped to its geometry, with a glow stroke below
                // it or a colour wash over it in the active variant.
                DrawingGroup Glyph(bool active)=>Snapshot(dc=>{
                        dc.PushClip(cell.ink);
                        if(active&&animation.Kind==TextAnimationKind.Glow){dc.PushOpacity(animation.Strength*.7);
                            dc.DrawGeometry(null,new Pen(ColorBrush(animation.Color,Brushes.Orange),Math.Max(1,10*unit*animation.Strength)),lettering);
                    dc.Pop();}
                    dc.DrawDrawing(baseInk);
                    if(active&&animation.Kind==TextAnimationKind.Color){dc.PushOpacity(animation.Strength);
                        dc.DrawGeometry(ColorBrush(animation.Color,Brushes.Orange),null,lettering);dc.Pop();}
                        dc.Pop();
                    });
                // Reveal layers have no active variant, because only their visibility changes.
                layers.Add(new(Glyph(false),cell.span,animation.Kind==TextAnimationKind.Reveal,
                    animation.Kind==TextAnimationKind.Reveal?null:Glyph(true)));
            }
            return layers;
    }
    internal void DrawTimed(DrawingContext dc,string value,IReadOnlyList<LyricsSpan>? karaokeParts,KaraokeStyle? karaoke,
        IReadOnlyList<LyricsSpan> parts,TextAnimation animation,double time)
    {
            motionCells??=parts.Select(p=>(text.BuildHighlightGeometry(Origin,p.Offset,p.Length),p)).Where(p=>p.Item1!=null&&
                !p.Item1!.Bounds.IsEmpty).Select(p=>(p.Item1!,p.Item1!.Bounds,p.Item2)).ToList();
            var ink=new DrawingGroup();
            // Ink is recorded once per call: decorations, then either karaoke colouring or plain
            // fill.
            using(var inkDc=ink.Open()){DrawDecorations(inkDc);if(karaoke!=null)DrawKaraoke(inkDc,value,karaokeParts!,karaoke,time,false);
                else DrawInk(inkDc);}
            foreach(var cell in motionCells)
        {
            var frame=LyricsTiming.Frame(cell.span.Start,cell.span.End,time);
            // sin(π·progress) rises from 0 at the span's start to 1 at its midpoint and falls back
            // to 0; inactive spans get 0.
            var motion=frame.Active?Math.Sin(Math.PI*frame.Progress):0;var scale=1.0;
            double x=0,y=0;var opacity=1.0;var strength=animation.Strength;
            var box=cell.bounds;var anchor=new Point(box.X+box.Width/2,box.Y+box.Height/2);
            if(animation.Kind is TextAnimationKind.Pop or TextAnimationKind.Scale)
                scale=1+motion*strength*(animation.Kind==TextAnimationKind.Pop?.8:.35);
            if(animation.Kind==TextAnimationKind.Shake)
            {
                // Shake makes 4 horizontal and 3 vertical cycles over the span, with amplitudes of
                // 12 and 6 units scaled by motion.
                x=Math.Sin(frame.Progress*Math.PI*8)*motion*strength*12*unit;
                y=Math.Cos(frame.Progress*Math.PI*6)*motion*strength*6*unit;
            }
            // Reveal fades a span in over its active time, hides it before then, and keeps it
            // opaque once sung.
            if(animation.Kind==TextAnimationKind.Reveal) opacity=frame.Sung?1:frame.Active?frame.Progress:0;
                // Four pushes here are matched by the four Pops at the end of the loop.
                dc.PushTransform(new TranslateTransform(x,y));dc.PushTransform(new ScaleTransform(scale,scale,anchor.X,anchor.Y));
        dc.PushOpacity(opacity);dc.PushClip(cell.ink);
        if(animation.Kind==TextAnimationKind.Glow&&motion>0)
        {lettering??=text.BuildGeometry(Origin);dc.PushOpacity(motion*strength*.7);
            dc.DrawGeometry(null,new Pen(ColorBrush(animation.Color,Brushes.Orange),Math.Max(1,10*unit*strength)),lettering);
        dc.Pop();}
        // Each span draws the whole ink group through its own clip, so text outside every span is
        // not drawn here.
        dc.DrawDrawing(ink);
        if(animation.Kind==TextAnimationKind.Color&&motion>0)
        {lettering??=text.BuildGeometry(Origin);
            dc.PushOpacity(motion*strength);dc.DrawGeometry(ColorBrush(animation.Color,Brushes.Orange),null,lettering);dc.Pop();}
            dc.Pop();dc.Pop();dc.Pop();dc.Pop();
        }
    }
    public static CueStyle WebVttStyle(TimelineClip clip,
        int frameWidth=1920,int frameHeight=1080)
    {
        var local=SubtitleAppearance.Read(clip,true);
        var unit=Math.Min(frameWidth,frameHeight)/1080d;
        // A temporary layout supplies the pixel box that the returned percentages describe.
        var layout=new TextOverlay(clip.TextOverride??clip.Cue?.Text??"",local,frameWidth,frameHeight,int.MaxValue);
        var bounds=layout.Bounds;
        var paddingX=local.YouTubeBox?11.52*unit:0;
        var paddingY=local.YouTubeBox?5.76*unit:0;
        // Removes the YouTube padding and adds the pixel used when the text width is narrowed
        // after measuring.
        var contentWidth=bounds.Width-2*paddingX+1;
        // The box's content corner is re-expressed as start-anchored percentages with the YouTube
        // box turned off.
        return local with{
            X=(bounds.X+paddingX)*100/frameWidth,
            Y=(bounds.Y+paddingY)*100/frameHeight,XAnchor="start",YAnchor="start",
            BoxWidth=Math.Clamp(contentWidth*100/frameWidth,1,100),YouTubeBox=false};
    }
    public static Brush ColorBrush(string value,Brush fallback)
    {
        // Parsed brushes are frozen; unparsable colour strings return the fallback.
        try{var b=new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));b.Freeze();return b;}
        catch(Exception ex) when(ex is FormatException or NotSupportedException){return fallback;}}
    internal static DrawingGroup Snapshot(Action<DrawingContext> draw)
    {
        // The recorded drawing is frozen after its context closes.
        var group=new DrawingGroup();using(var dc=group.Open())draw(dc);group.Freeze();return group;}
}
