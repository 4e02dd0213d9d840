/*
 * Keeps a 9:16 preview frame sized to the largest rectangle that fits its host, and loops the
 * avatar video chosen in the ShellViewModel. OnLoaded subscribes to the view model's
 * PropertyChanged, and OnUnloaded unsubscribes, stops playback and drops the reference, so _vm is
 * set only between those two events. A change to the preview path or to the modal's visibility
 * queues SyncPreview, which either plays that file from the start or clears the player. Clicks on
 * the card are marked handled, and avatar clicks go through the view model's select command.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using WelroVex.Studio.ViewModels;

namespace WelroVex.Studio.Controls;

/// <summary>
/// Modale « Choisir l'avatar » : preview vidéo 9:16 + grille des avatars. Changement de
/// <see cref="ShellViewModel.AvatarPickerPreviewPath"/> → le <see cref="System.Windows.Controls.MediaElement"/>
/// du host boucle la vidéo.
/// </summary>
public partial class AvatarPickerModal : System.Windows.Controls.UserControl
{
    /// <summary>Ratio cadre modale: **toujours** 9:16 portrait (pas selon les dimensions des assets).</summary>
    private const double PreviewAspect = 0.5625; // width / height — 9:16

    private ShellViewModel? _vm;

    public AvatarPickerModal()
    {
        InitializeComponent();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The view model is read from DataContext once, at load, and SyncPreview keeps reading
        // this same instance until unload.
        _vm = DataContext as ShellViewModel;
        if (_vm is not null)
        {
            _vm.PropertyChanged += OnVmPropertyChanged;
        }

        // Running both at load lets a modal that is already open size its frame and start the
        // current video without waiting for a property change.
        LayoutPreviewFrame();
        SyncPreview();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_vm is not null)
        {
            _vm.PropertyChanged -= OnVmPropertyChanged;
        }

        StopPreview();
        _vm = null;
    }

    /// <summary>
    /// Le cadre de preview reste en 9:16 fixe, quelle que soit la source, et prend le plus grand
    /// rectangle de ce ratio tenant dans l'hôte.
    /// </summary>
    private void OnPreviewHostLoaded(object sender, RoutedEventArgs e)
    {
        LayoutPreviewFrame();
    }

    private void OnPreviewHostSizeChanged(object sender, SizeChangedEventArgs e)
    {
        LayoutPreviewFrame();
    }

    private void LayoutPreviewFrame()
    {
        if (PreviewHost is null || PreviewFrame is null)
        {
            return;
        }

        double maxW = PreviewHost.ActualWidth;
        double maxH = PreviewHost.ActualHeight;
        // Before layout the host measures 0×0; below 8 pixels the frame keeps its previous size,
        // and the SizeChanged handler calls this again once the host has real dimensions.
        if (maxW < 8 || maxH < 8)
        {
            return;
        }

        // Plus grand cadre 9:16 tenant dans l'hôte.
        var fitH = maxH;
        // Height is tried first. For a 400×600 host, 600 × 0.5625 = 337.5 fits, giving 338×600
        // after rounding. For a 300×600 host, 337.5 is too wide, so width becomes 300 and height
        // 300 / 0.5625 ≈ 533.
        var fitW = fitH * PreviewAspect;

        if (fitW > maxW)
        {
            fitW = maxW;
            fitH = fitW / PreviewAspect;
        }

        PreviewFrame.Width = Math.Round(fitW);
        PreviewFrame.Height = Math.Round(fitH);
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ShellViewModel.AvatarPickerPreviewPath)
            or nameof(ShellViewModel.ShowAvatarPickerModal))
        {
            // Queued on the Dispatcher rather than called inline, so SyncPreview runs after the
            // handler returns. When both properties change, each change queues its own sync.
            Dispatcher.BeginInvoke(SyncPreview);
        }
    }

    private void SyncPreview()
    {
        // A hidden modal, or no view model at all, clears the player so that nothing keeps playing
        // behind a closed modal.
        if (_vm is null || !_vm.ShowAvatarPickerModal)
        {
            StopPreview();
            return;
        }

        var path = _vm.AvatarPickerPreviewPath;
        // An empty path or a file that does not exist clears the player instead of pointing it at
        // a missing source.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            StopPreview();
            return;
        }

        try
        {
            // Stopping first and rewinding after the new Source is set makes switching avatars
            // restart the video from its first frame.
            PreviewPlayer.Stop();
            // UriKind.Absolute needs a rooted path. A relative one throws, and the catch below
            // then clears the player.
            PreviewPlayer.Source = new Uri(path, UriKind.Absolute);
            PreviewPlayer.Position = TimeSpan.Zero;
            PreviewPlayer.Play();
        }
        catch
        {
            StopPreview();
        }
    }

    private void StopPreview()
    {
        try
        {
            PreviewPlayer.Stop();
            PreviewPlayer.Source = null;
        }
        catch
        {
            // ignore
        }
    }

    private void OnPreviewMediaEnded(object sender, RoutedEventArgs e)
    {
        try
        {
            // Rewinding and playing again on MediaEnded is what makes the preview loop.
            PreviewPlayer.Position = TimeSpan.Zero;
            PreviewPlayer.Play();
        }
        catch
        {
            // ignore
        }
    }

    private void OnCardMouseDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
    }

    private void OnItemClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not AvatarPickerItemVm item)
        {
            return;
        }

        if (DataContext is not ShellViewModel vm)
        {
            return;
        }

        if (vm.SelectAvatarPickerItemCommand.CanExecute(item))
        {
            vm.SelectAvatarPickerItemCommand.Execute(item);
        }
        // The click is marked handled even when the command refuses the item, so it does not
        // bubble on to the parent elements.
        e.Handled = true;
    }
}
