using System.IO;
using WelroVex.Studio.Application.Tts;

namespace WelroVex.Studio.Infrastructure.Tts;

/// <summary>
/// Disk cache of synthesised audio: one file per key in %LOCALAPPDATA%/WelroVex/studio/tts-cache.
/// </summary>
public sealed class FileTtsCacheStore : ITtsCacheStore
{
    private readonly string _directory;

    public FileTtsCacheStore(string? directory = null)
    {
        _directory = string.IsNullOrWhiteSpace(directory)
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "WelroVex", "studio", "tts-cache")
            : directory;
    }

    public string? TryGet(string key)
    {
        if (!Directory.Exists(_directory))
        {
            return null;
        }

        return Directory.EnumerateFiles(_directory, key + ".*").FirstOrDefault();
    }

    public string Put(string key, string audioPath)
    {
        Directory.CreateDirectory(_directory);
        var target = Path.Combine(_directory, key + Path.GetExtension(audioPath));
        File.Copy(audioPath, target, overwrite: true);
        return target;
    }
}
