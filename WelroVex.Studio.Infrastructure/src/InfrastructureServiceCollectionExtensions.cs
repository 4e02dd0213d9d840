/*
 * Registers the studio's infrastructure implementations in the dependency-injection container,
 * each as a singleton so that one instance is shared for the application's lifetime. Interface
 * registrations bind domain abstractions to JSON, DPAPI, HTTP or file-backed implementations.
 * Concrete registrations, such as the comment ingest sources and the OAuth service, are resolved
 * by their own type. The TTS synthesizer is built by a factory so its decorator chain can be
 * assembled by hand.
 */
using Microsoft.Extensions.DependencyInjection;
using WelroVex.Studio.Application.Tts;
using WelroVex.Studio.Domain.Broadcast;
using WelroVex.Studio.Domain.Comments;
using WelroVex.Studio.Domain.Comments.Youtube;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Domain.Runtime;
using WelroVex.Studio.Domain.Script;
using WelroVex.Studio.Domain.Settings;
using WelroVex.Studio.Domain.Tts;
using WelroVex.Studio.Infrastructure.Broadcast;
using WelroVex.Studio.Infrastructure.Comments;
using WelroVex.Studio.Infrastructure.Comments.Youtube;
using WelroVex.Studio.Infrastructure.Library;
using WelroVex.Studio.Infrastructure.Runtime;
using WelroVex.Studio.Infrastructure.Script;
using WelroVex.Studio.Infrastructure.Settings;
using WelroVex.Studio.Infrastructure.Tts;

namespace WelroVex.Studio.Infrastructure;

public static class InfrastructureServiceCollectionExtensions
{
    /// <summary>
    /// Returns the same collection so calls can be chained. Calling it twice adds duplicate
    /// registrations, and resolving a single service then yields the last one added.
    /// </summary>
    public static IServiceCollection AddStudioInfrastructure(this IServiceCollection services)
    {
        services.AddSingleton<IUiSettingsStore, JsonUiSettingsStore>();
        services.AddSingleton<IStreamDestinationStore, DpapiStreamDestinationStore>();
        services.AddSingleton<IAiApiKeyStore, DpapiAiApiKeyStore>();
        services.AddSingleton<IAiProviderProbe, HttpAiProviderProbe>();
        services.AddSingleton<ILocalMediaLibraryStore, JsonLocalMediaLibraryStore>();
        services.AddSingleton<ISceneLayoutStore, JsonSceneLayoutStore>();
        services.AddSingleton<IRemoteLibraryClient, HttpRemoteLibraryClient>();
        services.AddSingleton<ILibraryDiskCache, LibraryDiskCache>();
        services.AddSingleton<IScriptStore, JsonScriptStore>();
        services.AddSingleton<ISessionKnowledgeStore, JsonSessionKnowledgeStore>();
        services.AddSingleton<IDecisionLogStore, FileDecisionLogStore>();
        services.AddSingleton<ManualCommentIngestSource>();
        services.AddSingleton<IYoutubeAuthStore, DpapiYoutubeAuthStore>();
        services.AddSingleton<YoutubeOAuthService>();
        services.AddSingleton<IYoutubeBroadcastResolver, YoutubeBroadcastResolver>();
        services.AddSingleton<YoutubeLiveChatIngestSource>();
        services.AddSingleton<IYoutubeLiveChatController, YoutubeLiveChatController>();
        services.AddSingleton<IMediaRuntimeLauncher, PortableMediaRuntimeLauncher>();

        // Studio→Runtime WebSocket broadcast
        services.AddSingleton<IBroadcastEngine, WebsocketBroadcastEngine>();

        // TTS: cache disk ร่วมกับ synthesizer ที่ห่อไว้
        services.AddSingleton<FileTtsCacheStore>();
        // The factory runs on the first resolution of ITtsSynthesizer. The cache store comes from
        // the container, so it is the FileTtsCacheStore singleton registered above. The SAPI and
        // stub synthesizers are created directly and are not registered here.
        services.AddSingleton<ITtsSynthesizer>(sp =>
            // decorator: ห่อ SAPI (fallback เป็น stub tone) ด้วย cache
            new CachingTtsSynthesizer(
                new WindowsSpeechTtsSynthesizer(new LocalStubTtsSynthesizer()),
                sp.GetRequiredService<FileTtsCacheStore>()));

        return services;
    }
}
