/*
 * Loads and saves all AI API keys together as one AiApiKeys value.
 */
using System.Text.Json;

namespace WelroVex.Studio.Domain.Settings;

public interface IAiApiKeyStore
{
    AiApiKeys Load();
    void Save(AiApiKeys keys);
}
