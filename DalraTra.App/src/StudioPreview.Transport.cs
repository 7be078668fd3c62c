using DalraTra.Core;
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace DalraTra.App;

public sealed partial class StudioPreview : FrameworkElement, IDisposable
{
	void RefreshScene()
	{
		// With no timeline the scene is empty and has zero duration.
		clips = timeline?.AllClips ?? [];
		totalDuration = timeline?.End ?? 0;
		// A restore or delete can remove a clip while it is paused; its decoded
		// grab must not outlive the scene, or a reused id composites stale pixels.
		foreach (var id in pausedFrames.Keys.Where(id => !clips.Any(c => c.Id == id && c.Source.FilePath == pausedFrames[id].Path)).ToArray())
			pausedFrames.Remove(id);
		sceneRevision++;
		textLayouts.Clear();
		envelopes.Clear();
		failedWarmups.Clear();
		foreach (var track in timeline.Tracks)
		{
			var transitions = timeline.Transitions(track);
			foreach (var clip in track.Clips) envelopes[clip.Id] = (track, transitions);
		}
		// Clearing the key forces the next frame to be composed again.
		lastFrameKey = "";
	}
	public void Attach(ProjectTimeline project)
	{
		timeline = project;
		project.OverlayConstraint = OverlayCanvasBounds.Constrain;
		RefreshScene();
		// Before rebuilding anything, find what actually changed. Adding a
		// clip, a second track or an effect leaves every existing clip identical
		// and decoding untouched; only the clips that differ are the edit.
		var mediaState = PreviewMediaState.Capture(project);
		project.Changed += delegate
		{
			var next = PreviewMediaState.Capture(project);
			// A clip whose state record differs is listed here as well as a new one, because
			// Contains compares whole records.
			var added = next.Where(n => !mediaState.Contains(n)).Select(n => n.Id);
			var removed = mediaState.Where(old => !next.Any(n => n.Id == old.Id)).Select(old => old.Id);
			var changedIds = new HashSet<Guid>(added.Concat(removed));
			// These decoders are closed below. Removed clips and clips whose new state cannot
			// reuse the old decoder are listed; clips whose audio chain no longer matches are
			// added to them next.
			var decoderIds = new HashSet<Guid>(mediaState.Where(old => !next.Any(n => n.Id == old.Id && old.CanReuseDecoder(n))).Select(old => old.Id));
			var changedAudio = players.Where(pair => pair.Value.AudioChain is { } chain
				? !chain.Matches(project)
				: project.AllClips.FirstOrDefault(c => c.Id == pair.Key) is { } clip && AudioPreviewChain.Create(project, clip) is not null)
				.Select(pair => pair.Key).ToArray();
			decoderIds.UnionWith(changedAudio);
			// Resume is allowed only when every changed id still exists, has audio, and differs
			// from its old state only in Playback. An added or removed clip, or any other field
			// change, leaves the transport paused.
			var mediaFinished = changedIds.Count > 0 && changedIds.All(id => next.Any(n => n.Id == id
				&& ProjectTimeline.HasAudio(project.AllClips.First(c => c.Id == id)))
				&& mediaState.Any(old => old.Id == id && old with { Playback = next.First(n => n.Id == id).Playback } == next.First(n => n.Id == id)));
			// A change to the audio chain alone, with no clip state change, counts as a
			// playback-only edit and may resume.
			if (changedAudio.Length != 0 && changedIds.Count == 0) mediaFinished = true;
			var decoderChanged = changedIds.Count > 0 || changedAudio.Length != 0;
			mediaState = next;
			if (project.IsCapturePublication && CaptureTransport)
			{
				// The recorder believes the compositor holds the preserved state and
				// never replays history, so a layout-only edit must still repaint the
				// retained player instances with their existing media.
				RefreshScene();
				InvalidateVisual();
				return;
			}
			if (!decoderChanged)
			{
				// An audio-only change keeps the current scene and only reapplies volume.
				if (!project.IsAudioChange) RefreshScene();
				SetAudio(MasterVolume, Muted);
				InvalidateVisual();
				return;
			}
			// Capture the resume decision before Pause, because Pause clears resumeAudioEdit.
			var resume = mediaFinished && (IsPlaying || resumeAudioEdit);
			Pause();
			resumeAudioEdit = resume;
			RefreshScene();
			// Hand existing players to clips that now need one before closing stale decoders, so
			// reusable decoders are not rebuilt.
			foreach (var clip in Active().Where(c => !players.ContainsKey(c.Id)).ToArray())
			{
				var reusable = TakeReusablePlayer(clip);
				if (reusable is not null) { players[clip.Id] = reusable; PlayerInstalled(); }
			}
			// Replace only clips whose state changed; never destroy every
			// unrelated source decoder on a property edit or publication.
			foreach (var id in players.Keys.Where(decoderIds.Contains).ToArray())
			{
				players[id].Close();
				players.Remove(id);
				playerSources.Remove(id);
			}
			// Record the state each surviving player was built from, for later reuse checks.
			foreach (var state in next.Where(n => players.ContainsKey(n.Id))) playerSources[state.Id] = state;
			// Live edits arrive in bursts. The delayed seek checks generation, so only the last
			// edit in a burst re-seeks or resumes.
			if (project.IsLiveChange) SeekAfterPropertyEdit(generation);
			else Seek(Math.Min(Position, totalDuration));
		};
		Seek(0);
	}

