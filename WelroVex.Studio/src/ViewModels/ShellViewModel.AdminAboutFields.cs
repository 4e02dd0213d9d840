/*
 * Holds part of the shell view model's bindable state: YouTube feed and latest-comment display,
 * decor tool and selection, the detail view, device picker and plan notices, admin workspace
 * editing, and the About and Diagnostics texts. CommunityToolkit's generator turns each
 * [ObservableProperty] field into a public PascalCase property that raises PropertyChanged when
 * its value changes.
 */
using WelroVex.Studio.Application;
using WelroVex.Studio.Infrastructure;
using WelroVex.Studio.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using WelroVex.Studio.Domain;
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
        /// <summary>
        /// The avatar flag is a separate property, so setting the avatar image does not update it
        /// by itself.
        /// </summary>
        [ObservableProperty] private string youtubeFeedText;
        [ObservableProperty] private ImageSource? latestCommentAvatar;
        [ObservableProperty] private string latestCommentAuthor;
        [ObservableProperty] private bool hasLatestCommentAvatar;

        /// <summary>
        /// The text and frame tool flags are two independent booleans; the attributes alone do not
        /// keep them mutually exclusive.
        /// </summary>
        [ObservableProperty] private bool decorToolIsText;

        [ObservableProperty] private bool decorToolIsFrame;

        [ObservableProperty] private MediaCardVm? selectedAvatar;

        [ObservableProperty] private MediaCardVm? selectedDecor;

        /// <summary>
        /// Changing DetailView also raises PropertyChanged for ShowDetailView and
        /// ShowGlobalModalHost, so bindings on those two names are re-read.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShowDetailView))]
        [NotifyPropertyChangedFor(nameof(ShowGlobalModalHost))]
        private DetailViewVm? detailView;

        [ObservableProperty] private bool showDevicePickerModal;

        [ObservableProperty] private string devicePickerMessage;
        [ObservableProperty] private bool devicePickerCanConfirm;
        [ObservableProperty] private string devicesUsageLabel;

        [ObservableProperty] private string planStatusNotice;

        [ObservableProperty] private string entitlementNotice;

        [ObservableProperty]
        private string myDevicesStatus;

        [ObservableProperty] private string adminWorkspaceQuery;
        [ObservableProperty] private Services.ApiAdminWorkspace? selectedAdminWorkspace;

        /// <summary>
        /// Admin limits are kept as strings, the form in which text inputs bind them, while the
        /// contract end is a nullable DateTime, so having no date is a valid state.
        /// </summary>
        [ObservableProperty] private string adminMaxDevices;
        [ObservableProperty] private string adminStorageGb;
        [ObservableProperty] private string adminMonthlyCredits;
        [ObservableProperty] private DateTime? adminContractEnd;
        [ObservableProperty] private string adminNote;
        [ObservableProperty] private string adminReason;
        [ObservableProperty] private string adminStatus;

        /// <summary>
        /// Labels and status text for the About and Diagnostics sections.
        /// </summary>
        [ObservableProperty] private string aboutSectionLabel;
        [ObservableProperty] private string diagnosticsSectionLabel;
        [ObservableProperty] private string legalAttributionText;
        [ObservableProperty] private string studioVersionText;
        [ObservableProperty] private string openNoticeLabel;
        [ObservableProperty] private string openLogsLabel;
        [ObservableProperty] private string exportDiagnosticsLabel;
        [ObservableProperty] private string diagnosticsStatusText;
}
