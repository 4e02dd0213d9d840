using System.Security.Cryptography;
using System.IO.Compression;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WelroVex.Studio.Domain.Library;

/// <summary>
/// Phiên live trong gói .caldaza. Bố cục phiên tham chiếu nội dung của gói bằng:
///   caldaza:media/...    một file media của phiên
///   caldaza:product/...  sản phẩm
///   caldaza:avatar/...   avatar
///   caldaza:script/...   kịch bản
/// </summary>
public sealed record ValraLinSession
{
    /// <summary>Tên phiên live để nhận diện trong danh sách.</summary>
    public string Title { get; init; } = "";
    /// <summary>Mã kịch bản của phiên — phải là một kịch bản có trong gói.</summary>
    public string Script { get; init; } = "";
    /// <summary>
    /// New sessions default to portrait orientation.
    /// </summary>
    public bool Portrait { get; init; } = true;
    /// <summary>
    /// Validate requires each media key to match KeyPattern and be unique within the session, and
    /// each file to exist in the zip and in the manifest file list.
    /// </summary>
    public IReadOnlyList<ValraLinMedia> Media { get; init; } = Array.Empty<ValraLinMedia>();
    /// <summary>Bố cục màn hình Studio của phiên.</summary>
    public JsonElement Layout { get; init; }
}

/// <summary>
/// Gói chia sẻ của WelroVex Studio (.caldaza) — chứa sản phẩm, avatar, kịch bản và
/// có thể kèm một phiên live.
/// File .caldaza là ZIP: manifest.json + các file được liệt kê trong manifest. Tham chiếu
/// trong JSON dùng Token "caldaza:&lt;loại&gt;/&lt;key&gt;".
/// </summary>
public static partial class ValraLin
{
    public const string Extension = ".caldaza";
    public const int SupportedFormatVersion = 1;
    public const int MaxProductImages = 12;
    /// <summary>
    /// 4 * 1024 * 1024 = 4,194,304 bytes. ReadManifest compares this with the entry's uncompressed
    /// length before opening it.
    /// </summary>
    public const long MaxManifestBytes = 4 * 1024 * 1024;

    public static readonly IReadOnlyList<string> SupportedLevels = ["product", "avatar", "script", "session"];

