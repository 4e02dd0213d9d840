/*
 * Stores stream destination settings separately for each StreamPlatform through its own Load and
 * Save, and LoadLastPlatform names the active one.
 */
using System.Text.Json;

namespace WelroVex.Studio.Domain.Settings;

public enum StreamPlatform
{
    Youtube,
    TikTok,
    Shopee,
    Facebook,
}

public interface IStreamDestinationStore
{
    StreamDestinationSettings Load(StreamPlatform platform);
    void Save(StreamPlatform platform, StreamDestinationSettings settings);

    /// <summary>Which platform's settings are currently active.</summary>
    StreamPlatform LoadLastPlatform();
}
