using System.Security.Cryptography;
using System.Text;

namespace WelroVex.Studio.Domain.Runtime;

/// <summary>Manifest của runtime đóng gói (runtime.json trong thư mục runtime kế host).</summary>
public sealed class MediaRuntimeManifest
{
    public string Version { get; init; } = "0.0.0";

    /// <summary>SHA256 hex (uppercase) của danh sách "tên dll=sha256hex\n" sắp theo tên dll, ordinal ignore-case. Tính bởi CI từ thư mục plugins64/ — không phụ thuộc byte-compare của file .lldpkg (container khác nhau build ra byte khác nhau nhưng nội dung dll không đổi).</summary>
    public string BundleHash { get; init; } = "";

    public string[] Plugins { get; init; } = Array.Empty<string>();

    public string HostExe { get; init; } = "WelroVex.Broadcast.exe";

    public int ControlPort { get; init; } = 8790;
}

public static class MediaRuntimeBundleHash
{
    /// <summary>Tính BundleHash từ thư mục plugins64/ đã stage: mỗi dll "tên=sha256". CI dùng cùng thuật toán để ghi runtime.json.</summary>
    public static string ComputeFromPluginsDirectory(string plugins64Dir)
    {
        // A missing directory returns an empty string instead of throwing.
        if (!Directory.Exists(plugins64Dir)) return "";
        var sb = new StringBuilder();
        // Only top-level *.dll files are included. Sorting by file name, ordinal and
        // case-insensitive, keeps the hash independent of enumeration order, and it must match the
        // ordering CI uses.
        foreach (var f in Directory.GetFiles(plugins64Dir, "*.dll").OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase))
        {
            var name = Path.GetFileName(f);
            // Convert.ToHexString gives uppercase hex, so each line reads "name=" followed by 64
            // uppercase hex characters.
            var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(f))); // SHA256.HashData trả bytes
            // A literal '\n' is used instead of Environment.NewLine, so the listing is identical
            // on every OS.
            sb.Append(name).Append('=').Append(hash).Append('\n');
        }
        // The result is SHA-256 over the UTF-8 listing, as 64 uppercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
    }
}
