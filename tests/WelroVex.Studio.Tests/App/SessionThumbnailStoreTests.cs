/*
 * Tests SessionThumbnailStore's index of session cards. Records are saved and loaded back in
 * order, and the thumbnail paths from ThumbPathFor point inside the test root. A corrupt index
 * file loads as an empty list instead of throwing.
 */
using WelroVex.Studio.Media;
using Xunit;

namespace WelroVex.Studio.Tests.App;

[Collection(AppStateCollection.Name)]
public sealed class SessionThumbnailStoreTests
{
    [Fact]
    public void Index_SavedThenLoaded_KeepsCards()
    {
        var lastLive = new DateTimeOffset(2025, 3, 1, 12, 30, 0, TimeSpan.Zero);
        SessionThumbnailStore.SaveIndex(
        [
            new SessionCardRecord { Id = "s1", Title = "Phiên sáng", Subtitle = "01/03", ThumbnailPath = SessionThumbnailStore.ThumbPathFor("s1"),
                IsPortrait = false, ShowTikTok = true, LastLiveUtc = lastLive, UpdatedUtc = new DateTime(2025, 3, 2, 0, 0, 0, DateTimeKind.Utc) },
            new SessionCardRecord { Id = "s2", Title = "Phiên tối" },
        ]);

        var loaded = SessionThumbnailStore.LoadIndex();

        Assert.Equal(["s1", "s2"], loaded.Select(r => r.Id));
        Assert.StartsWith(AppTestEnvironment.Root, loaded[0].ThumbnailPath);
        Assert.Equal(("Phiên sáng", false, true, lastLive), (loaded[0].Title, loaded[0].IsPortrait, loaded[0].ShowTikTok, loaded[0].LastLiveUtc));
        // A LastLiveUtc that was never set comes back null, not a default date.
        Assert.Null(loaded[1].LastLiveUtc);
    }

    [Fact]
    public void Index_CorruptFile_LoadsEmpty()
    {
        SessionThumbnailStore.SaveIndex([new SessionCardRecord { Id = "s1" }]);
        // The test overwrites the index here, so this must be the same file that SaveIndex writes.
        var index = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelroVex", "session-cards.json");
        File.WriteAllText(index, "[ not json");

        Assert.Empty(SessionThumbnailStore.LoadIndex());
    }
}
