/*
 * Keeps whole-project snapshots for undo and redo, builds the overflow menu, routes keyboard
 * shortcuts, and saves and opens projects for the main window. CaptureProject turns the timeline,
 * media list and panel sizes into a StudioProject. BeforeTimelineChange pushes that snapshot onto
 * the undo list before each edit, and RestoreProject rebuilds media, library, timeline and layout
 * from one. While it runs, the restoring flag is set, so the rebuild does not record itself as a
 * new change. Saving captures the session with its history, asks for options and a path when none
 * is known, and writes on a background task. Most entry points return early while the window is
 * busy or a live capture is armed.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using NAudio.Wave;
using DalraTra.Core;
namespace DalraTra.App;

public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
{
	/// <summary>
	/// Redo is offered only when no live capture is armed, no operation is running and at least one
	/// redo snapshot exists.
	/// </summary>
	public bool CanRedo { get { return armedCapture == null && !IsBusy && redo.Count > 0; } }
	/// <summary>
	/// True only when the timeline has no clips and the media list has no items.
	/// </summary>
	private bool EmptyProject => timeline.ClipCount == 0 && MediaItems.Count == 0;
	/// <summary>
	/// Sources are gathered from media items first, then clip sources, then font references, and
	/// deduplicated by file path ignoring case, with the first occurrence kept. A panel narrower
	/// than its minimum, for example a library column collapsed to 0, saves the remembered docked
	/// size instead. The timeline height falls back the same way while the workspace row has no
	/// height.
	/// </summary>
	private StudioProject CaptureProject()
	{
		return timeline.Capture(projectName, [.. MediaItems.Select(m => m.Source).Concat(timeline.AllClips.Select(c => c.Source)).Concat(FontCatalog.References(timeline)).DistinctBy(s => s.FilePath, StringComparer.OrdinalIgnoreCase)]) with
		{
			View = Timeline.CaptureView() with
			{
				LibraryWidth = LibraryColumn.ActualWidth >= 200 ? LibraryColumn.ActualWidth : dockLibraryWidth,
				InspectorWidth = InspectorColumn.ActualWidth >= 220 ? InspectorColumn.ActualWidth : dockInspectorWidth,
				TimelineHeight = WorkspaceRow.ActualHeight > 0 ? TimelineRow.ActualHeight : dockTimelineHeight
			}
		};
	}

	/// <summary>
	/// The spread expressions copy both stacks into new collections, so later pushes and pops do
	/// not change the captured history.
	/// </summary>
	private StudioProject CaptureSession() => CaptureProject() with { History = new ProjectHistory([.. undo], [.. redo]) };

	private void NotifyHistory(){ Notify(nameof(CanUndo)); Notify(nameof(CanRedo)); Notify(nameof(UndoLabel)); Notify(nameof(RedoLabel)); Notify(nameof(HistoryHint)); }
	/// <summary>
	/// Records a snapshot taken before a new change. The list keeps at most 50 entries by dropping
	/// the oldest one, so a 51st push removes index 0. Any new change invalidates the redo branch,
	/// so that branch is cleared.
	/// </summary>
	private void Remember(StudioProject project)
	{
		historyFeedback = null;
		undo.Add(project);
		if(undo.Count > 50) undo.RemoveAt(0);
		redo.Clear();
		NotifyHistory();
	}

	/// <summary>
	/// Runs before each timeline change, so the pushed snapshot is the state to return to. It is
	/// skipped during RestoreProject, whose own timeline rebuild would otherwise be recorded, and
	/// while an operation is busy.
	/// </summary>
	private void BeforeTimelineChange(object? sender, EventArgs e)
	{
		if(!restoring && !IsBusy) Remember(CaptureProject());
	}

	/// <summary>
	/// The flag is cleared in finally, so an exception during the rebuild does not leave history
	/// recording switched off.
	/// </summary>
	private void RestoreProject(StudioProject project)
	{
		restoring = true;
		try
		{
			MediaItems.Clear();
			// Images, titles and generated effect and graphic sources are left out of the media list. They are still
			// seeded into the new library below, so clips that use them can resolve their sources.
			foreach(var asset in project.Sources.Where(s => s.Kind is not (MediaKind.Image or MediaKind.Title or MediaKind.Effect or MediaKind.Graphic))) MediaItems.Add(new MediaItem(asset));
			SelectedItem = MediaItems.FirstOrDefault();
			projectName = project.Name;
			// A new library replaces the old one and is seeded with every source, including those
			// left out of MediaItems.
			library = new MediaLibrary(new MediaInspector());
			library.Seed(project.Sources);
			Preview.Pause();
			timeline.Restore(project);
			Timeline.RestoreView(project.View);
			// Saved sizes are clamped to the layout limits: a library width of 150 becomes 200,
			// and an inspector width of 800 becomes 600.
			if(project.View is { } view)
			{
				LibraryColumn.Width = new GridLength(Math.Clamp(view.LibraryWidth, 200, 600));
				InspectorColumn.Width = new GridLength(Math.Clamp(view.InspectorWidth, 220, 600));
				TimelineRow.Height = new GridLength(Math.Clamp(view.TimelineHeight, 224, 600));
			}
			// Before the window has loaded, the new sizes are only stored and the workspace is not
			// applied yet.
			if(IsLoaded) ApplyWorkspace();
			Preview.Seek(Timeline.Playhead);
			importFailures.Clear();
			Notify(nameof(ProjectName));
			Notify(nameof(Counts));
			Notify(nameof(HasFailures));
		}
		finally { restoring = false; }
	}

	/// <summary>
	/// The current state goes onto redo before the newest undo snapshot is restored. Remember is
	/// not used here, so the redo list survives, and the restoring flag keeps BeforeTimelineChange
	/// from pushing.
	/// </summary>
	private void Undo()
	{
		if(armedCapture != null || IsBusy || undo.Count == 0) return;
		var current = CaptureProject();
		redo.Add(current);
		var previous = undo[^1];
		undo.RemoveAt(undo.Count - 1);
		// The restored snapshot is passed through ProjectContent.PreserveTrackHeights together
		// with the current state before it is applied.
		RestoreProject(ProjectContent.PreserveTrackHeights(previous, current));
		// The feedback compares the state before the undo with a fresh capture taken after it.
		historyFeedback = UiStrings.T("Rückgängig · ", "Undo · ") + DescribeChange(current, CaptureProject());
		NotifyHistory();
		Status = UiStrings.T("Letzte Änderung rückgängig gemacht.", "Last change undone.");
	}

	/// <summary>
	/// Mirror of Undo: the current state moves onto the undo list and the newest redo snapshot is
	/// restored.
	/// </summary>
	private void Redo()
	{
		if(armedCapture != null || IsBusy || redo.Count == 0) return;
		var current = CaptureProject();
		undo.Add(current);
		var next = redo[^1];
		redo.RemoveAt(redo.Count - 1);
		RestoreProject(ProjectContent.PreserveTrackHeights(next, current));
		historyFeedback = UiStrings.T("Wiederholt · ", "Redo · ") + DescribeChange(current, CaptureProject());
		NotifyHistory();
		Status = UiStrings.T("Änderung wiederhergestellt.", "Change redone.");
	}
	/// <summary>
	/// The menu is rebuilt on every click, so enabled and checked states reflect the busy flag, the
	/// history and the preferences at that moment.
	/// </summary>
	private void More_Click(object sender, RoutedEventArgs e)
	{
		var menu = new ContextMenu { PlacementTarget = (Button)sender, Placement = PlacementMode.Bottom };
		// Adds a localized item to the menu, wires its click to the action and returns it so
		// callers can make it checkable.
		MenuItem Item(string german, string english, Action action, string gesture = "", bool enabled = true)
		{
			var item = new MenuItem { Header = UiStrings.T(german, english), InputGestureText = gesture, IsEnabled = enabled };
			item.Click += (_, _) => action();
			menu.Items.Add(item);
			return item;
		}
		AddWindowMenu(menu);
		var brightnessHints = Item("Helligkeitslinien in Cues anzeigen", "Show brightness lines in cues", () => { if(preferences is not null) preferences = preferences with { ShowBrightnessHandles = !preferences.ShowBrightnessHandles }; UpdateHandleLayers(); SavePreferences(); }, "", true);
		brightnessHints.IsCheckable = true; brightnessHints.IsChecked = preferences!.ShowBrightnessHandles;
		AddThemeMenu(menu);
		menu.Items.Add(new Separator());
		Item("Projekt speichern", "Save project", async () => await SaveProjectAsync(), StudioShortcuts.Gesture("Save"), !IsBusy);
		Item("Projekt speichern unter …", "Save project as …", async () => await SaveProjectAsync(true), StudioShortcuts.Gesture("SaveAs"), !IsBusy);
		Item("Projekt öffnen …", "Open project …", async () => await OpenProjectAsync(), StudioShortcuts.Gesture("Open"), !IsBusy);
		// Toggling the preference saves it and then restarts autosave, so the new setting takes
		// effect right away.
		var autosave = Item("Projektzustand alle 30 Sekunden automatisch sichern", "Automatically back up project state every 30 seconds", () => { if(preferences is not null) preferences = preferences with { AutosaveEnabled = !preferences.AutosaveEnabled }; SavePreferences(); StartAutosave(); }, "", true);
		autosave.IsCheckable = true; autosave.IsChecked = preferences!.AutosaveEnabled; autosave.ToolTip = UiStrings.T("Sichert Bearbeitungsstand und Undo/Redo intern für die Wiederherstellung nach einem Absturz. Während des Exports pausiert; Änderungen seit der letzten Sicherung werden davor abgefragt.", "Save editing state and undo/redo internally for crash recovery. Paused during export; changes since the last backup are checked beforehand.");
		Item("Projekt zurücksetzen", "Reset project", ResetProject, StudioShortcuts.Gesture("Reset"), !IsBusy);
		menu.Items.Add(new Separator());
		Item("Undo", "Undo", Undo, StudioShortcuts.Gesture("Undo"), !IsBusy && undo.Count > 0);
		Item("Redo", "Redo", Redo, StudioShortcuts.Gesture("Redo"), !IsBusy && redo.Count > 0);
		menu.Items.Add(new Separator());
		var german = Item("Deutsch", "Deutsch", () => ChangeLanguage(false), "", !IsBusy);
		german.IsCheckable = true; german.IsChecked = !UiStrings.English;
		var english = Item("English", "English", () => ChangeLanguage(true), "", !IsBusy);
		english.IsCheckable = true; english.IsChecked = UiStrings.English;
		menu.Items.Add(new Separator());
		Item("Tastaturbefehle", "Keyboard shortcuts", ShowShortcuts);
		Item("Funktionen & Hilfe ↗", "Functions & help ↗", () => OpenLink("https://help.studio-vendor.example/software/videobearbeitung/"));
		Item("Studio-Einstellungen sichern / wiederherstellen …", "Back up / restore studio settings …", ShowStudioBackup, "", !IsBusy && armedCapture is null);
		Item("Temporäre Studio-Dateien …", "Temporary studio files …", () => ShowTemporaryFiles(), "", !IsBusy);
		menu.Items.Add(new Separator());
		Item("Nach Updates suchen …", "Check for updates …", async () => await CheckUpdatesAsync(manual: true), "", !IsBusy && !checkingUpdates);
		var startupUpdates = Item("Beim Start nach Updates suchen", "Check for updates at startup", () => { if(preferences is not null) preferences = preferences with { CheckUpdatesOnStartup = !preferences.CheckUpdatesOnStartup }; SavePreferences(); }, "", true);
		startupUpdates.IsCheckable = true; startupUpdates.IsChecked = preferences!.CheckUpdatesOnStartup; startupUpdates.ToolTip = UiStrings.T("Prüft neue Versionen über den VPS. Download und Installation starten erst nach deiner Auswahl.", "Check the VPS for new versions. Download and installation start only when you choose them.");
		var credits = Item("Credits …", "Credits …", ShowCredits);
		credits.ToolTip = UiStrings.T("Entwicklung, meine Projekte und freiwillige Unterstützung", "Developer, my projects and optional support");
		Item("FFmpeg und Lizenzen …", "FFmpeg and licenses …", ShowMediaToolsInformation);
		menu.Items.Add(new Separator());
		Item("Spenden ↗", "Donate ↗", () => OpenLink("https://projects.studio-vendor.example/spenden/"));
		((Button)sender).ContextMenu = menu;
		menu.IsOpen = true;
	}

	/// <summary>
	/// Shell execution hands the target to its default handler. Only Win32Exception is caught and
	/// reported; any other exception propagates.
	/// </summary>
	private void OpenLink(string url)
	{
		try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch(System.ComponentModel.Win32Exception error) { ShowProjectError(error); }
	}

	/// <summary>
	/// The timeline draws brightness handles only while the preference is on, so the cues are
	/// drawn again after it changes.
	/// </summary>
	private void UpdateHandleLayers()
	{
		Timeline.ShowBrightnessHandles = preferences.ShowBrightnessHandles;
		Timeline.RefreshLabels();
	}

	/// <summary>
	/// FFmpeg runs as separate programs from the tools folder beside the studio, under its own
	/// licence; the libraries built into the studio are listed with theirs.
	/// </summary>
	private void ShowMediaToolsInformation()
	{
		var dialog = new StudioDialog(this, UiStrings.T("FFmpeg und Lizenzen", "FFmpeg and licenses"), 620);
		dialog.Text(UiStrings.T("Import, Vorschau, Aufnahme und Export verwenden FFmpeg und FFprobe. Beide werden als eigenständige Programme aus dem Ordner „tools\\ffmpeg“ neben dem Studio gestartet und stehen unter der Lizenz ihres FFmpeg-Builds (LGPL oder GPL); Lizenztexte und Quellangaben liegen dem Build bei.",
			"Import, preview, capture and export use FFmpeg and FFprobe. Both run as separate programs from the “tools\\ffmpeg” folder beside the studio and are covered by the license of their FFmpeg build (LGPL or GPL); license texts and source information come with the build."));
		// The folder button below is disabled when this directory does not exist.
		string tools = Path.Combine(AppContext.BaseDirectory, "tools", "ffmpeg");
		// When MediaTools.Find throws FileNotFoundException, the dialog shows the missing-tools
		// message instead of the paths.
		try { dialog.Text(UiStrings.T("Gefunden: ", "Found: ") + MediaTools.Find("ffmpeg") + "\n" + MediaTools.Find("ffprobe")); }
		catch (FileNotFoundException) { dialog.Text(UiStrings.Error(MediaTools.MissingMessage)); }
		dialog.Text(UiStrings.T("Im Studio enthaltene Bibliotheken: NAudio (MIT), Vortice.Windows (MIT), Velopack (MIT).", "Libraries included in the studio: NAudio (MIT), Vortice.Windows (MIT), Velopack (MIT)."));
		var folder = dialog.Button(UiStrings.T("Werkzeugordner öffnen", "Open tools folder"), () => OpenLink(tools), null, Directory.Exists(tools));
		var legal = dialog.Button(UiStrings.T("FFmpeg-Lizenzhinweise ↗", "FFmpeg license notes ↗"), () => OpenLink("https://ffmpeg.org/legal.html"));
		var close = dialog.Button(UiStrings.T("Schließen", "Close"), dialog.Close);
		dialog.FixedActions(folder, legal, close);
		dialog.ShowDialog();
	}

	/// <summary>
	/// Applies the language and then refreshes every bound text and label that would otherwise keep
	/// the old wording. The choice is stored as "en" or "de". A write failure leaves the language
	/// changed for this session and only changes the status text.
	/// </summary>
	private void ChangeLanguage(bool english)
	{
		UiStrings.Apply(english); UpdateShortcutHints(); MediaList.Items.Refresh(); Notify(nameof(SelectedItem)); Notify(nameof(ProjectName)); Notify(nameof(Counts)); Notify(nameof(FailureSummary)); Timeline.RefreshLabels(); NotifyUpdateStatus();
		Status = UiStrings.T("Sprache auf Deutsch gesetzt.", "Language set to English.");
		try { Directory.CreateDirectory(SettingsDirectory); File.WriteAllText(Path.Combine(SettingsDirectory, "language.txt"), english ? "en" : "de"); } catch(Exception preferenceError) when (preferenceError is IOException or UnauthorizedAccessException) { Status = UiStrings.T("Sprache geändert; die Einstellung konnte nicht gespeichert werden.", "Language changed; the preference could not be saved."); }
	}

	/// <summary>
	/// Order matters. An overlay edit swallows every key, and Cancel also ends the edit. A
	/// light-region selection takes Cancel next. Keys typed into text inputs are left alone.
	/// </summary>
	private async void Studio_KeyDown(object sender, KeyEventArgs e)
	{
		if(Preview.IsEditing)
		{
			if(ShortcutInput.Matches(e, "Cancel")) Preview.CancelOverlayEdit();
			e.Handled = true;
			return;
		}
		if(Preview.IsSelectingLightRegion && ShortcutInput.Matches(e, "Cancel"))
		{
			Preview.EndLightRegionSelection();
			e.Handled = true;
			return;
		}
		if(Keyboard.FocusedElement is TextBoxBase or PasswordBox || Keyboard.FocusedElement is ComboBox { IsEditable: true }) return;
		// The first shortcut whose gesture matches wins.
		var command = StudioShortcuts.All.FirstOrDefault(s => ShortcutInput.Matches(e, s.Command))?.Command;
		if(command is null) return;
		// The key is marked handled before the repeat check, so a held key still does not reach
		// other handlers but acts only on its first press.
		e.Handled = true;
		if(e.IsRepeat) return;
		// Cancel and Play still work while busy. Play is ignored during a timeline drag.
		if(command == "Cancel") { Timeline.CancelInteraction(); return; }
		if(command == "Play") { if(!Timeline.IsInteracting) TogglePlayback(); return; }
		if(IsBusy || Timeline.IsInteracting) return;
		switch(command)
		{
			case "Save": await SaveProjectAsync(); break; case "SaveAs": await SaveProjectAsync(true); break; case "Open": await OpenProjectAsync(); break;
			case "Reset": ResetProject(); break;
			case "Undo": Undo(); break; case "Redo": Redo(); break;
			case "Copy": CopySelection(); break; case "Paste": PasteSelection(); break;
			case "CopyMetadata": CopyCueMetadata(); break; case "PasteMetadata": PasteCueMetadata(); break;
			case "LinkTracks": ToggleSelectedTrackLinks(); break;
			case "SelectAll": Timeline.SelectClips(timeline.AllClips); break;
			// With keyboard focus in the media list, Delete removes the selected media item;
			// otherwise it deletes the timeline selection.
			case "Delete": if(MediaList.IsKeyboardFocusWithin && SelectedItem is not null) RemoveMedia(SelectedItem); else Timeline.DeleteSelection(); break;
			case "Play": TogglePlayback(); break;
		}
	}

	/// <summary>
	/// Returns null when cancelled; otherwise it returns the chosen options and the trimmed name.
	/// The positional order of ProjectSaveOptions is package, video, audio, text, images, history.
	/// The default is a plain project with every other flag on.
	/// </summary>
	private (ProjectSaveOptions Options, string Name)? ChooseSaveOptions(StudioProject project)
	{
		var options = currentSaveOptions ?? new ProjectSaveOptions(false, true, true, true, true, true);
		var dialog = new StudioDialog(this, UiStrings.T("Projekt speichern", "Save project"), 600);
		var content = dialog.Body;
		dialog.Text(UiStrings.T("Projektname", "Project name"));
		var name = new TextBox { Text = ProjectName, Padding = new Thickness(10), MaxLength = 120, Margin = new Thickness(0, 0, 0, 16) };
		content.Children.Add(name);
		var normal = new RadioButton { Content = UiStrings.T("Projektinformationen speichern", "Save project information"), IsChecked = !options.Package, Margin = new Thickness(0, 8, 0, 8) };
		content.Children.Add(normal);
		dialog.Text(UiStrings.T("Kompletter Bearbeitungszustand einschließlich Undo/Redo. Mediendateien bleiben an ihrem Speicherort.", "Complete editing state including undo/redo. Media files remain at their original locations."));
		var package = new RadioButton { Content = UiStrings.T("Projekt mit ausgewählten Dateien speichern", "Save project with selected files"), IsChecked = options.Package, Margin = new Thickness(0, 8, 0, 8) };
		content.Children.Add(package);
		var choices = new WrapPanel { Margin = new Thickness(20, 0, 0, 12), IsEnabled = false };
		// Each checkbox starts disabled when its stored value is false; UpdateChoices then sets
		// the real enabled state.
		CheckBox Choice(string label, bool? value)
		{
			var item = new CheckBox { Content = label, IsChecked = value, IsEnabled = value != false };
			choices.Children.Add(item);
			return item;
		}
		var video = Choice("Video", options.Video);
		var audio = Choice("Audio", options.Audio);
		var text = Choice(UiStrings.T("Untertitel und eigene Texte", "Subtitles and custom text"), options.Text);
		var image = Choice(UiStrings.T("Bilder", "Images"), options.Images);
		content.Children.Add(choices);
		var history = new CheckBox { Content = UiStrings.T("Undo-/Redo-Verlauf mitspeichern", "Include undo/redo history"), IsChecked = !options.Package || options.History, IsEnabled = false, Margin = new Thickness(0, 4, 0, 12), ToolTip = UiStrings.T("Bei Projektinformationen immer enthalten; bei Paketen optional.", "Always included with project information; optional in packages.") };
		content.Children.Add(history);
		dialog.Text(UiStrings.T("Nicht eingebettete Quellen behalten ihre Clippositionen und Einstellungen. Fehlende Dateien können später über den Inhaltsabgleich zugeordnet werden.", "Excluded source files keep their clip positions and settings. Missing files can later be relinked by matching their contents."));
		var size = new TextBlock { Foreground = (Brush)FindResource("StudioAccent"), Margin = new Thickness(0, 0, 0, 14) };
		content.Children.Add(size);
		// Each package choice is enabled only when the package option is selected and the timeline
		// holds matching content. Text counts only when fonts are referenced.
		void UpdateChoices()
		{
			choices.IsEnabled = package.IsChecked == true;
			video.IsEnabled = package.IsChecked == true && timeline.Tracks.Any(t => t.Kind == TrackKind.Video && t.Clips.Count > 0);
			audio.IsEnabled = package.IsChecked == true && timeline.Tracks.Any(t => t.Kind == TrackKind.Audio && t.Clips.Count > 0);
			text.IsEnabled = package.IsChecked == true && FontCatalog.References(timeline).Any();
			image.IsEnabled = package.IsChecked == true && timeline.Tracks.Any(t => t.Kind == TrackKind.Video && t.Clips.Any(c => c.Source.Kind == MediaKind.Image));
			history.IsEnabled = package.IsChecked == true;
			if(normal.IsChecked == true) history.IsChecked = true;
			// Clip file paths are deduplicated ignoring case and counted only if the file exists,
			// so two clips from one file add its length once. When the package option is on, a
			// file counts if a checked category's tracks use it. Font file lengths are added when
			// text is checked.
			long embedded = timeline.AllClips.Select(c => c.Source.FilePath).Distinct(StringComparer.OrdinalIgnoreCase).Where(path => File.Exists(path) && (package.IsChecked != true || (video.IsChecked == true && timeline.Tracks.Any(t => t.Kind == TrackKind.Video && t.Clips.Any(c => c.Source.FilePath.Equals(path, StringComparison.OrdinalIgnoreCase)))) || (audio.IsChecked == true && timeline.Tracks.Any(t => t.Kind == TrackKind.Audio && t.Clips.Any(c => c.Source.FilePath.Equals(path, StringComparison.OrdinalIgnoreCase)))) || (image.IsChecked == true && timeline.Tracks.Any(t => t.Kind == TrackKind.Video && t.Clips.Any(c => c.Source.FilePath.Equals(path, StringComparison.OrdinalIgnoreCase)))))).Sum(path => new FileInfo(path).Length) + (package.IsChecked == true && text.IsChecked == true ? FontCatalog.References(timeline).Where(font => File.Exists(font.FilePath)).Sum(font => new FileInfo(font.FilePath).Length) : 0);
			size.Text = UiStrings.T($"Geschätzter Umfang: {FormatSize(embedded)}.", $"Estimated size: {FormatSize(embedded)}.");
		}
		RoutedEventHandler select = (_, _) => UpdateChoices();
		// Attached to every Unchecked event. If all four content boxes end up unchecked, video,
		// audio and images are checked again, and text too when fonts are referenced, so a package
		// never ends with nothing to embed.
		RoutedEventHandler selected = (_, _) => { if(video.IsChecked == false && audio.IsChecked == false && text.IsChecked == false && image.IsChecked == false) { video.IsChecked = audio.IsChecked = image.IsChecked = true; text.IsChecked = FontCatalog.References(timeline).Any(); } UpdateChoices(); };
		foreach(var button in new ToggleButton[] { normal, package, video, audio, text, image, history }) { button.Checked += select; button.Unchecked += selected; }
		UpdateChoices();
		dialog.Button(UiStrings.T("Speicherort wählen …", "Choose save location …"), () => dialog.DialogResult = true);
		dialog.Button(UiStrings.T("Abbrechen", "Cancel"), () => dialog.DialogResult = false);
		if(dialog.ShowDialog() != true) return null;
		// A plain save keeps the other stored flags but forces Package off and History on.
		var selectedOptions = normal.IsChecked == true
			? options with { Package = false, History = true }
			: new ProjectSaveOptions(true, video.IsChecked == true, audio.IsChecked == true, text.IsChecked == true, image.IsChecked == true, history.IsChecked == true);
		return (selectedOptions, name.Text.Trim());
	}

	/// <summary>
	/// Uses binary units, with thresholds at 1 MiB and 1 GiB: 1,572,864 bytes gives "1.5 MiB", and
	/// anything below 1 MiB, including 0, is shown in KiB.
	/// </summary>
	private static string FormatSize(long bytes) => bytes < 1073741824 ? bytes < 1048576 ? $"{bytes / 1024.0:0.##} KiB" : $"{bytes / 1048576.0:0.##} MiB" : $"{bytes / 1073741824.0:0.##} GiB";

	/// <summary>
	/// Returns true only after the project was written. It returns false when busy, during an armed
	/// capture, when the dialogs are cancelled, or when a handled error occurs.
	/// </summary>
	private async Task<bool> SaveProjectAsync(bool saveAs = false)
	{
		if(IsBusy) return false;
		if(armedCapture != null) { Status = UiStrings.T("Die Live-Capture-Session vor dem Speichern beenden.", "End the live capture session before saving."); return false; }
		// Pushes any pending text from the name box into its binding before the name is captured.
		ProjectNameInput.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
		Preview.Pause();
		// Called before the session is captured, so the saved snapshot comes after this call.
		StoreHistory(Timeline.Selection);
		var project = CaptureSession();
		string? path = currentProjectPath;
		var name = project.Name;
		var options = currentSaveOptions ?? new ProjectSaveOptions(false, true, true, true, true, true);
		// Options and a path are asked for on Save As, or when the project has never been saved.
		if(saveAs || path == null)
		{
			var selected = ChooseSaveOptions(project);
			if(selected is null) return false;
			(options, name) = selected.Value;
			// Invalid file-name characters become '-', so a name such as "A/B" is suggested as
			// "A-B".
			var suggestedName = string.Concat(name.Select(character => Path.GetInvalidFileNameChars().Contains(character) ? '-' : character));
			// The dialog starts in the current project's folder when it exists, otherwise in the
			// last save folder. Packages and plain projects get different extensions.
			var dialog = new SaveFileDialog { Title = UiStrings.T("Projekt speichern unter", "Save project as"), AddExtension = true, OverwritePrompt = true, InitialDirectory = ExistingFolder(path == null ? null : Path.GetDirectoryName(path)) ?? ExistingFolder(preferences!.SaveFolder), FileName = suggestedName, DefaultExt = options.Package ? ".palkasvideo" : ".palkasvideo.json", Filter = options.Package ? "Video Studio package|*.palkasvideo" : "Video Studio project|*.palkasvideo.json" };
			if(dialog.ShowDialog(this) != true) return false;
			path = dialog.FileName;
		}
		// The busy state is cleared in finally, so even an unhandled exception re-enables the
		// window.
		SetProjectBusy(true);
		using var progress = new ProjectOperationProgress(this, true);
		try
		{
			Status = UiStrings.T("Projekt wird gespeichert …", "Saving project …");
			// Plain files and packages are both written by ProjectStorage, which reports each phase
			// to the progress dialog. The saved copy carries the name entered in the save dialog.
			await Task.Run(() => ProjectStorage.SaveAsync(path, project with { Name = name }, options, default, progress.Progress));
			// Only after a successful write are the path, options and name kept. The signature
			// comes from a fresh capture without history.
			currentProjectPath = path; currentSaveOptions = options; projectName = name; savedSignature = ProjectContent.Signature(CaptureProject()); Notify(nameof(ProjectName));
			preferences = preferences! with { SaveFolder = Path.GetDirectoryName(path) };
			SavePreferences();
			Status = UiStrings.T("Projekt gespeichert: ", "Project saved: ") + path;
			return true;
		}
		catch(Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
		{
			ShowProjectError(error);
			return false;
		}
		finally { SetProjectBusy(false); }
	}

	/// <summary>
	/// Answer 1, do not save, continues. Answer 0 continues only if the save succeeds. Cancel or
	/// closing the dialog stops. Because &amp;&amp; binds tighter than ||, the save runs only for
	/// answer 0.
	/// </summary>
	private async Task<bool> ConfirmUnsavedAsync()
	{
		if(!HasUnsavedContent) return true;
		var answer = StudioDialog.Choose(this, UiStrings.T("Ungespeichertes Projekt", "Unsaved project"), UiStrings.T("Das Projekt enthält ungespeicherte Änderungen. Jetzt speichern?", "This project has unsaved changes. Save now?"), UiStrings.T("Speichern", "Save"), UiStrings.T("Nicht speichern", "Do not save"), UiStrings.T("Abbrechen", "Cancel"));
		return answer == 1 || answer == 0 && await SaveProjectAsync();
	}

	private async Task OpenProjectAsync()
	{
		// Returns without opening anything while busy or capturing, or when the unsaved-changes
		// prompt is cancelled or its save fails.
		if(armedCapture != null || IsBusy || !await ConfirmUnsavedAsync()) return;
		var dialog = new OpenFileDialog { Title = UiStrings.T("Projekt öffnen", "Open project"), Filter = "Video Studio projects|*.palkasvideo;*.palkasvideo.json", InitialDirectory = ExistingFolder(preferences!.OpenFolder), CheckFileExists = true };
		if(dialog.ShowDialog(this) != true) return;
		await LoadProjectPathAsync(dialog.FileName, false, false);
	}
}
