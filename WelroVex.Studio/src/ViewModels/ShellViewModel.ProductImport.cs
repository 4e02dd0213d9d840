/*
 * Runs the spreadsheet product import as a small state machine held in ProductImportStep.
 * ResetProductImport sets it to "start". A chosen file is read and sent to the server for a
 * preview, whose rows are wrapped in ProductImportRowVm and copied into the shown collection. A
 * commit then sends only the create or update products and moves to "done". Every server call goes
 * through RunProductImportStepAsync, which holds ProductImportBusy for its span; the close, back
 * and server commands do nothing while it is set. All counts, labels and the commit gate read the
 * stored preview, so they fall to zero or empty when it is null.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

/// <summary>
/// Import of many products from a spreadsheet: the server's template, a preview of every row
/// (create, update or error), then the commit of the rows that passed. Steps: "start",
/// "preview", "done".
/// </summary>
public partial class ShellViewModel
{
    private const string ProductImportFileFilter = "Excel (*.xlsx)|*.xlsx";

    /// <summary>Rows of the preview, or only the error rows when that filter is on.</summary>
    public ObservableCollection<ProductImportRowVm> ProductImportRows { get; } = [];

    /// <summary>
    /// Full list of preview rows; ProductImportRows is rebuilt from it, so the errors-only filter
    /// can be switched on and off without asking the server again.
    /// </summary>
    private List<ProductImportRowVm> _productImportAllRows = [];

    /// <summary>
    /// "idle" also counts as the start step, though ResetProductImport itself only ever writes
    /// "start".
    /// </summary>
    public bool IsProductImportStart => ProductImportStep is "start" or "idle";
    public bool IsProductImportPreview => ProductImportStep == "preview";
    public bool IsProductImportDone => ProductImportStep == "done";
    public bool HasProductImportStatus => !string.IsNullOrWhiteSpace(ProductImportStatus);

    public int ProductImportCreateCount => ProductImportPreview?.CreateCount ?? 0;
    public int ProductImportUpdateCount => ProductImportPreview?.UpdateCount ?? 0;
    public int ProductImportErrorCount => ProductImportPreview?.ErrorCount ?? 0;
    public string ProductImportFaqLabel => $"{ProductImportPreview?.FaqCount ?? 0} câu hỏi FAQ";
    public IReadOnlyList<string> ProductImportFileErrors => ProductImportPreview?.FileErrors ?? [];
    public IReadOnlyList<string> ProductImportFileWarnings => ProductImportPreview?.FileWarnings ?? [];
    public bool HasProductImportFileErrors => ProductImportFileErrors.Count > 0;
    public bool HasProductImportFileWarnings => ProductImportFileWarnings.Count > 0;
    public bool ProductImportHasErrorRows => ProductImportErrorCount > 0;

    /// <summary>A file error stops the whole import; error rows are only left out.</summary>
    public bool CanCommitProductImport =>
        !ProductImportBusy
        && ProductImportPreview is not null
        && !HasProductImportFileErrors
        && ProductImportCreateCount + ProductImportUpdateCount > 0;

    /// <summary>
    /// Example: a preview with 3 creates and 2 updates reads "Nhập 5 sản phẩm"; error rows are not
    /// counted.
    /// </summary>
    public string ProductImportCommitLabel =>
        $"Nhập {ProductImportCreateCount + ProductImportUpdateCount} sản phẩm";

    public string ProductImportErrorNote => ProductImportHasErrorRows
        ? $"{ProductImportErrorCount} dòng lỗi sẽ bị bỏ qua — sửa trong file rồi chọn lại nếu cần."
        : "";

    /// <summary>
    /// Clears and refills instead of diffing, so the shown rows always keep the preview's order;
    /// with the filter off every row comes back.
    /// </summary>
    private void FilterProductImportRows()
    {
        ProductImportRows.Clear();
        foreach (var row in _productImportAllRows.Where(r => !ProductImportShowErrorsOnly || r.HasErrors))
            ProductImportRows.Add(row);
    }

    [RelayCommand]
    private void OpenProductImport()
    {
        // Opening stops if DenyWithout returns true for either permission. The reset runs before
        // the modal shows, so an earlier run's preview never reappears.
        if (DenyWithout(PermProductsEdit) || DenyWithout(PermProductsAll)) return;
        ResetProductImport();
        ShowProductImport = true;
    }

    [RelayCommand]
    private void CloseProductImport()
    {
        // Closing is ignored while a preview or commit is running.
        if (ProductImportBusy) return;
        ShowProductImport = false;
        ResetProductImport();
    }

    /// <summary>Back to the file choice, dropping the current preview.</summary>
    [RelayCommand]
    private void ProductImportBack()
    {
        if (ProductImportBusy) return;
        ResetProductImport();
    }

    private void ResetProductImport()
    {
        ProductImportStep = "start";
        ProductImportPreview = null;
        ProductImportFileName = "";
        ProductImportResult = "";
        ProductImportShowErrorsOnly = false;
        ProductImportStatus = "Tải file mẫu, điền sản phẩm (mỗi dòng một sản phẩm) rồi chọn file để kiểm tra.";
        _productImportAllRows = [];
        FilterProductImportRows();
    }

    /// <summary>
    /// Succeeds only with a non-empty access token, a workspace id that parses as a Guid and a
    /// non-blank backend URL. On failure the out values are left as an empty token or Guid.Empty,
    /// and the status reports that no server sign-in exists.
    /// </summary>
    private bool TryProductImportAuth(out string token, out Guid workspaceId)
    {
        var auth = _authStore.Load();
        token = auth.AccessToken ?? "";
        workspaceId = Guid.Empty;
        if (token.Length > 0 && Guid.TryParse(auth.WorkspaceId, out workspaceId) && !string.IsNullOrWhiteSpace(BackendUrl))
            return true;
        ProductImportStatus = "Chưa đăng nhập máy chủ.";
        return false;
    }

    [RelayCommand]
    private async Task DownloadProductImportTemplateAsync()
    {
        if (ProductImportBusy || !TryProductImportAuth(out var token, out var ws)) return;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Lưu file mẫu nhập sản phẩm",
            Filter = ProductImportFileFilter,
            FileName = "mau-nhap-san-pham.xlsx",
            AddExtension = true,
        };
        // Cancelling the save dialog returns before anything is marked busy, so the status is
        // untouched.
        if (dialog.ShowDialog() != true) return;
        await RunProductImportStepAsync("Đang tải file mẫu…", "Không tải được file mẫu: ", async () =>
        {
            // ConfigureAwait(true) resumes on the captured UI context, where the bound status
            // property is then written; an existing file at the chosen path is overwritten.
            var bytes = await _apiClient.DownloadProductImportTemplateAsync(BackendUrl, token, ws).ConfigureAwait(true);
            await File.WriteAllBytesAsync(dialog.FileName, bytes).ConfigureAwait(true);
            ProductImportStatus = $"Đã lưu file mẫu: {Path.GetFileName(dialog.FileName)}. Điền sản phẩm rồi chọn file để kiểm tra.";
        }).ConfigureAwait(true);
    }

    /// <summary>
    /// One server step of the import: busy (and the given status) while it runs, its failure
    /// shown as the status after the given prefix.
    /// </summary>
    private async Task RunProductImportStepAsync(string busyStatus, string failurePrefix, Func<Task> step)
    {
        // The step lambdas change ProductImportStep only as their last action, so a throw leaves
        // the import on its current step. The finally block clears busy on both paths, and the
        // user can retry.
        ProductImportBusy = true;
        ProductImportStatus = busyStatus;
        try
        {
            await step().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            ProductImportStatus = failurePrefix + ex.Message;
        }
        finally
        {
            ProductImportBusy = false;
        }
    }

    /// <summary>Sends the chosen file for checking; nothing is saved until the commit.</summary>
    [RelayCommand]
    private async Task ChooseProductImportFileAsync()
    {
        if (ProductImportBusy || !TryProductImportAuth(out var token, out var ws)) return;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Chọn file sản phẩm",
            Filter = ProductImportFileFilter,
            CheckFileExists = true,
        };
        if (dialog.ShowDialog() != true) return;
        // The file name is set before the server call and is sent along with the bytes; it stays
        // shown if the check fails.
        ProductImportFileName = Path.GetFileName(dialog.FileName);
        await RunProductImportStepAsync("Đang kiểm tra file…", "Không kiểm tra được file: ", async () =>
        {
            var bytes = await File.ReadAllBytesAsync(dialog.FileName).ConfigureAwait(true);
            var preview = await _apiClient
                .PreviewProductImportAsync(BackendUrl, token, ws, bytes, ProductImportFileName)
                .ConfigureAwait(true);
            var industries = await LoadIndustryOptionsAsync().ConfigureAwait(true);
            // Industry codes are matched to option codes ignoring case, falling back to the raw
            // code and then to "". For example, code "FASHION" shows the name of option "fashion",
            // while an unmatched code shows the code itself.
            _productImportAllRows = preview.Rows
                .Select(r => new ProductImportRowVm(r,
                    industries.FirstOrDefault(i => string.Equals(i.Code, r.IndustryCode, StringComparison.OrdinalIgnoreCase))?.Name
                    ?? r.IndustryCode ?? ""))
                .ToList();
            // Each new file starts with every row shown. The rows are filled before the preview
            // and the step are set.
            ProductImportShowErrorsOnly = false;
            FilterProductImportRows();
            ProductImportPreview = preview;
            ProductImportStep = "preview";
            ProductImportStatus = "";
        }).ConfigureAwait(true);
    }

    /// <summary>Commits the rows the preview marked create or update; error rows stay out.</summary>
    [RelayCommand]
    private async Task CommitProductImportAsync()
    {
        var preview = ProductImportPreview;
        // The preview is copied to a local first, and the commit gate is checked again because the
        // command can be invoked directly.
        if (!CanCommitProductImport || preview is null || !TryProductImportAuth(out var token, out var ws)) return;
        // Only rows whose action is create or update are sent; any other action is left out. For
        // example, 7 creates, 2 updates and 1 error send 9 products.
        var items = preview.Rows
            .Where(r => r.Action is "create" or "update")
            .Select(r => r.Product)
            .ToList();
        await RunProductImportStepAsync($"Đang nhập {items.Count} sản phẩm…", "Không nhập được sản phẩm: ", async () =>
        {
            var result = await _apiClient.CommitProductImportAsync(BackendUrl, token, ws, items).ConfigureAwait(true);
            // Per-item server errors are appended one per line after the created and updated
            // counts.
            ProductImportResult = $"Đã tạo {result.Created} và cập nhật {result.Updated} sản phẩm."
                + (result.Errors.Count > 0
                    ? "\nKhông nhập được:\n" + string.Join("\n", result.Errors.Select(e => $"• {e.Name}: {e.Error}"))
                    : "");
            ProductImportStep = "done";
            ProductImportStatus = "";
            // Drops the cached workspace products so the following library reload cannot reuse the
            // list from before the import.
            _workspaceProductsCache = null;
            await LoadLibraryProductsAsync().ConfigureAwait(true);
        }).ConfigureAwait(true);
    }
}
