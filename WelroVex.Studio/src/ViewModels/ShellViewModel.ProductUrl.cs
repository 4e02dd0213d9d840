/*
 * Commands for the AI Studio product brief. A product link is checked and sent to the backend, and
 * the returned brief is stored and shown. Media files are attached by copying them into the
 * brief's media folder. Saving, generating a script or applying the brief writes a
 * SessionKnowledge record and reloads knowledge. Each outcome is reported through a localized
 * status string.
 */
using System.IO;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Domain.Comments;
using Microsoft.Win32;

namespace WelroVex.Studio.ViewModels;

public sealed partial class ShellViewModel
{
	[RelayCommand(CanExecute = nameof(CanAnalyzeAiStudioProductLink))]
	private async Task AnalyzeAiStudioProductLinkAsync()
	{
		// The checks run in this order: empty link, then not an absolute http/https URL, then no
		// backend URL.
		var url = (AiStudioProductLink ?? "").Trim();
		if (string.IsNullOrWhiteSpace(url))
		{
			AiStudioStatus = _localizer["Home_AiStudioNeedLink"];
			return;
		}

		if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
		    (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
		{
			AiStudioStatus = _localizer["Home_AiStudioInvalidLink"];
			return;
		}

		if (string.IsNullOrWhiteSpace(BackendUrl))
		{
			AiStudioStatus = _localizer["Home_AiStudioNeedBackend"];
			return;
		}

		// The analyzing flag is reset in finally, so it also clears after a failure.
		AiStudioAnalyzing = true;
		AiStudioStatus = string.Format(_localizer["Home_AiStudioAnalyzing"], uri.Host);

		try
		{
			var stored = _authStore.Load();
			var accessToken = stored.AccessToken;
			var resp = await _apiClient.ImportProductUrlAsync(BackendUrl, accessToken, url).ConfigureAwait(true);
			var brief = ProductBriefVm.FromApi(resp);
			AiStudioProductBrief = brief;
			_productBriefStore.Save(brief);
			// A warning from the backend replaces the success message.
			AiStudioStatus = string.IsNullOrWhiteSpace(brief.Warning)
				? string.Format(_localizer["Home_AiStudioAnalyzeOk"], brief.PlatformBadge)
				: brief.Warning!;
		}
		catch (Exception ex)
		{
			// On failure the shown brief is cleared, but any previously stored brief is left
			// alone.
			AiStudioProductBrief = null;
			AiStudioStatus = string.Format(_localizer["Home_AiStudioAnalyzeFail"], ex.Message);
		}
		finally
		{
			AiStudioAnalyzing = false;
		}
	}

	[RelayCommand]
	private void AiStudioPickAttachment()
	{
		if (AiStudioProductBrief is null)
		{
			AiStudioStatus = _localizer["Home_AiStudioAttachNeedBrief"];
			return;
		}

		AiStudioAddProductMedia();
	}

	[RelayCommand]
	private void AiStudioAddProductMedia()
	{
		var brief = AiStudioProductBrief;
		if (brief is null)
			return;

		var dlg = new OpenFileDialog
		{
			Title = _localizer["Home_AiStudioAddMedia"],
			Filter = "Ảnh / Video|*.png;*.jpg;*.jpeg;*.webp;*.gif;*.mp4;*.mov;*.webm|Tất cả|*.*",
			Multiselect = true
		};
		if (dlg.ShowDialog() != true)
			return;

		// Each file is copied under a new 32-hex-digit id plus its original extension, so adding
		// the same file twice makes two copies. A file that fails is skipped silently.
		var dir = _productBriefStore.MediaDirFor(brief.Id);
		foreach (var path in dlg.FileNames)
		{
			try
			{
				if (!File.Exists(path)) continue;
				var ext = Path.GetExtension(path);
				var storedId = Guid.NewGuid().ToString("N");
				var dest = Path.Combine(dir, storedId + ext);
				File.Copy(path, dest, overwrite: true);

				// Anything that is not a video extension, including .gif, gets the image kind.
				var kind = IsVideoExt(ext) ? "video" : DynamicTvcImage;
				var media = new ProductBriefMediaVm
				{
					Id = storedId,
					Kind = kind,
					Url = dest,
					LocalPath = dest,
					Role = brief.Media.Count == 0 ? "hero" : "gallery",
					Caption = Path.GetFileName(path)
				};
				media.TryLoadPreview();
				brief.Media.Add(media);
			}
			catch { }
		}

		// Notifies and saves once after the loop, even when every file failed.
		brief.NotifyMediaChanged();
		_productBriefStore.Save(brief);
		AiStudioStatus = string.Format(_localizer["Home_AiStudioMediaAdded"], brief.Media.Count);
	}

	[RelayCommand]
	private void AiStudioRemoveProductMedia(ProductBriefMediaVm? item)
	{
		var brief = AiStudioProductBrief;
		if (brief is null || item is null)
			return;

		// The item leaves the list before the file is deleted, and a failed delete is ignored.
		brief.Media.Remove(item);
		brief.NotifyMediaChanged();
		try
		{
			if (!string.IsNullOrWhiteSpace(item.LocalPath) && File.Exists(item.LocalPath))
				File.Delete(item.LocalPath);
		}
		catch { }

		_productBriefStore.Save(brief);
	}

	[RelayCommand]
	private void AiStudioSaveProductBrief()
	{
		var brief = AiStudioProductBrief;
		if (brief is null)
			return;

		// Saving marks the brief reviewed and ready, then feeds it to the session knowledge.
		brief.NeedsReview = false;
		brief.Status = "ready";
		_productBriefStore.Save(brief);
		ApplyProductBriefToSessionKnowledge(brief);
		AiStudioStatus = _localizer["Home_AiStudioBriefSaved"];
	}

	[RelayCommand]
	private void AiStudioApplyBriefToKnowledge()
	{
		var brief = AiStudioProductBrief;
		if (brief is null)
		{
			AiStudioStatus = _localizer["Home_AiStudioAttachNeedBrief"];
			return;
		}

		ApplyProductBriefToSessionKnowledge(brief);
		AiStudioStatus = _localizer["Home_AiStudioKnowledgeApplied"];
	}

	[RelayCommand]
	private void AiStudioGenerateScriptFromBrief()
	{
		var brief = AiStudioProductBrief;
		if (brief is null)
		{
			AiStudioStatus = _localizer["Home_AiStudioAttachNeedBrief"];
			return;
		}

		brief.ScriptDraft = brief.BuildScriptDraft();
		// If review is still needed, the status stays needs_review even with a script draft.
		brief.Status = brief.NeedsReview ? "needs_review" : "script_ready";
		_productBriefStore.Save(brief);
		ApplyProductBriefToSessionKnowledge(brief);
		AiStudioStatus = _localizer["Home_AiStudioScriptGenerated"];
	}

	[RelayCommand]
	private void AiStudioCopyScriptDraft()
	{
		var brief = AiStudioProductBrief;
		if (brief is null || string.IsNullOrWhiteSpace(brief.ScriptDraft))
		{
			AiStudioStatus = _localizer["Home_AiStudioNoScriptYet"];
			return;
		}

		try
		{
			// A clipboard failure shows its message as the status.
			System.Windows.Clipboard.SetText(brief.ScriptDraft);
			AiStudioStatus = _localizer["Home_AiStudioScriptCopied"];
		}
		catch (Exception ex)
		{
			AiStudioStatus = ex.Message;
		}
	}

	[RelayCommand]
	private void AiStudioClearProductBrief()
	{
		// Clears only the in-memory brief; the stored copy stays, so EnsureAiStudioBriefLoaded can
		// load it again.
		AiStudioProductBrief = null;
		AiStudioStatus = "";
	}

	/// <summary>
	/// Nếu brief đã lưu từ lần trước, tự nạp để nút hoạt động ngay khi mở tab.
	/// </summary>
	private void EnsureAiStudioBriefLoaded()
	{
		if (AiStudioProductBrief is not null)
			return;
		try
		{
			var brief = _productBriefStore.LoadLatest();
			if (brief is null)
				return;
			AiStudioProductBrief = brief;
			// The link box is filled from the brief only when it is empty, so a typed link is
			// kept.
			if (string.IsNullOrWhiteSpace(AiStudioProductLink)
			    && !string.IsNullOrWhiteSpace(brief.SourceUrl))
				AiStudioProductLink = brief.SourceUrl;
		}
		catch { /* ignore */ }
	}

	private void ApplyProductBriefToSessionKnowledge(ProductBriefVm brief)
	{
		ArgumentNullException.ThrowIfNull(brief);
		// The pack id is chosen in this order: matched product id, then "platform:externalId" (for
		// example "shop:123"), then the brief's own id.
		var packId = !string.IsNullOrWhiteSpace(brief.MatchedProductId)
			? brief.MatchedProductId
			: !string.IsNullOrWhiteSpace(brief.ExternalId)
				? $"{brief.Platform}:{brief.ExternalId}"
				: brief.Id;

		// With no label, the amount is rounded to a whole number and the currency is appended
		// without a space, so 199000.4 and "VND" give "199000VND".
		var priceLabel = string.IsNullOrWhiteSpace(brief.PriceLabel)
			? $"{brief.PriceAmount:0}{brief.Currency}"
			: brief.PriceLabel.Trim();

		var kb = new SessionKnowledge(
			ProductId: packId,
			ProductName: brief.Name.Trim(),
			Price: priceLabel,
			Shipping: brief.ShippingInfo.Trim(),
			ReturnPolicy: brief.AfterSalesPolicy.Trim(),
			Variants: brief.Variants.Trim(),
			Category: brief.Category.Trim(),
			Promotion: brief.Promotion.Trim(),
			SellingPoints: brief.SellingPointsList);

		// Reloads knowledge after saving so the UI shows the new record.
		_knowledgeStore.Save(kb);
		LoadKnowledge();
	}

	private void RefreshAiStudioProductStrings()
	{
		AiStudioBriefSaveLabel = _localizer["Home_AiStudioBriefSave"];
		AiStudioAddMediaLabel = _localizer["Home_AiStudioAddMedia"];
		AiStudioGenerateScriptLabel = _localizer["Home_AiStudioGenerateScript"];
		AiStudioCopyScriptLabel = _localizer["Home_AiStudioCopyScript"];
		AiStudioApplyKnowledgeLabel = _localizer["Home_AiStudioApplyKnowledge"];
		AiStudioMediaEmptyHint = _localizer["Home_AiStudioMediaEmpty"];
	}

	/// <summary>
	/// Four extensions count as video, compared case-insensitively; .m4v is included even though
	/// the dialog's media filter does not list it.
	/// </summary>
	private static bool IsVideoExt(string ext)
	{
		return ext is not null
		       && (ext.Equals(".mp4", StringComparison.OrdinalIgnoreCase)
		           || ext.Equals(".mov", StringComparison.OrdinalIgnoreCase)
		           || ext.Equals(".webm", StringComparison.OrdinalIgnoreCase)
		           || ext.Equals(".m4v", StringComparison.OrdinalIgnoreCase));
	}
}
