/*
 * Tests the ValraLin pack: a zip whose first entry is manifest.json, followed by the media files
 * it lists. The manifest describes products, avatars with clips, scripts and a session layout, and
 * records each file's size and SHA-256. Write fills in the format fields and per-file hashes, and
 * ReadManifest reads them back. Validate returns problems as user-facing Vietnamese messages, and
 * Extract copies one file out after checking its path and hash. The tests write a real pack into a
 * TempFolder and tamper with it through the zip API.
 */
using System.IO.Compression;
using System.Text.Json;
using WelroVex.Studio.Domain.Library;
using Xunit;

namespace WelroVex.Studio.Tests.Domain;

public sealed class ValraLinPackTests
{
    private const string ClipPath = "avatars/lan/intro.mp4";
    private const string ImagePath = "products/serum/front.png";

    /// <summary>
    /// Format "old" does not survive writing. The layout refers to the avatar and product by key
    /// behind a "caldaza:" prefix, which Validate checks against the pack's contents.
    /// </summary>
    private static readonly ValraLinManifest Manifest = new()
    {
        Title = "Serum C",
        Format = "old",
        Products = [new ValraLinProduct { Key = "serum", Name = "Serum Vitamin C", Images = [ImagePath] }],
        Avatars = [new ValraLinAvatar { Key = "lan", Name = "Lan", Clips = [new ValraLinClip { File = ClipPath, Kind = "intro", Product = "serum" }] }],
        Scripts = [new ValraLinScript { Key = "s1", Name = "Mở bán", Avatar = "lan", Products = ["serum"] }],
        Session = new ValraLinSession
        {
            Script = "s1",
            Layout = JsonDocument.Parse("""{"avatar":"caldaza:avatar/lan","product":"caldaza:product/serum"}""").RootElement,
        },
    };

    private static string WritePack(TempFolder dir)
    {
        var pack = Path.Combine(dir.Path, "serum" + ValraLin.Extension);
        // Maps each archive path to a source file on disk: a 10-byte image and a 4096-byte clip
        // with bytes counting up and wrapping at 256.
        ValraLin.Write(pack, Manifest, new Dictionary<string, string>
        {
            [ImagePath] = dir.File("src/front.png", [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0]),
            [ClipPath] = dir.File("src/intro.mp4", Enumerable.Range(0, 4096).Select(i => (byte)i).ToArray()),
        });
        return pack;
    }

    /// <summary>
    /// Update mode deletes the entry and recreates it under the same path. The manifest's recorded
    /// size and hash are left as they were.
    /// </summary>
    private static void Replace(string pack, string path, byte[] bytes)
    {
        using var zip = ZipFile.Open(pack, ZipArchiveMode.Update);
        zip.GetEntry(path)!.Delete();
        using var stream = zip.CreateEntry(path).Open();
        stream.Write(bytes);
    }

    [Fact]
    public void A_written_pack_reads_back_validates_and_extracts()
    {
        using var dir = new TempFolder();
        var pack = WritePack(dir);

        var manifest = ValraLin.ReadManifest(pack);
        using var zip = ZipFile.OpenRead(pack);

        // Write replaces Format with "caldaza" and sets version 1.
        Assert.Equal(("caldaza", 1, "Serum C"), (manifest.Format, manifest.FormatVersion, manifest.Title));
        // TotalBytes sums the recorded sizes: 4096 + 10.
        Assert.Equal(4096 + 10, ValraLin.TotalBytes(manifest));
        Assert.Matches("^[0-9a-f]{64}$", manifest.Files[ClipPath].Sha256);
        Assert.Empty(ValraLin.Validate(manifest, zip));
        Assert.Equal("manifest.json", zip.Entries[0].FullName);
        Assert.Equal(4096, zip.GetEntry(ClipPath)!.CompressedLength); // video is stored, not deflated
        var extracted = ValraLin.Extract(zip, manifest, ClipPath, Path.Combine(dir.Path, "out"));
        // The extracted file name flattens the archive path, with slashes replaced by underscores.
        Assert.Equal("avatars_lan_intro.mp4", Path.GetFileName(extracted));
        Assert.Equal(File.ReadAllBytes(Path.Combine(dir.Path, "src/intro.mp4")), File.ReadAllBytes(extracted));
        Assert.Equal(".png", ValraLin.SniffImageExtension(Path.Combine(dir.Path, "src/front.png")));
        // No ".part" file is left next to the finished pack.
        Assert.False(File.Exists(pack + ".part"));
    }

