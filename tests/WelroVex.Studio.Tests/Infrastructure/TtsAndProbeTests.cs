using Xunit;
using WelroVex.Studio.Application.Tts;
using WelroVex.Studio.Domain.Tts;
using WelroVex.Studio.Infrastructure.Settings;
using WelroVex.Studio.Infrastructure.Tts;

namespace WelroVex.Studio.Tests.Infrastructure;

/// <summary>
/// Tests in the same xUnit collection never run in parallel with each other.
/// </summary>
[Collection("Environment")]
public sealed class TtsAndProbeTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("wvx-tts-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Counts how many requests get past the cache to the real synthesizer chain.
    /// </summary>
    private sealed class Counting(ITtsSynthesizer inner) : ITtsSynthesizer
    {
        public int Calls;

        public Task<string> SynthesizeAsync(string text, string? voiceName = null, CancellationToken cancellationToken = default)
        {
            Interlocked.Increment(ref Calls);
            return inner.SynthesizeAsync(text, voiceName, cancellationToken);
        }
    }

    /// <summary>The program's chain; off Windows SAPI falls back to the stub tone.</summary>
    [Fact]
    public async Task CachingSynthesizer_SynthesisesTheSameLineOnce()
    {
        var inner = new Counting(new WindowsSpeechTtsSynthesizer(new LocalStubTtsSynthesizer()));
        var tts = new CachingTtsSynthesizer(inner, new FileTtsCacheStore(_dir));

        var first = await tts.SynthesizeAsync("Xin chào cả nhà", "vi-female");
        var again = await tts.SynthesizeAsync("Xin chào cả nhà", "vi-female");
        var otherVoice = await tts.SynthesizeAsync("Xin chào cả nhà", "vi-male");

        // The repeated line is served from the cache, so only two calls reach the chain: one per
        // voice.
        Assert.Equal((first, 2), (again, inner.Calls));
        Assert.NotEqual(first, otherVoice);
        Assert.Equal(_dir, Path.GetDirectoryName(first));
        // The file starts with a RIFF header whether SAPI or the stub tone produced it.
        Assert.Equal("RIFF"u8.ToArray(), File.ReadAllBytes(first)[..4]);
    }

    [Theory]
    [InlineData("chatgpt", "  ", "Chưa nhập API key.")]
    [InlineData("claude", "sk-1", "Nhà cung cấp chưa được hỗ trợ kiểm tra.")]
    public async Task AiProviderProbe_AnswersWithoutCallingOut(string provider, string key, string message)
    {
        // A blank key and an unsupported provider are both rejected before any request is sent.
        var result = await new HttpAiProviderProbe().ProbeAsync(provider, key);

        Assert.Equal((false, message), (result.Ok, result.Message));
    }
}
