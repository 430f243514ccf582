/*
 * Runs a second host of the program, with test registrations added after the program's own. The
 * platform's named HttpClient gets ScriptedPlatform as its primary handler, CreateRangeForCustomer
 * commands go to FailingCreateRange, and every published EventDelayOut is also recorded in
 * Delayed. ScriptedPlatform reads Platform on each request, so a test can reassign the function
 * between two calls and the next request uses the new one. One instance serves the whole
 * AlteredBackend collection, so Platform keeps whatever the last test assigned.
 */
using System.Net;
using Core.CustomerCampaigns.Contracts.CreateRangeForCustomer;
using Khaos.MediatR.Rpc.Client;
using MediatR;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PublisherBackend.CampaignRetrievement.CampaignAcceptance;
using PublisherBackend.CampaignRetrievement.CreateUtmCustomerPermission;

namespace PublisherBackend.Tests;

/// <summary>
/// The program with the config hub's Cymelio switch on, a customer-campaigns service whose
/// CreateRangeForCustomer fails as a failed RPC call does, and a platform API whose answers the
/// tests script.
/// </summary>
public sealed class AlteredBackend : Backend
{
    /// <summary>
    /// The answer to every platform request until a test assigns its own: a bare 500 with no
    /// content.
    /// </summary>
    public Func<HttpRequestMessage, HttpResponseMessage> Platform { get; set; } = _ => new(HttpStatusCode.InternalServerError);

    public List<EventDelayOut> Delayed { get; } = [];

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        // In .NET configuration a source added later overrides earlier ones, so this value wins
        // over the settings file.
        builder.ConfigureAppConfiguration(x => x.AddInMemoryCollection(
            new Dictionary<string, string?> { ["ConfigHub:cymelio:isCymelioCrutchEnabled"] = "true" }));
        builder.ConfigureServices(services =>
        {
            services.AddHttpClient(nameof(PlatformCampaignAcceptorClient)).ConfigurePrimaryHttpMessageHandler(() => new ScriptedPlatform(this));
            services.AddTransient<IRequestHandler<Command>, FailingCreateRange>();
            // Registered as one more notification handler, so MediatR calls it beside the other
            // handlers of EventDelayOut rather than in their place.
            services.AddSingleton<INotificationHandler<EventDelayOut>>(new DelayedRecorder(Delayed));
        });
    }

    private sealed class ScriptedPlatform(AlteredBackend backend) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(backend.Platform(request));
    }

    private sealed class FailingCreateRange : IRequestHandler<Command>
    {
        public Task Handle(Command request, CancellationToken ct) =>
            throw new RpcClientException(new HttpResponseMessage(HttpStatusCode.ServiceUnavailable), "customer-campaigns is down");
    }

    private sealed class DelayedRecorder(List<EventDelayOut> delayed) : INotificationHandler<EventDelayOut>
    {
        public Task Handle(EventDelayOut notification, CancellationToken ct)
        {
            // The lock is needed because publishes may run on request threads while a test reads
            // the list, and tests take the same lock when they read it.
            lock (delayed)
                delayed.Add(notification);
            return Task.CompletedTask;
        }
    }
}

[CollectionDefinition(nameof(AlteredBackend))]
public sealed class AlteredBackendCollection : ICollectionFixture<AlteredBackend>;
