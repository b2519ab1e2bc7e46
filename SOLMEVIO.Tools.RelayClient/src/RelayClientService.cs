using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace SOLMEVIO.Tools.RelayClient;

/// <summary>Runs the client's pipeline for the host.</summary>
public sealed class RelayClientHostedService : BackgroundService
{
    private readonly RelayClient _client;

    public RelayClientHostedService(RelayClient client) => _client = client;

    /// <summary>
    /// The host's stopping token is passed straight through, so host shutdown is what ends the
    /// pipeline.
    /// </summary>
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => _client.RunAsync(stoppingToken);
}

/// <summary>Registration for a host that wants the client under its own dependency injection, rather than constructing one directly with <see cref="RelayClient.Create"/>.</summary>
public static class RelayClientServiceCollectionExtensions
{
    /// <summary>
    /// Registers <see cref="RelayClient"/> as <see cref="IRelayPublisher"/> and <see cref="IRelayStatusSource"/> (one singleton, three registrations), and starts its pipeline with the host via <see cref="RelayClientHostedService"/>.
    /// <see cref="RelayClientOptions.TypeNamer"/> and <see cref="RelayClientOptions.TimeProvider"/> may be left unset to fall back to the host's own <see cref="IRelayTypeNamer"/> and <see cref="TimeProvider"/> registrations.
    /// Called twice, only the first call's registration takes effect; the client is told that a later one was ignored.
    /// </summary>
    public static IServiceCollection AddRelayClient(this IServiceCollection services, Action<RelayClientOptions> configure)
    {
        ArgumentNullException.ThrowIfNull(configure);
        return services.AddRelayClient((_, options) => configure(options));
    }

    /// <summary>
    /// <see cref="AddRelayClient(IServiceCollection,Action{RelayClientOptions})"/> with access to the provider while the options are built.
    /// </summary>
    public static IServiceCollection AddRelayClient(
        this IServiceCollection services,
        Action<IServiceProvider, RelayClientOptions> configure)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configure);
        // A later call neither changes the first call's options nor builds a second client; it only leaves a marker the client reports.
        var alreadyRegistered = services.Any(d => d.ServiceType == typeof(RelayClient));
        // A separate marker is used instead of checking for RelayClient, so the hosted service is
        // also added once if RelayClient was registered some other way first.
        var alreadyHosted = services.Any(d => d.ServiceType == typeof(OurRegistrationMarker));
        if (alreadyRegistered)
        {
            // The marker is resolved when the client is built, and the client is then told that a
            // later registration was ignored.
            services.AddSingleton(new IgnoredRegistration());
        }
        // The factory runs on first resolution. Options are built and validated there, so
        // configuration errors surface when the client is first resolved, not at registration.
        services.TryAddSingleton(sp =>
        {
            var options = new RelayClientOptions();
            configure(sp, options);
            // Explicit values set in configure win; the host's registrations fill in only what was
            // left null.
            options.TypeNamer ??= sp.GetService<IRelayTypeNamer>();
            options.TimeProvider ??= sp.GetService<TimeProvider>();
            // The inbox handler and logger are optional, and a missing registration passes null.
            var client = RelayClient.Create(options, sp.GetService<IRelayInboxHandler>(), sp.GetService<ILoggerFactory>()?.CreateLogger(DefaultLoggerCategory));
            if (sp.GetService<IgnoredRegistration>() is not null)
            {
                client.NoteIgnoredRegistration();
            }
            return client;
        });
        // Both interfaces resolve to the same RelayClient singleton instead of creating separate
        // instances.
        services.TryAddSingleton<IRelayPublisher>(sp => sp.GetRequiredService<RelayClient>());
        services.TryAddSingleton<IRelayStatusSource>(sp => sp.GetRequiredService<RelayClient>());
        if (!alreadyHosted)
        {
            // Registered once, so only one hosted service runs the pipeline.
            services.AddSingleton(new OurRegistrationMarker());
            services.AddHostedService(sp => new RelayClientHostedService(sp.GetRequiredService<RelayClient>()));
        }
        return services;
    }

    private const string DefaultLoggerCategory = "SOLMEVIO.Tools.RelayClient";

    private sealed class OurRegistrationMarker
    {
    }

    private sealed class IgnoredRegistration
    {
    }
}
