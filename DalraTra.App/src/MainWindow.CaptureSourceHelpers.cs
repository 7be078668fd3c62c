/*
 * Small MainWindow helper objects hold the state a UI callback needs and expose it as methods, so
 * handlers and LINQ predicates can be passed around. The capture-source helpers change a setup
 * session's source list through a picker dialog, guarded by the window's choosingCaptureSource
 * flag, and then redraw its rows. The slot helpers filter capture slots that are not stopped while
 * one is replaced. The rest refresh storage-transfer panels on a timer, report and cancel a sound
 * download and relink matching media assets, check a track's two durations, build about-dialog
 * link buttons, and build cue-panel controls whose edits pass through change/commit pairs.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
namespace DalraTra.App;
public partial class MainWindow
{
    /// <summary>
    /// Replaces one source of the capture setup through the source picker (its row's "Settings …").
    /// </summary>
    private sealed class SourceReplacer
    {
        /// <summary>
        /// Both fields are declared null! and must be assigned before ReplaceSourceAsync runs.
        /// </summary>
        public CaptureSetupSession setup=null!;
        public DalraTra.Core.CaptureInput source=null!;

        public async Task ReplaceSourceAsync()
        {
            // The flag is shared with SourceAdder, so only one picker can be open at a time. The
            // early return sits outside the try, so it does not clear a flag that another picker
            // still owns.
            if(setup.owner.choosingCaptureSource)return;
            setup.owner.choosingCaptureSource=true;
            try
            {
                // The current entry is read before the await because the picker gets it as the
                // preselected value.
                DalraTra.Core.CaptureInput? current=setup.sources.FirstOrDefault(s=>s.Id==source.Id);
                CaptureSourceSelection?selected=await CaptureSourceDialog.PickSelectionAsync(setup.dialog,source.Kind,
                    current,setup.sources);
                // The index is looked up again after the await, because the list can change while
                // the picker is open.
                int index=setup.sources.FindIndex(s=>s.Id==source.Id);
                // Nothing changes if the user cancelled, the source was removed meanwhile (index
                // -1), or the setup dialog has closed.
                if(selected is null||index<0||!setup.dialog.IsVisible)return;
                // The replaced entry is skipped here, so choosing the same source again is not
                // reported as a duplicate.
                if(setup.sources.Any(s=>s.Id!=source.Id&&selected.Source.Duplicates(s))){setup.feedback.ShowError(UiStrings.T("Diese Quelle ist bereits ausgewählt.","This source is already selected."));return;}
                // The new source keeps the old entry's Layout. If current was null, Layout becomes
                // null.
                setup.sources[index]=selected.Source with{Layout=current?.Layout};
                // When RemoveAudio is null, the comparison `==true` is false, so nothing is
                // removed.
                setup.sources.RemoveAll(s=>selected.RemoveAudio?.Contains(s.Id)==true);
                // NewAudio receives the list after the removal, so it sees the pruned set.
                setup.sources.AddRange(selected.NewAudio(setup.sources));
                setup.RefreshRows();
            }
            finally{setup.owner.choosingCaptureSource=false;}
        }
    }

    private sealed class SourceDevice
    {
        public DalraTra.Core.CaptureInput source=null!;

        /// <summary>
        /// A slot's DeviceId is matched against the audio output's Id.
        /// </summary>
        public bool MatchesOutput(CaptureAudioOutput d) => d.Id==source.DeviceId;

        /// <summary>
        /// When the source has no Screen, this compares the display name with null.
        /// </summary>
        public bool MatchesScreen(CaptureDisplay d) => d.DeviceName==source.Screen?.DeviceName;
    }

    private sealed class SourceAdder
    {
        public DalraTra.Core.CaptureInputKind kind;
        public CaptureSetupSession setup=null!;

        /// <summary>
        /// This follows the same guard and finally pattern as ReplaceSourceAsync, but it appends
        /// instead of replacing in place.
        /// </summary>
        public async Task AddSourceAsync()
        {
            if(setup.owner.choosingCaptureSource)return;
            setup.owner.choosingCaptureSource=true;
            try
            {
                // The picker is preselected with whatever CaptureSetupFeedback.Suggest proposes
                // for this kind. The method returns early on cancel or if the setup dialog has
                // closed.
                CaptureSourceSelection?selected=await CaptureSourceDialog.PickSelectionAsync(setup.dialog,kind,
                    CaptureSetupFeedback.Suggest(kind,setup.sources),setup.sources);if(selected is null||!setup.dialog.IsVisible)return;
                DalraTra.Core.CaptureInput newSource=selected.Source;
                // This is checked against every existing source, because nothing is being
                // replaced.
                if(setup.sources.Any(newSource.Duplicates)){setup.feedback.ShowError(UiStrings.T("Diese Quelle ist bereits ausgewählt.","This source is already selected."));return;}
                setup.sources.RemoveAll(s=>selected.RemoveAudio?.Contains(s.Id)==true);
                setup.sources.Add(newSource);
                // The new source is added before NewAudio is called, so NewAudio can take it into
                // account.
                setup.sources.AddRange(selected.NewAudio(setup.sources));
                setup.RefreshRows();
            }finally{setup.owner.choosingCaptureSource=false;}
        }
    }

    private sealed class SlotKind
    {
        public MainWindow.CaptureSlot replace=null!;
        public DalraTra.Core.CaptureInputKind kind;

        /// <summary>
        /// Stopped slots never count, whatever their kind.
        /// </summary>
        public bool IsActiveOfKind(MainWindow.CaptureSlot s) =>
            s.State!=DalraTra.Core.CaptureInputState.Stopped&&s.Input.Kind==kind;
    }

    private sealed class SlotReplacement
    {
        public DalraTra.Core.CaptureInput source=null!;
        public CaptureSourceSelection?selected;
        public MainWindow.CaptureSlot[]removing=[];
        public MainWindow.SlotKind slotKind=null!;

        /// <summary>
        /// A slot is a duplicate only if it is running, is not the slot being replaced, and holds
        /// an input that the new source duplicates.
        /// </summary>
        public bool IsDuplicate(MainWindow.CaptureSlot s) =>
            !ReferenceEquals(s,slotKind.replace)&&s.State!=DalraTra.Core.CaptureInputState.Stopped&&source.Duplicates(s.Input);

        /// <summary>
        /// selected must be set before this is called, because of the null-forgiving access.
        /// </summary>
        public bool IsRemovedAudio(MainWindow.CaptureSlot s) =>
            selected!.RemoveAudio?.Contains(s.Input.Id)==true&&s.State!=DalraTra.Core.CaptureInputState.Stopped;

        /// <summary>
        /// A slot is kept if it is running, is not the replaced slot, and is not in removing.
        /// </summary>
        public bool IsKept(MainWindow.CaptureSlot s) =>
            !ReferenceEquals(s,slotKind.replace)&&s.State!=DalraTra.Core.CaptureInputState.Stopped&&!removing.Contains(s);
    }

    private sealed class StoragePanels
    {
        public MainWindow window=null!;
        /// <summary>
        /// Each entry ties one storage buffer to the text block and progress bar that show its
        /// status.
        /// </summary>
        public List<(DalraTra.Core.CaptureStorageBuffer buffer,TextBlock detail,ProgressBar progress)>panels=[];
        public System.Windows.Threading.DispatcherTimer timer=null!;

        public void Refresh()
        {
            foreach((DalraTra.Core.CaptureStorageBuffer buffer,TextBlock detail,ProgressBar progress)in panels)
            {
                DalraTra.Core.CaptureStorageStatus ready=buffer.Status;
                // The text has up to four parts: the fallback/return counters, a state line chosen
                // by Pending and PrimaryAvailable, an optional count of unfinished files, and the
                // error if there is one.
                detail.Text=UiStrings.T($"Fallback verwendet: {ready.Failovers}× · Rückkehr: {ready.Returns}×\n",
                    $"Fallback used: {ready.Failovers} · Returns: {ready.Returns}\n")+
                    (ready.Pending==0?UiStrings.T("Alle abgeschlossenen Aufnahmen übertragen.","All completed recordings transferred."):
                     ready.PrimaryAvailable?UiStrings.T($"Übertragung und Prüfung · {ready.Pending} Datei(en) · {MainWindow.FormatSize(ready.ReadyBytes)} / {MainWindow.FormatSize(ready.TotalBytes)}",$"Transfer and verification · {ready.Pending} file(s) · {MainWindow.FormatSize(ready.ReadyBytes)} / {MainWindow.FormatSize(ready.TotalBytes)}")
                     :UiStrings.T("Hauptlaufwerk nicht erreichbar. Aufnahme bleibt im Ersatzordner; neuer Versuch erfolgt automatisch.","Primary drive unavailable. Recording remains in the fallback folder; retry is automatic."))+
                    (ready.UnfinishedFiles==0?"":UiStrings.T($"\n{ready.UnfinishedFiles} unvollständig beendete Aufnahme(n) bleiben im Ersatzordner zur Wiederherstellung erhalten.",$"\n{ready.UnfinishedFiles} interrupted recording(s) are retained in the fallback folder for recovery."))+
                    (ready.Error==null?"":"\n"+ready.Error);
                // The bar is indeterminate only when files are pending but their total size is
                // still 0.
                progress.IsIndeterminate=ready.Pending>0&&ready.TotalBytes==0;
                // For example, Pending 0 gives 100. Pending 2 with 50 of 200 bytes ready gives 25.
                // Pending with TotalBytes 0 gives 0, and Math.Min caps the value at 100.
                progress.Value=ready.Pending==0?100:ready.TotalBytes>0?Math.Min(100,100.0*ready.ReadyBytes/ready.TotalBytes):0;
            }
        }

        public void OnTick(object a,EventArgs b)=>Refresh();

        /// <summary>
        /// Stopping the timer when the window closes ends further Refresh calls.
        /// </summary>
        public void OnClosed(object a,EventArgs b)=>timer.Stop();
    }

    private sealed class StorageFolder
    {
        public DalraTra.Core.CaptureStorageBuffer storage=null!;
        public MainWindow.StoragePanels owner=null!;

        public void Open() => owner.window.OpenLink(storage.BufferFolder);
    }

    private sealed class PresetRows
    {
        public DalraTra.Core.InstalledAsset installed=null!;

        /// <summary>
        /// The category comes from the installed asset, not from the preset, and the tags are
        /// joined with single spaces.
        /// </summary>
        public (object Item,string Name,string Category,string Tags)ToRow(DalraTra.Core.StudioPreset p)
            =>(p,p.Name,installed.Asset.Category,string.Join(' ',p.Tags));
    }

    private sealed class SoundDownload
    {
        public CancellationTokenSource cancellation=null!;
        public bool completed;
        public ProgressBar bar=null!;
        public MainWindow window=null!;
        public DalraTra.Core.LibrarySoundReference reference=null!;
        public DalraTra.Core.MediaAsset source=null!;

        public void Cancel()=>cancellation.Cancel();

        /// <summary>
        /// After a finished download, closing the window cancels nothing.
        /// </summary>
        public void OnClosed(object a,EventArgs b){if(!completed)cancellation.Cancel();}

        public void ReportProgress(double p)
        {
            // Progress reports that arrive after completion are ignored, so they cannot overwrite
            // the bar or the status.
            if(completed)return;
            // P0 multiplies by 100 and adds a percent sign in the current culture, so 0.42 is
            // shown as 42 with a percent sign.
            bar.Value=p;window.Status=UiStrings.T("Sound wird geladen: ","Downloading sound: ")+reference.Asset.Name+" · "+p.ToString("P0");
        }

        public bool IsReferencedFile(DalraTra.Core.CatalogFile f)=>f.Name==reference.FileName;
    }

    private sealed class SoundRelink
    {
        public string path=null!;
        public MainWindow.SoundDownload download=null!;

        public DalraTra.Core.MediaAsset Relink(DalraTra.Core.MediaAsset s)
        {
            DalraTra.Core.LibrarySoundReference? current=s.LibrarySound;
            // The asset is only relinked if the id, version, file name and content hash
            // (case-insensitive) all match the download. Otherwise it is returned unchanged.
            return current is null||current.Asset.Id!=download.reference.Asset.Id||current.Asset.Version!=download.reference.Asset.Version||
                current.FileName!=download.reference.FileName||!string.Equals(s.ContentHash,download.source.ContentHash,StringComparison.OrdinalIgnoreCase)?
                s:s with{FilePath=path,IsOffline=false};
        }
    }

    private sealed class TrackFadeDialog
    {
        public StudioDialog dialog=null!;
        public TextBox input=null!;
        public TextBox output=null!;
        public MainWindow window=null!;
        public DalraTra.Core.TimelineTrack track=null!;

        public TextBox AddNumberBox(string title,double value)
        {
            // The value is shown in the current culture, so it may use a decimal comma, which
            // Apply accepts.
            dialog.Text(title);var box=new TextBox{Text=value.ToString(CultureInfo.CurrentCulture),ToolTip=title};dialog.Body.Children.Add(box);return box;
        }

        public void Apply()
        {
            // Commas become dots before an invariant-culture parse, so "1,5" and "1.5" both give
            // 1.5. Text with a thousands separator, such as "1.000,5", becomes "1.000.5" and
            // fails.
            if(double.TryParse(input.Text.Replace(',','.'),NumberStyles.Float,CultureInfo.InvariantCulture,out double inSeconds)&&
               double.TryParse(output.Text.Replace(',','.'),NumberStyles.Float,CultureInfo.InvariantCulture,out double outSeconds)&&
               double.IsFinite(inSeconds)&&double.IsFinite(outSeconds)&&inSeconds>=0&&outSeconds>=0&&inSeconds<=60&&outSeconds<=60)
            {
                // The track's height is passed back unchanged, and only the two durations change.
                window.timeline.ConfigureTrack(track,track.Height,inSeconds,outSeconds);
                dialog.DialogResult=true;
            }
            else StudioDialog.Info(dialog,"Video Studio",UiStrings.T("Dauer zwischen 0 und 60 Sekunden eingeben.","Enter a duration between 0 and 60 seconds."));
        }
    }

    private sealed class AboutLinks
    {
        public StudioDialog dialog=null!;
        public MainWindow window=null!;
        public string domain=null!;

        public void AddLink(string name,string description,string url)
        {
            var panel=new StackPanel();
            panel.Children.Add(new TextBlock{Text=name+" ↗",FontWeight=FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap});
            var detail=new TextBlock{Text=description,FontSize=12,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,3,0,0)};
            detail.SetResourceReference(TextBlock.ForegroundProperty,"StudioMuted");
            panel.Children.Add(detail);
            // The button gets an accessible name and help text because its plain label is replaced
            // by the panel.
            var button=dialog.Button(name,()=>window.OpenLink(url),UiStrings.T("Projektseite im Browser öffnen: ","Open project website in your browser: ")+url,true);
            button.Content=panel;
            AutomationProperties.SetName(button,name);AutomationProperties.SetHelpText(button,description);
        }

        public void OpenHomepage()=>window.OpenLink("https://"+domain+"/");

        public void OpenDonation()=>window.OpenLink(DonationUrl);

        public void OpenChangelog()=>window.OpenLink(window.ChangelogUrl);

        public void OpenPrivacy()=>window.OpenLink(window.PrivacyUrl);

        public void OpenDisclaimer()=>window.OpenLink(window.DisclaimerUrl);
    }

    private sealed partial class CuePanelBuilder
    {
        public DalraTra.Core.TimelineClip clip=null!;
        public MainWindow owner=null!;
        public StackPanel body=null!;
        public bool liveLayout;
        public DalraTra.Core.CueAppearance appearance=null!;
        public DalraTra.Core.EffectSettings effect=null!;

        public bool ContainsClip(DalraTra.Core.TimelineTrack t)=>t.Clips.Contains(clip);

        public void OnRecordAnimation(object a,RoutedEventArgs b)=>owner.RecordCueAnimation(clip);

        public void AddLabel(string de,string en)=>body.Children.Add(new TextBlock
        {Text=UiStrings.T(de,en),Margin=new Thickness(0,8,0,4),TextWrapping=TextWrapping.Wrap});

        /// <summary>
        /// While controls() runs, body points to the expander's panel, so controls added by the
        /// callback land inside it. Nested groups work because each call keeps its own parent, and
        /// finally restores it even if the callback throws.
        /// </summary>
        public void AddGroup(string de,string en,Action controls)
        {
            StackPanel parent=body;
            body=new StackPanel{Margin=new Thickness(8,4,8,8)};
            var group=new Expander{Header=UiStrings.T(de,en),Content=body,Margin=new Thickness(0,6,0,2)};parent.Children.Add(group);
            try{controls();}finally{body=parent;}
        }

        public void AddNumber(string de,string en,double value,double minimum,double maximum,Action<double>apply,Func<double>? readValue=null)
        {
            // CreateEdit returns the live-change action and the commit action for the number box.
            var(action,edit)=CreateEdit(apply);AddLabel(de,en);
            TextBox input=LiveNumberInput.Create(value,minimum,maximum,action,edit,readValue);
            input.ToolTip=UiStrings.T(de,en)+$" ({minimum}…{maximum})";input.Margin=new Thickness(0,0,0,3);body.Children.Add(input);
        }

        public (Action<double>continuous,Action edit)CreateEdit(Action<double>apply)
        {
            // Each control gets its own tracker, created with no before value.
            var tracker=new UndoableEdit{panel=this,apply=apply,before=null};
            return(tracker.Change,tracker.Commit);
        }

        public void AddSlider(string de,string en,double value,double minimum,double maximum,Action<double>apply,double?numberMinimum=null,double?numberMaximum=null)
        {
            var edit=CreateEdit(apply);
            // Ranges of 2 or less step by 0.01 and 0.1; larger ones step by 1 and 5. A range of
            // 0–1 gives 0.01 and 0.1, and 0–100 gives 1 and 5.
            AddLabel(de,en);var slider=new Slider{Minimum=minimum,Maximum=maximum,
                Value=Math.Clamp(value,minimum,maximum),SmallChange=maximum-minimum<=2?.01:1,LargeChange=maximum-minimum<=2?.1:5,MinHeight=28,
                IsMoveToPointEnabled=true,AutoToolTipPlacement=System.Windows.Controls.Primitives.AutoToolTipPlacement.TopLeft,AutoToolTipPrecision=1,
                ToolTip=UiStrings.T(de,en)+$" ({minimum}…{maximum})"};
            // The number box may allow a wider range than the slider and gets the unclamped value.
            // Typed values reach the sync object, which exists once both controls do.
            SliderInputSync? state=null;
            var input=LiveNumberInput.Create(value,numberMinimum??minimum,numberMaximum??maximum,v=>state!.ApplyInput(v),edit.Item2,null);
            state=new SliderInputSync(owner,slider,input,minimum,maximum,edit);
            input.ToolTip=UiStrings.T(de,en)+$" ({numberMinimum??minimum}…{numberMaximum??maximum})";
            // The caption shows the slider range and, if either number limit was given, the wider
            // number range as well.
            body.Children.Add(input);body.Children.Add(slider);body.Children.Add(new TextBlock{Text=$"{minimum:0.##} – {maximum:0.##}"+((numberMinimum.HasValue||numberMaximum.HasValue)?UiStrings.T($" · Zahl: {numberMinimum??minimum:0.##} – {numberMaximum??maximum:0.##}",$" · Number: {numberMinimum??minimum:0.##} – {numberMaximum??maximum:0.##}"):""),
                Margin=new Thickness(0,0,0,3),Foreground=Brushes.LightSlateGray,FontSize=11,TextWrapping=TextWrapping.Wrap});
            slider.ValueChanged+=state.OnSliderChanged;
            // Drag end, mouse up, key up, focus loss and unload all go to the sync object. These
            // are the points where a slider edit is committed.
            slider.AddHandler(System.Windows.Controls.Primitives.Thumb.DragCompletedEvent,new System.Windows.Controls.Primitives.DragCompletedEventHandler(state.OnDragCompleted));
            slider.PreviewMouseLeftButtonUp+=state.OnMouseUp;slider.KeyUp+=state.OnKeyUp;
            slider.LostKeyboardFocus+=state.OnLostKeyboardFocus;slider.Unloaded+=state.OnCommit;
        }
    }
}
