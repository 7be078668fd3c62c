/*
 * Handles pointer editing of overlays in the preview, loads HDR still images in the background,
 * fills and reuses the paused-frame cache, and frees frame memory for export. A left press picks
 * one edit mode and stores the clip, its appearance before the edit, the frame size and the start
 * point. Moves rebuild the appearance from those stored values, and release or lost capture ends
 * the edit. Paused-frame requests run one at a time under frameGate, which export release and the
 * memory timer also take. ReleaseFrameCacheForExportAsync sets frameMemorySuspended, which blocks
 * new frame loads until ResumeAfterExport.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DalraTra.Core;

namespace DalraTra.App;

public sealed partial class StudioPreview : FrameworkElement, IDisposable
{
	/// <summary>
	/// Edit modes are tried in order: local light region, blur region, effect anchor, then a handle
	/// or the body of a manipulable overlay. editHandle tells OnMouseMove which mode is active: 7
	/// is a light region, 6 a blur region, 5 an anchor, 4 rotation, any other non-negative value a
	/// resize handle, and -1 a move.
	/// </summary>
	protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
	{
		base.OnMouseLeftButtonDown(e);
		if (timeline is null) return;
		var frame = FrameSize();
		var point = ToFrame(e.GetPosition(this), frame);
		int handle = -1;
		// A clip in light region selection returns here even when no drag starts, so a press
		// outside its source area neither selects another overlay nor starts a move.
		var lightClip = EditableActive().FirstOrDefault(c => c.Id == editSelection && CanEditLight(c));
		if (lightClip is not null)
		{
			if (BeginLightRegionDrag(lightClip, frame, point))
			{
				CaptureMouse();
				e.Handled = true;
			}
			return;
		}
		var blurClip = EditableActive().FirstOrDefault(c => c.Id == editSelection && CanEditBlur(c));
		// The press must lie inside the frame rectangle; outside it, the search goes on to anchors
		// and overlay hits.
		if (blurClip is not null && new Rect(frame).Contains(point))
		{
			Pause();
			Focus();
			editingClip = blurClip;
			originalAppearance = blurClip.Appearance;
			editFrame = frame;
			editStart = point;
			editHandle = 6;
			EditStarted?.Invoke();
			CaptureMouse();
			e.Handled = true;
			return;
		}
		var anchorClip = EditableActive().FirstOrDefault(c => c.Id == editSelection && CanEditAnchor(c));
		if (anchorClip is not null && new Rect(frame).Contains(point))
		{
			Focus();
			editingClip = anchorClip;
			originalAppearance = anchorClip.Appearance;
			editFrame = frame;
			editStart = point;
			editHandle = 5;
			EditStarted?.Invoke();
			CaptureMouse();
			// The anchor jumps to the press point at once, not only on the first move.
			MoveEffectAnchor(anchorClip, point);
			e.Handled = true;
			return;
		}
		var selected = EditableActive().FirstOrDefault(c => c.Id == editSelection && CanManipulate(c));
		// Distances in frame units are multiplied by FrameScale, so the tolerance of 12 is
		// measured at display scale. The first matching index wins, and -1 means no handle was
		// hit.
		if (selected is not null) handle = Array.FindIndex(HandlePoints(selected, frame), item => (item - point).Length * FrameScale(frame) <= 12);
		// A handle hit keeps the selected clip even when another overlay lies on top at that
		// point; otherwise HitOverlay decides.
		var clip = handle >= 0 ? selected : HitOverlay(point, frame);
		if (clip is null)
		{
			SelectOverlay(null);
			return;
		}
		SelectOverlay(clip);
		OverlaySelected?.Invoke(clip);
		Focus();
		// A double click asks for the edit dialog instead of starting a drag, and the selection
		// from the press stays.
		if (e.ClickCount == 2)
		{
			OverlayEditRequested?.Invoke(clip);
			e.Handled = true;
			return;
		}
		editingClip = clip;
		originalAppearance = clip.Appearance;
		editStart = point;
		editBounds = OverlayBounds(clip, frame);
		editFrame = frame;
		editHandle = handle;
		EditStarted?.Invoke();
		CaptureMouse();
		e.Handled = true;
	}

	protected override void OnMouseMove(MouseEventArgs e)
	{
		base.OnMouseMove(e);
		var clip = editingClip;
		if (clip is null) return;
		// The pointer is mapped with editFrame from the press, so resizing the control during a
		// drag doesn't change the mapping.
		var point = ToFrame(e.GetPosition(this), editFrame);
		// Every mode builds on the appearance at press time, not on the last move, so each move
		// replaces the previous result instead of adding to it.
		var start = originalAppearance ?? AppearanceRules.Default;
		if (editHandle == 7)
		{
			UpdateLightRegionDrag(point);
			e.Handled = true;
			return;
		}
		if (editHandle == 6)
		{
			// The region is stored as fractions of the frame. A drag from (100,50) to (300,150) in
			// a 400×200 frame gives corners (0.25,0.25) and (0.75,0.75). When FromDrag returns
			// null, the last applied region stays.
			var region = EffectRegion.FromDrag(editStart.X / editFrame.Width, editStart.Y / editFrame.Height,
				point.X / editFrame.Width, point.Y / editFrame.Height);
			if (region is not null) ApplyOverlayAppearance(clip, start with { Effect = start.Effect with { Region = region } });
			e.Handled = true;
			return;
		}
		if (editHandle == 5)
		{
			MoveEffectAnchor(clip, point);
			e.Handled = true;
			return;
		}
		bool keepAspect = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
		// For a resize, the pointer is shifted by the offset between the grabbed corner's
		// transformed position and the press point, so the handle doesn't jump onto the pointer.
		// For a move, X and Y shift by the pointer delta and are clamped to ±19200; X 10 dragged
		// 30 units right becomes 40. Shift is passed to both Resize and Rotate.
		var next = editHandle switch
		{
			>= 0 and not 4 => PreviewTransform.Resize(start, editFrame, editBounds, editHandle,
				point + (PreviewTransform.MatrixFor(start, editFrame).Transform(PreviewTransform.Corners(editBounds)[editHandle]) - editStart), keepAspect),
			4 => PreviewTransform.Rotate(start, editFrame, editBounds, editStart, point, keepAspect),
			_ => start with { X = Math.Clamp(start.X + point.X - editStart.X, -19200, 19200), Y = Math.Clamp(start.Y + point.Y - editStart.Y, -19200, 19200) }
		};
		ApplyOverlayAppearance(clip, next);
		e.Handled = true;
	}

	/// <summary>
	/// The anchor is stored as fractions of editFrame clamped to 0..1, so pointer X 500 in a 400
	/// wide frame gives CenterX 1. The value is written through timeline.SetAppearance and rebuilt
	/// from originalAppearance each time.
	/// </summary>
	private void MoveEffectAnchor(TimelineClip clip, Point pointer)
	{
		var start = originalAppearance;
		timeline!.SetAppearance([clip], _ => start with {
			Effect = start.Effect with {
				CenterX = Math.Clamp(pointer.X / editFrame.Width, 0, 1),
				CenterY = Math.Clamp(pointer.Y / editFrame.Height, 0, 1)
			}
		});
	}

	protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
	{
		base.OnMouseLeftButtonUp(e);
		if (!IsEditing) return;
		FinishOverlayEdit(cancel: false);
		e.Handled = true;
	}

	/// <summary>
	/// If capture is lost without a button release, the original appearance is restored; the
	/// button-up path keeps the edit.
	/// </summary>
	protected override void OnLostMouseCapture(MouseEventArgs e)
	{
		base.OnLostMouseCapture(e);
		if (IsEditing) FinishOverlayEdit(cancel: true);
	}

	public void CancelOverlayEdit() => FinishOverlayEdit(cancel: true);

	/// <summary>
	/// editingClip is cleared before ReleaseMouseCapture, which raises LostMouseCapture. A nested
	/// call then finds no clip and returns, instead of applying originalAppearance over a committed
	/// edit.
	/// </summary>
	private void FinishOverlayEdit(bool cancel)
	{
		var clip = editingClip;
		if (clip is null) return;
		if (cancel) ApplyOverlayAppearance(clip, originalAppearance);
		editingClip = null;
		ReleaseMouseCapture();
		EditCompleted?.Invoke();
		InvalidateVisual();
	}

	/// <summary>
	/// Each file path gets one load at a time. No load starts while one is running for that path,
	/// after it failed, while frame memory is suspended, or after dispose. The token source is kept
	/// in hdrImageWork so ClearImagePreviews can cancel it.
	/// </summary>
	private void RequestHdrImage(MediaAsset source)
	{
		if (disposed || frameMemorySuspended || hdrImageWork.ContainsKey(source.FilePath) || failedHdrImages.Contains(source.FilePath)) return;
		var cancel = new CancellationTokenSource();
		hdrImageWork[source.FilePath] = cancel;
		_ = ReadHdrImage(source, cancel);
	}

	private async Task ReadHdrImage(MediaAsset source, CancellationTokenSource cancel)
	{
		try
		{
			var image = await PausedVideoFrame.ReadAsync(source, 0, PreviewHeight, cancel.Token);
			// The result is dropped if the load was cancelled or memory was suspended in the
			// meantime, so a cleared preview doesn't come back.
			if (disposed || cancel.IsCancellationRequested || frameMemorySuspended) return;
			images[source.FilePath] = image;
			sceneRevision++;
			InvalidateVisual();
		}
		catch (OperationCanceledException) { }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or NotSupportedException or Win32Exception)
		{
			if (!disposed && !cancel.IsCancellationRequested)
			{
				// A failed path is remembered so it isn't retried until ClearImagePreviews empties
				// the set; cancelled loads are not recorded.
				failedHdrImages.Add(source.FilePath);
				Notice?.Invoke(UiStrings.T("HDR-Bildvorschau konnte nicht geladen werden: ", "Could not load HDR image preview: ") + ex.Message);
			}
		}
		finally
		{
			// The entry is removed only if it still holds this token source, so a newer request
			// for the same path keeps its own entry.
			if (hdrImageWork.GetValueOrDefault(source.FilePath) == cancel) hdrImageWork.Remove(source.FilePath);
			cancel.Dispose();
		}
	}

	private void ClearImagePreviews()
	{
		// Cancelled reads drop their result when they finish, because they check
		// IsCancellationRequested.
		foreach (var cancel in hdrImageWork.Values) cancel.Cancel();
		hdrImageWork.Clear();
		failedHdrImages.Clear();
		images.Clear();
	}

	public void BeginLightRegionSelection(TimelineClip clip)
	{
		// Only clips with LocalLight settings that LocalHdrLight supports enter selection. The
		// clip is selected so the next press reaches BeginLightRegionDrag.
		if (clip.Appearance?.LocalLight is null || !LocalHdrLight.Supported(clip)) return;
		SetPreviewEditing(clip, true);
		lightRegionSelection = clip.Id;
		SelectOverlay(clip);
		InvalidateVisual();
	}

	public void EndLightRegionSelection()
	{
		// A drag still in progress is reverted to the appearance from its press.
		if (IsEditing) FinishOverlayEdit(cancel: true);
		lightRegionSelection = null;
		InvalidateVisual();
	}

	public bool IsSelectingLightRegion => lightRegionSelection is not null;

	private bool CanEditLight(TimelineClip clip) =>
		lightRegionSelection == clip.Id && IsPreviewEditingEnabled(clip) && clip.Appearance?.LocalLight is not null;

	/// <summary>
	/// The press is mapped to normalized source coordinates. A press outside the unit square
	/// returns false and no drag begins. The caller takes mouse capture.
	/// </summary>
	internal bool BeginLightRegionDrag(TimelineClip clip, Size frame, Point pointer)
	{
		if (!CanEditLight(clip)) return false;
		var start = LocalHdrPreview.SourcePoint(clip, frame, pointer);
		if (!new Rect(0, 0, 1, 1).Contains(start)) return false;
		Pause();
		Focus();
		editingClip = clip;
		originalAppearance = clip.Appearance;
		editFrame = frame;
		editStart = start;
		editHandle = 7;
		EditStarted?.Invoke();
		return true;
	}

	internal void UpdateLightRegionDrag(Point pointer)
	{
		if (editHandle != 7 || editingClip is not { } clip || originalAppearance?.LocalLight is not { } light) return;
		var point = LocalHdrPreview.SourcePoint(clip, editFrame, pointer);
		// Both points are normalized to the source, so the region is stored as fractions of the
		// source, not of the frame.
		var region = EffectRegion.FromDrag(editStart.X, editStart.Y, point.X, point.Y);
		if (region is not null) ApplyOverlayAppearance(clip, originalAppearance with { LocalLight = light with { Region = region } });
	}

	/// <summary>
	/// Drawing happens in frame coordinates under the clip transform followed by the display
	/// matrix. Dividing the pen width by FrameScale keeps the outline about 2 units wide on screen.
	/// The region maps into the source bounds: source X 10 and width 200 with region X 0.25 and
	/// width 0.5 give a rectangle at X 60 that is 100 wide.
	/// </summary>
	private void DrawLightRegion(DrawingContext dc, TimelineClip clip, Size frame, Matrix display)
	{
		var light = clip.Appearance!.LocalLight!;
		var source = LocalHdrPreview.SourceBounds(clip, frame);
		var region = light.Region;
		var matrix = PreviewTransform.MatrixFor(clip.Appearance, frame);
		matrix.Append(display);
		dc.PushTransform(new MatrixTransform(matrix));
		var bounds = new Rect(source.X + region.X * source.Width, source.Y + region.Y * source.Height,
			region.Width * source.Width, region.Height * source.Height);
		var pen = new Pen(StudioAccent.Brush, 2 / FrameScale(frame));
		var fill = new SolidColorBrush(Color.FromArgb(28, 255, 190, 80));
		if (light.Shape == LightMaskShape.Ellipse) dc.DrawEllipse(fill, pen, new Point(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2), bounds.Width / 2, bounds.Height / 2);
		else dc.DrawRectangle(fill, pen, bounds);
		dc.Pop();
	}

	internal (long Bytes, long Limit, int Count) FrameCacheUsage =>
		(pausedCache.Bytes, pausedCache.Limit, pausedCache.Count);
	/// <summary>Empties the frame buffer at once. The frames on screen are bitmaps of their own and stay.</summary>
	internal void ClearFrameCache()
	{
		StopSeekWarmup();
		pausedCache.Clear();
	}
	internal bool HasPausedFrame(Guid clip) => pausedFrames.ContainsKey(clip);
	internal double? PausedFrameTime(Guid clip) =>
		pausedFrames.TryGetValue(clip, out var value) ? value.Time : null;
	internal int PausedDecodeCount { get; private set; }
	internal string? LastPausedSourcePath { get; private set; }

	/// <summary>
	/// Shows paused frames from the cache alone, without decoding, for video clips that
	/// ProjectTimeline.HasAudio reports as silent. It returns true only when every such clip has a
	/// frame. An offline clip, a cache miss or an IO error makes it false, and the preparing flags
	/// are then left unchanged.
	/// </summary>
	private bool TryUseCachedFrames()
	{
		var videos = Active().Where(c => c.Source.Kind == MediaKind.Video && !ProjectTimeline.HasAudio(c)).ToArray();
		foreach (var id in pausedFrames.Keys.Where(id => videos.All(c => c.Id != id)).ToArray()) pausedFrames.Remove(id);
		bool complete = true;
		foreach (var clip in videos)
		{
			if (clip.Source.IsOffline) { complete = false; continue; }
			try
			{
				// The key uses the proxy when one exists at preview height, which matches the key
				// PreparePausedFrame stores under.
				var source = MediaPreviewProxy.ExistingVideo(clip.Source, PreviewHeight) ?? clip.Source;
				var key = PausedFrameCache.For(source, PausedVideoFrame.SourceTime(clip, Position), PreviewHeight);
				// A clip that already shows the frame for this key counts as complete.
				if (pausedFrames.TryGetValue(clip.Id, out var current) && current.Key == key) continue;
				var cached = pausedCache.Get(key);
				if (cached is null) { complete = false; continue; }
				pausedFrames[clip.Id] = new PausedFrame(clip.Source.FilePath, key.Time, PreviewHeight, cached, key);
				LastPausedSourcePath = source.FilePath;
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{ complete = false; }
		}
		if (complete)
		{
			preparing = false;
			pausedPending = false;
			sceneRevision++;
			InvalidateVisual();
		}
		return complete;
	}

	/// <summary>
	/// At most one runner exists at a time. While one runs, setting pausedPending makes its loop do
	/// another pass.
	/// </summary>
	private void RequestPausedFrames()
	{
		var active = Active().Select(c => c.Id).ToHashSet();
		foreach (var id in pausedFrames.Keys.Where(id => !active.Contains(id)).ToArray()) pausedFrames.Remove(id);
		pausedPending = true;
		if (pausedWork is not null) return;
		var cancel = new CancellationTokenSource();
		pausedWork = cancel;
		_ = RunPausedFrames(cancel);
	}

	private void StopPausedFrames()
	{
		StopSeekWarmup();
		pausedPending = false;
		pausedWork?.Cancel();
	}

	private async Task RunPausedFrames(CancellationTokenSource cancel)
	{
		bool entered = false;
		long request = generation;
		try
		{
			await frameGate.WaitAsync(cancel.Token);
			entered = true;
			// Each pass clears pausedPending first, so a request that arrives during decoding
			// causes one more pass.
			while (pausedPending && !disposed && !IsPlaying && !CaptureTransport)
			{
				cancel.Token.ThrowIfCancellationRequested();
				pausedPending = false;
				request = generation;
				await PreparePausedFrame(Active(), request, cancel.Token);
			}
		}
		catch (OperationCanceledException) { }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or NotSupportedException or Win32Exception)
		{ if (!disposed) Notice?.Invoke(UiStrings.T("Vorschaubild konnte nicht geladen werden: ", "Could not load preview frame: ") + ex.Message); }
		finally
		{
			if (entered) frameGate.Release();
			// pausedWork is cleared before the check below, so RequestPausedFrames can start a new
			// runner when a request is still pending.
			pausedWork = null;
			cancel.Dispose();
			if (!disposed && !IsPlaying && !CaptureTransport && pausedPending) RequestPausedFrames();
			else if (!disposed && !IsPlaying && request == generation)
			{
				preparing = false;
				PausedFrameLoadingChanged?.Invoke(false);
				InvalidateVisual();
				ScheduleSeekWarmup();
			}
		}
	}

	private async Task PreparePausedFrame(TimelineClip[] active, long request, CancellationToken token)
	{
		// Position and height are read once, so all clips in this pass decode the same time.
		double position = Position;
		int height = PreviewHeight;
		var videos = active.Where(c => c.Source.Kind == MediaKind.Video && !ProjectTimeline.HasAudio(c)).ToArray();
		foreach (var id in pausedFrames.Keys.Where(id => videos.All(c => c.Id != id)).ToArray()) pausedFrames.Remove(id);
		await Task.WhenAll(videos.Select(async clip =>
		{
			token.ThrowIfCancellationRequested();
			var source = clip.Source;
			string originalPath = source.FilePath;
			if (source.IsOffline) return;
			// Yielding returns control before the proxy lookup and cache read, so Select starts
			// the work for every clip before any of it runs.
			await Task.Yield();
			var proxy = MediaPreviewProxy.ExistingVideo(source, height);
			if (proxy is not null) { source = proxy; LastPausedSourcePath = proxy.FilePath; }
			var key = PausedFrameCache.For(source, PausedVideoFrame.SourceTime(clip, position), height);
			var cached = pausedCache.Get(key);
			double time;
			BitmapSource? decoded;
			if (cached is null)
			{
				(time, decoded) = await PausedVideoSeek.FrameAsync(source, clip.Id, PausedVideoFrame.SourceTime(clip, position), height, token);
				if (decoded is not null) PausedDecodeCount++;
			}
			else { time = key.Time; decoded = null; }
			// A decode is discarded, and not cached, when the generation changed or the clip was
			// removed or its source path changed during the wait.
			if (request != generation || !videos.Any(c => c.Id == clip.Id && c.Source.FilePath == originalPath)) return;
			if (cached is null && decoded is not null) pausedCache.Add(key, decoded);
			// The frame is read back from the cache after Add, and no entry is written when Get
			// returns nothing.
			var frame = cached ?? pausedCache.Get(key);
			if (frame is not null) pausedFrames[clip.Id] = new PausedFrame(source.FilePath, time, height, frame, key);
		}));
		TrimSeekReaders(false);
		sceneRevision++;
		InvalidateVisual();
	}

	private void InitializeFrameMemory()
	{
		// Seek readers are trimmed only if the gate is free at once (Wait(0)), so the timer never
		// waits for frame work. A forced collection runs only when the budget refresh freed at
		// least 128 MiB; 500 MiB down to 300 MiB qualifies. collectingFrameMemory keeps ticks from
		// starting overlapping collections.
		memoryPressureTimer.Tick += async (_, _) =>
		{
			if (collectingFrameMemory || disposed) return;
			if (frameGate.Wait(0))
				try { TrimSeekReaders(true); }
				finally { frameGate.Release(); }
			long before = pausedCache.Bytes;
			pausedCache.RefreshBudget(force: true);
			if (before - pausedCache.Bytes < 128 * 1024 * 1024) return;
			collectingFrameMemory = true;
			try { await CollectFrameMemory(); }
			finally { collectingFrameMemory = false; }
		};
		memoryPressureTimer.Start();
	}

	/// <summary>
	/// Runs on the thread pool. The second collection reclaims objects released by finalizers that
	/// ran after the first.
	/// </summary>
	private static Task CollectFrameMemory() =>
		Task.Run(() =>
		{
			GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: false);
			GC.WaitForPendingFinalizers();
			GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: false);
		});

	/// <summary>
	/// Playback, preloading and paused decoding stop first, and then the gate is awaited, so no
	/// frame work runs while resources are dropped. The yield at Render priority lets the dropped
	/// visuals take effect before the collection.
	/// </summary>
	internal async Task ReleaseFrameCacheForExportAsync()
	{
		Pause();
		preloadWork?.Cancel();
		StopPausedFrames();
		await frameGate.WaitAsync();
		try
		{
			frameMemorySuspended = true;
			CloseSeekReaders();
			foreach (var player in players.Values) player.Close();
			players.Clear();
			playerSources.Clear();
			pausedCache.Clear();
			pausedCache.ResetBudget();
			pausedFrames.Clear();
			ClearImagePreviews();
			if (scene is not null) { RemoveVisualChild(scene); scene = null; }
			cueVisuals.Clear(); liveCaptureVisuals.Clear();
			visibleTextLengths.Clear(); effectShaders.Clear(); effectBlurs.Clear(); textShaders.Clear(); hdrShaders.Clear();
			textLayouts.Clear();
			// Empty keys force the next render to rebuild the scene.
			retainedSceneKey = lastFrameKey = "";
			sceneRevision++;
			InvalidateVisual();
		}
		finally { frameGate.Release(); }
		await Dispatcher.Yield(DispatcherPriority.Render);
		await CollectFrameMemory();
	}

	internal void ResumeAfterExport()
	{
		if (!frameMemorySuspended) return;
		frameMemorySuspended = false;
		// Seek reloads frames at the current position.
		if (!disposed) Seek(Position);
	}

	/// <summary>
	/// Returns an inactive player that can be handed over to this clip, or null. A player with an
	/// audio chain is reused only if the chain contains the clip and matches the timeline. A player
	/// without a chain is reused only when the clip needs no master-audio chain and its decoder
	/// state fits. The first match is removed from all maps and paused, then registered under the
	/// new clip id.
	/// </summary>
	private PreviewPlayer? TakeReusablePlayer(TimelineClip clip)
	{
		var state = PreviewMediaState.Of(clip);
		var keep = Active().Select(c => c.Id).ToHashSet();
		bool masterAudio = !CaptureTransport && timeline is not null && AudioPreviewChain.Create(timeline, clip) is not null;
		foreach (var pair in players.ToArray())
		{
			if (keep.Contains(pair.Key) || !playerSources.TryGetValue(pair.Key, out var source)) continue;
			// A previous one-player master-audio chain still must match this clip exactly.
			var chain = pair.Value.AudioChain;
			if (chain is not null)
			{
				if (!chain.Contains(clip.Id) || timeline is null) continue;
				if (!chain.Matches(timeline)) continue;
			}
			else if (masterAudio || !source.CanReuseDecoder(state)) continue;
			players.Remove(pair.Key);
			playerSources.Remove(pair.Key);
			playingPlayers.Remove(pair.Key);
			if (masterPlayer == pair.Key) masterPlayer = null;
			pair.Value.Pause();
			playerSources[clip.Id] = state;
			return pair.Value;
		}
		return null;
	}

	/// <summary>
	/// True when a cut can continue without a new player. Either an audio chain already covers the
	/// upcoming clip, or a non-reversed upcoming clip directly follows a silent active clip that
	/// has a player, in both timeline and source time within 1e-5, with a reusable decoder.
	/// Example: the current clip ends at 5 with SourceOffset 2, Duration 3 and rate 1, so its
	/// source ends at 5 and matches an upcoming offset of 5.
	/// </summary>
	private bool CanContinueAtCut(TimelineClip upcoming) =>
		players.Values.Any(player => player.AudioChain?.Contains(upcoming.Id) == true) ||
		(!upcoming.IsReversed && Active().Any(current => players.ContainsKey(current.Id) &&
			!ProjectTimeline.HasAudio(current) &&
			Math.Abs(current.End - upcoming.Start) < 1e-5 &&
			Math.Abs(current.SourceOffset + current.Duration * current.PlaybackRate - upcoming.SourceOffset) < 1e-5 &&
			PreviewMediaState.Of(current).CanReuseDecoder(PreviewMediaState.Of(upcoming))));

}
