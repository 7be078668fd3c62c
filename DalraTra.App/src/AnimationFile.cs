using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using DalraTra.Core;

namespace DalraTra.App;

/// <summary>A shared animation file (.palkasanimation): one MotionAnimation as JSON.</summary>
internal static class AnimationFile
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, MaxDepth = 16, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };

    /// <summary>
    /// Imported files may come from other people, so they are size-limited and must pass the
    /// same rules as an animation made in the editor; a file that breaks them is reported like
    /// malformed JSON.
    /// </summary>
    internal static MotionAnimation Read(string path)
    {
        if (new FileInfo(path).Length > 8 * 1024 * 1024) throw new JsonException(UiStrings.T("Die Animationsdatei ist zu groß.", "The animation file is too large."));
        var motion = JsonSerializer.Deserialize<MotionAnimation>(File.ReadAllText(path), Json) ?? throw new JsonException(UiStrings.T("Die Animationsdatei ist leer.", "The animation file is empty."));
        try { MotionAnimation.Validate(motion); }
        catch (InvalidDataException error) { throw new JsonException(error.Message, error); }
        return motion;
    }

    internal static void Write(string path, MotionAnimation motion)
    {
        MotionAnimation.Validate(motion);
        File.WriteAllText(path, JsonSerializer.Serialize(motion, Json));
    }
}
