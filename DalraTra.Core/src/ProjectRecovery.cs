/*
 * Puts captured titles back into a project's text tracks as new title sources and clips, and saves
 * projects through a temporary file that replaces the target. IncludeTitles returns a new project
 * and leaves the input's arrays untouched.
 */
namespace DalraTra.Core;
public sealed record RecoverableTitles(
    Guid Track,Guid Session,Guid Input,CueStyle Style,CueAppearance Layout,
    IReadOnlyList<CapturedTitle>Titles);

public static class ProjectRecovery
{
    public static StudioProject IncludeTitles(StudioProject project,IEnumerable<RecoverableTitles>takes)
    {
        var sources=project.Sources.ToList();
        var tracks=project.Tracks.ToArray();
        foreach(var take in takes)
        {
            // A take is skipped silently when its track is missing or is not a text track.
            var index=Array.FindIndex(tracks,t=>t.Id==take.Track&&t.Kind==TrackKind.Text);
            if(index<0)continue;
            var clips=tracks[index].Clips.ToList();
            foreach(var title in take.Titles)
            {
                // Titles with zero or negative length are dropped.
                var duration=title.End-title.Start;if(duration<=0)continue;
                var cue=new TextCue(0,duration,title.Text,null,null,null,take.Style);
                // The new source's index is the list length before adding, and the clip refers to
                // the source by that position.
                var asset=sources.Count;
                // Each source gets a unique temp path; no file is written at that path here.
                string? path=Path.Combine(Path.GetTempPath(),"albenia-title-"+Guid.NewGuid().ToString("N")+".txt");
                // The cue starts at 0 inside its document, while the clip places it at the title's
                // start on the track.
                sources.Add(new(path,MediaKind.Title,0,TimeSpan.FromSeconds(duration),TextDocument:new(new[]{cue},title.Text),
                    CaptureSessionId:take.Session,CaptureInputId:take.Input));
                clips.Add(new(asset,title.Start,duration,0,Guid.NewGuid(),0,StyleOverride:take.Style,Appearance:take.Layout,
                    CaptureSessionId:take.Session));
            }
            tracks[index]=tracks[index] with{Clips=clips.ToArray()};
        }
        return project with{Sources=sources.ToArray(),Tracks=tracks,History=null};
    }
    public static async Task SaveAsync(string path,StudioProject project,CancellationToken token=default)
    {
        // Validation runs before any directory or file is created.
        ProjectStorage.Validate(project);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The temporary name sits beside the target and is unique, and CreateNew fails instead of
        // overwriting an existing file.
        var temporary=path+"."+Guid.NewGuid().ToString("N")+".partial";
        try
        {
            await using(var stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,FileOptions.Asynchronous))
            { await System.Text.Json.JsonSerializer.SerializeAsync(stream,project,cancellationToken:token);await stream.FlushAsync(token);stream.Flush(true);}
            // If serialization, cancellation or the move fails, the finally block removes the
            // partial file; after a successful move, no file is left at the temporary path.
            File.Move(temporary,path,true);
        }
        finally{if(File.Exists(temporary))File.Delete(temporary);}
    }
}
public sealed record ProjectRecoveryOrigin(string ProjectPath,ProjectSaveOptions SaveOptions,string SavedSignature);
