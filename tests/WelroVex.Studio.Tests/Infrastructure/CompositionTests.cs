using Microsoft.Extensions.DependencyInjection;
using WelroVex.Studio.Infrastructure;
using Xunit;

namespace WelroVex.Studio.Tests.Infrastructure;

[Collection("Environment")]
public class CompositionTests
{
    [Fact]
    public async Task AddStudioInfrastructure_resolves_every_registration()
    {
        var services = new ServiceCollection().AddStudioInfrastructure();
        await using var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true });

        foreach (var d in services)
            Assert.NotNull(provider.GetRequiredService(d.ServiceType));
    }
}
