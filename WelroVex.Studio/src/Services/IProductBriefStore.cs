using WelroVex.Studio.ViewModels;

namespace WelroVex.Studio.Services;

/// <summary>Keeps the active product brief and its media folder across restarts (ProductBriefStore).</summary>
public interface IProductBriefStore
{
    string MediaDirFor(string briefId);

    void Save(ProductBriefVm brief);

    ProductBriefVm? LoadLatest();
}