    /// <summary>
    /// Reading is lenient: comments and trailing commas are accepted, and numbers may arrive as
    /// JSON strings.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString
    };

    /// <summary>
    /// Null properties are left out of the written manifest, and non-ASCII text such as Vietnamese
    /// names stays unescaped.
    /// </summary>
    private static readonly JsonSerializerOptions WriteJson = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Write stores entries with these extensions without compression. The lookup ignores case, so
    /// ".MP4" counts too.
    /// </summary>
    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    { ".mp4", ".mov", ".webm", ".mkv" };

    /// <summary>
    /// One to forty ASCII letters, digits, "_" or "-". TokenPattern uses the same class and length,
    /// so any valid key fits in a token.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_-]{1,40}$")]
    private static partial Regex KeyPattern();

    /// <summary>"caldaza:product/key" "caldaza:avatar/key" "caldaza:script/key" "caldaza:media/key" — tham chiếu
    /// tới nội dung trong gói.</summary>
    [GeneratedRegex(@"caldaza:(media|product|avatar|script)/([A-Za-z0-9_-]{1,40})")]
    public static partial Regex TokenPattern();

    /// <summary>Hàm dùng để đổi mã gói thành mã trên bản hiện tại.</summary>
    public static string ResolveTokens(string json, IReadOnlyDictionary<string, string> ids) =>
        TokenPattern().Replace(json, t => ids.TryGetValue(t.Value, out var id) ? id : t.Value);

    /// <summary>
    /// The zip stays open only for the read; the returned manifest does not hold it.
    /// </summary>
    public static ValraLinManifest ReadManifest(string packPath)
    {
        using var zip = ZipFile.OpenRead(packPath);
        return ReadManifest(zip);
    }

    public static ValraLinManifest ReadManifest(ZipArchive zip)
    {
        var manifestEntry = zip.GetEntry("manifest.json")
            ?? throw new InvalidDataException("Gói thiếu manifest.json.");
        // Length is the declared uncompressed size, so an oversized manifest is refused without
        // reading it.
        if (manifestEntry.Length > MaxManifestBytes)
            throw new InvalidDataException("manifest.json quá lớn.");
        using var stream = manifestEntry.Open();
        // A document that deserializes to null, such as the literal null, is rejected rather than
        // returned.
        return JsonSerializer.Deserialize<ValraLinManifest>(stream, Json)
            ?? throw new InvalidDataException("manifest.json rỗng.");
    }

    /// <summary>
    /// Collects every problem instead of stopping at the first; an empty list means the manifest
    /// passed. Products, avatars, scripts and the session are checked in that order because each
    /// later group looks up keys gathered by the earlier ones.
    /// </summary>
    public static IReadOnlyList<string> Validate(ValraLinManifest m, ZipArchive zip)
    {
        var errors = new List<string>();
        if (!string.Equals(m.Format, "caldaza", StringComparison.OrdinalIgnoreCase))
            errors.Add("Không phải gói WelroVex (.caldaza).");
        // A missing version reads as 0 and fails the lower bound, as does anything newer than
        // SupportedFormatVersion.
        if (m.FormatVersion is < 1 or > SupportedFormatVersion)
            errors.Add($"Gói định dạng v{m.FormatVersion} — hãy cập nhật WelroVex Studio để mở.");

        var productKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var product in m.Products)
        {
            // A key that fails the pattern is never added to the set, so every later reference to
            // it is also reported.
            if (!KeyPattern().IsMatch(product.Key) || !productKeys.Add(product.Key))
                errors.Add($"Mã sản phẩm không hợp lệ hoặc trùng: \"{product.Key}\".");
            if (string.IsNullOrWhiteSpace(product.Name))
                errors.Add($"Sản phẩm \"{product.Key}\" thiếu tên.");
            if (product.Images.Count > MaxProductImages)
                errors.Add($"Sản phẩm \"{product.Name}\" có quá {MaxProductImages} ảnh.");
            foreach (var image in product.Images)
                CheckFile(image, m, zip, errors);
        }

        var avatarKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var avatar in m.Avatars)
        {
            if (!KeyPattern().IsMatch(avatar.Key) || !avatarKeys.Add(avatar.Key))
                errors.Add($"Mã avatar không hợp lệ hoặc trùng: \"{avatar.Key}\".");
            if (string.IsNullOrWhiteSpace(avatar.Name))
                errors.Add($"Avatar \"{avatar.Key}\" thiếu tên.");
            if (avatar.Mode is not ("video" or "lipsync"))
                errors.Add($"Avatar \"{avatar.Name}\": chế độ \"{avatar.Mode}\" không hợp lệ.");
            if (avatar.Clips.Count == 0)
                errors.Add($"Avatar \"{avatar.Name}\" không có video.");
            if (!string.IsNullOrEmpty(avatar.Poster))
                CheckFile(avatar.Poster, m, zip, errors);
            foreach (var clip in avatar.Clips)
            {
                CheckFile(clip.File, m, zip, errors);
                if (!ValraLinClip.Kinds.Contains(clip.Kind))
                    errors.Add($"Video {clip.File}: loại \"{clip.Kind}\" không hợp lệ.");
                // An empty product on a clip means the clip is not tied to any product.
                if (!string.IsNullOrEmpty(clip.Product) && !productKeys.Contains(clip.Product))
                    errors.Add($"Video {clip.File} gắn sản phẩm \"{clip.Product}\" không có trong gói.");
            }
        }

        var scriptKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var script in m.Scripts)
        {
            if (!KeyPattern().IsMatch(script.Key) || !scriptKeys.Add(script.Key))
                errors.Add($"Mã kịch bản không hợp lệ hoặc trùng: \"{script.Key}\".");
            if (string.IsNullOrWhiteSpace(script.Name))
                errors.Add($"Kịch bản \"{script.Key}\" thiếu tên.");
            if (script.Mode is not ("video" or "lipsync"))
                errors.Add($"Kịch bản \"{script.Name}\": chế độ \"{script.Mode}\" không hợp lệ.");
            if (!avatarKeys.Contains(script.Avatar))
                errors.Add($"Kịch bản \"{script.Name}\" dùng avatar \"{script.Avatar}\" không có trong gói.");
            // Both the plain product list and the price entries must name products in this pack.
            foreach (var product in script.Products.Concat(script.ProductPrices.Select(x => x.Product)))
                if (!productKeys.Contains(product))
                    errors.Add($"Kịch bản \"{script.Name}\" có sản phẩm \"{product}\" không có trong gói.");
        }

        if (m.Session is { } session)
        {
            if (!scriptKeys.Contains(session.Script))
                errors.Add($"Phiên live dùng kịch bản \"{session.Script}\" không có trong gói.");
            // A session with no layout keeps the default JsonElement, whose kind is Undefined, so
            // it is reported here.
            if (session.Layout.ValueKind != JsonValueKind.Object)
                errors.Add("Phiên live thiếu bố cục (layout).");
            var mediaKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var media in session.Media)
            {
                if (!KeyPattern().IsMatch(media.Key) || !mediaKeys.Add(media.Key))
                    errors.Add($"Mã media không hợp lệ hoặc trùng: \"{media.Key}\".");
                CheckFile(media.File, m, zip, errors);
            }
            // Layout phiên trỏ đúng sản phẩm/kịch bản/avatar/media của chính gói.
            if (session.Layout.ValueKind == JsonValueKind.Object)
                foreach (Match token in TokenPattern().Matches(session.Layout.GetRawText()))
                {
                    // The regex captures only four kinds, so the default arm covers "script".
                    var owned = token.Groups[1].Value switch
                    {
                        "media" => mediaKeys,
                        "product" => productKeys,
                        "avatar" => avatarKeys,
                        _ => scriptKeys
                    };
                    if (!owned.Contains(token.Groups[2].Value))
                        errors.Add($"Bố cục phiên tham chiếu {token.Value} không có trong gói.");
                }
        }

        // A pack holding only scripts, or only a session, is rejected. At least one product or
        // avatar is required.
        if (m.Products.Count == 0 && m.Avatars.Count == 0)
            errors.Add("Gói không có sản phẩm hay avatar nào.");

        return errors;
    }

    /// <summary>
    /// This compares the size but not the hash; Extract checks the hash when the file is unpacked.
    /// </summary>
    private static void CheckFile(string path, ValraLinManifest m, ZipArchive zip, List<string> errors)
    {
        // Returns before GetEntry so an unsafe path never reaches the archive lookup.
        if (!IsSafePath(path))
        {
            errors.Add($"Đường dẫn không hợp lệ trong gói: {path}");
            return;
        }
        var entry = zip.GetEntry(path);
        if (entry is null) { errors.Add($"Gói thiếu file {path}."); return; }
        if (!m.Files.TryGetValue(path, out var meta)) { errors.Add($"File {path} không có trong danh sách kiểm tra."); return; }
        if (entry.Length != meta.Size) errors.Add($"File {path} sai kích thước (gói hỏng?).");
    }

    /// <summary>Đường dẫn tương đối trong gói, chỉ dùng "/" và không có đoạn rỗng, "." hay "..".</summary>
    public static bool IsSafePath(string path) =>
        !string.IsNullOrWhiteSpace(path)
        && !path.Contains('\\') && !path.StartsWith('/') && !path.Contains(':')
        && path.Split('/').All(s => s.Length > 0 && s != "." && s != "..");

    /// <summary>
    /// Sums the sizes declared in the manifest, which are uncompressed bytes, not the pack's size
    /// on disk.
    /// </summary>
    public static long TotalBytes(ValraLinManifest m) => m.Files.Values.Sum(f => f.Size);

    /// <summary>Giải nén một file trong gói ra thư mục tạm (dùng khi nạp avatar / phát kịch bản).</summary>
    public static string Extract(ZipArchive zip, ValraLinManifest m, string path, string dir)
    {
        // Only files listed in the manifest can be extracted, because the expected hash comes from
        // that list.
        if (!IsSafePath(path) || !m.Files.TryGetValue(path, out var meta))
            throw new InvalidDataException($"File không hợp lệ trong gói: {path}");
        var entry = zip.GetEntry(path)
            ?? throw new InvalidDataException($"Gói thiếu file {path}.");
        Directory.CreateDirectory(dir);
        // File tạm mang đầy đủ đường dẫn trong gói (chuyển "/" thành "_") để hai file
        // cùng tên ở hai thư mục khác nhau không đè lên nhau.
        var target = Path.Combine(dir, path.Replace('/', '_'));
        using var src = entry.Open();
        using var dst = File.Create(target);
        using var sha = SHA256.Create();
        // The hash is computed during the copy, so each entry is read only once.
        using (var crypto = new CryptoStream(dst, sha, CryptoStreamMode.Write))
        {
            src.CopyTo(crypto);
            // The hash is available only after the final block is flushed.
            crypto.FlushFinalBlock();
            // Write stores lowercase hex while ToHexString returns uppercase, hence the
            // case-insensitive compare.
            if (!Convert.ToHexString(sha.Hash!).Equals(meta.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"File {path} không khớp mã kiểm tra (gói hỏng hoặc bị sửa).");
        }
        return target;
    }

    /// <summary>Ghi toàn bộ một gói: manifest kèm kích thước và mã SHA-256 của từng file.</summary>
    public static void Write(string packPath, ValraLinManifest manifest,
        IReadOnlyDictionary<string, string> files)
    {
        var filesMeta = new Dictionary<string, ValraLinFile>(StringComparer.Ordinal);
        // Every path is validated and hashed before the archive is created, so a bad path throws
        // before any pack file is written.
        foreach (var (path, srcFile) in files)
        {
            if (!IsSafePath(path)) throw new InvalidDataException($"Đường dẫn không hợp lệ trong gói: {path}");
            using var fs = File.OpenRead(srcFile);
            filesMeta[path] = new ValraLinFile(fs.Length,
                Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant());
        }

        // Format, version and file list are always replaced, the list with the files actually
        // written. The caller's manifest is not modified.
        var manifestToWrite = manifest with
        {
            Format = "caldaza",
            FormatVersion = SupportedFormatVersion,
            Files = filesMeta
        };

        // Ghi ra file tạm rồi mới đổi tên, để gói cũ không hỏng nếu ghi dở.
        var tmp = packPath + ".part";
        using (var zip = ZipFile.Open(tmp, ZipArchiveMode.Create))
        {
            // The manifest is written as the first entry.
            using (var entryStream = zip.CreateEntry("manifest.json", CompressionLevel.Optimal).Open())
                JsonSerializer.Serialize(entryStream, manifestToWrite, WriteJson);
            foreach (var (path, src) in files)
                zip.CreateEntryFromFile(src, path,
                    VideoExtensions.Contains(Path.GetExtension(path))
                        ? CompressionLevel.NoCompression
                        : CompressionLevel.Optimal);
        }

        // Runs only after the zip is disposed and fully written, and replaces any existing pack at
        // the target path.
        File.Move(tmp, packPath, overwrite: true);
    }

    /// <summary>Chữ ký nhận dạng thật của ảnh (đọc 12 byte đầu) — import không tin đuôi file người dùng khai.</summary>
    public static string SniffImageExtension(string path)
    {
        Span<byte> h = stackalloc byte[12];
        using var stream = File.OpenRead(path);
        // Each check below requires enough bytes to have been read, so a short file is compared
        // only against bytes it actually contains.
        var read = stream.Read(h);
        if (read >= 8 && h[0] == 0x89 && h[1] == 0x50 && h[2] == 0x4E && h[3] == 0x47) return ".png";
        if (read >= 6 && h[0] == 0x47 && h[1] == 0x49 && h[2] == 0x46) return ".gif";
        if (read >= 12 && h[0] == 0x52 && h[1] == 0x49 && h[2] == 0x46 && h[3] == 0x46
            && h[8] == 0x57 && h[9] == 0x45 && h[10] == 0x42 && h[11] == 0x50) return ".webp";
        if (read >= 4 && h[0] == 0x1A && h[1] == 0x45 && h[2] == 0xDF && h[3] == 0xA3) return ".webm";
        if (read >= 8 && h[4] == 0x66 && h[5] == 0x74 && h[6] == 0x79 && h[7] == 0x70) return ".mp4";
        // Anything unrecognised, including an empty file, is treated as JPEG.
        return ".jpg"; // mặc định
    }
}

