using System.Security.Cryptography;
using System.Text;
using WelroVex.Studio.Domain.Tts;

namespace WelroVex.Studio.Application.Tts;

/// <summary>
/// Decorator: the same text with the same voice is synthesised once; later requests get the
/// cached file.
/// </summary>
public sealed class CachingTtsSynthesizer : ITtsSynthesizer
{
    private readonly ITtsSynthesizer _inner;
    private readonly ITtsCacheStore _cache;

    public CachingTtsSynthesizer(ITtsSynthesizer inner, ITtsCacheStore cache)
    {
        _inner = inner;
        _cache = cache;
    }

    public async Task<string> SynthesizeAsync(string text, string? voiceName = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{voiceName}|{text}")));
        if (_cache.TryGet(key) is { } cached)
        {
            return cached;
        }

        var path = await _inner.SynthesizeAsync(text, voiceName, cancellationToken).ConfigureAwait(false);
        return _cache.Put(key, path);
    }
}
