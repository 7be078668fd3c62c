/*
 * Computes SHA-256 signatures of project content that ignore view, history, save and recovery
 * state, track heights and clip order. These signatures are used to carry track heights across and
 * to drop history entries that repeat a neighbour.
 */
using System.Security.Cryptography;
namespace DalraTra.Core;

public static class ProjectContent
{
    /// <summary>
    /// Heights are fixed at 48 and clips are sorted by Id, so changes to these alone leave the
    /// signature unchanged.
    /// </summary>
    public static string Signature(StudioProject project)=>
        Convert.ToHexString(SHA256.HashData(ProjectStorage.Serialize(project with
        {
            View=null,History=null,SaveOptions=null,Recovery=null,
            Tracks=project.Tracks.Select(t=>t with{Height=48,Clips=t.Clips.OrderBy(c=>c.Id).ToArray()}).ToArray()
        })));
    public static StudioProject PreserveTrackHeights(StudioProject target,StudioProject current)
    {
        // ToDictionary throws if the current project has duplicate track Ids.
        var heights=current.Tracks.ToDictionary(t=>t.Id,t=>t.Height);
        return target with
        {
            View=current.View,
            Tracks=target.Tracks.Select(t=>heights.TryGetValue(t.Id,out var height)?t with{Height=height}:t).ToArray()
        };
    }
    public static StudioProject[] EditingHistory(StudioProject[] history,StudioProject current)
    {
        var result=new List<StudioProject>();
        var previous=Signature(current);
        // Walking from newest to oldest, an entry is skipped when it matches the next kept entry
        // (or current, for the newest one); for example, signatures A, B, B with current B keep
        // only A.
        foreach(var item in history.Reverse())
        {
            var signature=Signature(item);
            if(signature==previous)continue;
            result.Add(item);
            previous=signature;
        }
        result.Reverse();
        return result.ToArray();
    }
}
