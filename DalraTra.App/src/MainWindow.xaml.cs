/*
 * Builds and drives part of the editor window: the asset browser tabs, the cue animation tools,
 * sound-sample cleanup, local font registration, media search and the entry point for AI
 * upscaling. InitializeAssetBrowser moves the existing media panel into a tabbed host and wires
 * the timeline, media list, sound player and window-close events to the other methods here. The
 * animation methods all hand motions to AnimationEditor and write results back through
 * timeline.SetAppearance or AddAssetAt. SaveAnimationPreset and ReadPersonalLibrary share the
 * personal library, and the sound-preview fields are reset together by StopSoundPreview.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Threading;
using DalraTra.Core;

namespace DalraTra.App;

public partial class MainWindow
{
    internal const string AssetDragFormat = "DalraTra.Asset";
    /// <summary>
    /// Temporary file of the sample currently auditioned; StopSoundPreview deletes it and clears
    /// this field.
    /// </summary>
    string? soundPreviewPath;
    /// <summary>
    /// StopSoundPreview increments this on every stop.
    /// </summary>
    int soundRequest;
    /// <summary>
    /// Sample button showing the playing state; StopSoundPreview resets its glyph to ▶.
    /// </summary>
    Button? playingSampleButton;
    CaptureConfiguration? armedCapture;
    CaptureClock? captureClock;
    Task? captureStopTask;
    bool capturePreparing, captureFinishing, capturePublishing, endingCapture;
    int capturePreviousHeight;
    IDisposable? monitorNumbers;
    bool updatingCapturePreview, checkingCaptureHealth, configuringCapture;
    CaptureHotkeys? captureHotkeys;
    TextBlock? captureHotkeyNotice;
    StudioDialog? capturePanel;StackPanel? captureSourceRows;Button? captureEndButton;bool choosingCaptureSource;string captureRootFolder=@"D:\Aufzeichnung";
    const string DonationUrl="https://www.paypal.com/donate/?hosted_button_id=YOUR_BUTTON_ID";
    CaptureStorageBuffer? activeCaptureStorage;
    bool transferringCapturePaths;
    bool previewMuted;string? historyFeedback;
    bool refreshingInspector, choosingColour;
    CueMetadata? metadataClipboard;ClipGroup? clipboardGroup;TrackGroup? clipboardTracks;
    Window? shortcutWindow;
    bool projectBusy, restoring, allowClose;
    string savedSignature;
    string? currentProjectPath;
    ProjectSaveOptions currentSaveOptions = ProjectSaveOptions.Default;
    FileStream? recoveryLease;string? loadedRecoveryPath;
    bool recoveryReady;Task? recoveryMirror,completedCaptureBackup;string? recoveryWarning;
    bool checkingRollback;
    bool measuringStorage;
    StorageVolume? storageVolume=null;
    bool checkingUpdates;
    Velopack.UpdateManager? updateManager;
    Velopack.UpdateInfo? availableUpdate;
    UpdateCheckState updateCheckState;
    const string LegalVersion="legal-2026-10-04";

/// <summary>
/// Win32 monitor enumeration; the callback is invoked once per display monitor.
/// </summary>
[System.Runtime.InteropServices.DllImport("user32.dll")]
static extern bool EnumDisplayMonitors(IntPtr dc,IntPtr clip,MonitorCallback callback,IntPtr data);bool changingWorkspace,closingWorkspace;
    MediaLibrary library;MediaItem? selectedItem;

    /// <summary>
    /// async void event handler, so every exception is caught here and shown in a dialog rather
    /// than escaping the handler.
    /// </summary>
    private async void AiUpscale_Click(object sender,RoutedEventArgs e)
    {
        if(IsBusy)return;
        try
        {
            var dialog=new Microsoft.Win32.OpenFileDialog{Title=UiStrings.T("Bild oder Video für KI-Upscaling auswählen","Choose image or video for AI upscaling"),Filter="Video / Image|*.mp4;*.mov;*.mkv;*.webm;*.avi;*.m4v;*.mpg;*.mpeg;*.wmv;*.mxf;*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.tif;*.tiff",CheckFileExists=true};
            if(dialog.ShowDialog(this)!=true)return;
            // The chosen file is inspected before the dialog opens, so unreadable media reaches
            // the catch block instead of the upscale dialog.
            var asset=await new MediaInspector().InspectAsync(dialog.FileName);ShowAiUpscale(asset);
        }
        catch(Exception error){StudioDialog.Info(this,UiStrings.T("KI-Upscaling","AI upscaling"),error.Message);}
    }

    /// <summary>
    /// The dialog is modal; the status changes only when it returns a result path, so a cancel
    /// leaves the status untouched.
    /// </summary>
    void ShowAiUpscale(MediaAsset source)
    {
        if(IsBusy)return;Preview.Pause();
        var panel=new AiUpscaleDialog(this,source);panel.Window.ShowDialog();
        if(panel.ResultPath is not null)Status=UiStrings.T("KI-Ausgabe gespeichert: ","AI output saved: ")+panel.ResultPath;
    }

    void TimelineHelp_Click(object sender,RoutedEventArgs e)
    {
        StudioHelp.Open(this,"timeline");
    }

    /// <summary>
    /// On the listed read or format errors this reports the problem in the status bar and returns
    /// an empty array, so callers still show the built-in presets; other exceptions propagate.
    /// </summary>
    StudioPreset[] ReadPersonalLibrary()
    {
        try { return personalLibrary.Read(); }
        catch(Exception error) when(error is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidDataException){
            Status=UiStrings.T("Eigene Bibliothek konnte nicht gelesen werden: ","Could not read personal library: ")+error.Message;
            return [];
        }
    }

    /// <summary>
    /// A new Guid is created on every call, so saving the same motion twice stores two entries;
    /// every other preset slot except the motion is left empty.
    /// </summary>
    void SaveAnimationPreset(MotionAnimation motion)
    {
        try { personalLibrary.Put(new(Guid.NewGuid(),motion.Name,PresetKind.Animation,DateTimeOffset.Now,[],null,null,null,null,motion)); }
        catch(Exception error) when(error is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { ShowProjectError(error); }
    }

    void ShowAnimationAssets()
    {
        // Custom animation presets are assumed to carry a motion, and all of them share one fixed
        // category label.
        var custom=ReadPersonalLibrary().Where(p=>p.Kind==PresetKind.Animation).Select(p=>new AnimationAsset(p.Motion!,"Eigene / Custom"));
        var animations=MotionPresets.All.Concat(custom);
        // Only graphic kinds from Checkmark onward, excluding KineticText, are offered. Handwrite gets a
        // static animation because it has no path to draw, and all others use Draw.
        var graphics=Enum.GetValues<GraphicKind>().Where(g=>g>=GraphicKind.Checkmark&&g!=GraphicKind.KineticText).Select(g=>((object)new GraphicAsset(g,g==GraphicKind.Handwrite?GraphicAnimation.None:GraphicAnimation.Draw),GraphicLabel(g),UiStrings.T("Zeichenanimationen","Drawing animations"),g+" draw"));
        // Each entry is (asset object, display name, category, search text).
        ShowLocalAssets(animations.Select(p=>((object)p,p.Motion.Name,p.Category,p.Motion.Name+" animation")).Concat(graphics).ToArray());
    }

    void BuildAnimationProperties(StackPanel body,TimelineClip clip)
    {
        var motion=clip.Appearance.Effect.Motion;body.Children.Add(new TextBlock{Text=motion.Name,FontWeight=FontWeights.SemiBold,Margin=new(0,8,0,8)});
        // Example: 4 frames, 2.5 s, speed 1.25, Loop gives "4 keyframes · 2.5 s · 1.25× · Loop".
        body.Children.Add(new TextBlock{Text=UiStrings.T($"{motion.Frames.Length} Bewegungspunkte · {motion.Duration:0.###} s · {motion.Speed:0.##}× · {motion.Repeat}",$"{motion.Frames.Length} keyframes · {motion.Duration:0.###} s · {motion.Speed:0.##}× · {motion.Repeat}"),TextWrapping=TextWrapping.Wrap});
        var edit=new Button{Content=UiStrings.T("Animation bearbeiten / Bewegung aufnehmen …","Edit animation / record motion …"),Margin=new(0,8,0,8)};edit.Click+=(_,_)=>EditAnimation(clip);body.Children.Add(edit);
        var persistent=new CheckBox{Content=UiStrings.T("Endzustand nach dem Cue beibehalten","Keep state after cue ends"),IsChecked=clip.Appearance.Effect.KeepActive,Margin=new(0,6,0,8)};
        // The nested with-expressions replace only KeepActive, keeping the clip's other appearance
        // and effect values.
        persistent.Click+=(_,_)=>timeline.SetAppearance([clip],c=>c.Appearance with{Effect=c.Appearance.Effect with{KeepActive=persistent.IsChecked==true}});body.Children.Add(persistent);
        body.Children.Add(new TextBlock{Text=UiStrings.T("Animation und Effekte liegen auf getrennten Leisten und wirken auf die zugehörige Spur. Trimmen schneidet die Bewegung; Tempo und Wiederholung ändern sich im Animationseditor.","Animation and effects use separate lanes on the parent track. Trimming cuts the motion; speed and repetition are edited in the animation editor."),TextWrapping=TextWrapping.Wrap});
        var save=new Button{Content=UiStrings.T("In eigene Animationen übernehmen","Save to custom animations"),Margin=new(0,8,0,8)};
        // The motion is read when the button is clicked, from the clip object captured when this
        // panel was built.
        save.Click+=(_,_)=>SaveAnimationPreset(clip.Appearance.Effect.Motion);body.Children.Add(save);
    }

    void EditAnimation(TimelineClip clip)
    {
        // Returns silently when the clip is locked by a capture or has no motion.
        if(timeline.IsCaptureLocked(clip) || clip.Appearance?.Effect?.Motion is not {} current)return;
        // The bound track is the one whose Id matches the ParentId of the clip's row.
        Preview.Pause();var bound=timeline.Tracks.FirstOrDefault(t=>t.Id==timeline.Tracks[timeline.RowOf(clip)].ParentId);
        // Start is inclusive and end exclusive, so a clip ending exactly at the playhead is not
        // chosen; with no match, the editor gets no sample.
        var first=bound?.Clips.FirstOrDefault(c=>c.Start<=Timeline.Playhead && c.End>Timeline.Playhead);
        var edited=AnimationEditor.Show(this,current,SaveAnimationPreset,first is null?null:Preview.AnimationSample(first));
        if(edited is null)return;
        // The inspector is refreshed so it shows the edited frame count, duration and speed.
        timeline.SetAppearance([clip],c=>c.Appearance with{Effect=c.Appearance.Effect with{Motion=edited}});RefreshCueInspector();
    }

    void RecordCueAnimation(TimelineClip clip)
    {
        // Recording begins from a fixed two-keyframe looping motion with smooth easing.
        Preview.Pause();var start=new MotionAnimation(UiStrings.T("Eigene Bewegung","Custom motion"),[new(0,0,0,1,1,0,1,1,0,1),new(1,0,0,1,1,0,1,1,0,1)],1,MotionRepeat.Loop,false,EffectEasing.Smooth);
        var edited=AnimationEditor.Show(this,start,SaveAnimationPreset,Preview.AnimationSample(clip));
        // A cancelled editor adds nothing; otherwise the new animation is placed at the clip's
        // start on the clip's row.
        if(edited is not null)AddAssetAt(new AnimationAsset(edited,"Eigene / Custom"),clip.Start,timeline.RowOf(clip));
    }

    void StopSoundPreview()
    {
        // The player is closed before its file is deleted.
        soundRequest++;soundPreview.Close();assetCatalog.DeletePreview(soundPreviewPath);soundPreviewPath=null;
        // The if guards only the glyph reset; the field is cleared in every case.
        if(playingSampleButton is not null)playingSampleButton.Content="▶";playingSampleButton=null;
    }

    void InitializeAssetBrowser()
    {
        // The original content is detached first because a WPF element can have only one parent.
        var original=MediaPanel.Child;MediaPanel.Child=null;var host=new DockPanel();
        var tabs=new WrapPanel{Margin=new(4)};
        DockPanel.SetDock(tabs,Dock.Top);host.Children.Add(tabs);host.Children.Add(assetPage);
        MediaPanel.Child=host;assetPage.Content=original;
        var handlers=new AssetBrowserHandlers{window=this};
        // Switching to another page stops a sample that is still playing.
        void AddTab(string german,string english,Action show)
        {
            var button=new Button{Content=UiStrings.T(german,english)};
            // Every tab click goes through OpenClicked, which receives both the page action and
            // the shared handlers.
            button.Click+=new SoundPreviewHandlers{open=show,preview=handlers}.OpenClicked;tabs.Children.Add(button);
        }
        // The Media tab puts the original panel content back.
        AddTab("Medien","Media",()=>assetPage.Content=original);
        AddTab("Effekte","Effects",ShowEffectAssets);
        AddTab("Animationen","Animations",ShowAnimationAssets);
        AddTab("Grafiken","Graphics",ShowGraphicAssets);
        AddTab("Sounds","Sounds",async()=>await ShowCatalog(CatalogKind.Sounds,"Sounds"));
        AddTab("Fonts","Fonts",async()=>await ShowCatalog(CatalogKind.Fonts,"Fonts"));
        AddTab("Vorlagen","Templates",async()=>await ShowCatalog(CatalogKind.Templates,UiStrings.T("Vorlagen","Templates")));
        AddTab("Extras","Extras",async()=>await ShowCatalog(CatalogKind.Presets,"Extras"));
        AddTab("Historie","History",ShowPersonalHistory);
        Timeline.ViewChanged+=UpdatePersonalHistorySelection;
        // Leftover preview files are removed once, before any new preview can start.
        assetCatalog.RemoveStalePreviews();RegisterLocalFonts();
        // Stores the press position that MediaMouseMove reads.
        MediaList.PreviewMouseLeftButtonDown+=(_,e)=>handlers.mediaDown=e.GetPosition(MediaList);
        MediaList.PreviewMouseMove+=handlers.MediaMouseMove;
        Timeline.AssetDropped += AddAssetAt;
        Timeline.CueDoubleClicked += ShowCueProperties;
        // Runs synchronously on the UI thread: it blocks on capture storage disposal, retired
        // transfers and recovery tasks. The recovery mirror is awaited only when it is a different
        // task from the completed capture backup, and update work is cancelled last.
        Closed += (_, _) => { soundPreview.Close(); assetCatalog.DeletePreview(soundPreviewPath); activeCaptureStorage?.DisposeAsync().AsTask().GetAwaiter().GetResult(); foreach(var retired in captureTransfers)retired.DisposeAsync().AsTask().GetAwaiter().GetResult(); captureTransfers.Clear(); if(!ReferenceEquals(recoveryMirror,completedCaptureBackup))recoveryMirror?.GetAwaiter().GetResult(); completedCaptureBackup?.GetAwaiter().GetResult(); updateLifetime.Cancel(); };
        // Both a natural end and a playback failure release the sample and its file.
        soundPreview.MediaEnded += (_, _) => StopSoundPreview();
        soundPreview.MediaFailed += (_, _) => { Status=UiStrings.T("Sounddatei konnte nicht vorgehört werden.","Could not audition the sound file."); StopSoundPreview(); };
    }

    void RegisterLocalFonts()
    {
        // Only .ttf and .otf files are taken, with the extension compared case-insensitively.
        var fonts=Path.Combine(SettingsDirectory,"Fonts");
        if(Directory.Exists(fonts))foreach(var path in Directory.EnumerateFiles(fonts).Where(p=>Path.GetExtension(p).ToLowerInvariant() is ".ttf" or ".otf"))try
        {
            // Takes the first font family in the file and names it by its first localized family
            // name, falling back to Source.
            var family=System.Windows.Media.Fonts.GetFontFamilies(new Uri(path)).FirstOrDefault();
            if(family is not null)FontCatalog.EnsureChoice(new(family.FamilyNames.Values.FirstOrDefault()??family.Source,48,"#FFFFFF","#B0000000",false,false,false,50,90,"center","auto","center",94,path,false,"#000000",0,0,null,null,null));
        }
        catch(Exception error) when(error is IOException or ArgumentException or NotSupportedException){}
        // Installed catalog fonts register their first path, so each item needs at least one path.
        foreach(var item in assetCatalog.Installed(CatalogKind.Fonts)){var path=item.Paths[0];FontCatalog.EnsureChoice(new(item.Asset.Family,48,"#FFFFFF","#B0000000",false,false,false,50,90,"center","auto","center",94,path,false,"#000000",0,0,null,null,null));}
    }

    /// <summary>
    /// Animation is left out because animations have their own tab.
    /// </summary>
    void ShowEffectAssets() { ShowLocalAssets(Enum.GetValues<EffectKind>().Where(e => e != EffectKind.Animation).Select(e => ((object)e, EffectLabel(e), EffectCategory(e), e.ToString())).ToArray()); }

    void MediaSearch_Changed(object sender,TextChangedEventArgs e)
    {
        // Guards against the event firing during XAML loading, before MediaList exists.
        if(MediaList is null)return;
        var view=CollectionViewSource.GetDefaultView(MediaItems);
        // The filter matches the search text against the name plus file path and against the
        // source kind.
        view.Filter=item=>item is MediaItem media&&ShortcutHelp.Matches(MediaSearch.Text,"",media.Name+" "+media.FilePath,media.Source.Kind.ToString());
        view.Refresh();
    }

    /// <summary>
    /// Any value without its own arm, None included, is labelled Static.
    /// </summary>
    static string GraphicAnimationName(GraphicAnimation animation)=>animation switch
    {
        GraphicAnimation.Draw=>UiStrings.T("Pfad zeichnen","Draw path"),
        GraphicAnimation.Reveal=>UiStrings.T("Von links einblenden","Reveal from left"),
        GraphicAnimation.Pop=>UiStrings.T("Aufpoppen","Pop in"),
        GraphicAnimation.Pulse=>UiStrings.T("Pulsieren","Pulse"),
        _=>UiStrings.T("Statisch","Static")
    };
}
