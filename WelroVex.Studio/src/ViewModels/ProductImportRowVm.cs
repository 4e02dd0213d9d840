/*
 * Turns one import-check row into ready-to-show text. The constructor builds the name, the sheet
 * and row location, the meta line and the error and warning text once. The action flags and label
 * read Row.Action each time they are asked.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using WelroVex.Studio.Domain.Host;
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

/// <summary>Một dòng kết quả kiểm tra import.</summary>
public sealed class ProductImportRowVm
{
    public ProductImportRowVm(ApiProductImportRow r, string industryName)
    {
        Row = r;
        // A blank or whitespace-only name shows a placeholder, so the row never has an empty
        // title.
        Name = string.IsNullOrWhiteSpace(r.Name) ? "(chưa có tên)" : r.Name;
        Location = $"{r.Sheet} · dòng {r.Row}";
        // Blank parts are dropped before joining, so no separator is left hanging; SKU "A1" with a
        // blank industry name gives just "A1".
        Meta = string.Join(" · ",
            new[] { r.Sku, industryName }.Where(s => !string.IsNullOrWhiteSpace(s)));
        ErrorText = string.Join("\n", r.Errors);
        WarningText = string.Join("\n", r.Warnings);
    }

    public ApiProductImportRow Row { get; }
    public string Name { get; }
    public string Location { get; }
    public string Meta { get; }

    public bool IsCreate => Row.Action == "create";
    public bool IsUpdate => Row.Action == "update";
    public bool IsError => Row.Action == "error";

    /// <summary>
    /// Any action other than "create" or "update", including an unknown one, is labelled as an
    /// error, while IsError is true only for the exact value "error".
    /// </summary>
    public string ActionLabel => Row.Action switch
    {
        "create" => "Tạo mới",
        "update" => "Cập nhật",
        _ => "Lỗi",
    };

    public string ErrorText { get; }
    public string WarningText { get; }
    public bool HasErrors => Row.Errors.Count > 0;
    public bool HasWarnings => Row.Warnings.Count > 0;
}
