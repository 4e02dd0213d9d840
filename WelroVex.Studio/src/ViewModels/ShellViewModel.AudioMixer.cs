/*
 * Keeps a mixer of audio channels (the mic, the avatar when one is present, and one per video
 * decor card) matched to the libraries and to the broadcast host, and remembers each source's
 * volume and mute in a prefs dictionary keyed by source id. Rebuild requests are queued and
 * debounced by 120 ms. A rebuild keeps existing channels, drops unwanted ones and adds new ones
 * seeded from prefs or defaults, then pushes every channel's state when connected. User edits pass
 * through OnAudioChannelPropertyChanged, which updates prefs, mirrors avatar mute into
 * KeepVideoAudio, schedules a debounced layout save and pushes to the host with a coalesced,
 * read-back-verified push. While _holdEnterSessionAudio is set, every push forces mute and zero
 * volume.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WelroVex.Studio.Diagnostics;
using WelroVex.Studio.Domain.Broadcast;
using WelroVex.Studio.Domain.Library;

namespace WelroVex.Studio.ViewModels;

public sealed partial class ShellViewModel
{
	// ── Audio mixer (Mic / Avatar / Decor) ────────────────────────

	public ObservableCollection<AudioChannelVm> AudioChannels { get; } = new();

	/// <summary>
	/// Allows at most one pending rebuild. Because the flag is cleared only after the rebuild
	/// finishes, calls that arrive while a rebuild is waiting or running are dropped.
	/// </summary>
	private void QueueRebuildAudioMixer()
	{
		if (_audioRebuildQueued)
			return;

		_audioRebuildQueued = true;
		_ = RebuildAudioMixerSoonAsync();
	}

	private async Task RebuildAudioMixerSoonAsync()
	{
		try
		{
			// Debounce: OBS/WPF có thể bắn NotifyCollectionChanged nhiều lần trong 1 frame (1 → 0 → 1).
			await Task.Delay(120).ConfigureAwait(true);
			await RebuildAudioMixerAsync().ConfigureAwait(true);
		}
		finally
		{
			_audioRebuildQueued = false;
		}
	}

	/// <summary>
	/// When EnsureUiThread returns false, this call exits and the lambda passed to it is what
	/// restarts the whole rebuild.
	/// </summary>
	private async Task RebuildAudioMixerAsync()
	{
		if (!EnsureUiThread(() => _ = RebuildAudioMixerAsync()))
			return;

		// Refreshes prefs from the live channels so the removal and seeding below work from
		// current user values.
		foreach (var existing in AudioChannels)
			_audioPrefs[existing.SourceId] = (existing.VolumePercent, existing.Muted);

		// Lists the wanted channels. Mic is always wanted; avatar is wanted when any avatar is
		// loaded, listed or has a path; video decor defaults to muted.
		var want = new List<(string id, string name, AudioChannelKind kind, double pct, bool muted)>();
		want.Add(("mic", "Mic", AudioChannelKind.Mic, 100, false));
		if (HasAvatarLoaded || AvatarLibrary.Count > 0 || !string.IsNullOrWhiteSpace(AvatarPath))
			want.Add(("avatar", "Avatar", AudioChannelKind.Avatar, 100, !KeepVideoAudio));

		foreach (var card in DecorLibrary.Where(c => c.IsVideo))
		{
			// A decor card with no resolvable source id gets no channel.
			var sid = ResolveDecorSourceId(card);
			if (string.IsNullOrWhiteSpace(sid))
				continue;
			want.Add((sid, TruncateName(card.DisplayName, 18), AudioChannelKind.Decor, 100, true));
		}

		// Ids are compared case-insensitively, the same way as the lookup further down.
		var wantIds = new HashSet<string>(want.Select(w => w.id), StringComparer.OrdinalIgnoreCase);
		// Walks backwards so that RemoveAt never shifts an index that has not been visited yet. A
		// removed channel also loses its prefs, so if it returns later it starts from defaults.
		for (var i = AudioChannels.Count - 1; i >= 0; i--)
		{
			var existing = AudioChannels[i];
			if (!wantIds.Contains(existing.SourceId))
			{
				existing.PropertyChanged -= OnAudioChannelPropertyChanged;
				AudioChannels.RemoveAt(i);
				_audioPrefs.Remove(existing.SourceId);
			}
		}

		foreach (var w in want)
		{
			var existing = AudioChannels.FirstOrDefault(c =>
				string.Equals(c.SourceId, w.id, StringComparison.OrdinalIgnoreCase));
			if (existing is null)
			{
				var ch = new AudioChannelVm(w.id, w.name, w.kind);
				// Prefs can come from the layout file or from an earlier rebuild, so a returning
				// source keeps the user's volume and mute.
				if (_audioPrefs.TryGetValue(w.id, out var pref))
				{
					// Giữ user mute/volume cũ.
					ch.VolumePercent = pref.volumePercent;
					ch.Muted = pref.muted;
				}
				else
				{
					// KeepVideoAudio=false ⇒ nguồn avatar mute.
					ch.VolumePercent = w.pct;
					// With no prefs, the avatar's mute is taken from KeepVideoAudio; for example,
					// KeepVideoAudio false gives Muted true.
					ch.Muted = w.kind == AudioChannelKind.Avatar ? !KeepVideoAudio : w.muted;
					_audioPrefs[w.id] = (ch.VolumePercent, ch.Muted);
				}

				// Subscribes only after the initial values are set, so seeding does not fire
				// persist or push.
				ch.PropertyChanged += OnAudioChannelPropertyChanged;
				AudioChannels.Add(ch);
				continue;
			}

			// Đừng ghi đè: AudioChannelVm là nguồn sự thật cho checkbox.
		}

		// Forces the avatar's mute to match KeepVideoAudio without pushing, because the loop below
		// pushes every channel anyway.
		SyncKeepVideoAudioFromMixer(push: false);

		if (!_broadcast.IsConnected)
			return;

		// Iterates over a copy because each await lets the collection change.
		foreach (var ch in AudioChannels.ToList())
		{
			try
			{
				var (hostMuted, hostVol) = HostAudio(ch.Muted, ch.VolumeLinear);
				await _broadcast.SetMutedAsync(ch.SourceId, hostMuted).ConfigureAwait(true);
				await _broadcast.SetVolumeAsync(ch.SourceId, hostVol).ConfigureAwait(true);
				ch.Available = true;
			}
			catch
			{
				ch.Available = true;
			}
		}
	}

	/// <summary>
	/// A blank name gives "Video". A longer name is cut to max-1 characters plus an ellipsis, so
	/// the result is exactly max; a 20-character name with max 18 becomes 17 characters plus the
	/// ellipsis.
	/// </summary>
	private static string TruncateName(string? name, int max)
	{
		if (string.IsNullOrWhiteSpace(name))
			return "Video";
		name = name.Trim();
		return name.Length <= max ? name : name[..(max - 1)] + "\u2026";
	}

	private void OnAudioChannelPropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		// SuppressPush marks changes made by SyncKeepVideoAudioFromMixer, which this handler must
		// ignore.
		if (sender is not AudioChannelVm ch || ch.SuppressPush)
			return;

		if (e.PropertyName is nameof(AudioChannelVm.VolumePercent) or nameof(AudioChannelVm.Muted))
		{
			_audioPrefs[ch.SourceId] = (ch.VolumePercent, ch.Muted);
			if (ch.Kind == AudioChannelKind.Avatar && e.PropertyName == nameof(AudioChannelVm.Muted))
			{
				// Adds a marker key with a ".__" suffix to record that the user touched the
				// avatar's mute. Keys like this are filtered out on save and on load.
				_audioPrefs[ch.SourceId + ".__touched"] = (0, true);
				var wantKeep = !ch.Muted;
				if (KeepVideoAudio != wantKeep)
				{
					// The suppress flag is raised around the assignment so that code reacting to
					// KeepVideoAudio can tell the change came from the mixer.
					_suppressKeepVideoAudioPush = true;
					KeepVideoAudio = wantKeep;
					_suppressKeepVideoAudioPush = false;
				}
				if (_playlistSession is not null)
					_playlistSession.KeepVideoAudio = KeepVideoAudio;
			}
			SchedulePersistAudioPrefs();
			_ = PushAudioChannelAsync(ch);
		}
	}

	/// <summary>
	/// Luôn persist (tắt thì làm trống); debounce 350ms. Session mới sẽ khôi phục mute/volume
	/// cho nguồn cùng tên (avatar, mic, decor_…) để không cần ra lệnh lại mỗi lần.
	/// </summary>
	private void SchedulePersistAudioPrefs()
	{
		// Each call bumps the generation, and a delayed task saves only if no newer call happened
		// during its 350 ms wait. For example, calls at 0 ms and 200 ms: the first task sees 1≠2
		// and returns, and the second saves at about 550 ms on the dispatcher.
		var gen = Interlocked.Increment(ref _audioPersistGen);
		_ = Task.Run(async () =>
		{
			await Task.Delay(350).ConfigureAwait(false);
			if (gen != _audioPersistGen)
				return;
			await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
			{
				SnapshotAudioPrefsToLayout();
				_sceneLayoutStore.Save(_sceneLayout);
			});
		});
	}

	/// <summary>Ghi mixer UI hiện tại vào file layout.</summary>
	private void SnapshotAudioPrefsToLayout()
	{
		// Saves every remembered source, including ones not shown in the mixer right now. Marker
		// keys are left out and volumes are clamped to 0–100.
		foreach (var ch in AudioChannels)
			_audioPrefs[ch.SourceId] = (ch.VolumePercent, ch.Muted);
		_sceneLayout.AudioChannels = _audioPrefs
			.Where(kv => !kv.Key.Contains(".__", StringComparison.Ordinal))
			.Select(kv => new AudioChannelPref
			{
				SourceId = kv.Key,
				VolumePercent = Math.Clamp(kv.Value.volumePercent, 0, 100),
				Muted = kv.Value.muted
			})
			.ToList();
	}

	private void LoadAudioPrefsFromLayout(IEnumerable<AudioChannelPref>? prefs)
	{
		// A null list does nothing. Blank ids and marker ids are skipped, ids are trimmed, and
		// entries overwrite existing prefs.
		if (prefs is null) return;
		foreach (var p in prefs)
		{
			if (string.IsNullOrWhiteSpace(p.SourceId)) continue;
			if (p.SourceId.Contains(".__", StringComparison.Ordinal)) continue;
			_audioPrefs[p.SourceId.Trim()] = (Math.Clamp(p.VolumePercent, 0, 100), p.Muted);
		}
	}

	/// <summary>
	/// Adds the mic input, then forces it muted at zero volume. Each step swallows its own failure,
	/// so the mute attempt runs even if adding the input fails.
	/// </summary>
	private async Task EnsureMicSourceAsync()
	{
		if (!_broadcast.IsConnected)
			return;

		try
		{
			await _broadcast.AddAudioInputAsync(new AddAudioInputRequest(
				Id: "mic",
				DeviceId: MicDeviceId,
				Desktop: false)).ConfigureAwait(true);
		}
		catch { }

		try
		{
			await _broadcast.SetMutedAsync("mic", true).ConfigureAwait(true);
			await _broadcast.SetVolumeAsync("mic", 0).ConfigureAwait(true);
		}
		catch { }
	}

	/// <summary>
	/// Khi đang giữ âm thanh lúc vào phiên: buộc im mọi nguồn.
	/// Ngoài lúc đó: host theo checkbox user.
	/// </summary>
	private (bool muted, double volLinear) HostAudio(bool uiMuted, double uiVolumeLinear)
	{
		// While holding, every source is silenced. Otherwise a muted source also gets volume 0:
		// (false, 0.8) stays (false, 0.8), and (true, 0.8) becomes (true, 0).
		if (_holdEnterSessionAudio)
			return (true, 0);

		// Luôn đồng bộ chiều host = UI.
		return (uiMuted, uiMuted ? 0 : uiVolumeLinear);
	}

	private async Task PushAudioChannelAsync(AudioChannelVm ch)
	{
		if (!_broadcast.IsConnected)
		{
			AudioMuteLog.Write($"SKIP push id={ch.SourceId} muted={ch.Muted} — broadcast not connected");
			AudioDiagText = "Audio: offline — không gửi mute [" + ch.SourceId + "]";
			return;
		}

		// Cancels and disposes the previous push for the same source, so only the latest change
		// reaches the host.
		if (_audioPushCts.TryGetValue(ch.SourceId, out var prev))
		{
			try { prev.Cancel(); } catch { /* ignore */ }
			try { prev.Dispose(); } catch { /* ignore */ }
		}

		var cts = new CancellationTokenSource();
		_audioPushCts[ch.SourceId] = cts;
		var token = cts.Token;

		// The hold path skips both the coalescing delay and the read-back check.
		if (_holdEnterSessionAudio)
		{
			try
			{
				await _broadcast.SetMutedAsync(ch.SourceId, true, token).ConfigureAwait(true);
				await _broadcast.SetVolumeAsync(ch.SourceId, 0, token).ConfigureAwait(true);
			}
			catch { /* ignore push */ }
			return;
		}

		// A muted channel sends volume 0, so the host's level matches the mute state.
		var effectiveVol = ch.Muted ? 0 : ch.VolumeLinear;

		try
		{
			// Coalesce: slider kéo liên tục → chỉ bắn sau 16ms yên lặng (cancel push cũ).
			await Task.Delay(16, token).ConfigureAwait(true);

			AudioMuteLog.Write($"PUSH start id={ch.SourceId} kind={ch.Kind} uiMuted={ch.Muted} uiVol={ch.VolumePercent:0.#} effVol={effectiveVol:0.###}");

			// Mute trước volume.
			await _broadcast.SetMutedAsync(ch.SourceId, ch.Muted, token).ConfigureAwait(true);
			await _broadcast.SetVolumeAsync(ch.SourceId, effectiveVol, token).ConfigureAwait(true);
			ch.Available = true;
			// Reads back the host state to confirm the push.
			AudioVolumeState state;
			try
			{
				state = await _broadcast.GetVolumeAsync(ch.SourceId, token).ConfigureAwait(true);
			}
			catch (OperationCanceledException)
			{
				AudioMuteLog.Write($"PUSH getVolume cancelled id={ch.SourceId}");
				return;
			}
			catch (Exception probeEx)
			{
				if (token.IsCancellationRequested)
				{
					AudioMuteLog.Write($"PUSH getVolume cancelled id={ch.SourceId}: {probeEx.Message}");
					return;
				}
				AudioMuteLog.Write($"PUSH getVolume FAIL id={ch.SourceId}: {probeEx.Message}");
				AudioDiagText = $"mute [{ch.SourceId}]→{ch.Muted} | getVolume fail: {probeEx.Message}";
				return;
			}

			// Converts the host volume to percent and allows a 1.5-point tolerance. For example,
			// want 70 and host 0.69 gives 69, a difference of 1, which passes.
			var hostPct = Math.Clamp(state.Volume * 100.0, 0, 100);
			var wantPct = ch.Muted ? 0 : ch.VolumePercent;
			var muteOk = state.Muted == ch.Muted;
			var volOk = Math.Abs(hostPct - wantPct) <= 1.5;
			AudioMuteLog.Write($"PUSH confirm id={ch.SourceId} hostMuted={state.Muted} hostVol={state.Volume:0.###} muteOk={muteOk} volOk={volOk}");
			// Re-sends only the parts that did not match.
			if (!muteOk)
			{
				AudioMuteLog.Write($"PUSH re-mute id={ch.SourceId} want={ch.Muted}");
				await _broadcast.SetMutedAsync(ch.SourceId, ch.Muted, token).ConfigureAwait(true);
			}

			if (!volOk)
			{
				AudioMuteLog.Write($"PUSH re-vol id={ch.SourceId} wantEff={effectiveVol:0.###}");
				await _broadcast.SetVolumeAsync(ch.SourceId, effectiveVol, token).ConfigureAwait(true);
			}

			// If the second read-back fails, the verdict keeps the first read's values.
			try
			{
				state = await _broadcast.GetVolumeAsync(ch.SourceId, token).ConfigureAwait(true);
				hostPct = Math.Clamp(state.Volume * 100.0, 0, 100);
				muteOk = state.Muted == ch.Muted;
				volOk = Math.Abs(hostPct - wantPct) <= 1.5;
			}
			catch { /* ignore */ }

			// A muted channel passes only if the host volume is at most 1.5%; an unmuted one
			// passes if the volume is within tolerance.
			var ok = muteOk && (ch.Muted ? hostPct <= 1.5 : volOk);
			AudioDiagText = $"mute [{ch.DisplayName}/{ch.SourceId}]→{(ch.Muted ? "ON" : "OFF")} | host muted={state.Muted} vol={state.Volume:0.##} | {(ok ? "OK" : "MISMATCH")}";
			AudioMuteLog.Write("PUSH done " + AudioDiagText);
		}
		catch (OperationCanceledException)
		{
			AudioMuteLog.Write($"PUSH cancelled id={ch.SourceId}");
		}
		catch (Exception ex)
		{
			AudioMuteLog.Write($"PUSH ERROR id={ch.SourceId}: {ex.Message}");
			AudioDiagText = "Audio [" + ch.DisplayName + "]: " + ex.Message;
			LastError = AudioDiagText;
			ch.Available = true;
		}
	}

	/// <summary>Gọi từ nút bấm — không phụ thuộc đồng bộ hai chiều checkbox ↔ property.</summary>
	public void ToggleAudioMute(AudioChannelVm? channel)
	{
		// Only flips Muted; the property-changed handler does the prefs update, persist and push.
		if (channel is null)
		{
			AudioMuteLog.Write("CLICK mute ignored — channel null (Tag binding miss?)");
			AudioDiagText = "mute click: channel null";
			return;
		}

		var next = !channel.Muted;
		AudioMuteLog.Write($"CLICK mute id={channel.SourceId} kind={channel.Kind} {channel.Muted}→{next} connected={_broadcast.IsConnected}");
		AudioDiagText = $"mute click [{channel.DisplayName}]→{(next ? "ON" : "OFF")}…";
		channel.Muted = next;
	}

	/// <summary>
	/// Makes the avatar channel's mute equal !KeepVideoAudio. SuppressPush makes the handler skip
	/// this change, so no touch marker is written and KeepVideoAudio is not written back. Prefs are
	/// updated directly, and the channel is pushed only when asked and connected.
	/// </summary>
	private void SyncKeepVideoAudioFromMixer(bool push)
	{
		var avatar = AudioChannels.FirstOrDefault(c => c.Kind == AudioChannelKind.Avatar);
		if (avatar is null)
			return;

		var wantAvatarMuted = !KeepVideoAudio;
		if (avatar.Muted == wantAvatarMuted)
			return;

		avatar.SuppressPush = true;
		avatar.Muted = wantAvatarMuted;
		avatar.SuppressPush = false;

		_audioPrefs[avatar.SourceId] = (avatar.VolumePercent, avatar.Muted);
		if (push && _broadcast.IsConnected)
			_ = PushAudioChannelAsync(avatar);
	}

	private async Task ReapplyAudioPrefsAsync(string sourceId)
	{
		if (!_broadcast.IsConnected || string.IsNullOrWhiteSpace(sourceId))
			return;

		// Later sources override earlier ones: defaults first, then prefs, then the live channel.
		// For example, a decor id with no prefs and no channel is sent muted at 100.
		var vol = 100.0;
		// Mặc định: mic và avatar không mute, các nguồn khác mute.
		var muted = !string.Equals(sourceId, "mic", StringComparison.OrdinalIgnoreCase)
		            && !string.Equals(sourceId, "avatar", StringComparison.OrdinalIgnoreCase);
		if (string.Equals(sourceId, "avatar", StringComparison.OrdinalIgnoreCase))
			muted = !KeepVideoAudio;
		if (_audioPrefs.TryGetValue(sourceId, out var pref))
		{
			vol = pref.volumePercent;
			muted = pref.muted;
		}

		var ch = AudioChannels.FirstOrDefault(c => string.Equals(c.SourceId, sourceId, StringComparison.OrdinalIgnoreCase));
		if (ch is not null)
		{
			vol = ch.VolumePercent;
			muted = ch.Muted;
		}

		try
		{
			// Percent becomes linear clamped to 0–1, so 150 becomes 1.0 and -5 becomes 0.
			var (hostMuted, hostVol) = HostAudio(muted, Math.Clamp(vol / 100.0, 0, 1));
			// Mute trước volume, không văng nếu source off-scene / chưa load.
			await _broadcast.SetMutedAsync(sourceId, hostMuted).ConfigureAwait(true);
			await _broadcast.SetVolumeAsync(sourceId, hostVol).ConfigureAwait(true);
		}
		catch { /* ignore */ }
	}
}
