/*
 * Recursive-descent translator from geq-style expressions to fully parenthesised GLSL, plus a
 * builder that wraps four translated channel expressions into a libplacebo hook shader. Precedence
 * runs Sequence (';'), then Sum, then Product, then Atom, all sharing a single cursor over the
 * source. Each instance is single-use because the cursor is never reset. Compile requires the
 * whole input to be consumed. Shader supplies the GLSL names that translated code refers to:
 * pixelAt, registers, X, Y, W, H, T and N.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
namespace DalraTra.Core;

/// <summary>
/// Compiles FFmpeg geq pixel expressions to GLSL. Pixel values are exposed in FFmpeg's
/// 16-bit range.
/// </summary>
internal sealed class GpuPixelExpression(string expression)
{
    private string source = expression;
    private int position;
    private void Space()
    {
        while (position < source.Length && char.IsWhiteSpace(source[position])) position++;
    }
    /// <summary>
    /// Skips whitespace before matching and advances only on a match.
    /// </summary>
    private bool Take(char c)
    {
        Space();
        if (position >= source.Length || source[position] != c) return false;
        position++;
        return true;
    }
    /// <summary>
    /// Shows up to 60 characters from the cursor; both slice bounds are clamped to the source
    /// length.
    /// </summary>
    private string Error() => "Unsupported GPU pixel expression near: " + source[Math.Min(position, source.Length)..Math.Min(source.Length, position + 60)];
    internal string Compile()
    {
        string value = Sequence();
        Space();
        return position == source.Length ? value : throw new NotSupportedException(Error());
    }
    private string Sequence()
    {
        string value = Sum();
        while (Take(';')) value = "(" + value + "," + Sum() + ")";
        return value;
    }
    private string Sum()
    {
        string value = Product();
        while (true)
            if (Take('+')) value = "(" + value + "+" + Product() + ")";
            else if (Take('-')) value = "(" + value + "-" + Product() + ")";
            else return value;
    }
    private string Product()
    {
        string value = Atom();
        while (true)
            if (Take('*')) value = "(" + value + "*" + Atom() + ")";
            else if (Take('/')) value = "(" + value + "/" + Atom() + ")";
            else return value;
    }
    private string Atom()
    {
        Space();
        // Unary signs recurse into Atom, so they bind tighter than '*', and "--2" becomes
        // "(-(-2.0E+0))".
        if (Take('+')) return Atom();
        if (Take('-')) return "(-" + Atom() + ")";
        if (Take('('))
        {
            string nested = Sequence();
            return Take(')') ? "(" + nested + ")" : throw new NotSupportedException(Error());
        }
        int start = position; while (position < source.Length && (char.IsDigit(source[position]) || source[position] == '.')) position++;
        // The exponent is read only after at least one digit, so a lone "e" falls through to the
        // name branch.
        if (position > start && position < source.Length && (source[position] == 'E' || source[position] == 'e'))
        {
            position++; if (position < source.Length && (source[position] is '+' or '-')) position++;
            while (position < source.Length && char.IsDigit(source[position])) position++;
        }
        // The format always gives a decimal point and exponent, so the literal is a GLSL float,
        // e.g. "2" gives "2.0E+0" and "0.5" gives "5.0E-1".
        if (position > start)
            return double.Parse(source[start..position], CultureInfo.InvariantCulture)
                .ToString("0.0################E+0", CultureInfo.InvariantCulture);
        while (position < source.Length && (char.IsLetterOrDigit(source[position]) || source[position] == '_')) position++;
        if (position == start) throw new NotSupportedException(Error());
        string name = source[start..position];
        if (!Take('('))
            return name switch { "X" or "Y" or "W" or "H" or "T" or "N" => name, "PI" => "3.141592653589793", "E" => "2.718281828459045", _ => throw new NotSupportedException(Error()) };
        var args = new List<string>();
        // A missing argument throws rather than emitting incomplete GLSL.
        string Arg(int index) => index < args.Count ? args[index] : throw new NotSupportedException(Error());
        string Compare(string operation) => "((" + Arg(0) + operation + Arg(1) + ")?1.0:0.0)";
        if (!Take(')'))
        {
            do args.Add(Sequence()); while (Take(','));
            if (!Take(')')) throw new NotSupportedException(Error());
        }
        string result = name switch
        {
            "r" or "g" or "b" or "alpha" => "(pixelAt(vec2(" + Arg(0) + "," + Arg(1) + "))." + (name == "alpha" ? "a" : name) + "*65535.0)",
            "st" => "(registers[int(" + Arg(0) + ")]=" + Arg(1) + ")",
            "ld" => "registers[int(" + Arg(0) + ")]",
            "if" => "((" + Arg(0) + "!=0.0)?" + Arg(1) + ":" + (args.Count > 2 ? Arg(2) : "0.0") + ")",
            "ifnot" => "((" + Arg(0) + "==0.0)?" + Arg(1) + ":" + (args.Count > 2 ? Arg(2) : "0.0") + ")",
            "eq" => Compare("=="), "neq" => Compare("!="), "gt" => Compare(">"),
            "gte" => Compare(">="), "lt" => Compare("<"), "lte" => Compare("<="),
            "between" => "((" + Arg(0) + ">=" + Arg(1) + "&&" + Arg(0) + "<=" + Arg(2) + ")?1.0:0.0)",
            "clip" => "clamp(" + string.Join(',', args) + ")",
            "hypot" => "length(vec2(" + Arg(0) + "," + Arg(1) + "))",
            "not" => "((" + Arg(0) + "==0.0)?1.0:0.0)",
            "floor" or "log" or "sin" or "cos" or "tan" or "abs" or "exp" or "pow" or "min" or "max" or "mod" or "asin" or "acos" or "atan" or "sqrt" or "ceil" => name + "(" + string.Join(',', args) + ")",
            _ => throw new NotSupportedException("Unsupported GPU expression function: " + name)
        };
        return result;
    }
    /// <summary>
    /// hook calls channel0 through channel3, so callers pass four expressions, ordered r, g, b,
    /// alpha.
    /// </summary>
    internal static string Shader(IReadOnlyList<string> channels, double origin, int fps, string? enabled = null)
    {
        string Number(double n) => n.ToString("0.0################E+0", CultureInfo.InvariantCulture);
        var shader = new StringBuilder("//!HOOK OUTPUT\n//!BIND HOOKED\n//!COMPONENTS 4\n" +
            "vec4 pixelAt(vec2 p){vec4 v=HOOKED_tex((p+vec2(0.5))/HOOKED_size);v.rgb=v.a>0.000001?v.rgb/v.a:vec3(0.0);return v;}\n");
        for (int i = 0; i < channels.Count; i++)
            shader.Append("float channel").Append(i).Append("(float X,float Y,float T,float N){float W=HOOKED_size.x,H=HOOKED_size.y;float registers[10];for(int i=0;i<10;i++)registers[i]=0.0;return ")
                .Append(new GpuPixelExpression(channels[i].Replace("if(eq(X,0),", "if(1,")).Compile())
                .Append(";}\n");
        // The -0.5 shift makes pixel centres land on integer X and Y, matching pixelAt's +0.5; T
        // is origin plus N/fps seconds.
        shader.Append("vec4 hook(){float X=HOOKED_pos.x*HOOKED_size.x-0.5,Y=HOOKED_pos.y*HOOKED_size.y-0.5;float N=float(frame-1);float T=")
            .Append(Number(origin)).Append("+N/").Append(Number(fps)).Append(';');
        // Lowercase t in the enable text is rewritten to T. When the enable expression is zero,
        // the unmodified straight pixel is returned.
        if (enabled is not null) shader.Append("if((").Append(new GpuPixelExpression(System.Text.RegularExpressions.Regex.Replace(enabled, "\\bt\\b", "T")).Compile()).Append(")==0.0)return pixelAt(vec2(X,Y));");
        // Channel results in 0–65535 are divided back to 0–1 and clamped.
        return shader.Append("return clamp(vec4(")
            .Append(string.Join(',', Enumerable.Range(0, 4).Select(i => $"channel{i}(X,Y,T,N)")))
            .Append(")/65535.0,0.0,1.0);}\n").ToString();
    }
}