    [Fact]
    public void A_tampered_file_is_refused()
    {
        using var dir = new TempFolder();
        var pack = WritePack(dir);
        Replace(pack, ClipPath, new byte[4096]);     // same size, other bytes
        Replace(pack, ImagePath, new byte[11]);      // other size

        var manifest = ValraLin.ReadManifest(pack);
        using var zip = ZipFile.OpenRead(pack);

        // Validate reports the image's size change but not the same-size clip. The clip's hash
        // mismatch surfaces only when Extract reads it.
        Assert.Equal([$"File {ImagePath} sai kích thước (gói hỏng?)."], ValraLin.Validate(manifest, zip));
        var refused = Assert.Throws<InvalidDataException>(() => ValraLin.Extract(zip, manifest, ClipPath, Path.Combine(dir.Path, "out")));
        Assert.Contains("không khớp mã kiểm tra", refused.Message);
        // A path containing ".." is refused by Extract.
        Assert.Throws<InvalidDataException>(() => ValraLin.Extract(zip, manifest, "../" + ClipPath, dir.Path));
    }

    [Fact]
    public void A_manifest_with_broken_references_lists_every_problem()
    {
        using var dir = new TempFolder();
        var pack = WritePack(dir);
        var written = ValraLin.ReadManifest(pack);
        // Each edit breaks one reference: version 2, kind "Intro" (while "intro" was accepted),
        // product "toner", avatar "mai", and a layout entry pointing at media outside the pack.
        // Validate lists all five in this order.
        var broken = written with
        {
            FormatVersion = 2,
            Avatars = [written.Avatars[0] with { Clips = [new ValraLinClip { File = ClipPath, Kind = "Intro", Product = "toner" }] }],
            Scripts = [written.Scripts[0] with { Avatar = "mai" }],
            Session = written.Session! with { Layout = JsonDocument.Parse("""{"x":"caldaza:media/bg"}""").RootElement },
        };
        using var zip = ZipFile.OpenRead(pack);

        Assert.Equal(
        [
            "Gói định dạng v2 — hãy cập nhật WelroVex Studio để mở.",
            $"Video {ClipPath}: loại \"Intro\" không hợp lệ.",
            $"Video {ClipPath} gắn sản phẩm \"toner\" không có trong gói.",
            "Kịch bản \"Mở bán\" dùng avatar \"mai\" không có trong gói.",
            "Bố cục phiên tham chiếu caldaza:media/bg không có trong gói.",
        ], ValraLin.Validate(broken, zip));
    }

    [Fact]
    public void Unsafe_paths_and_missing_manifests_are_refused()
    {
        using var dir = new TempFolder();
        var pack = Path.Combine(dir.Path, "bad.caldaza");

        // Write refuses an entry path containing "..", and no pack file remains afterwards.
        Assert.Throws<InvalidDataException>(() => ValraLin.Write(pack, Manifest, new Dictionary<string, string> { ["../evil.png"] = dir.File("e.png") }));
        Assert.False(File.Exists(pack));
        // Rejected: a leading slash, backslashes, "." or empty segments, a drive letter, and a
        // blank path.
        foreach (var path in new[] { "/abs.png", "a\\b.png", "a/./b.png", "a//b.png", "c:/x.png", " " })
            Assert.False(ValraLin.IsSafePath(path), path);

        // A zip holding only readme.txt has no manifest.json, and ReadManifest fails with that
        // message.
        using (var zip = ZipFile.Open(pack, ZipArchiveMode.Create))
            zip.CreateEntry("readme.txt");
        Assert.Equal("Gói thiếu manifest.json.", Assert.Throws<InvalidDataException>(() => ValraLin.ReadManifest(pack)).Message);
    }
}
