using System.Windows;
using WelroVex.Studio.ViewModels;

namespace WelroVex.Studio;

/// <summary>
/// The AI live room in a window of its own, beside the studio. The shell keeps it open while it
/// shows the same room instance and reuses it (see OpenAiLiveRoom).
/// </summary>
public partial class AiStudioWindow : Window
{
    public AiStudioWindow(AiLiveRoomViewModel viewModel, Window? owner)
    {
        InitializeComponent();
        ViewModel = viewModel;
        DataContext = viewModel;
        if (owner is not null && !ReferenceEquals(owner, this))
        {
            Owner = owner;
        }

        // "Tạo phòng live" asks the window to close, so the room that made a session can't make a second.
        viewModel.CloseRequested += OnCloseRequested;
        // Clearing the DataContext on close detaches the room panel from the room, which the shell
        // reuses in a later window.
        Closed += (_, _) =>
        {
            viewModel.CloseRequested -= OnCloseRequested;
            DataContext = null;
        };
    }

    private void OnCloseRequested(object? sender, EventArgs e) => Close();

    /// <summary>The room this window shows.</summary>
    public AiLiveRoomViewModel ViewModel { get; }
}
