using WelroVex.Studio.Application;
using WelroVex.Studio.Infrastructure.Desktop;
using WelroVex.Studio.Infrastructure;
using WelroVex.Studio.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using ApplicationServices = WelroVex.Studio.Application.Services;
using InfrastructureDevices = WelroVex.Studio.Infrastructure.Devices;
using InfrastructureVideo = WelroVex.Studio.Infrastructure.Video;
using InfrastructureMedia = WelroVex.Studio.Infrastructure.Media;
using InfrastructurePreview = WelroVex.Studio.Infrastructure.Preview;
using LivestreamModel = WelroVex.Studio.Models.LivestreamModel;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Notification.Wpf;
using WelroVex.Studio.Services.Diagnostics;
using WelroVex.Studio.Domain;
using WelroVex.Studio.Properties;
using WelroVex.Studio.Views;
using WelroVex.Studio.Services.Plans;
using WelroVex.Studio.Services.Updates;
using Diag = System.Diagnostics;
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Media;
using System.Windows;
using System.Windows.Media;
using Button = System.Windows.Controls.Button;
using Application = System.Windows.Application;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
        [ObservableProperty] private string youtubeFeedText;
        [ObservableProperty] private ImageSource? latestCommentAvatar;
        [ObservableProperty] private string latestCommentAuthor;
        [ObservableProperty] private bool hasLatestCommentAvatar;

        [ObservableProperty] private bool decorToolIsText;

        /// <summary>
        /// Text and frame tools both drive the utility bar and its toggle colour, so each handler
        /// raises both.
        /// </summary>
        partial void OnDecorToolIsTextChanged(bool value)
        {
            OnPropertyChanged(nameof(ShowDecorUtilityBar));
            OnPropertyChanged(nameof(DecorUtilityToggleColor));
        }

        [ObservableProperty] private bool decorToolIsFrame;

        /// <summary>
        /// Only the frame tool also affects the frame tile highlight.
        /// </summary>
        partial void OnDecorToolIsFrameChanged(bool value)
        {
            OnPropertyChanged(nameof(ShowDecorUtilityBar));
            OnPropertyChanged(nameof(DecorUtilityToggleColor));
            OnPropertyChanged(nameof(DecorFrameTileHighlightColor));
        }

        [ObservableProperty] private MediaCardVm? selectedAvatar;

        partial void OnSelectedAvatarChanged(MediaCardVm? value)
        {
            OnPropertyChanged(nameof(AvatarDetailHeaderIcon));

            // Compared by reference, so an equal but distinct card does not re-raise
            // SelectedDetail. Clearing the selection while SelectedDetail is also null does
            // re-raise it, since two nulls compare equal.
            if (ReferenceEquals(value, SelectedDetail))
                OnPropertyChanged(nameof(SelectedDetail));
        }

        [ObservableProperty] private MediaCardVm? selectedDecor;

        partial void OnSelectedDecorChanged(MediaCardVm? value)
        {
            OnPropertyChanged(nameof(DecorDetailHeaderIcon));

            // Same reference rule as the avatar handler: only the exact instance SelectedDetail
            // returns triggers its notification.
            if (ReferenceEquals(value, SelectedDetail))
                OnPropertyChanged(nameof(SelectedDetail));
        }

        /// <summary>
        /// A change to the detail view also flips ShowGlobalModalHost. The device picker below
        /// feeds the same host, so both sources must keep raising it.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShowDetailView))]
        [NotifyPropertyChangedFor(nameof(ShowGlobalModalHost))]
        private DetailViewVm? detailView;

        [ObservableProperty] private bool showDevicePickerModal;

        /// <summary>
        /// ShowGlobalModalHost depends on this flag as well as on DetailView; dropping this raise
        /// leaves the host stale when only the picker opens or closes.
        /// </summary>
        partial void OnShowDevicePickerModalChanged(bool value)
        {
            OnPropertyChanged(nameof(ShowGlobalModalHost));
        }

        [ObservableProperty] private string devicePickerMessage;
        [ObservableProperty] private bool devicePickerCanConfirm;
        [ObservableProperty] private string devicesUsageLabel;

        /// <summary>
        /// SettingsDevicesUsageLabel gets no notification of its own, so it is raised from here.
        /// </summary>
        partial void OnDevicesUsageLabelChanged(string value)
        {
            OnPropertyChanged(nameof(SettingsDevicesUsageLabel));
        }

        [ObservableProperty] private string planStatusNotice;

        /// <summary>
        /// The Settings mirror is raised first, then a layout pass is requested.
        /// </summary>
        partial void OnPlanStatusNoticeChanged(string value)
        {
            OnPropertyChanged(nameof(SettingsPlanStatusNotice));
            RequestLayoutIfPossible();
        }

        [ObservableProperty] private string entitlementNotice;

        partial void OnEntitlementNoticeChanged(string value)
        {
            OnPropertyChanged(nameof(SettingsEntitlementNotice));
        }

        [ObservableProperty]
        private string myDevicesStatus;

        [ObservableProperty] private string adminWorkspaceQuery;
        [ObservableProperty] private Services.ApiAdminWorkspace? selectedAdminWorkspace;

        /// <summary>
        /// Every computed property that reads the selected workspace must be raised here, or it
        /// keeps showing the previous workspace.
        /// </summary>
        partial void OnSelectedAdminWorkspaceChanged(Services.ApiAdminWorkspace? value)
        {
            OnPropertyChanged(nameof(SelectedAdminWorkspaceIsFlagged));
            OnPropertyChanged(nameof(SelectedAdminWorkspaceIsSuspended));
            OnPropertyChanged(nameof(SelectedAdminWorkspaceHasRestrictions));
            OnPropertyChanged(nameof(SelectedAdminWorkspaceActions));
            OnPropertyChanged(nameof(CanRunSelectedAdminWorkspaceAction));
        }

        [ObservableProperty] private string adminMaxDevices;
        [ObservableProperty] private string adminStorageGb;
        [ObservableProperty] private string adminMonthlyCredits;
        [ObservableProperty] private DateTime? adminContractEnd;
        [ObservableProperty] private string adminNote;
        [ObservableProperty] private string adminReason;
        [ObservableProperty] private string adminStatus;

        [ObservableProperty] private string aboutSectionLabel;
        [ObservableProperty] private string diagnosticsSectionLabel;
        [ObservableProperty] private string legalAttributionText;
        [ObservableProperty] private string studioVersionText;
        [ObservableProperty] private string openNoticeLabel;
        [ObservableProperty] private string openLogsLabel;
        [ObservableProperty] private string exportDiagnosticsLabel;
        [ObservableProperty] private string diagnosticsStatusText;
}
