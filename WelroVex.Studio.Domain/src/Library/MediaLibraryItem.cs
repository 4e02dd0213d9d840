namespace WelroVex.Studio.Domain.Library;

/// <summary>Một mục trong thư viện media.</summary>
public sealed class MediaLibraryItem
{
    /// <summary>Hook theo dõi thay đổi NormW/NormH: (item, tên thuộc tính, giá trị cũ, giá trị mới).</summary>
    public static System.Action<MediaLibraryItem, string, double, double>? NormTrace;

    /// <summary>
    /// Each new item gets a fresh GUID as 32 hex digits without dashes.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public MediaRole Role { get; set; }
    public MediaFileKind FileKind { get; set; }
    public string DisplayName { get; set; } = "";
    public string LocalPath { get; set; } = "";
    public string ThumbnailPath { get; set; } = "";
    public string ThumbnailMediumPath { get; set; } = "";
    public int SortOrder { get; set; }
    /// <summary>
    /// This defaults to construction time in UTC.
    /// </summary>
    public DateTime AddedUtc { get; set; } = DateTime.UtcNow;
    public bool Visible { get; set; } = true;
    public double NormX { get; set; } = 0.68;
    public double NormY { get; set; } = 0.68;

    private double _normW = 0.28;
    private double _normH = 0.28;
    /// <summary>
    /// The field initializers set the 0.28 defaults without firing NormTrace. Only setter calls
    /// reach the hook.
    /// </summary>
    public double NormW { get => _normW; set { var old = _normW; _normW = value; NormTrace?.Invoke(this, nameof(NormW), old, value); } }
    public double NormH { get => _normH; set { var old = _normH; _normH = value; NormTrace?.Invoke(this, nameof(NormH), old, value); } }
    public double Opacity { get; set; } = 1.0;
    public string FitMode { get; set; } = "free";
    public bool IsBackground { get; set; }
    public int FitScalePercent { get; set; } = 100;
    public double AspectRatio { get; set; }
    public int PixelWidth { get; set; }
    public int PixelHeight { get; set; }

    /// <summary>Mục là sticker.</summary>
    public bool IsSticker { get; set; }

    /// <summary>Sticker hiệu ứng.</summary>
    public bool IsEffect { get; set; }

    /// <summary>Chỉ nằm trong thư viện.</summary>
    public bool IsLibraryOnly { get; set; }

    /// <summary>Id asset trên cloud.</summary>
    public string CloudAssetId { get; set; } = "";
    /// <summary>SHA-256 của nội dung.</summary>
    public string ContentSha256 { get; set; } = "";
}
