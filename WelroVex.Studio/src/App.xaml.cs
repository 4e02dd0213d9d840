using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using WelroVex.Studio.Application.Comments;
using WelroVex.Studio.Application.ModeA;
using WelroVex.Studio.Application.Settings;
using WelroVex.Studio.Application.Tts;
using WelroVex.Studio.Domain.Comments;
using WelroVex.Studio.Domain.Localization;
using WelroVex.Studio.Domain.Runtime;
using WelroVex.Studio.Domain.Theming;
using WelroVex.Studio.Infrastructure;
using WelroVex.Studio.Localization;
using WelroVex.Studio.Services;
using WelroVex.Studio.Themes;
using WelroVex.Studio.ViewModels;

namespace WelroVex.Studio;

/// <summary>
/// Composition root: builds the services, then opens <see cref="MainWindow"/> on the
/// <see cref="ShellViewModel"/>, whose constructor is where they all meet.
/// </summary>
public partial class App : System.Windows.Application
{
    private ServiceProvider? _services;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var services = new ServiceCollection();
        services.AddStudioInfrastructure();

        // The localizer is the program-wide instance, so code that reaches it through
        // LocalizationService.Instance and code that got it injected see the same culture.
        services.AddSingleton<ILocalizer>(LocalizationService.Instance);
        services.AddSingleton<WpfThemePresenter>();
        services.AddSingleton<IThemePresenter>(sp => sp.GetRequiredService<WpfThemePresenter>());
        services.AddSingleton<IUiSettingsService, UiSettingsService>();

        services.AddSingleton<ModeABroadcastOrchestrator>();
        services.AddSingleton<ModeAPlaylistRunner>();
        services.AddSingleton<TtsBroadcastService>();
        services.AddSingleton<ModeBScriptRunner>();

        services.AddSingleton<CommentReplyOrchestrator>();
        services.AddSingleton<CommentIngestHub>();

        services.AddSingleton<IAuthSessionStore, DpapiAuthSessionStore>();
        services.AddSingleton<IWelroVexApiClient, WelroVexApiClient>();
        services.AddSingleton<IProductBriefStore, ProductBriefStore>();

        services.AddSingleton<ShellViewModel>();

        _services = services.BuildServiceProvider();

        // Title bars follow the theme: windows open now, windows opened later, and every theme
        // change.
        WindowTitleBarTheme.Register(_services.GetRequiredService<WpfThemePresenter>());

        var window = new MainWindow(_services.GetRequiredService<ShellViewModel>());
        MainWindow = window;
        window.Show();
    }

    /// <summary>
    /// The main window turns a close while live into BackToHome, so a stream still running here
    /// means the program ends another way (the Windows session ends, for one): it is stopped
    /// best-effort. Then the media runtime this program started is stopped.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        if (_services is not null)
        {
            var shell = _services.GetRequiredService<ShellViewModel>();
            if (shell.IsStreaming)
            {
                shell.StopLiveBestEffortBlocking(TimeSpan.FromSeconds(3));
            }

            _services.GetRequiredService<IMediaRuntimeLauncher>().StopOwnedProcess();
        }

        base.OnExit(e);
    }
}
