/*
 * Tests SessionSyncStampStore, which saves one stamp per session id as a file under RootDir inside
 * the test root. The tests cover a round trip, ids holding path parts that must stay in the
 * folder, damaged files that read as null, and blank ids that write nothing and load as null. Ids
 * get random suffixes because every test in the collection shares the folder.
 */
using WelroVex.Studio.Services;
using Xunit;

namespace WelroVex.Studio.Tests.App;

/// <summary>What a session looked like when last opened here, kept per session id.</summary>
[Collection(AppStateCollection.Name)]
public sealed class SessionSyncStampStoreTests
{
    [Fact]
    public void Save_ThenLoad_ReturnsTheStampOfThatSession()
    {
        var id = "sess-" + Guid.NewGuid().ToString("N")[..6];
        var stamp = new SessionSyncStamp
        {
            SessionId = id, SessionRevision = 7, SessionUpdatedUtc = DateTimeOffset.Parse("2026-03-01T10:00:00Z"),
            ScriptId = Guid.NewGuid(), ScriptUpdatedAt = DateTimeOffset.Parse("2026-03-01T09:00:00Z"),
            AvatarId = "av-1", ClipFingerprint = "a1|b2",
        };

        // Saving is static; there is no instance and no explicit folder setup before it.
        SessionSyncStampStore.Save(stamp);

        Assert.Equal(stamp, SessionSyncStampStore.Load(id));
        // A different id finds nothing, so lookups go by exact session id.
        Assert.Null(SessionSyncStampStore.Load("other-" + id));
        Assert.StartsWith(AppTestEnvironment.Root, SessionSyncStampStore.RootDir);
    }

    [Fact]
    public void SessionIdWithPathCharacters_StaysInsideTheStoreFolder()
    {
        // The id contains "../" steps and a slash; it must still map to one file inside RootDir.
        var id = "../../evil/" + Guid.NewGuid().ToString("N")[..6];

        SessionSyncStampStore.Save(new SessionSyncStamp { SessionId = id, SessionRevision = 1 });

        Assert.Equal(1, SessionSyncStampStore.Load(id)?.SessionRevision);
        // Loading with the same id still finds the stamp, and every file sits directly in RootDir,
        // none in a subfolder or outside it.
        Assert.All(Directory.GetFiles(SessionSyncStampStore.RootDir),
            f => Assert.Equal(Path.GetFullPath(SessionSyncStampStore.RootDir), Path.GetDirectoryName(Path.GetFullPath(f))));
    }

    [Theory]
    [InlineData("{ not json")]
    [InlineData("")]
    public void DamagedFile_ReadsAsNeverOpened(string content)
    {
        var id = "bad-" + Guid.NewGuid().ToString("N")[..6];
        Directory.CreateDirectory(SessionSyncStampStore.RootDir);
        // Written as id + ".json", the same name Load looks for with a plain id.
        File.WriteAllText(Path.Combine(SessionSyncStampStore.RootDir, id + ".json"), content);

        Assert.Null(SessionSyncStampStore.Load(id));
    }

    [Fact]
    public void BlankSessionId_IsNeitherSavedNorLoaded()
    {
        // The file count before and after the blank save shows whether anything was written.
        var before = Directory.Exists(SessionSyncStampStore.RootDir) ? Directory.GetFiles(SessionSyncStampStore.RootDir).Length : 0;

        SessionSyncStampStore.Save(new SessionSyncStamp { SessionId = " " });

        Assert.Null(SessionSyncStampStore.Load(" "));
        // A null id is handled the same as a blank one.
        Assert.Null(SessionSyncStampStore.Load(null));
        Assert.Equal(before, Directory.Exists(SessionSyncStampStore.RootDir) ? Directory.GetFiles(SessionSyncStampStore.RootDir).Length : 0);
    }
}
