/*
 * Tests the stores behind studio settings: ProductBriefStore for product briefs with media,
 * StudioPrefs and VideoFilterPrefs. Each test first checks that the store's folder or file lies
 * under AppTestEnvironment.Root, then saves and loads back. After a save and load, StudioPrefs
 * values are trimmed and a blank mic id becomes "default". An unknown render mode becomes
 * RenderAuto, and the trailing slash on the local TTS URL is dropped.
 */
using WelroVex.Studio.Domain.ModeA;
using WelroVex.Studio.Services;
using WelroVex.Studio.ViewModels;
using Xunit;

namespace WelroVex.Studio.Tests.App;

[Collection(AppStateCollection.Name)]
public sealed class SettingsStoreTests
{
    [Fact]
    public void ProductBrief_SavedThenLoaded_KeepsFieldsAndMedia()
    {
        var store = new ProductBriefStore();
        Assert.StartsWith(AppTestEnvironment.Root, store.RootDir);
        var brief = new ProductBriefVm
        {
            Platform = "shopee", ExternalId = "123", SourceUrl = "https://shop.test/p/123", Name = "Áo thun",
            PriceLabel = "199.000đ", PriceAmount = 199000, SellingPointsText = "Mát\nBền", NeedsReview = false,
            Status = "ready", ScriptDraft = "# Kịch bản",
        };
        brief.Media.Add(new ProductBriefMediaVm { Id = "m1", Kind = "image", Url = "https://cdn.test/1.jpg", Role = "hero", Caption = "Ảnh 1" });
        // Role is left unset and loads as "gallery", as the media assertion below shows.
        brief.Media.Add(new ProductBriefMediaVm { Id = "m2", Kind = "video", Url = "https://cdn.test/2.mp4" });

        store.Save(brief);
        var loaded = store.LoadLatest();

        Assert.NotNull(loaded);
        Assert.Equal(brief.Id, loaded!.Id);
        Assert.Equal("Áo thun", loaded.Name);
        Assert.Equal(199000, loaded.PriceAmount);
        // SellingPointsText is split on line breaks: "Mát\nBền" gives two points.
        Assert.Equal(new[] { "Mát", "Bền" }, loaded.SellingPointsList);
        Assert.False(loaded.NeedsReview);
        Assert.Equal(new[] { ("m1", "image", "hero"), ("m2", "video", "gallery") },
            loaded.Media.Select(m => (m.Id, m.Kind, m.Role)));
        Assert.True(loaded.HasMedia);
        // Saving creates a media folder for the brief's id.
        Assert.True(Directory.Exists(store.MediaDirFor(brief.Id)));
    }

    [Fact]
    public void ProductBrief_CorruptLatestFile_LoadsAsNothing()
    {
        var store = new ProductBriefStore();
        Directory.CreateDirectory(store.RootDir);
        // A broken latest.json loads as null rather than throwing.
        File.WriteAllText(Path.Combine(store.RootDir, "latest.json"), "{ not json");

        Assert.Null(store.LoadLatest());
    }

    [Fact]
    public void StudioPrefs_SavedThenLoaded_Normalized()
    {
        Assert.StartsWith(AppTestEnvironment.Root, StudioPrefs.FilePath);
        new StudioPrefs(DefaultAiVoice: " vi-female ", MicDeviceId: " ", RenderMode: "gpu", TtsEngine: "local",
            LocalTtsUrl: "http://127.0.0.1:9000/", LocalTtsFallback: "skip").Save();

        var loaded = StudioPrefs.Load();

        Assert.Equal(new StudioPrefs("vi-female", "default", StudioPrefs.RenderAuto, false, "local",
            "http://127.0.0.1:9000", "skip"), loaded);
        File.Delete(StudioPrefs.FilePath);
        // With the file gone, Load falls back to the cloud engine.
        Assert.Equal("cloud", StudioPrefs.Load().TtsEngine);
    }

    [Fact]
    public void VideoFilterPrefs_SavedThenLoaded_RoundTrips()
    {
        Assert.StartsWith(AppTestEnvironment.Root, VideoFilterPrefs.FilePath);
        var prefs = new VideoFilterPrefs
        {
            ChromaColor = "#00FF00", Similarity = 0.3, Smoothness = 0.1, Spill = 0.2, Opacity = 0.9,
            Contrast = 1.1, Brightness = 0.95, Gamma = 1.2, Lut = "warm.cube", LoopCrossfade = true,
        };

        prefs.Save();
        var loaded = VideoFilterPrefs.Load();

        // Filters is taken from the loaded value so the other properties are compared alone; the
        // next line checks it is VideoFilterSettings.None.
        Assert.Equal(prefs with { Filters = loaded.Filters }, loaded);
        Assert.Equal(VideoFilterSettings.None, loaded.Filters);
    }
}
