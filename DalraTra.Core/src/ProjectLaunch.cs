/*
 * Extracts a project file path from arguments that are either a single path or "--project"
 * followed by a path.
 */
namespace DalraTra.Core;

public static class ProjectLaunch
{
    public static string? PathFromArguments(IReadOnlyList<string> arguments)
    {
        var candidate=arguments.Count==1?arguments[0]:arguments.Count==2&&arguments[0]=="--project"?arguments[1]:null;
        // Values starting with a dash, lacking a .palkasvideo or .palkasvideo.json ending (in any
        // case), or rejected by GetFullPath all give null.
        if(string.IsNullOrWhiteSpace(candidate)||candidate.StartsWith('-')||
            !(candidate.EndsWith(".palkasvideo",StringComparison.OrdinalIgnoreCase)||
              candidate.EndsWith(".palkasvideo.json",StringComparison.OrdinalIgnoreCase)))
            return null;
        try{return Path.GetFullPath(candidate);}
        catch(Exception exception)when(exception is ArgumentException or NotSupportedException or PathTooLongException)
        {return null;}
    }
}
