using System;

namespace WelroVex.Studio.Domain.Library;

/// <summary>Nhóm layer — bật/tắt cả nhóm một lúc.</summary>
public sealed class LayerGroupDocument
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "Nhóm";
    /// <summary>always | has_live | has_offer | product — điều kiện hiện nhóm theo data live.</summary>
    public string ShowWhen { get; set; } = LayerShowWhen.Always;
    /// <summary>GUID sản phẩm cụ thể khi ShowWhen = product (chỉ hiện đúng SP này, không phụ thuộc giá).</summary>
    public Guid? ShowProductId { get; set; }

    /// <summary>
    /// A shallow copy is enough here, since every member is a string or a value type.
    /// </summary>
    public LayerGroupDocument Clone() => (LayerGroupDocument)MemberwiseClone();
}

/// <summary>Style khung TVC (text/dynamic).</summary>
public sealed class FrameStyleDocument
{
    public bool FillTransparent { get; set; }
    public string Color { get; set; } = "#CC111827";
    public bool BorderGradient { get; set; }
    public string BorderColor { get; set; } = "#FFFFFFFF";
    public string BorderColor2 { get; set; } = "#FFFF5C8D";
    public int BorderSize { get; set; } = 6;
    public int OpacityPercent { get; set; } = 100;
    public int CornerRadius { get; set; }
    public bool LockRatio { get; set; } = true; // mặc định KHÓA tỉ lệ

    /// <summary>
    /// Every member is a string or a value type, so the copy shares nothing mutable with the
    /// original.
    /// </summary>
    public FrameStyleDocument Clone() => (FrameStyleDocument)MemberwiseClone();
}

/// <summary>Chỉnh màu (look) của layer.</summary>
public sealed class LayerLookDocument
{
    public string? Preset { get; set; }
    public int Hue { get; set; }
    public int Saturation { get; set; }
    public int Brightness { get; set; }
    public int Contrast { get; set; }
    /// <summary>
    /// Tint only takes effect with a non-empty Tint and a positive amount. IsNeutral ignores either
    /// one without the other.
    /// </summary>
    public int TintAmount { get; set; } = 50;
    public string? Tint { get; set; }
    public string? Add { get; set; }

    /// <summary>Trung tính → không chỉnh gì so với gốc.</summary>
    public bool IsNeutral =>
        Hue == 0 && Saturation == 0 && Brightness == 0 && Contrast == 0 &&
        (string.IsNullOrEmpty(Tint) || TintAmount <= 0) && string.IsNullOrEmpty(Add);
}

/// <summary>Rule theo từng layer overlay.</summary>
public sealed class LayerRuleDocument
{
    public string Key { get; set; } = "";
    public string? GroupId { get; set; }
    public string? Tag { get; set; }
    /// <summary>
    /// Unknown values are treated as always by LayerShowWhen.Normalize.
    /// </summary>
    public string ShowWhen { get; set; } = LayerShowWhen.Always;
    /// <summary>
    /// Only read for product. A null id never matches the on-air product, so the layer stays
    /// hidden.
    /// </summary>
    public System.Guid? ShowProductId { get; set; }

    public string? DynamicTvc { get; set; }
    public string? DynamicImageSource { get; set; }
    public int? DynamicImageSeconds { get; set; }

    public FrameStyleDocument? Frame { get; set; }
    public LayerLookDocument? Look { get; set; }
    public bool? LockRatio { get; set; }

    /// <summary>Bản sao nông (Frame/Look dùng chung với bản gốc).</summary>
    public LayerRuleDocument Clone() => (LayerRuleDocument)MemberwiseClone();
}
