/*
 * Builds and runs a modal editor for an HdrLightAnimation keyframe curve, with a graph, a
 * tone-mapped light sample, a time cursor, transport buttons, a keyframe picker, per-keyframe
 * number fields and repeat, easing, reverse and speed options. Each edit makes a new curve with a
 * `with` expression and passes it through Apply, which validates it, refreshes the labels and
 * cursor range, and then calls Sync to redraw the graph, sample and time stamp. A shared sync flag
 * makes event handlers ignore control changes that the code makes itself. Playback advances the
 * cursor from a Stopwatch on a 33 ms DispatcherTimer. HdrLightCurveView draws the curve with speed
 * 1, no repeat and no reverse.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using DalraTra.Core;

namespace DalraTra.App;

internal static class HdrLightEditor
{
    /// <summary>
    /// Returns null unless the user pressed Apply, because only the Apply handler sets the result
    /// that the getter reads.
    /// </summary>
    internal static HdrLightAnimation? Show(Window owner, HdrLightAnimation initial,double sourceOffset,double cueDuration)
    {
        var (dialog,result)=Create(owner,initial,sourceOffset,cueDuration);
        _=dialog.ShowDialog();
        return result();
    }

    /// <summary>
    /// The returned getter reads the captured result when it is called, so callers that show the
    /// dialog themselves must call it after the dialog closes.
    /// </summary>
    internal static (StudioDialog Dialog,Func<HdrLightAnimation?> Result)Create(
        Window owner,HdrLightAnimation initial,double sourceOffset,double cueDuration)
    {
        var dialog=new StudioDialog(owner,UiStrings.T("HDR-Lichtkurve","HDR light curve"),720);
        HdrLightAnimation curve=initial;
        HdrLightAnimation? result=null;
        // sync is set while code writes control values so that handlers skip Stop and Apply.
        // editingPoint decides whether Sync shows the selected keyframe or the curve value at the
        // cursor.
        bool sync=false,playing=false,editingPoint=true;
        var watch=new Stopwatch();
        double playbackStart=0;
        dialog.Text(UiStrings.T(
            "Jeder Punkt legt die Weißhelligkeit des Objekts oder Lichtbereichs fest. 0 Nits schaltet das Licht aus; die Deckkraft bleibt unverändert. Die Lichtkurve hat Vorrang vor einem festen Lichtwert. Eine Bereichsbegrenzung der Lichtspitzen bleibt aktiv.",
            "Each keyframe sets the white luminance of the object or light area. 0 nits switches the light off; opacity is unchanged. The light curve overrides a fixed light level. A regional peak ceiling remains active."));
        dialog.Text(UiStrings.T(
            $"Zeiten ab ursprünglichem Cue-Beginn. Sichtbarer Ausschnitt: {sourceOffset:0.###}–{sourceOffset+cueDuration:0.###} s. Schneiden und Trimmen erhalten die Phase.",
            $"Times from the original cue start. Visible excerpt: {sourceOffset:0.###}–{sourceOffset+cueDuration:0.###} s. Splitting and trimming preserve the phase."));
        HdrLightCurveView graph=new() { Height=170,Margin=new(0,8,0,8) };
        dialog.Body.Children.Add(graph);
        TextInkShader sampleShader=GeneratedHdrPreview.CreateForNits(curve.At(sourceOffset));
        var sample=new Border { Height=48,Background=Brushes.White,Effect=sampleShader,Margin=new(0,4,0,4) };
        dialog.Body.Children.Add(sample);
        dialog.Text(UiStrings.T(
            "Leuchtprobe · komprimierte SDR-Vorschau. Volle Lichtwirkung im HDR-Export prüfen.",
            "Light sample · tone-mapped SDR preview. Check full luminance in the HDR export."));
        TextBlock stamp=new();
        dialog.Body.Children.Add(stamp);

        // The slider always reaches at least the end of the visible excerpt. For example, duration
        // 4, offset 1 and cue length 5 give a maximum of 6.
        var cursor=new Slider { Minimum=0,Maximum=Math.Max(curve.Duration,sourceOffset+cueDuration),Value=sourceOffset,Margin=new(0,6,0,6) };
        dialog.Body.Children.Add(cursor);
        var transport=new WrapPanel();
        dialog.Body.Children.Add(transport);
        foreach(var item in new[]{UiStrings.T("▶ / ❚❚","▶ / ❚❚"),UiStrings.T("Punkt am Zeitkopf setzen","Add keyframe at cursor"),UiStrings.T("Punkt löschen","Delete keyframe")})
                transport.Children.Add(new Button { Content=item,Margin=new(0,4,6,4) });
        var labels=new ObservableCollection<string>();
        var points=new ComboBox { ItemsSource=labels,Margin=new(0,8,0,4) };
        dialog.Body.Children.Add(points);

        void Sync()
        {
            // The clamp covers a SelectedIndex of -1 while the picker is being refilled.
            HdrLightKeyframe selected=curve.Frames[Math.Clamp(points.SelectedIndex,0,curve.Frames.Length-1)];
            double nits=editingPoint?selected.Nits:curve.At(cursor.Value);
            sampleShader.Frame(nits,1,1,1);
            graph.Curve=curve;
            // The graph plots curve time with no speed, repeat or reverse, so the cursor value
            // goes through AtTime before it is drawn.
            graph.Time=editingPoint?selected.Time:curve.AtTime(cursor.Value);
            graph.InvalidateVisual();
            stamp.Text=(editingPoint?UiStrings.T("Lichtpunkt: ","Light keyframe: "):"")+
                $"{(editingPoint?selected.Time:cursor.Value):0.000} s · {nits:0.##} Nits";
        }
        Button? remove=null;
        var fields=new UniformGrid { Columns=2 };dialog.Body.Children.Add(fields);
        var options=new UniformGrid { Columns=2,Margin=new(0,8,0,8) };dialog.Body.Children.Add(options);
        var repeat=new ComboBox { ItemsSource=new[]{UiStrings.T("Einmal · Endwert halten","Once · hold final value"),UiStrings.T("Wiederholen","Loop"),"Ping-Pong"},SelectedIndex=(int)curve.Repeat,Margin=new(4) };
        var easing=new ComboBox { ItemsSource=new[]{UiStrings.T("Linear","Linear"),UiStrings.T("Sanft beginnen","Ease in"),UiStrings.T("Sanft enden","Ease out"),UiStrings.T("Weicher Übergang","Smooth")},SelectedIndex=(int)curve.Easing,Margin=new(4) };
        void AddLabeledInput(string de,string en,ComboBox input)
        {
            var panel=new StackPanel { Margin=new(4) };
            panel.Children.Add(new TextBlock { Text=UiStrings.T(de,en) });
            input.Margin=new(0,4,0,0);
            panel.Children.Add(input);
            options.Children.Add(panel);
        }
        AddLabeledInput("Wiederholung","Repeat",repeat);
        AddLabeledInput("Übergang","Transition",easing);
        var reverse=new CheckBox { Content=UiStrings.T("Rückwärts","Reverse"),IsChecked=curve.Reverse,Margin=new(4) };
        options.Children.Add(reverse);
        var speedPanel=new StackPanel { Margin=new(4) };
        speedPanel.Children.Add(new TextBlock { Text=UiStrings.T("Tempo (0,1–8×)","Speed (0.1–8×)") });
        options.Children.Add(speedPanel);
        var notice=new TextBlock { TextWrapping=TextWrapping.Wrap,Margin=new(0,6,0,8) };
        dialog.Body.Children.Add(notice);
        // A speed edit stops playback first, so the running clock does not carry on against a
        // changed time scale.
        speedPanel.Children.Add(LiveNumberInput.Create(curve.Speed,0.1,8,v=>{Stop();Apply(curve with { Speed=v });},()=>{},null));
        void Stop(){playing=false;watch.Reset();}
        void Apply(HdrLightAnimation next)
        {
            // Validate runs before the assignment, so if it throws, the working curve stays as it
            // was.
            HdrLightAnimation.Validate(next);curve=next;
            sync=true;int selected=points.SelectedIndex;
            // This only overwrites existing labels. When keyframes are added or removed, the
            // handlers call Rebuild after Apply to match the new count.
            for(int i=0;i<Math.Min(labels.Count,curve.Frames.Length);i++)
                labels[i]=$"{i+1} · {curve.Frames[i].Time:0.###} s · {curve.Frames[i].Nits:0.##} Nits";
            // Puts the picker back on the same keyframe after its labels were replaced.
            points.SelectedIndex=selected;
            // Ping-pong plays forward and back, so its length doubles. For example, duration 4,
            // speed 2 and ping-pong give 4/2×2 = 4 s, or the excerpt end if that is later.
            cursor.Maximum=Math.Max(curve.Duration/curve.Speed*(curve.Repeat==MotionRepeat.PingPong?2:1),sourceOffset+cueDuration);
            sync=false;Sync();
        }
        void Rebuild(int selected)
        {
            sync=true;labels.Clear();foreach(var (point,i) in curve.Frames.Select((p,i)=>(p,i)))
                labels.Add($"{i+1} · {point.Time:0.###} s · {point.Nits:0.##} Nits");points.SelectedIndex=Math.Clamp(selected,0,curve.Frames.Length-1);
            sync=false;RebuildFields();Sync();
            // The first keyframe, and any keyframe of a curve with two or fewer, cannot be
            // deleted. The Delete handler checks the same rule.
            if(remove!=null)remove.IsEnabled=points.SelectedIndex>0&&curve.Frames.Length>2;
        }
        void RebuildFields()
        {
            fields.Children.Clear();editingPoint=true;
            // The input closures capture index. The fields are rebuilt on every selection change,
            // so index always matches the selected keyframe.
            int index=Math.Max(0,points.SelectedIndex);HdrLightKeyframe point=curve.Frames[index];
            void Add(string label,double value,double min,double max,Func<HdrLightKeyframe,double,HdrLightKeyframe>change)
            {
                var panel=new StackPanel { Margin=new(4) };
                panel.Children.Add(new TextBlock { Text=label });
                var input=LiveNumberInput.Create(value,min,max,v=>{
                    Stop();editingPoint=true;var frames=curve.Frames.ToArray();frames[index]=change(frames[index],v);
                    Apply(curve with { Frames=frames });notice.Text="";},()=>{},null);
                panel.Children.Add(input);fields.Children.Add(panel);
            }
            // The first keyframe gets no time field. Other keyframes are kept one microsecond
            // inside their neighbours so the order stays strict, and the last keyframe is capped
            // at 604800 s, the same limit the add handler uses.
            if(index>0)
                Add(UiStrings.T("Zeitpunkt (s)","Time (s)"),point.Time,curve.Frames[index-1].Time+0.000001,
                  index+1<curve.Frames.Length ? curve.Frames[index+1].Time-.000001:604800,(p,v)=>p with { Time=v });
            else
                fields.Children.Add(new TextBlock { Text=UiStrings.T("Erster Punkt: 0 s","First keyframe: 0 s"),Margin=new(4),VerticalAlignment=VerticalAlignment.Center });
            Add(UiStrings.T("Weiß / Lichtspitze (0–10.000 Nits)","White / peak light (0–10,000 nits)"),point.Nits,0,10000,(p,v)=>p with { Nits=v });
            // Moves the cursor onto the keyframe, mirroring the time for reverse and dividing by
            // speed. For example, duration 10, time 2, reverse and speed 2 give (10−2)/2 = 4. sync
            // keeps ValueChanged from leaving keyframe mode.
            sync=true;cursor.Value=(curve.Reverse ? curve.Duration-point.Time:point.Time)/curve.Speed;sync=false;Sync();
        }
        void OptionChanged()
        {
            if(sync)return;Stop();
            // A negative SelectedIndex is mapped to the first enum value, and an indeterminate
            // checkbox counts as not reversed.
            Apply(curve with
            {
                Repeat=(MotionRepeat)Math.Max(0,repeat.SelectedIndex),Easing=(EffectEasing)Math.Max(0,easing.SelectedIndex),Reverse=reverse.IsChecked==true
            });
        }
        repeat.SelectionChanged+=(_,_)=>OptionChanged();
        easing.SelectionChanged+=(_,_)=>OptionChanged();
        reverse.Click+=(_,_)=>OptionChanged();
        // A user selection change stops playback and shows the fields for the new keyframe.
        points.SelectionChanged+=(_,_)=>{if(sync)return;Stop();RebuildFields();if(remove!=null)remove.IsEnabled=points.SelectedIndex>0&&curve.Frames.Length>2;};
        // Only a user move of the cursor switches the display to the curve value at the cursor.
        cursor.ValueChanged+=(_,_)=>{if(!sync){Stop();editingPoint=false;Sync();}};
        ((Button)transport.Children[0]).Click+=(_,_)=>
        {
            if(playing){Stop();return;}
            editingPoint=false;
            // If playback starts at or past the end, it restarts from 0.
            playbackStart=cursor.Value>=cursor.Maximum?0:cursor.Value;
            watch.Restart();
            playing=true;
        };
        ((Button)transport.Children[1]).Click+=(_,_)=>
        {
            Stop();
            // The time is rounded to milliseconds so that the duplicate test within 0.001 s and
            // the later FindIndex match the stored keyframe time exactly.
            double time=Math.Round(curve.AtTime(cursor.Value),3);
            if(curve.Frames.Length>=128)notice.Text=UiStrings.T("Maximal 128 Lichtpunkte.","Maximum 128 light keyframes.");
            else if(curve.Frames.Any(p=>Math.Abs(p.Time-time)<.001))notice.Text=UiStrings.T("Hier liegt bereits ein Lichtpunkt.","A light keyframe already exists here.");
            else if(time>604800)notice.Text=UiStrings.T("Dieser Zeitpunkt liegt außerhalb der Kurve.","This time is outside the curve range.");
            else
            {
                // The new keyframe takes the luminance shown at the cursor, and sorting keeps the
                // keyframes in time order.
                var frames=curve.Frames.Append(new(time,curve.At(cursor.Value))).OrderBy(p=>p.Time).ToArray();
                // Apply validates and stores the curve, then Rebuild resizes the label list and
                // selects the inserted keyframe.
                Apply(curve with { Frames=frames });Rebuild(Array.FindIndex(frames,p=>p.Time==time));
            }
        };
        remove=(Button)transport.Children[2];remove.Click+=(_,_)=>
        {
            // After deleting, the previous keyframe is selected. It always exists because index 0
            // cannot be deleted.
            if(points.SelectedIndex<=0||curve.Frames.Length<=2)return;Stop();int selected=points.SelectedIndex;
            Apply(curve with { Frames=curve.Frames.Where((_,i)=>i!=selected).ToArray() });Rebuild(selected-1);
        };
        var timer=new DispatcherTimer { Interval=TimeSpan.FromMilliseconds(33) };
        timer.Tick+=(_,_)=>
        {
            if(!playing)return;
            // The playback position is the start point plus the wall-clock time elapsed since
            // Play.
            double source=playbackStart+watch.Elapsed.TotalSeconds;
            sync=true;cursor.Value=Math.Min(source,cursor.Maximum);sync=false;Sync();
            // Once the position reaches the slider maximum, the cursor is held there and playback
            // stops.
            if(source>=cursor.Maximum)Stop();
        };
        timer.Start();
        // Stops the timer when the dialog closes, so it does not keep ticking afterwards.
        dialog.Closed+=(_,_)=>timer.Stop();
        var apply=dialog.Button(UiStrings.T("Übernehmen","Apply"),()=>
        {
            // The curve is validated again before it is returned. Setting DialogResult closes the
            // modal dialog.
            HdrLightAnimation.Validate(curve);result=curve;dialog.DialogResult=true;
        });
        var cancel=dialog.Button(UiStrings.T("Abbrechen","Cancel"),dialog.Close);
        // Rebuild(0) fills the labels, fields and preview. The Delete button starts disabled
        // because keyframe 0 is selected.
        dialog.FixedActions(apply,cancel);Rebuild(0);remove.IsEnabled=false;
        return (dialog,()=>result);
    }
}

/// <summary>
/// Draws the curve's shape over one pass of its own duration, with white dots for the keyframes and
/// a gold marker at Time. The dialog sets Curve and Time and calls InvalidateVisual.
/// </summary>
internal sealed class HdrLightCurveView : FrameworkElement
{
    internal HdrLightAnimation? Curve { get; set; }
    internal double Time { get; set; }
    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(10,17,30)),null,new(RenderSize));
        var source=Curve;if(source==null||ActualWidth<40||ActualHeight<30)return;
        // The 12 px margins leave a drawing area that is 24 px smaller in each direction. The Nits
        // scale is at least 1, so a curve whose keyframes are all 0 nits does not divide by zero.
        double w=ActualWidth-24,h=ActualHeight-24,maximum=Math.Max(1,source.Frames.Max(p=>p.Nits));
        HdrLightAnimation raw=source with { Speed=1,Repeat=MotionRepeat.Once,Reverse=false };
        // Maps time across the width and nits up the height, with 0 nits at the bottom edge.
        Point Point(double time,double nits)=>new(12+(time/raw.Duration)*w,12+h*(1-nits/maximum));
        var pen=new Pen(StudioAccent.Brush,2);const int steps=240;
        // Samples the curve in 240 straight segments, so easing shows as a bend between keyframes.
        for(int i=1;i<=steps;i++)dc.DrawLine(pen,Point(raw.Duration*(i-1)/steps,raw.At(raw.Duration*(i-1)/steps)),Point(raw.Duration*i/steps,raw.At(raw.Duration*i/steps)));
        foreach(var p in raw.Frames)dc.DrawEllipse(Brushes.White,null,Point(p.Time,p.Nits),3,3);
        // Draws the time marker from the top margin down to the 0-nit baseline.
        var cursor=Point(Time,0);dc.DrawLine(new Pen(Brushes.Gold,1),new(cursor.X,12),cursor);
    }
}
