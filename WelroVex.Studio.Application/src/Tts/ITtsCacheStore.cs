namespace WelroVex.Studio.Application.Tts;

/// <summary>Keeps synthesised audio files under a key made from what was asked.</summary>
public interface ITtsCacheStore
{
    /// <summary>Returns the cached file for the key, or null when there is none.</summary>
    string? TryGet(string key);

    /// <summary>Keeps a copy of the file under the key and returns the cached path.</summary>
    string Put(string key, string audioPath);
}
