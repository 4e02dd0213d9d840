/*
 * Holds the bindable state of a shell view for a live chat panel, a seller knowledge form and
 * auto-reply controls. CommunityToolkit's [ObservableProperty] generator turns each private field
 * into a public property that raises change notifications, so bound views refresh whenever other
 * parts of this partial class assign the property. Label fields carry display text, and the Show
 * flags are booleans that views can bind to visibility.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security;
using System.Windows;
using System.Windows.Threading;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _youtubeChatIngesting;

    /// <summary>
    /// [NotNull] is only a nullable-analysis annotation with no runtime check, so a label read
    /// before anything assigns it is still null.
    /// </summary>
    [ObservableProperty]
    [NotNull]
    private string? _connectYoutubeLabel;

    [ObservableProperty]
    [NotNull]
    private string? _disconnectYoutubeLabel;

    [ObservableProperty]
    [NotNull]
    private string? _liveChatConnectLabel;

    [ObservableProperty]
    [NotNull]
    private string? _liveChatHintLabel;

    [ObservableProperty]
    [NotNull]
    private string? _liveChatConnectedLabel;

    [ObservableProperty]
    [NotNull]
    private string? _liveChatConnectingLabel;

    [ObservableProperty]
    [NotNull]
    private string? _liveChatEmptyLabel;

    [ObservableProperty]
    [NotNull]
    private string? _replyWithAiLabel;

    [ObservableProperty]
    [NotNull]
    private string? _sendCommentLabel;

    [ObservableProperty]
    [NotNull]
    private string? _commentComposerText;

    [ObservableProperty]
    private bool _showLiveChatConnectButton;

    [ObservableProperty]
    private bool _showLiveChatHint;

    [ObservableProperty]
    private bool _showCommentFeed;

    [ObservableProperty]
    private bool _showCommentFeedEmpty;

    [ObservableProperty]
    private bool _showCommentFeedList;

    [ObservableProperty]
    private bool _showCommentComposer;

    /// <summary>
    /// Starts true, so the feed counts as empty before any comment is added.
    /// </summary>
    [ObservableProperty]
    private bool _commentFeedEmpty = true;

    [ObservableProperty]
    private bool _isLiveChatConnecting;

    [ObservableProperty]
    private bool _showLiveChatBadge;

    #region Seller knowledge

    [ObservableProperty]
    [NotNull]
    private string? _knowledgeSectionLabel;

    [ObservableProperty]
    [NotNull]
    private string? _saveKnowledgeLabel;

    [ObservableProperty]
    [NotNull]
    private string? _knowledgeProductName;

    [ObservableProperty]
    [NotNull]
    private string? _knowledgePrice;

    [ObservableProperty]
    [NotNull]
    private string? _knowledgeShipping;

    [ObservableProperty]
    [NotNull]
    private string? _knowledgeReturn;

    [ObservableProperty]
    [NotNull]
    private string? _knowledgeVariants;

    [ObservableProperty]
    [NotNull]
    private string? _knowledgePromotion;
    #endregion

    #region Auto-reply

    /// <summary>
    /// Defaults to false, so auto-reply starts switched off.
    /// </summary>
    [ObservableProperty]
    private bool _commentAutoReply;

    [ObservableProperty]
    [NotNull]
    private string? _knowledgeGateText;

    /// <summary>
    /// Declared nullable, so the generated property accepts null as well as a comment item.
    /// </summary>
    [ObservableProperty]
    private CommentItemVm? _selectedComment;

    [ObservableProperty]
    private int _unseenCommentCount;

    [ObservableProperty]
    private bool _showNewCommentsButton;

    [ObservableProperty]
    [NotNull]
    private string? _newCommentsButtonLabel;
    #endregion
}