	async Task SeekAfterPropertyEdit(long request)
	{
		await Task.Delay(200);
		// Any Pause, Seek or frame request in the 200 ms window bumps generation and drops this
		// call.
		if (disposed || request != generation) return;
		var resume = resumeAudioEdit;
		resumeAudioEdit = false;
		if (resume) RequestFrame(true);
		else Seek(Math.Min(Position, totalDuration));
	}

	void SilencePlayers()
	{
		foreach (var player in players.Values) { player.IsMuted = true; player.Volume = 0; player.Pause(); }
		playingPlayers.Clear();
		masterPlayer = null;
	}
	void FreezeTransport()
	{
		double stopped = Position;
		SilencePlayers();
		// Silencing the players can disturb the clock, so the position read before it is restored.
		clock.Seek(stopped);
	}

	void CancelPreparation()
	{
		// Bumping generation makes every pending async preparation see it is stale and stop
		// without touching the transport.
		generation++;
		preparation.Cancel();
		preparation.Dispose();
		preparation = new();
		preparing = false;
		PreparingClipId = null;
		PreparationChanged?.Invoke(null, null);
		PausedFrameLoadingChanged?.Invoke(false);
	}

	public void Pause()
	{
		if (disposed) return;
		// 153: an explicit transport action wins over a pending live-edit resume.
		resumeAudioEdit = false;
		bool wasPlaying = IsPlaying;
		FreezeTransport();
		IsPlaying = false;
		StopRendering();
		CancelPreparation();
		ReportPlaybackBackend();
		PositionChanged?.Invoke(Position, false);
		InvalidateVisual();
		if (wasPlaying) TransportPaused?.Invoke(Position);
	}

	public void Seek(double time)
	{
		if (disposed) return;
		if (InterceptSeek?.Invoke(time) == true) return;
		Pause();
		clock.Seek(time);
		PositionChanged?.Invoke(Position, false);
		InvalidateVisual();
		RequestFrame(false);
	}

	public void Toggle()
	{
		if (disposed) return;
		if (IsPlaying) { Pause(); RequestFrame(false); return; }
		if (clips.Length == 0 && !CaptureTransport) return;
		// Playing from the end rewinds to the start first; a capture transport has no end to
		// rewind from.
		if (Position >= totalDuration && !CaptureTransport) clock.Seek(0);
		RequestFrame(true);
	}

	void RequestFrame(bool resume)
	{
		if (disposed || frameMemorySuspended) return;
		// An explicit frame request supersedes background read-ahead. Stopping it
		// first prevents a completing warmup from appearing after the user paused.
		StopSeekWarmup();
		FreezeTransport();
		StopRendering();
		CancelPreparation();
		IsPlaying = resume;
		preparing = true;
		sceneRevision++;
		InvalidateVisual();
		if (!resume && !CaptureTransport && TryUseCachedFrames())
		{
			PositionChanged?.Invoke(Position, false);
			ScheduleSeekWarmup();
			return;
		}
		if (!resume)
		{
			// A pause raced with an earlier request stays frame-only. Only a
			// request that still owns paused preparation after the cache miss may
			// show loading, and only for work that can actually exceed a frame.
			if (Active().Any(c => c.Source.Kind == MediaKind.Video && !ProjectTimeline.HasAudio(c)))
				PausedFrameLoadingChanged?.Invoke(true);
		}
		PositionChanged?.Invoke(Position, IsPlaying);
		// Replay/paused loads place raw pixels locally and never start a transport.
		if (!resume && !CaptureTransport)
		{
			RequestPausedFrames();
			return;
		}
		StopPausedFrames();
		_ = PrepareAndResume(generation, preparation.Token);
	}

