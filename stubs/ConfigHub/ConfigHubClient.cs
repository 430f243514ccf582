// Stand-in for the config hub service's client: each value is read from the start's settings,
// section "ConfigHub", the path's dots taken as section levels ("cymelio.isCymelioCrutchEnabled").
using System.Net.Http.Headers;
using System.Text;
using Microsoft.Extensions.Configuration;

namespace PublisherBackend.ConfigHub.Client
{
    public interface IConfigHubClient
    {
        Task<T> GetValue<T>(string path, Guid publisherId);
        Task<bool> GetBool(string path, Guid publisherId);
    }

    public sealed class SettingsConfigHubClient(IConfiguration configuration) : IConfigHubClient
    {
        public Task<T> GetValue<T>(string path, Guid publisherId) =>
            Task.FromResult(configuration.GetSection("ConfigHub:" + path.Replace('.', ':')).Get<T>()!);

        public Task<bool> GetBool(string path, Guid publisherId) => GetValue<bool>(path, publisherId);
    }
}

namespace PublisherBackend.ConfigHub.Client.Extensions
{
    public static class HttpClientFactoryExtensions
    {
        public static async Task<HttpClient> CreatePlatformClientWithAuthorizationAsync(
            this IHttpClientFactory factory, IConfigHubClient configHub, Guid publisherId, string name)
        {
            var client = factory.CreateClient(name);
            client.BaseAddress = new Uri(await configHub.GetValue<string>("platform.baseAddress", publisherId));
            var credentials = $"{await configHub.GetValue<string>("platform.login", publisherId)}:{await configHub.GetValue<string>("platform.password", publisherId)}";
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)));
            return client;
        }
    }
}