/// <summary>
/// Mã ngắn của sản phẩm: chỉ gồm chữ A-Z và số 0-9, in HOA, tối đa MaxLength ký tự.
/// </summary>
public static class ProductShortCode
{
    public const int MaxLength = 12;

    /// <summary>Chuẩn hoá mã: bỏ dấu thanh, bỏ ký tự đặc biệt, chữ số + chữ → in HOA, cắt ≤ MaxLength.</summary>
    public static string Normalize(string code)
    {
        // FormD không tách được "đ"/"Đ" (chữ liền, không phải dấu ghép) — đổi trước để ra đúng chữ cái.
        var decomposed = (code ?? "")
            .Replace('đ', 'd').Replace('Đ', 'D')
            .Normalize(System.Text.NormalizationForm.FormD);

        var sb = new System.Text.StringBuilder();
        // Uppercasing after decomposition lets lowercase letters pass the A–Z test below.
        var upper = decomposed.ToUpperInvariant();
        foreach (var ch in upper)
        {
            // Bỏ dấu thanh (combining mark), chỉ giữ A-Z + 0-9
            bool aToZ = ch >= 'A' && ch <= 'Z';
            bool digit = ch >= '0' && ch <= '9';
            // Combining marks, spaces, punctuation and letters outside A–Z drop out here. Example:
            // "Sữa tươi 1L" becomes "SUATUOI1L".
            if (!aToZ && !digit) continue;

            sb.Append(ch);
            // Stops once 12 characters are kept. Example: "Bánh quy bơ 500g" gives "BANHQUYBO500",
            // and the "g" is dropped.
            if (sb.Length >= MaxLength) break;
        }

        return sb.ToString();
    }

    /// <summary>Lấy mã đã chuẩn hoá. Nếu rỗng, lấy từ tên sản phẩm.</summary>
    public static string Of(string shortCode, string productName)
    {
        var normalized = Normalize(shortCode);
        // A supplied code that still has characters after normalizing always wins over the name.
        if (normalized.Length > 0) return normalized;

        // Không có mã thì lấy phần đầu tiên của tên còn chữ/số sau khi chuẩn hoá.
        var raw = (productName ?? "").Trim();
        var partsTen = raw.Split(new[] { ' ', '-', '_', '·', ',', '.', '(', ')' },
            StringSplitOptions.RemoveEmptyEntries);
        foreach (var part in partsTen)
        {
            // Example with no code: "Áo thun cotton" gives "AO", and "Nướcgiặt" gives "NUOCGIAT",
            // which is cut to "NUOCGI".
            var cleaned = Normalize(part);
            if (cleaned.Length == 0) continue;
            // Phần dài → dùng 6 ký tự đầu; ngắn giữ nguyên.
            return cleaned.Length <= 6 ? cleaned : cleaned[..6];
        }

        // Empty when the name is null, blank or has no A–Z or digit characters at all.
        return "";
    }
}
