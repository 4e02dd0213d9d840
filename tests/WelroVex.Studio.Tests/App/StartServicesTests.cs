/*
 * Tests two services used at startup. One is LocalizationService switching language; the other is
 * DpapiAuthSessionStore keeping a signed-in session in a file across instances and clearing it.
 */
using WelroVex.Studio.Localization;
using WelroVex.Studio.Services;
using Xunit;

namespace WelroVex.Studio.Tests.App;

[Collection(AppStateCollection.Name)]
public sealed class StartServicesTests
{
    [Fact]
    public void Localizer_SwitchesCulture_RaisesCultureChangedOnce_AndShowsMissingKeys()
    {
        var loc = new LocalizationService();
        var raised = 0;
        loc.CultureChanged += () => raised++;
        // Read under the starting culture, so the English text can be shown to differ.
        var vi = loc["Home_AiStudioAnalyze"];

        loc.SetCulture("en-US");
        // "en-US" then "en" raise CultureChanged once in total and leave "en", so both map to the
        // same culture and setting it again raises nothing.
        loc.SetCulture("en");

        Assert.Equal("en", loc.CurrentCulture);
        Assert.Equal(1, raised);
        Assert.Equal("Analyze", loc["Home_AiStudioAnalyze"]);
        Assert.NotEqual(vi, loc["Home_AiStudioAnalyze"]);
        // A missing key shows as the key in square brackets instead of throwing.
        Assert.Equal("[No.Such.Key]", loc["No.Such.Key"]);
    }

    [Fact]
    public void AuthSessionStore_KeepsSessionAcrossInstances_AndClears()
    {
        // A unique file inside the test root, so runs do not share a session.
        var path = Path.Combine(AppTestEnvironment.Root, "auth-" + Guid.NewGuid().ToString("N") + ".json");
        new DpapiAuthSessionStore(path).Save(new AuthSessionState
        {
            IsAuthenticated = true, Email = "an@shop.test", BackendUrl = "http://127.0.0.1:5080",
            Plan = "pro", Credits = 42, Permissions = ["sessions.layout"], WorkspaceId = Guid.Empty.ToString("D"),
        });

        // A fresh instance reads the file, so the values survive without any shared memory.
        var loaded = new DpapiAuthSessionStore(path).Load();
        Assert.True(loaded.IsAuthenticated);
        Assert.Equal("an@shop.test", loaded.Email);
        Assert.Equal("pro", loaded.Plan);
        Assert.Equal(42, loaded.Credits);
        Assert.Equal(["sessions.layout"], loaded.Permissions);

        new DpapiAuthSessionStore(path).Clear();
        // After Clear, a new instance loads a session that is not authenticated.
        Assert.False(new DpapiAuthSessionStore(path).Load().IsAuthenticated);
    }
}
