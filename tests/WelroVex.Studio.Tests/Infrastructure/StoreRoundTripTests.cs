using Xunit;
using System.Text.Json;
using WelroVex.Studio.Domain.Comments;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Domain.Script;
using WelroVex.Studio.Domain.Settings;
using WelroVex.Studio.Infrastructure.Comments;
using WelroVex.Studio.Infrastructure.Library;
using WelroVex.Studio.Infrastructure.Script;
using WelroVex.Studio.Infrastructure.Settings;

namespace WelroVex.Studio.Tests.Infrastructure;

[Collection("Environment")]
public sealed class StoreRoundTripTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("wvx-store-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void ScriptStore_LoadsWhatItSaved()
    {
        var doc = new ScriptDocument { Name = "Tối nay", VoiceName = "vi-female", EndBehavior = ScriptEndBehavior.Stop };
        doc.Parts.Add(new ScriptPart { Kind = ScriptPartKind.Content, Title = "Mở", Text = "Chào cả nhà", SortOrder = 2 });
        new JsonScriptStore(Path.Combine(_dir, "script.json")).Save(doc);

        var back = new JsonScriptStore(Path.Combine(_dir, "script.json")).Load();

        Assert.Equal((doc.Id, "Tối nay", "vi-female", ScriptEndBehavior.Stop), (back.Id, back.Name, back.VoiceName, back.EndBehavior));
        var part = Assert.Single(back.Parts);
        Assert.Equal(("Mở", "Chào cả nhà", 2), (part.Title, part.Text, part.SortOrder));
    }

    [Fact]
    public void UiSettingsStore_LoadsWhatItSaved()
    {
        var store = new JsonUiSettingsStore(Path.Combine(_dir, "ui.json"));
        store.Save(new UiSettings("en", AppTheme.Light, showFooterMetrics: false, autoReconnectBroadcast: false,
            confirmStopStream: false, defaultPreviewZoomPercent: 150, defaultCanvasOrientation: "16:9"));

        var back = store.Load();

        Assert.Equal(("en", AppTheme.Light, false, false, false, 150, "16:9"),
            (back.Culture, back.Theme, back.ShowFooterMetrics, back.AutoReconnectBroadcast, back.ConfirmStopStream,
                back.DefaultPreviewZoomPercent, back.DefaultCanvasOrientation));
    }

    [Fact]
    public void LocalMediaLibrary_ImportsListsAndRemoves()
    {
        var source = Path.Combine(_dir, "clip.mp4");
        File.WriteAllBytes(source, [1, 2, 3]);
        var store = new JsonLocalMediaLibraryStore(Path.Combine(_dir, "library"));

        var item = store.Import(MediaRole.Avatar, source);
        var listed = Assert.Single(new JsonLocalMediaLibraryStore(Path.Combine(_dir, "library")).Load());

        Assert.Equal((item.Id, "clip", MediaFileKind.Video), (listed.Id, listed.DisplayName, listed.FileKind));
        Assert.Equal(Path.Combine(_dir, "library", "avatars"), Path.GetDirectoryName(listed.LocalPath));
        Assert.Equal([1, 2, 3], File.ReadAllBytes(listed.LocalPath));

        store.Remove(item.Id);
        Assert.Empty(store.Load());
        Assert.False(File.Exists(listed.LocalPath));

        // An index that can't be read is not overwritten by the next import.
        var index = Path.Combine(store.LibraryRoot, "index.json");
        File.WriteAllText(index, "[{\"Id\":\"a\",");
        Assert.ThrowsAny<JsonException>(() => store.Import(MediaRole.Avatar, source));
        Assert.Equal("[{\"Id\":\"a\",", File.ReadAllText(index));
    }

    [Fact]
    public void SceneLayoutStore_LoadsWhatItSaved_BesideTheLibraryIndex()
    {
        var library = new JsonLocalMediaLibraryStore(Path.Combine(_dir, "library"));
        new JsonSceneLayoutStore(library).Save(new SceneLayoutDocument { AvatarNormX = 0.25, AvatarFitMode = "cover", DecorText = "Sale 50%" });

        var back = new JsonSceneLayoutStore(library).Load();

        Assert.True(File.Exists(Path.Combine(library.LibraryRoot, "scene-layout.json")));
        Assert.Equal((0.25, "cover", "Sale 50%"), (back.AvatarNormX, back.AvatarFitMode, back.DecorText));
    }

    [Fact]
    public void SessionKnowledgeStore_FallsBackToTheDemoProduct_ThenLoadsWhatItSaved()
    {
        var store = new JsonSessionKnowledgeStore(Path.Combine(_dir, "k", "knowledge.json"));
        var demo = store.Load();
        Assert.Equal(("sku-demo", "199.000đ"), (demo.ProductId, demo.Price));
        Assert.Equal(["chữa bệnh"], demo.ForbiddenTopics!);

        store.Save(new SessionKnowledge("p1", "Kem chống nắng", "250.000đ", "Giao 1 ngày", "Đổi 7 ngày", "50ml", "Beauty",
            "Tặng mẫu thử", ["trị mụn"], ["SPF50"]));
        var back = new JsonSessionKnowledgeStore(Path.Combine(_dir, "k", "knowledge.json")).Load();

        Assert.Equal(("p1", "Kem chống nắng", "250.000đ", "Giao 1 ngày", "Tặng mẫu thử"),
            (back.ProductId, back.ProductName, back.Price, back.Shipping, back.Promotion));
        Assert.Equal(["trị mụn"], back.ForbiddenTopics!);
        Assert.Equal(["SPF50"], back.SellingPoints!);
    }

    [Fact]
    public async Task DecisionLog_AppendsOneJsonLinePerRecord()
    {
        var path = Path.Combine(_dir, "log", "decisions.jsonl");
        var record = new DecisionRecord(DateTimeOffset.Parse("2025-03-01T08:00:00Z"), "c1", "An", "giá bao nhiêu", "price",
            "Dạ 199k ạ", "ok", "manual", "key-1", 42);

        new FileDecisionLogStore(path).Append(record);
        await Wait.Until(() => File.Exists(path) && File.ReadAllText(path).EndsWith(Environment.NewLine));

        var line = Assert.Single(File.ReadAllLines(path));
        Assert.Equal(record, JsonSerializer.Deserialize<DecisionRecord>(line));
    }

    [Fact]
    public async Task LibraryDiskCache_FindsWhatItPut_AndDownloadsAMissingAssetOnce()
    {
        var cache = new LibraryDiskCache(Path.Combine(_dir, "cache"));
        var source = Path.Combine(_dir, "poster.png");
        File.WriteAllBytes(source, [9, 9]);

        var put = await cache.PutFromFileAsync("a1", "abc", source);
        Assert.Equal(put, cache.TryGetPath("a1", "abc"));
        Assert.Equal([9, 9], File.ReadAllBytes(put));

        var downloads = 0;
        Task Download(string path, CancellationToken ct)
        {
            downloads++;
            return File.WriteAllBytesAsync(path, [7, 7, 7], ct);
        }

        var first = await cache.EnsureDownloadedAsync("a2", "def", 3, Download, preferredExtension: "mp4");
        var second = await cache.EnsureDownloadedAsync("a2", "def", 3, Download, preferredExtension: "mp4");

        Assert.Equal((1, first, ".mp4"), (downloads, second, Path.GetExtension(second)));
        Assert.Equal([7, 7, 7], File.ReadAllBytes(second!));
    }

    /// <summary>DPAPI can't protect a key off Windows, so this keeps no key.</summary>
    [Fact]
    public void StreamDestinationStore_KeepsEachPlatformAndTheLastOne()
    {
        var store = new DpapiStreamDestinationStore(Path.Combine(_dir, "dest.json"));
        store.Save(StreamPlatform.Facebook, new StreamDestinationSettings("rtmps://fb/rtmp/", "", 4000));
        store.Save(StreamPlatform.TikTok, new StreamDestinationSettings("rtmp://tt/live", "", 3000));

        var back = new DpapiStreamDestinationStore(Path.Combine(_dir, "dest.json"));

        Assert.Equal(StreamPlatform.TikTok, back.LoadLastPlatform());
        Assert.Equal(("rtmp://tt/live", 3000), (back.Load(StreamPlatform.TikTok).ServerUrl, back.Load(StreamPlatform.TikTok).BitrateKbps));
        Assert.Equal(("rtmps://fb/rtmp/", 4000), (back.Load(StreamPlatform.Facebook).ServerUrl, back.Load(StreamPlatform.Facebook).BitrateKbps));
    }
}
