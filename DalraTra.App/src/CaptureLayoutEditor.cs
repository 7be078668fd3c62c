using System.IO;
using System.Windows;
using System.Windows.Controls;
using Core = DalraTra.Core;
using System.Windows.Media;
using System.Windows.Threading;
namespace DalraTra.App;

/// <summary>Selectable picture-source layout before recording.</summary>
internal sealed class CaptureLayoutEditor : StackPanel, IDisposable
{
	private readonly StudioPreview preview;
	private readonly ComboBox selection;
	private readonly StackPanel fields;
	private readonly WrapPanel presets;
	/// <summary>
	/// Keyed by input id; Publish replaces an entry with a copy carrying the latest layout, and
	/// AddTitle and RefreshTitlesAsync read from it.
	/// </summary>
	private readonly Dictionary<Guid, Core.CaptureInput> inputs = [];
	private Core.ProjectTimeline? timeline;
	/// <summary>
	/// True while SetSources replaces the model, so selection changes and Publish do nothing in
	/// between.
	/// </summary>
	private bool rebuilding;
	/// <summary>
	/// Title clips by input id; this map decides whether a clip is treated as a title.
	/// </summary>
	private readonly Dictionary<Guid, Core.TimelineClip> titleClips = [];
	/// <summary>
	/// Maps a title track's id back to its input id, because title tracks carry no CaptureInputId.
	/// </summary>
	private readonly Dictionary<Guid, Guid> titleTracks = [];
	/// <summary>
	/// The last value read per title input; it survives rebuilds for inputs that are still present.
	/// </summary>
	private readonly Dictionary<Guid, MediaTitleValue> titleValues = [];
	private readonly Func<Core.CaptureInput, CancellationToken, Task<MediaTitleValue>> titleReader;
	private readonly DispatcherTimer titleTimer = new() { Interval = TimeSpan.FromSeconds(1) };
	private readonly TextBlock titleStatus = new() { TextWrapping = TextWrapping.Wrap, MinHeight = 30, Foreground = Brushes.LightSlateGray, FontSize = 12 };
	private CancellationTokenSource titleLifetime = new();
	/// <summary>
	/// Bumped by each CancelTitleReads; readingGeneration equals it only while a read pass for the
	/// current generation is running, and is -1 otherwise.
	/// </summary>
	private int titleGeneration;
	private int readingGeneration = -1;
	private bool titleDisposed;
	internal event Action<Guid, Core.CueAppearance>? LayoutChanged;
	internal StudioPreview Preview => preview;
	internal Core.ProjectTimeline? Model => timeline;
	internal CaptureLayoutEditor(Func<Core.CaptureInput, CancellationToken, Task<MediaTitleValue>>? readTitle = null)
	{
		preview = new StudioPreview { Width = 640, Height = 360, CaptureTransport = true, ShowCaptureLabels = true };
		titleReader = readTitle ?? new MediaTitleReader().ReadAsync;
		titleTimer.Tick += async (_, _) => await RefreshTitlesAsync();
		// Preview drags on title clips are constrained like field edits; a null appearance falls
		// back to the default before constraining.
		preview.ConstrainOverlayEdit = (clip, a) => titleClips.ContainsValue(clip) ? CaptureTitleLayout.Constrain(clip, a ?? Core.AppearanceRules.Default, preview.ProjectCanvas) : a;
		selection = new ComboBox { DisplayMemberPath = "Name", Margin = new Thickness(0, 6, 0, 8) };
		fields = new StackPanel();
		presets = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
		void Button(string de, string en, Core.CueAppearance value)
		{
			var b = new Button { Content = UiStrings.T(de, en), Margin = new Thickness(0, 0, 5, 4), Padding = new Thickness(8, 6, 8, 6) };
			b.Click += (_, _) =>
			{
				var frame = preview.ProjectCanvas;
				// Preset offsets are authored for a 1920x1080 frame and scaled to the canvas. On a
				// 1080x1920 canvas, X -620 becomes -348.75 and Y 340 becomes about 604.4.
				Apply(value with { X = value.X * frame.Width / 1920.0, Y = value.Y * frame.Height / 1080.0 });
			};
			presets.Children.Add(b);
		}
		Children.Add(new TextBlock { Text = UiStrings.T("Bildquellen und Titel vor dem Start anordnen", "Arrange pictures and titles before recording"), FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 6) });
		Children.Add(new TextBlock { Text = UiStrings.T("Noch keine Aufnahme. Bildquellen erscheinen als Platzhalter, Medientitel als tatsächlicher Text. Quelle auswählen, im Bild ziehen oder an den Ecken skalieren. Position und Größe gelten auch für Live-Vorschau und spätere Clips; Originaldateien bleiben unverändert.", "No recording yet. Picture sources use placeholders; media titles show their actual text. Select a source, drag it or resize at the corners. Position and size also apply to live preview and recorded clips; original files remain unchanged."), TextWrapping = TextWrapping.Wrap });
		Children.Add(new Viewbox { Child = preview, Stretch = Stretch.Uniform, MaxHeight = 330, Margin = new Thickness(0, 8, 0, 0) });
		Children.Add(titleStatus);
		Children.Add(selection);
		Children.Add(presets);
		Button("Ganze Bildfläche", "Full canvas", new Core.CueAppearance(1, 1, 0, 0, 1, 1));
		Button("Unten links", "Bottom left", new Core.CueAppearance(1, 1, -620, 340, .32, .32, 0, 0, 0, 0, 0, null, null, null, true));
		Button("Oben rechts", "Top right", new Core.CueAppearance(1, 1, 620, -340, .32, .32, 0, 0, 0, 0, 0, null, null, null, true));
		Children.Add(fields);
		selection.SelectionChanged += (_, _) => { if (!rebuilding) RefreshSelection(); };
		preview.OverlaySelected += track =>
		{
			// Picture sources resolve through the capture-layout lookup, and titles through the
			// track that contains the clip.
			var owner = timeline?.CaptureLayoutTrack(track) ?? timeline?.Tracks.FirstOrDefault(t => t.Clips.Contains(track));
			if (owner is not null) selection.SelectedItem = owner;
		};
		preview.EditCompleted += () => { Publish(); RefreshSelection(); };
	}
	internal void SetSources(IReadOnlyList<Core.CaptureInput> sources, Core.ProjectTimeline project)
	{
		var ratio = project.AspectRatio;
		// A concrete orientation is chosen from a 1080-based frame, so an Auto project becomes
		// Portrait when taller than wide and Landscape otherwise.
		if (ratio is Core.VideoAspectRatio.Auto) { var frame = Core.VideoExport.FrameSize(project, Core.VideoAspectRatio.Auto, 1080); ratio = frame.Height > frame.Width ? Core.VideoAspectRatio.Portrait : Core.VideoAspectRatio.Landscape; }
		// Audio inputs have no picture, and the panel hides when nothing visual remains.
		var capture = sources.Where(s => !s.IsAudio).ToArray();
		Visibility = capture.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
		// The selected input id is remembered before the rebuild so the same source can be
		// reselected on the new tracks.
		var selected = SourceId(selection.SelectedItem as Core.TimelineTrack);
		rebuilding = true;
		try
		{
			// Pending title reads are cancelled first, so they cannot write into the timeline that
			// is about to be replaced.
			CancelTitleReads();
			titleClips.Clear();
			titleTracks.Clear();
			preview.CancelOverlayEdit();
			preview.ClearCaptureFrames();
			// A new timeline is built on every call; clips of the previous one are discarded, and
			// layouts are carried only through the inputs.
			inputs.Clear(); timeline = new(); timeline.SetAspectRatio(ratio); timeline.BeginCaptureSession();
			foreach (var input in capture) { inputs[input.Id] = input; if (input.IsTitle) AddTitle(input); else timeline.AddCaptureSourceTrack(input); }
			// Title values of inputs that are gone are pruned so the map cannot grow across
			// rebuilds.
			foreach (var stale in titleValues.Keys.Where(id => !inputs.ContainsKey(id)).ToArray()) titleValues.Remove(stale);
			// Width stays 640 and height follows the canvas; a 1080x1920 canvas gives about
			// 1137.8.
			preview.Attach(timeline); var frame = preview.ProjectCanvas; preview.Height = 640.0 * frame.Height / frame.Width;
			var index = 0;
			// Placeholder size comes from the screen, then the format, then 1920x1080. The running
			// index cycles through the placeholder colours.
			foreach (var track in timeline.Tracks.Where(t => t.CaptureInputId is { })) { var input = inputs[track.CaptureInputId!.Value]; preview.SetCaptureFrame(track.Id, Placeholder(input.Screen?.Width ?? input.Format?.Width ?? 1920, input.Screen?.Height ?? input.Format?.Height ?? 1080, index++), input.Kind == Core.CaptureInputKind.Window); }
			selection.ItemsSource = timeline.Tracks.Where(t => SourceId(t) is { }).ToArray();
			// Falls back to the last source track when the previously selected input no longer
			// exists.
			selection.SelectedItem = timeline.Tracks.FirstOrDefault(t => SourceId(t) == selected && selected is not null) ?? timeline.Tracks.LastOrDefault(t => SourceId(t) is { });
		}
		finally { rebuilding = false; }
		// Runs after the flag is cleared because SelectionChanged was suppressed during the
		// rebuild.
		RefreshSelection();
		// The timer runs only when titles exist; the first read starts at once instead of waiting
		// a second.
		if (titleClips.Count > 0) { titleTimer.Start(); _ = RefreshTitlesAsync(); }
	}
	private void Publish()
	{
		// Both a layout clip and an input id are needed, so a cleared or mid-rebuild selection
		// publishes nothing.
		if (!rebuilding && selection.SelectedItem is Core.TimelineTrack track && Layout(track) is { } clip && SourceId(track) is { } inputId)
		{
			inputs[inputId] = inputs[inputId] with { Layout = clip.Appearance };
			LayoutChanged?.Invoke(inputId, clip.Appearance);
		}
	}
	internal void Apply(Core.CueAppearance appearance)
	{
		if (selection.SelectedItem is Core.TimelineTrack track && Layout(track) is { } clip)
		{
			SetLayout(clip, appearance); Publish(); RefreshSelection();
		}
	}
	private void RefreshSelection()
	{
		fields.Children.Clear();
		// Old rows are cleared first, so an empty selection leaves no fields.
		if (selection.SelectedItem is not Core.TimelineTrack track || Layout(track) is not { } clip) return;
		preview.SelectOverlay(clip);
		var frame = preview.ProjectCanvas;
		Rect Bounds(Core.CueAppearance a) => OverlayCanvasBounds.Bounds(clip, a, frame);
		var isTitle = clip.Cue is not null;
		presets.Visibility = isTitle ? Visibility.Collapsed : Visibility.Visible;
		UpdateTitleStatus();
		if (isTitle)
		{
			// Title positions are the left and top edges as a percentage of the canvas. On width
			// 1920, a bounds left of 480 reads 25%; entering 50 shifts X by 960 - 480 = 480.
			Field("Position X (%)", "Position X (%)", a => Bounds(a).Left / frame.Width * 100, 0, 100, (a, v) => a with { X = a.X + v * frame.Width / 100.0 - Bounds(a).Left });
			Field("Position Y (%)", "Position Y (%)", a => Bounds(a).Top / frame.Height * 100, 0, 100, (a, v) => a with { Y = a.Y + v * frame.Height / 100.0 - Bounds(a).Top });
			Field("Textgröße (%)", "Text scale (%)", a => a.ScaleX * 100, 1, 2000, (a, v) => a with { ScaleX = v / 100.0, ScaleY = v / 100.0 });
			return;
		}
		// Picture positions are centre-relative, with 50% meaning centred. On width 1920, 75%
		// gives X = 480; the result is clamped to ±19200.
		Field("Position X (%)", "Position X (%)", a => 50 + a.X / frame.Width * 100, -950, 1050, (a, v) => a with { X = Math.Clamp((v - 50) * frame.Width / 100.0, -19200, 19200) });
		Field("Position Y (%)", "Position Y (%)", a => 50 + a.Y / frame.Height * 100, -950, 1050, (a, v) => a with { Y = Math.Clamp((v - 50) * frame.Height / 100.0, -19200, 19200) });
		Field("Größe X (%)", "Scale X (%)", a => a.ScaleX * 100, 1, 2000, (a, v) => a with { ScaleX = v / 100 }); Field("Größe Y (%)", "Scale Y (%)", a => a.ScaleY * 100, 1, 2000, (a, v) => a with { ScaleY = v / 100 }); Field("Drehung (°)", "Rotation (°)", a => a.Rotation, -3600, 3600, (a, v) => a with { Rotation = v });
		void Field(string de, string en, Func<Core.CueAppearance, double> read, double min, double max, Func<Core.CueAppearance, double, Core.CueAppearance> change)
		{
			var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) }; fields.Children.Add(row);
			row.Children.Add(new TextBlock { Text = UiStrings.T(de, en), Width = 130, VerticalAlignment = VerticalAlignment.Center });
			// Each change writes and publishes without rebuilding the rows. The last callback
			// rereads the live value from the clip.
			var box = LiveNumberInput.Create(read(clip.Appearance ?? Core.AppearanceRules.Default), min, max, value => { SetLayout(clip, change(clip.Appearance ?? Core.AppearanceRules.Default, value)); Publish(); }, () => { }, () => read(clip.Appearance ?? Core.AppearanceRules.Default));
			row.Children.Add(box);
		}
	}
	private static System.Windows.Media.Imaging.BitmapSource Placeholder(int width, int height, int index)
	{
		// Fits the source ratio into 640x360 with a 16-pixel minimum. A 1920x1080 source gives
		// 640x360, and a 1080x1920 source gives 202x360.
		var ratio = (double)Math.Max(1, width) / Math.Max(1, height);
		var deviceWidth = ratio >= 1 ? 640 : Math.Max(16, (int)(360 * ratio));
		var deviceHeight = ratio >= 1 ? Math.Max(16, (int)(640 / ratio)) : 360;
		Color[] colours = [Color.FromRgb(35, 85, 125), Color.FromRgb(91, 60, 120), Color.FromRgb(34, 105, 98), Color.FromRgb(126, 77, 39)];
		var visual = new DrawingVisual(); using (var context = visual.RenderOpen())
		{
			// Inset by 2 so the 4-pixel border stays inside the bitmap.
			context.DrawRectangle(new SolidColorBrush(colours[index % colours.Length]), new Pen(Brushes.LightGray, 4), new Rect(2, 2, deviceWidth - 4, deviceHeight - 4));
		}
		var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(deviceWidth, deviceHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32); bitmap.Render(visual); bitmap.Freeze(); return bitmap;
	}
	/// <summary>
	/// The flag is set first so a timer tick or a read pass that resumes afterwards returns at its
	/// guards.
	/// </summary>
	public void Dispose() { titleDisposed = true; CancelTitleReads(); titleLifetime.Dispose(); preview.Dispose(); }
	private Guid? SourceId(Core.TimelineTrack? track) => track?.CaptureInputId ?? (track is not null && titleTracks.TryGetValue(track.Id, out var id) ? id : null);
	/// <summary>
	/// Title inputs resolve to their own text clip; other tracks ask the timeline for their capture
	/// layout.
	/// </summary>
	private Core.TimelineClip? Layout(Core.TimelineTrack track) => SourceId(track) is { } inputId && titleClips.TryGetValue(inputId, out var title) ? title : timeline?.CaptureLayout(track);
	private void SetLayout(Core.TimelineClip clip, Core.CueAppearance a)
	{
		// Titles pass through CaptureTitleLayout.Constrain; picture sources are stored as given.
		if (titleClips.ContainsValue(clip)) timeline!.SetAppearance([clip], _ => CaptureTitleLayout.Constrain(clip, a, preview.ProjectCanvas));
		else timeline!.SetCaptureLayout(clip, a);
	}
	private void AddTitle(Core.CaptureInput input)
	{
		// Uses the last text read for this input, or the sample text when none is known yet.
		var text = titleValues.GetValueOrDefault(input.Id)?.Text ?? "";
		if (string.IsNullOrWhiteSpace(text)) text = UiStrings.T("Medientitel · Beispiel", "Media title · sample");
		// The cue spans 7 * 86,400 = 604,800 seconds, matching the asset's seven-day length.
		var cue = new Core.TextCue(0, 7 * 86_400, text, null, null, null, input.TitleStyle ?? MediaTitleDialog.DefaultStyle);
		var asset = new Core.MediaAsset(Path.Combine(Path.GetTempPath(), "title-layout-" + input.Id + ".txt"), Core.MediaKind.Text, 0, TimeSpan.FromDays(7), TextDocument: new Core.TextDocument([cue], text));
		var clip = timeline!.AddOnOwnTrack(asset);
		var track = timeline.Tracks.Single(t => t.Clips.Contains(clip));
		// The title is registered both ways so SourceId and Layout can resolve it.
		timeline.RenameTrack(track, input.Name); titleClips[input.Id] = clip; titleTracks[track.Id] = input.Id;
		// Restores the input's saved layout, or the default for a title with none.
		timeline.SetAppearance([clip], _ => input.Layout ?? Core.AppearanceRules.Default);
	}
	internal async Task RefreshTitlesAsync()
	{
		// Skips while a read pass for the current generation is running, so one-second ticks never
		// overlap.
		if (titleDisposed || rebuilding || titleClips.Count == 0 || preview.IsEditing || readingGeneration == titleGeneration) return;
		var generation = titleGeneration;
		// The finally block resets readingGeneration only if no newer pass has claimed it.
		readingGeneration = generation;
		var token = titleLifetime.Token;
		try
		{
			foreach (var id in titleClips.Keys.ToArray())
			{
				// Inputs are read one after another; after each await, a cancellation or a newer
				// generation abandons the rest.
				var value = await titleReader(inputs[id], token);
				if (token.IsCancellationRequested || generation != titleGeneration) return;
				titleValues[id] = value;
				var text = string.IsNullOrWhiteSpace(value.Text) ? UiStrings.T("Medientitel · Beispiel", "Media title · sample") : value.Text;
				var clip = titleClips[id];
				// Text is replaced only when it differs and no drag is in progress, keeping the
				// user's current edit intact.
				if (!preview.IsEditing && (clip.TextOverride ?? clip.Cue.Text) != text) timeline!.EditText(clip, text, inputs[id].TitleStyle ?? MediaTitleDialog.DefaultStyle);
				UpdateTitleStatus();
			}
		}
		catch (OperationCanceledException) { return; }
		catch (Exception exception) when (exception is not OutOfMemoryException)
		{
			// Errors from a superseded pass are dropped; otherwise the message is shown and the
			// previous text stays.
			if (generation == titleGeneration && !token.IsCancellationRequested) titleStatus.Text = UiStrings.T("Titel konnte nicht aktualisiert werden. Die letzte Vorschau bleibt sichtbar: ", "Could not refresh title. The last preview remains visible: ") + exception.Message;
		}
		finally { if (readingGeneration == generation) readingGeneration = -1; }
	}
	private void UpdateTitleStatus()
	{
		var inputId = SourceId(selection.SelectedItem as Core.TimelineTrack);
		titleStatus.Visibility = inputId is { } titleId && titleClips.ContainsKey(titleId) ? Visibility.Visible : Visibility.Collapsed;
		if (inputId is not { } id || !titleClips.ContainsKey(id)) return;
		// The status shows whether the text came from the media, from the window-title fallback,
		// or is only the placement sample.
		titleStatus.Text = titleValues.TryGetValue(id, out var value) && !string.IsNullOrWhiteSpace(value.Text) ? value.FromMedia ? UiStrings.T("Aktueller Medientitel · Text ziehen oder an den Ecken skalieren.", "Current media title · drag the text or resize at its corners.") : UiStrings.T("Fenstertitel als Ersatz · Text ziehen oder an den Ecken skalieren.", "Window title fallback · drag the text or resize at its corners.") : UiStrings.T("Noch kein Titel verfügbar · nur ein Beispiel zur Platzierung. Das Beispiel wird nicht aufgenommen.", "No title available yet · showing a placement sample only. The sample is not recorded.");
	}
	/// <summary>
	/// The timer stays stopped until SetSources restarts it, and the new token source serves only
	/// later passes.
	/// </summary>
	private void CancelTitleReads() { titleTimer.Stop(); titleGeneration++; titleLifetime.Cancel(); titleLifetime.Dispose(); titleLifetime = new(); }
}
