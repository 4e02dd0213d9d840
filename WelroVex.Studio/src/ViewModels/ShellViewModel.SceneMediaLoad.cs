using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Domain.Broadcast;
using WelroVex.Studio.Domain.ModeA;
using WelroVex.Studio.Domain.Voice;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    /// <summary>Filtro de mídia da lista «Biblioteca».</summary>
    public enum LibraryPickerMediaFilter
    {
        All,
        Video,
        Image,
        Uploads,
        Stickers,
        Effects,
        CreateMenu,
    }

    /// <summary>Carrega os clips da playlist na sessão Mode A e faz publish do avatar e dos overlays.</summary>
    private async Task TryLoadSceneMediaAsync()
    {
        // State is reset before the session is built, so an empty or not-ready session leaves no
        // stale playlist behind.
        HasAvatarLoaded = false;
        _playlist.Stop();
        _playlistSession = null;
        PlaylistStatusText = string.Empty;

        var session = BuildModeASession();
        var clips = session.GetClips();
        // With no clips, nothing is published and HasAvatarLoaded stays false; only the live scene
        // and the preview are refreshed.
        if (clips.Count == 0)
        {
            await SoftRefreshLiveSceneAsync(session).ConfigureAwait(true);
            StopPreviewLoop();
            StartPreviewLoop();
            return;
        }

        // Throws after the reset above, so a failure leaves the playlist stopped and without a
        // session.
        if (!session.IsReady(out var err))
            throw new InvalidOperationException(err ?? "Mode A not ready");

        await _modeA.ApplyAsync(session, _broadcast).ConfigureAwait(true);

        HasAvatarLoaded = true;
        _decorTextHostPresent = !string.IsNullOrWhiteSpace(session.DecorText);
        await ApplyOverlayVisibilityAsync().ConfigureAwait(true);

        // Câmera é oposta ao avatar: se a sessão liga o avatar, câmera fica off.
        if (BroadcastModeUsesCamera)
        {
            _cameraOnAir = false;
            await PutCameraOnAirAsync(false).ConfigureAwait(true);
        }

        _playlistSession = session;
        // The hook is set before Start so that the first clip advance already syncs the avatar.
        _playlist.BeforeAdvanceClip = SyncPlaylistSessionAvatar;
        // Bumped only after _playlistSession and the advance hook are set, so the new generation
        // always refers to this session.
        Interlocked.Increment(ref _liveSceneRefreshGeneration);

        // Host mode returns early: the avatar stays hidden, the playlist is not started, and the
        // status text, preview, audio mix and voice host are left unchanged.
        if (IsBroadcastModeHost)
        {
            try { await _broadcast.SetVisibleAsync("avatar", visible: false).ConfigureAwait(true); }
            catch { /* ignore */ }
            try { await PushAllLayerAnimsToHostAsync().ConfigureAwait(true); }
            catch { /* ignore */ }
            return;
        }
        else
            _playlist.Start(session, _broadcast, _modeA);

        try { await _broadcast.PlayAsync("avatar").ConfigureAwait(true); }
        catch { /* ignore */ }

        try { await _broadcast.SetVisibleAsync("avatar", session.AvatarVisible).ConfigureAwait(true); }
        catch { /* ignore */ }

        if (_holdEnterSessionAudio)
        {
            // Both mute and volume 0 are sent, and each failure is ignored on its own.
            try { await _broadcast.SetMutedAsync("avatar", true).ConfigureAwait(true); }
            catch { }
            try { await _broadcast.SetVolumeAsync("avatar", 0).ConfigureAwait(true); }
            catch { }
        }

        if (session.GetValidDecorLayers().Count > 0 || DecorLibrary.Any(c => !string.IsNullOrWhiteSpace(c.LocalPath) && File.Exists(c.LocalPath)))
        {
            // Rebuilds the session instead of reusing it, so the refresh sees the current decor
            // state.
            try { await SoftRefreshLiveSceneAsync(BuildModeASession()).ConfigureAwait(true); }
            catch { }
        }

        // A single clip shows no status; with 3 clips it reads "playlist · 1/3 · a.mp4".
        if (clips.Count > 1)
            PlaylistStatusText = $"playlist · 1/{clips.Count} · {System.IO.Path.GetFileName(clips[0])}";

        StopPreviewLoop();
        StartPreviewLoop();
        QueueRebuildAudioMixer();
        // clips[0] is safe here because the empty case returned above.
        SetPlayingAvatar(clips[0]);

        // Reenvia a transformação de cada overlay ativo (não-background) com fonte definida.
        foreach (var l in session.GetValidDecorLayers().Where(l => !l.IsBackground))
        {
            if (!string.IsNullOrWhiteSpace(l.SourceId))
                _ = NudgeDecorTransformAsync(l);
        }

        try { await PushAllLayerAnimsToHostAsync().ConfigureAwait(true); }
        catch { /* ignore */ }

        // Reajusta as caixas de texto auto-size no host depois de aplicada a visibilidade dos overlays.
        try { await FitAllAutoTextBoxesToHostAsync().ConfigureAwait(true); }
        catch { /* ignore */ }

        // Voice AI: liga o voice host se ainda não estiver a correr e houver script da sessão.
        if (HostModeIsVoice
            && IsBroadcastModeAi
            && !IsVoiceHostRunning
            && _sessionLiveScriptId.HasValue)
        {
            try { await ToggleVoiceHostAsync().ConfigureAwait(true); }
            catch { /* segue sem bloquear o start. */ }
        }
    }
}