	async Task PrepareAndResume(long request, CancellationToken token)
	{
		bool entered = false;
		try
		{
			// When paused, the short cancellable delay lets rapid scrubbing cancel earlier
			// requests before they take the gate.
			if (!IsPlaying) await Task.Delay(60, token);
			await frameGate.WaitAsync(token);
			entered = true;
			token.ThrowIfCancellationRequested();
			CloseSeekReaders();
			var active = Active();
			if (!IsPlaying && !CaptureTransport)
			{
				await PreparePausedFrame(active, request, token);
				return;
			}
			// Capturing sessions are session-owned, never torn down or rebuilt
			// from the editor timeline; the recorder owns their suspend/restore boundary.
			var media = active.Where(c => c.Source.Kind is MediaKind.Video or MediaKind.Audio
				&& (!CaptureTransport || c.CaptureSessionId != timeline?.ActiveCaptureSession)).ToArray();
			foreach (var clip in media)
			{
				token.ThrowIfCancellationRequested();
				if (clip.Source.IsOffline) throw new IOException(UiStrings.T("Quelldatei offline: ", "Source offline: ") + clip.Source.FilePath);
				if (!players.ContainsKey(clip.Id))
				{
					PreparationChanged?.Invoke(UiStrings.T("Vorschau wird geladen …", "Loading preview …"), null);
					players[clip.Id] = await CreatePlayer(clip, request, token);
					PlayerInstalled();
				}
				var player = players[clip.Id];
				// Every retained source is aligned and primed while still silent;
				// without this, more decoder slots than the output limit would
				// leave unstarted reserve sources with stale audible volumes.
				player.IsMuted = true;
				player.Volume = 0;
				player.Pause();
				// The source time is PreviewOffset + Position - Start. For a clip starting at 10 s
				// with offset 2 s and playhead at 12 s, the player seeks to 4 s.
				player.Position = TimeSpan.FromSeconds(clip.PreviewOffset + Position - clip.Start);
				await player.ReadyAsync(token);
			}
			// 153: after a live audio edit the clip at the playhead can be a
			// different layer than the one that was playing (a second track
			// overtaking), and the master choice below prefers it. Without its
			// own speaker the overtaking clip falls back to capture timing but
			// the old clip stops being driven at the same point - a short gap.
			// Prepare only this known successor so reserve media never outgrows
			// the player-slot budget by merely having future starts.
		if (IsPlaying && PrepareUpcomingAudioBeforePlay) {
			var upcoming = clips.Where(c => ProjectTimeline.HasAudio(c) && c.Start > Position)
				.OrderBy(c => c.Start).FirstOrDefault();
			if (upcoming is not null) {
				if (!players.TryGetValue(upcoming.Id, out var nextPlayer)) {
					nextPlayer = await CreatePlayer(upcoming, request, token);
					players[upcoming.Id] = nextPlayer;
					PlayerInstalled();
				}
				nextPlayer.IsMuted = true; nextPlayer.Volume = 0;
				await nextPlayer.ReadyAsync(token);
			}
		}
			token.ThrowIfCancellationRequested();
			if (request != generation || disposed) return;
			TrimIdlePlayers();
			InvalidateVisual();
			if (IsPlaying)
			{
				// A live recording must keep resuming exactly where it was
				// released - the recorder clock (and the virtual-camera effect's
				// phase at capture) are continuous, and re-entering the pre-run
				// boundary would stall and replay the same effect crossing.
				double capturePosition = Position;
				var reference = media.FirstOrDefault(ProjectTimeline.HasAudio) ?? media.FirstOrDefault();
				if (reference is not null)
				{
					double requested = reference.PreviewOffset + Position - reference.Start;
					var leading = players[reference.Id];
					leading.Play();
					var ready = System.Diagnostics.Stopwatch.StartNew();
					// Wait until the leader has moved past the requested point by a small margin:
					// a third of the time left in the clip, kept between 1 ms and 25 ms. With 0.06
					// s left the margin is 0.02 s; with 3 s left it is 0.025 s.
					double advance = Math.Min(0.025, Math.Max(0.001, (reference.End - Position) / 3));
					while (reference.End - Position > 0.03
						&& !leading.AudioEnded && leading.Position.TotalSeconds < requested + advance)
					{
						// A player that never advances within 4 s is reported as a playback
						// failure instead of waiting forever.
						if (ready.Elapsed > TimeSpan.FromSeconds(4)) throw new IOException(UiStrings.T("Die Vorschau reagiert nicht auf den Zeitsprung.", "The preview did not respond to seeking."));
						await Task.Delay(10, token);
					}
					token.ThrowIfCancellationRequested();
					if (request != generation || disposed) return;
					if (!leading.AudioEnded)
					{
						// The timeline clock is set from where the leading player actually is,
						// mapped back through offset and start, so the transport starts in step
						// with audible audio.
						clock.Seek(Math.Max(0, leading.Position.TotalSeconds - reference.PreviewOffset + reference.Start));
						masterPlayer = reference.Id;
					}
				}
				if (CaptureTransport && BeforeTransportStart is not null)
				{
					// Capture devices start while every player is silent and the clock sits at the
					// released position, so recording resumes exactly there.
					SilencePlayers();
					clock.Seek(capturePosition);
					PreparationChanged?.Invoke(UiStrings.T("Aufnahmegeräte werden gestartet …", "Starting capture devices …"), null);
					await BeforeTransportStart(capturePosition, token);
					token.ThrowIfCancellationRequested();
					if (request != generation || disposed) return;
				}
				foreach (var clip in active.Where(c => players.ContainsKey(c.Id)))
				{
					var player = players[clip.Id];
					// Ended players stay silent but count as playing, so Tick does not try to
					// restart them.
					if (player.AudioEnded) { player.IsMuted = true; player.Volume = 0; playingPlayers.Add(clip.Id); continue; }
					if (clip.Id != masterPlayer)
					{
						player.AlignForPlayback(TimeSpan.FromSeconds(clip.PreviewOffset + Position - clip.Start));
						player.Play();
					}
					player.Volume = Muted ? 0 : MasterVolume * AudioWeight(clip); player.IsMuted = Muted || player.Volume == 0; playingPlayers.Add(clip.Id);
				}
				// Only a clip with audio may drive the clock.
				if (masterPlayer is { } mid && !clips.Any(c => c.Id == mid && ProjectTimeline.HasAudio(c))) masterPlayer = null;
				lastAudioAlignment = Position;
				var playbackStart = Position;
				clock.Play();
				TransportStarted?.Invoke(playbackStart);
				StartRendering();
			}
			preparing = false;
			PositionChanged?.Invoke(Position, IsPlaying);
			InvalidateVisual();
		}
		catch (OperationCanceledException) { }
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or NotSupportedException or System.ComponentModel.Win32Exception)
		{
			if (request == generation && !disposed) { Pause(); Notice?.Invoke(UiStrings.T("Wiedergabe nicht möglich: ", "Playback unavailable: ") + exception.Message); }
		}
		finally
		{
			// Release only if WaitAsync succeeded; a cancelled wait never acquired the gate.
			if (entered) frameGate.Release();
			if (request == generation)
			{
				preparing = false;
				PreparationChanged?.Invoke(null, null);
				PausedFrameLoadingChanged?.Invoke(false);
			}
		}
		// Read-ahead starts only if this request is still the current one.
		if (request == generation) WarmUpcoming();
	}

	void StartRendering()
	{
		// When the surface is not presented, a separate timer drives playback instead of the
		// per-frame rendering callback.
		if (!presentationActive) { visibilityClock.Start(); return; }
		if (renderingSubscribed) return;
		lastRenderingTime = TimeSpan.MinValue;
		CompositionTarget.Rendering += RenderFrame;
		renderingSubscribed = true;
	}
	void StopRendering()
	{
		visibilityClock.Stop();
		if (!renderingSubscribed) return;
		CompositionTarget.Rendering -= RenderFrame;
		renderingSubscribed = false;
	}
	void RenderFrame(object? sender, EventArgs e)
	{
		if (e is RenderingEventArgs rendering)
		{
			// The rendering event can fire more than once for the same frame; repeated times are
			// skipped.
			if (rendering.RenderingTime == lastRenderingTime) return;
			lastRenderingTime = rendering.RenderingTime;
		}
		Tick();
	}

	void Tick()
	{
		if (disposed || preparing || !IsPlaying) return;
		if (!clock.Running) return;
		PromoteContinuousAudio();
		// Drop the master when its clip has left the playhead or its audio has stopped running.
		if (masterPlayer is { } previous
			&& (!clips.Any(c => c.Id == previous && ProjectTimeline.HasAudio(c) && c.Start <= Position && c.End > Position)
				|| players.TryGetValue(previous, out var retained) && !retained.AudioRunning))
			masterPlayer = null;
		if (!CaptureTransport && masterPlayer is null
			&& Active().FirstOrDefault(c => ProjectTimeline.HasAudio(c) && playingPlayers.Contains(c.Id)
				&& players.TryGetValue(c.Id, out var started) && started.AudioRunning
				&& Math.Abs(started.Position.TotalSeconds - (c.PreviewOffset + Position - c.Start)) < 0.12) is { } leading)
			masterPlayer = leading.Id;
		if (!CaptureTransport && masterPlayer is { } masterId && players.TryGetValue(masterId, out var master))
		{
			var masterClip = clips.First(c => c.Id == masterId);
			var current = master.Position.TotalSeconds - masterClip.PreviewOffset + masterClip.Start;
			// Stop following the master 40 ms before its clip ends; near the end its position is
			// not used to set the clock.
			if (current < masterClip.End - 0.04) clock.Synchronize(Math.Max(masterClip.Start, current));
			else masterPlayer = null;
		}
		// A capture transport has no timeline end, so it uses a fixed large ceiling instead of
		// totalDuration.
		double roll = CaptureTransport ? 604800 : totalDuration;
		if (Position >= roll)
		{
			Pause();
			clock.Seek(roll);
			PositionChanged?.Invoke(Position, false);InvalidateVisual();
			return;
		}
		var active = Active();
		WarmUpcoming();
		TrimIdlePlayers();
		foreach (var (id, player) in players)
		{
			var clip = active.FirstOrDefault(c => c.Id == id);
			if (clip is null)
			{
				// A player whose clip has left the playhead is paused once, when it leaves the
				// playing set.
				if (playingPlayers.Remove(id)) { player.IsMuted = true; player.Volume = 0; player.Pause(); }
				continue;
			}
			if (player.AudioEnded) { player.IsMuted = true; player.Volume = 0; continue; }
			if (playingPlayers.Add(id))
			{
				player.IsMuted = true;
				var target = clip.PreviewOffset + Position - clip.Start;
				// A player entering playback is only re-seeked if it is more than 80 ms off, to
				// avoid needless seeks.
				if (Math.Abs(player.Position.TotalSeconds - target) > 0.08)
					player.Position = TimeSpan.FromSeconds(target);
				player.Play();
			}
			if (!CaptureTransport && masterPlayer is null && ProjectTimeline.HasAudio(clip) && player.AudioRunning
				&& Math.Abs(player.Position.TotalSeconds - (clip.PreviewOffset + Position - clip.Start)) < 0.12)
				masterPlayer = id;
			if (!ProjectTimeline.HasAudio(clip))
				// Video layers are display-only and follow the transport.
				player.FollowTransport(clip.PreviewOffset + Position - clip.Start, Position - lastAudioAlignment >= 0.25);
			else if (id != masterPlayer && player.AudioRunning && Position - lastAudioAlignment >= 0.25)
			{
				var target = clip.PreviewOffset + Position - clip.Start;
				// Non-master audio is corrected every 0.25 s, and only past 45 ms drift, to limit
				// audible jumps.
				if (Math.Abs(player.Position.TotalSeconds - target) > 0.045)
					player.Position = TimeSpan.FromSeconds(target);
			}
			var volume = Muted ? 0 : MasterVolume * AudioWeight(clip);
			// Writing the volume only on real change avoids constant property updates on every
			// frame.
			if (System.Math.Abs(player.Volume - volume) > 0.0001) player.Volume = volume;
			if (player.IsMuted != (volume == 0)) player.IsMuted = volume == 0;
		}
		if (Position - lastAudioAlignment >= 0.25) lastAudioAlignment = Position;
		ReportPlaybackBackend();
		PositionChanged?.Invoke(Position, true);
		InvalidateFrameIfNeeded(active);
	}
}
