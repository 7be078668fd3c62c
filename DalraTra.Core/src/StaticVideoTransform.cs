/*
 * Builds ffmpeg filter chains that place a still on the canvas. A perspective filter maps each
 * canvas corner back into source coordinates by undoing offset, rotation and scale around the
 * center. A single-frame geq mask, looped indefinitely, is multiplied into the source alpha to
 * clear pixels outside the cropped source rectangle. Append adds its chains to the caller's list
 * and returns the output label.
 */
using System.Globalization;
namespace DalraTra.Core;
/// <summary>Anchors an image or color to its source rectangle through bounded projective image coordinates.</summary>
public static class StaticVideoTransform
{
  static string N(double value)=>value.ToString("0.########",CultureInfo.InvariantCulture);
  public static bool Needed(CueAppearance a)=>a is not null&&(a.X!=0||a.Y!=0||a.ScaleX!=1||a.ScaleY!=1||a.Rotation!=0||a.CropLeft!=0||a.CropTop!=0||a.CropRight!=0||a.CropBottom!=0);
  public static string Append(List<string> filters,string input,string name,CueAppearance appearance,VideoFrameSize canvas,int fps,double unit)
  {
    AppearanceRules.Validate(appearance);
    double a=appearance.Rotation*Math.PI/180;
    string cos=N(Math.Cos(a)),sin=N(Math.Sin(a));
    // Inverse mapping for x. For example, with no rotation or offset and ScaleX 2, canvas x = 0
    // maps to source W/4, doubling the image.
    string M(string x,string y)=>$"({cos}*({x}-W/2-{N(appearance.X*unit)})+{sin}*({y}-H/2-{N(appearance.Y*unit)}))/{N(appearance.ScaleX)}+W/2";
    string R(string x,string y)=>$"(-{sin}*({x}-W/2-{N(appearance.X*unit)})+{cos}*({y}-H/2-{N(appearance.Y*unit)}))/{N(appearance.ScaleY)}+H/2";
    string map=string.Join(":",new[]{("0","0"),("W","0"),("0","H"),("W","H")}.Select((p,i)=>$"x{i}='{M(p.Item1,p.Item2)}':y{i}='{R(p.Item1,p.Item2)}'"));
    // Stores the source coordinates in registers 0 and 1 and yields 255 only inside the crop
    // bounds, e.g. CropLeft .1 keeps x ≥ 0.1W.
    string keep=$"st(0,{M("X","Y")});st(1,{R("X","Y")});255*between(ld(0),W*{N(appearance.CropLeft)},W*{N(1-appearance.CropRight)}-1)*between(ld(1),H*{N(appearance.CropTop)},H*{N(1-appearance.CropBottom)}-1)";
    filters.Add($"[{input}]format=gbrap,perspective={map}:sense=source:interpolation=linear:eval=init,split[{name}rgb][{name}alphaSource]");
    filters.Add($"[{name}alphaSource]alphaextract[{name}alpha]");
    filters.Add($"nullsrc=s={canvas.Width}x{canvas.Height}:r={fps},trim=end_frame=1,format=gray,geq=lum='{keep}',loop=loop=-1:size=1:start=0[{name}mask]");
    filters.Add($"[{name}alpha][{name}mask]blend=all_mode=multiply:shortest=1[{name}boundedAlpha]");
    filters.Add($"[{name}rgb][{name}boundedAlpha]alphamerge=shortest=1[{name}]");
    return name;
  }
  public static CueAppearance WithoutGeometry(CueAppearance a) => a with { X = 0, Y = 0, ScaleX = 1, ScaleY = 1, Rotation = 0, CropLeft = 0, CropTop = 0, CropRight = 0, CropBottom = 0 };
}
