namespace WelroVex.Studio.Services;

/// <summary>Mô tả thiết bị vào đã liệt kê (bộ nhớ).</summary>
public sealed record AudioCaptureDevice(string Id, string Name)
{
    public const string DefaultId = "default";
    /// <summary>
    /// Lets list controls show the device name rather than the record's generated text.
    /// </summary>
    public override string ToString() => Name;
}
