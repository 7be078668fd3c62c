/*
 * Checks cue appearance and text style data against fixed numeric ranges and hex colour patterns,
 * throwing InvalidDataException at the first value that fails. Nested parts such as HDR light,
 * playback, motion and fill are handed to their own Validate methods before the local checks run.
 * The class also builds a clip's type key and its source time span.
 */
using System.Text.RegularExpressions;
using System.IO;

namespace DalraTra.Core;

/// <summary>
/// Default colours are #RRGGBB strings, so they pass Validate's colour check as they are.
/// </summary>
public sealed record GraphicSettings(GraphicKind Kind,string Color="#79DDFF",string Stroke="#FFFFFF",double StrokeWidth=2,double Shadow=8,double Width=360,double Height=240,double Padding=24,double MaxWidth=720,double Radius=24,double PointerPosition=.7,double PointerSize=30,CueStyle? TextStyle=null,GraphicAnimation Animation=GraphicAnimation.None,double AnimationRate=1,double AnimationDuration=1,EffectEasing AnimationEasing=EffectEasing.Smooth,LightTrailSettings? LightTrail=null,KineticSettings? Kinetic=null);
public static class AppearanceRules
{
 /// <summary>
 /// A null appearance is accepted and returns at once. Otherwise nested validators run first, then
 /// effect, graphic and colour checks, then ValidateStyle on the graphic's text style.
 /// </summary>
 public static void Validate(CueAppearance? appearance)
 {
  // Bounds are inclusive, and NaN or infinity always fails because double.IsFinite is tested
  // first.
  static bool In(double v,double min,double max)=>double.IsFinite(v)&&v>=min&&v<=max;
  if(appearance is not{}a)return;
  HdrLightAnimation.Validate(a.HdrLight);LocalHdrLight.Validate(a.LocalLight);
  if(a.HdrWhiteNits is{}n&&(!double.IsFinite(n)||n<1||n>10000))throw new InvalidDataException("HDR-Lichthelligkeit muss zwischen 1 und 10.000 Nits liegen.");
  PlaybackSettings.Validate(a.Playback);
  // An effect of kind Animation must carry Motion data, so Kind Animation with Motion null throws
  // even when every other field is valid.
  BackgroundRemoval.Validate(a.BackgroundRemoval);LightTrailSettings.Validate(a.Graphic?.LightTrail);KineticSettings.Validate(a.Graphic?.Kinetic);MotionAnimation.Validate(a.Effect?.Motion);if(a.Effect is{Kind:EffectKind.Animation,Motion:null})throw new InvalidDataException("Animation data missing.");
  // The small tolerance above 1 absorbs floating-point rounding, so X=0.3 with Width=0.7 passes
  // even if the sum comes out a hair over 1.
  var region=a.Effect?.Region;if(region is{}&&(!In(region.X,0,1)||!In(region.Y,0,1)||!In(region.Width,.0001,1)||!In(region.Height,.0001,1)||region.X+region.Width>1.000000001||region.Y+region.Height>1.000000001))throw new InvalidDataException("Invalid effect region.");
  // Each crop may reach 0.99, but opposite crops must sum below 1: CropLeft 0.5 with CropRight 0.5
  // throws, which keeps some picture visible.
  if(!In(a.Brightness,0,4)||!In(a.Opacity,0,1)||!In(a.X,-19200,19200)||!In(a.Y,-19200,19200)||!In(a.ScaleX,.01,20)||!In(a.ScaleY,.01,20)||!In(a.Rotation,-3600,3600)||!In(a.CropLeft,0,.99)||!In(a.CropRight,0,.99)||a.CropLeft+a.CropRight>=1||!In(a.CropTop,0,.99)||!In(a.CropBottom,0,.99)||a.CropTop+a.CropBottom>=1)throw new InvalidDataException("Ungültige Cue-Darstellung.");
  if(a.Effect is{}e&&(!Enum.IsDefined(e.Kind)||!Enum.IsDefined(e.Easing)||!In(e.Intensity,-100,100)||!In(e.FadeIn,0,604800)||!In(e.Hold,0,604800)||!In(e.FadeOut,0,604800)||!In(e.StartScale,.01,20)||!In(e.EndScale,.01,20)||!In(e.CenterX,0,1)||!In(e.CenterY,0,1)||!In(e.Radius,.01,2)||!In(e.Softness,.01,1)||!In(e.Frequency,.1,60)||!In(e.Angle,-3600,3600)||!Color(e.Color2)||!In(e.DutyCycle,.01,.99)||e.Pulses<0||e.Pulses>1000000||!In(e.PixelSize,1,512)))throw new InvalidDataException("Ungültige Effektparameter.");
  if(a.Graphic is{}g&&(!Enum.IsDefined(g.Kind)||!Enum.IsDefined(g.Animation)||!Enum.IsDefined(g.AnimationEasing)||!In(g.AnimationRate,.1,8)||!In(g.AnimationDuration,.01,604800)||!In(g.StrokeWidth,0,100)||!In(g.Shadow,0,100)||!In(g.Width,1,10000)||!In(g.Height,1,10000)||!In(g.Padding,0,300)||!In(g.MaxWidth,30,10000)||!In(g.Radius,0,1000)||!In(g.PointerPosition,0,1)||!In(g.PointerSize,0,1000)))throw new InvalidDataException("Ungültige Grafikparameter.");
  // Colours need the full hex form, so a short value such as #FFF throws here.
  if(((a.Effect is{}ef&&!Color(ef.Color))||(a.Graphic is{}gr&&(!Color(gr.Color)||!Color(gr.Stroke)))))throw new InvalidDataException("Ungültige Effekt- oder Grafikfarbe.");
  ValidateStyle(a.Graphic?.TextStyle);
 }
 /// <summary>
 /// Accepts only #RRGGBB or #AARRGGBB. \A and \z anchor the whole string, so a trailing newline
 /// fails.
 /// </summary>
 static bool Color(string? value)=>value is not null&&Regex.IsMatch(value,@"\A#(?:[0-9a-fA-F]{6}|[0-9a-fA-F]{8})\z");
 public static void ValidateStyle(CueStyle? s)
 {
  static bool In(double v,double lo,double hi)=>double.IsFinite(v)&&v>=lo&&v<=hi;
  // Only OutlineColor gets the hex check; Font, Color and Background must merely be non-blank.
  if(s is null)return;TextFillRules.Validate(s.Fill);LyricsTiming.Validate(s.Karaoke);TextAnimation.Validate(s.TimingAnimation);if(!In(s.Size,8,300)||!In(s.X,0,100)||!In(s.Y,0,100)||!In(s.BoxWidth,1,100)||!In(s.OutlineWidth,0,50)||!In(s.Shadow,0,100)||string.IsNullOrWhiteSpace(s.Font)||!Color(s.OutlineColor)||string.IsNullOrWhiteSpace(s.Color)||string.IsNullOrWhiteSpace(s.Background))throw new InvalidDataException("Ungültige Textgestaltung.");
 }
 /// <summary>
 /// AudioOnly wins over any source kind. For effects and graphics a missing Appearance or
 /// sub-object concatenates as an empty string, giving just "Effect:" or "Graphic:".
 /// </summary>
 public static string TypeKey(TimelineClip clip)=>
  clip.AudioOnly?"VideoAudio":
  clip.Source.Kind==MediaKind.Effect?"Effect:"+clip.Appearance?.Effect?.Kind:
  clip.Source.Kind==MediaKind.Graphic?"Graphic:"+clip.Appearance?.Graphic?.Kind:
  clip.Source.Kind.ToString();
 public static readonly CueAppearance Default=new(1,1,0,0,1,1,0,0,0,0,0);
 /// <summary>
 /// The source seconds a clip plays, SourceOffset plus Duration at its playback rate; a reversed
 /// clip covers the same span backwards.
 /// </summary>
 public static (double Start,double End) PlaybackTimeRange(TimelineClip clip)=>(clip.SourceOffset,clip.SourceOffset+clip.Duration*clip.PlaybackRate);
}
public sealed record CueMetadata(string? Type,CueAppearance? Appearance,CueStyle? Style,double? FadeIn,double? FadeOut,VttPreviewProfile VttProfile);
