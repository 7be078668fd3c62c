/*
 * Edits a timeline's tracks in place: it inserts and resizes stills that push later clips on the
 * video lane and an optional audio lane, turns subtitle cues into clips on new text tracks, and
 * moves, snaps, removes and copies groups of linked clips. Most edits check CanEditCapture and
 * their own preconditions first, raise Changing, change the track clip lists, then call
 * PublishChange. Times are in seconds, kept between 0 and 604800, with small tolerances (1e-7,
 * 1e-6 or TimeEpsilon) for touching edges. SyncGroupId links clips, and SeparateOutsideLinks gives
 * a partly shifted group a new id.
 */
using System.Numerics;
using System.Text.Json;
using System.Buffers.Binary;

namespace DalraTra.Core;

public sealed partial class ProjectTimeline
{
    /// <summary>
    /// An audio track qualifies if one of its clips covers the time (with 1e-7 slack) and either is
    /// audio-only from the same file (path compared ignoring case), or shares the video's capture
    /// session and device and is ApplicationAudio, by its own CaptureKind or else by the knownKind
    /// callback.
    /// </summary>
    public TimelineTrack[] StillAudioCandidates(TimelineClip video,double time,Func<MediaAsset,CaptureInputKind?>? knownKind=null)=>
        tracks.Where(t=>t.Kind==TrackKind.Audio&&t.Clips.Any(audio=>audio.Start<=time+1e-7&&audio.End>time-1e-7
            &&((audio.AudioOnly&&audio.Source.FilePath.Equals(video.Source.FilePath,StringComparison.OrdinalIgnoreCase))
            ||(video.Source.CaptureSessionId is {} session&&audio.Source.CaptureSessionId==session
            &&(audio.Source.CaptureKind??knownKind?.Invoke(audio.Source))==CaptureInputKind.ApplicationAudio
            &&video.Source.CaptureDeviceId is {} device&&device==audio.Source.CaptureDeviceId))))
        .ToArray();
    public TimelineClip InsertStill(TimelineClip video,double time,double duration,MediaAsset image,TimelineTrack? audio=null)
    { int row=RowOf(video);
        // The clip must be a non-audio-only video on a video track, the image must be an Image,
        // the duration finite and positive, and the time within the clip's span, ends included; a
        // given audio lane must belong to this timeline and be an audio track.
        if(row<0||tracks[row].Kind!=TrackKind.Video||video.Source.Kind!=MediaKind.Video||video.AudioOnly||image.Kind!=MediaKind.Image||!double.IsFinite(time)||!double.IsFinite(duration)||duration<=0||time<video.Start||time>video.End||(audio is not null&&(!tracks.Contains(audio)||audio.Kind!=TrackKind.Audio)))
            throw new InvalidOperationException("Bitte einen Video-Cue am Zeitkopf wählen / Select a video cue at the playhead.");
        // These lanes shift together so the gap opens in the video and its audio at once.
        var lanes=audio is null?new[]{tracks[row]}:new[]{tracks[row],audio};
        var clips=lanes.SelectMany(t=>t.Clips).ToArray();
        // Rejects the insert if any clip ending after the time, or the still itself, would end
        // past 604800.
        if(!CanEditCapture(lanes)||clips.Any(c=>c.End>time&&c.End+duration>604800)||time+duration>604800)
            throw new InvalidOperationException("Standbild kann an dieser Stelle nicht eingefügt werden / Cannot insert a still at this position.");
        var authoring=video.Appearance;
        // The still records its video and audio track ids so ResizeStill can find the same lanes
        // later.
        var still=new TimelineClip(image,TimeSpan.FromSeconds(duration))
        {Start=time,FadeIn=0,FadeOut=0,
         TextOverride="Standbild · "+video.Name,Appearance=(authoring??AppearanceRules.Default) with{Playback=null},Still=new StillInsertion(tracks[row].Id,audio?.Id)};
        // An animated local light is frozen at its value for the source time under the playhead,
        // so the still keeps the brightness of that frame.
        if(authoring?.LocalLight is {} light) still.Appearance=still.Appearance! with{LocalLight=light with{Animation=null,WhiteNits=light.At(LocalHdrLight.SourceTime(video,time-video.Start))}};
        Changing?.Invoke(this,EventArgs.Empty);SeparateOutsideLinks(clips);
        // Only clips that strictly straddle the time are split; the 1e-7 slack keeps a clip that
        // starts or ends there whole.
        SplitClipsAt(clips.Where(c=>c.Start<time-1e-7&&c.End>time+1e-7).ToArray(),time);
        // After the split, every clip at or after the time moves right. Example: time 10, duration
        // 3: a clip 5..15 becomes 5..10 plus a tail 10..15 that moves to 13..18.
        foreach(var c in lanes.SelectMany(t=>t.Clips).Where(c=>c.Start>=time-1e-7)) c.Start+=duration;
        // The still is added after the shift so it is not moved itself.
        tracks[row].Clips.Add(still);PublishChange();return still;
    }
    public bool ResizeStill(TimelineClip still,double duration)
    {
        var i=still.Still;
        // Returns false for a clip that is not a still, one moved off its recorded video track, a
        // duration under 0.001, or one that is unchanged.
        if(i is null||RowOf(still)<0||tracks[RowOf(still)].Id!=i.VideoTrackId||!double.IsFinite(duration)||duration<.001||Math.Abs(duration-still.Duration)<1e-7) return false;
        var lanes=tracks.Where(t=>t.Id==i.VideoTrackId||(i.AudioTrackId is {} a&&t.Id==a)).ToArray();
        if(!CanEditCapture(lanes)) return false;
        double oldEnd=still.End,delta=duration-still.Duration;
        // A clip straddling the old end would not shift and would then overlap the resized still,
        // so the resize is refused.
        if(lanes.SelectMany(t=>t.Clips).Any(c=>c!=still&&c.Start<oldEnd-1e-7&&c.End>oldEnd+1e-7))return false;
        var later=lanes.SelectMany(t=>t.Clips).Where(c=>c!=still&&c.Start>=oldEnd-1e-7).ToArray();
        // Shrinking gives a negative delta, so later clips are also checked against 0. Example:
        // still 10..13 resized to 5 gives delta 2, and a clip at 13..18 moves to 15..20.
        if(still.Start+duration>604800||later.Any(c=>c.End+delta>604800||c.Start+delta<0))return false;
        Changing?.Invoke(this,EventArgs.Empty);SeparateOutsideLinks(later);
        foreach(var c in later)c.Start+=delta;
        still.Duration=duration;PublishChange();return true;
    }
    private void SeparateOutsideLinks(IReadOnlyCollection<TimelineClip> affected)
    {
        // Each affected sync group that also has members outside the set gets a fresh id for its
        // affected members only, so the untouched members stay where they are.
        foreach(var group in affected.Where(c=>c.SyncGroupId is not null).GroupBy(c=>c.SyncGroupId).ToArray())
            if(AllClips.Any(c=>c.SyncGroupId==group.Key&&!affected.Contains(c)))
            {
                var fresh=Guid.NewGuid();
                foreach(var c in group) c.SyncGroupId=fresh;
            }
    }
    public TimelineClip[] ConvertSubtitlesToText(IEnumerable<TimelineClip> selection)
    {
        // Duplicates are dropped, and only cue clips on subtitle tracks count.
        var clips=selection.Distinct().Where(c=>c.Cue is not null&&RowOf(c)>=0&&tracks[RowOf(c)].Kind==TrackKind.Subtitle).ToArray();
        if(clips.Length==0||!CanEditCapture(clips)) return Array.Empty<TimelineClip>();
        // Groups follow row order, and each subtitle track gets one new text track.
        var groups=clips.OrderBy(RowOf).GroupBy(c=>tracks[RowOf(c)]).ToArray();
        // Styles and preview profiles are read for every clip before any clip changes track.
        var styles=clips.ToDictionary(c=>c,c=>SubtitleAppearance.Read(c,true));
        var profiles=clips.ToDictionary(c=>c,c=>SubtitleAppearance.UsesYouTube(c)?VttPreviewProfile.YouTube:VttPreviewProfile.WebVtt);
        // Converted cues must not mutate the transcription source;
        // each source receives a separate text document with its own timing note.
        var sources=clips.Select(c=>c.Source).Distinct().ToDictionary(s=>s,s=>s with{FilePath=Path.Combine(Path.GetDirectoryName(s.FilePath)!,Path.GetFileNameWithoutExtension(s.FilePath)+"-text-"+Guid.NewGuid().ToString("N")+".txt"),Kind=MediaKind.Title,ContentHash=null,IsOffline=false,FileSize=0,VideoCodec="TEXT",TextDocument=s.TextDocument with{TimingNote="Bearbeitbare Text-Cues im Projekt. Vorhandene Wort-/Zeichenzeiten und Karaoke-Gestaltung bleiben erhalten und werden ins Video gerendert."}});
        Changing?.Invoke(this,EventArgs.Empty);
        foreach(var group in groups)
        {
            // The new text track takes the height of the subtitle track its clips come from.
            var source=group.Key;var text=EmptyTrack(TrackKind.Text);text.Height=source.Height;
            foreach(var clip in group)
            {
                // Fades the clip leaves unset are taken from its subtitle track before the clip
                // leaves that track.
                clip.FadeIn??=source.FadeIn;clip.FadeOut??=source.FadeOut;clip.StyleOverride=styles[clip];clip.VttProfile=profiles[clip];clip.Source=sources[clip.Source];source.Clips.Remove(clip);text.Clips.Add(clip);
            }
        }
        // The same clip objects are returned, now on text tracks.
        PublishChange();return clips;
    }
    public void EditText(TimelineClip clip,string text,CueStyle style)
    {
        if(!CanEditCapture([clip])) return;
        // Unplaced clips, clips without a cue, and blank text are ignored without raising an
        // error.
        if(RowOf(clip)<0||clip.Cue is null||string.IsNullOrWhiteSpace(text)) return;
        ChangeLive(()=>{clip.TextOverride=text;clip.StyleOverride=style;clip.Appearance=ConstrainAppearance(clip,clip.Appearance);},false);
    }
    public TimelineClip[] AllClips=>tracks.SelectMany(t=>t.Clips).ToArray();
    /// <summary>
    /// Returns -1 when the clip is on no track.
    /// </summary>
    public int RowOf(TimelineClip clip)=>tracks.FindIndex(t=>t.Clips.Contains(clip));
    public TimelineClip[] Range(TimelineClip anchor,TimelineClip target)
    {
        // Clips are ordered track by track, each track by start, so a range can cover several
        // tracks; if either end is missing, only the target is returned.
        var ordered=tracks.SelectMany(t=>t.Clips.OrderBy(c=>c.Start)).ToArray();
        int a=Array.IndexOf(ordered,anchor),b=Array.IndexOf(ordered,target);
        return a>=0&&b>=0?ordered.Skip(Math.Min(a,b)).Take(Math.Abs(a-b)+1).ToArray():[target];
    }
    public bool CanMoveGroup(IReadOnlyCollection<TimelineClip> clips,double delta,int rowDelta)=>
        clips.Count>0&&double.IsFinite(delta)&&LinkedClips(clips).All(c=>{
            int row=RowOf(c),destination=MoveDestination(c,rowDelta);
            // Every linked clip must be unlocked, have an unlocked destination track that accepts
            // it, and stay within 0 (with 1e-6 slack) and 604800.
            return !IsCaptureLocked(c)&&row>=0&&destination>=0&&destination<tracks.Count&&!IsCaptureLocked(tracks[destination])&&Accepts(tracks[destination],c)&&c.Start+delta>=-1e-6&&c.End+delta<=604800;});
    // Media-linked clips stay on their own track when the destination cannot take them.
    public int MoveDestination(TimelineClip clip,int rowDelta)
    {
        int row=RowOf(clip),destination=row+rowDelta;
        // Example: with rowDelta 1 on the last row, a media-linked clip stays on its row, while
        // any other clip gets an out-of-range row that CanMoveGroup rejects.
        if(IsMediaLinked(clip)&&(destination<0||destination>=tracks.Count||!Accepts(tracks[destination],clip))) return row;
        return destination;
    }
    public bool MoveGroup(IReadOnlyCollection<TimelineClip> clips,double delta,int rowDelta)
    {
        if(!CanEditCapture(LinkedClips(clips))) return false;
        if(!CanMoveGroup(clips,delta,rowDelta)) return false;
        // A move of zero returns true without raising events.
        if(Math.Abs(delta)<1e-6&&rowDelta==0) return true;
        // Delete from the old lanes before inserting, because adjacent clips may touch exactly and would
        // otherwise trip the non-overlap invariant during a lawful move.
        var movements=LinkedClips(clips).Select(c=>(clip:c,from:tracks[RowOf(c)],to:tracks[MoveDestination(c,rowDelta)])).ToArray();
        Changing?.Invoke(this,EventArgs.Empty);
        foreach(var movement in movements) movement.from.Clips.Remove(movement.clip);
        foreach(var movement in movements)
        {
            // The clamp absorbs the 1e-6 slack CanMoveGroup allows below 0.
            movement.clip.Start=Math.Max(0,movement.clip.Start+delta);
            movement.to.Clips.Add(movement.clip);
        }
        PublishChange();return true;
    }
    /// <summary>
    /// Falls back to the raw delta when no snap is in tolerance.
    /// </summary>
    public double SnapGroup(IReadOnlyCollection<TimelineClip> clips,double delta,int rowDelta,double tolerance)=>
        FindGroupSnap(clips,delta,rowDelta,tolerance)?.Delta??delta;
    // Edges of all unselected clips, the origin and a valid playhead position.
    public double[] SnapTargets(IReadOnlyCollection<TimelineClip> clips,double? playhead=null)
    {
        var selected=LinkedClips(clips).ToHashSet();
        IEnumerable<double> edges=AllClips.Where(c=>!selected.Contains(c)).SelectMany(c=>new[]{c.Start,c.End}).Append(0);
        // A playhead counts only if it is finite and within 0..604800.
        var anchor=playhead is {} p&&double.IsFinite(p)&&p>=0&&p<=604800?new[]{p}:Array.Empty<double>();
        return edges.Concat(anchor).Distinct().Order().ToArray();
    }
    public TimelineSnap? FindGroupSnap(IReadOnlyCollection<TimelineClip> clips,double delta,int rowDelta,double tolerance,double[]? targets=null)
    {
        if(clips.Count==0||!double.IsFinite(delta)||tolerance<0) return null;
        targets??=SnapTargets(clips);
        TimelineSnap? best=null;
        // The start is just above tolerance, so a target at exactly the tolerance can still win.
        double bestError=tolerance+1e-6;
        foreach(var clip in clips)
            foreach(double edge in new[]{clip.Start,clip.End})
            {
                // The targets are sorted, so the search finds the first target in the window; a
                // miss gives the insertion index. Example: edge 4, delta 1, tolerance 0.5 scans
                // 4.5..5.5, and a target at 5 gives candidate 1 with error 0.
                int first=Array.BinarySearch(targets,edge+delta-tolerance);
                if(first<0) first=~first;
                for(int i=first;i<targets.Length&&targets[i]<=edge+delta+tolerance;i++)
                {
                    double candidate=targets[i]-edge,error=Math.Abs(candidate-delta);
                    // A candidate must also pass CanMoveGroup; on equal error the first one found
                    // is kept.
                    if(error<bestError&&CanMoveGroup(clips,candidate,rowDelta)){bestError=error;best=new TimelineSnap(candidate,targets[i]);}
                }
            }
        return best;
    }
    public void RemoveGroup(IReadOnlyCollection<TimelineClip> clips)
    {
        // The selection is widened by RemovalClips before the edit check.
        var removed=RemovalClips(clips).ToHashSet();
        if(!CanEditCapture(removed)) return;
        if(removed.Count==0) return;
        Changing?.Invoke(this,EventArgs.Empty);
        foreach(var track in tracks)track.Clips.RemoveAll(removed.Contains);
        PublishChange();
    }
    public TimelineClip[] RemovalClips(IEnumerable<TimelineClip> clips)
    {
        // The starting set is the selected clips still on the timeline.
        var removed=clips.Where(IsPlaced).ToHashSet();
        // Removing linked media also removes the captions over its span.
        foreach(var group in removed.Where(c=>c.SyncGroupId is not null).GroupBy(c=>c.SyncGroupId).ToArray())
        {
            // Spans that overlap or touch within TimeEpsilon merge. Example: 0..5 and 5..8 become
            // 0..8.
            List<(double Start,double End)> ranges=[];
            foreach(var c in group.OrderBy(c=>c.Start))
                if(ranges.Count>0&&c.Start<=ranges[^1].End+TimelineGeometry.TimeEpsilon) ranges[^1]=(ranges[^1].Start,Math.Max(ranges[^1].End,c.End));
                else ranges.Add((c.Start,c.End));
            // Any Title clip on any track that overlaps a merged span by more than TimeEpsilon is
            // removed too.
            removed.UnionWith(AllClips.Where(c=>c.Kind==MediaKind.Title&&ranges.Any(r=>c.Start<r.End-TimelineGeometry.TimeEpsilon&&c.End>r.Start+TimelineGeometry.TimeEpsilon)));
        }
        return removed.ToArray();
    }
    public ClipGroup CopyGroup(IReadOnlyCollection<TimelineClip> clips)
    {
        // Starts and rows are stored relative to the earliest start and the topmost row, so the
        // group can be pasted elsewhere.
        var members=LinkedClips(clips);if(members.Length==0) return new ClipGroup(Array.Empty<GroupClip>());
        double start=members.Min(c=>c.Start);int firstRow=members.Min(RowOf);
        return new ClipGroup(members.Select(c=>new GroupClip(c.Source,c.Cue,c.Start-start,c.Duration,c.SourceOffset,RowOf(c)-firstRow,tracks[RowOf(c)].Kind,c.TextOverride,c.StyleOverride,c.FadeIn,c.FadeOut,c.AudioOnly,c.VttProfile,c.Appearance,tracks[RowOf(c)].ParentId,tracks[RowOf(c)].ParentId is {} parent?tracks.FindIndex(t=>t.Id==parent)-firstRow:null,c.SyncGroupId,tracks[RowOf(c)].Id,c.CaptureTimeOrigin)).ToArray());
    }
    /// <summary>
    /// Every member's relative row, placed from this row, must land on an existing track of the
    /// same kind; an empty group is never compatible.
    /// </summary>
    private bool Compatible(ClipGroup group,int row)=>group.Clips.Length>0&&group.Clips.All(c=>row+c.Row>=0&&row+c.Row<tracks.Count&&tracks[row+c.Row].Kind==c.Kind);
}
