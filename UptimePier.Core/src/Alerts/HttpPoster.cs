namespace UptimePier.Core.Alerts;

/// <summary>
/// Posts JSON to a webhook and checks a URL with GET. The one
/// <see cref="HttpClient"/> is shared for the app's life, so sockets and TLS
/// connections are reused run after run.
/// </summary>
public sealed class HttpPoster : IHttpPoster
{
    /// <summary>
    /// 20 s bounds each whole call, headers and body. When it expires the call throws instead of
    /// returning a status.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(20) };

    public async Task<int> PostJsonAsync(string url, string json, CancellationToken ct)
    {
        using var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
        using HttpResponseMessage response = await Client.PostAsync(url, content, ct).ConfigureAwait(false);
        // Non-2xx codes are returned as numbers, not thrown.
        return (int)response.StatusCode;
    }

    public async Task<bool> GetAsync(string url, CancellationToken ct)
    {
        using HttpResponseMessage response = await Client.GetAsync(url, ct).ConfigureAwait(false);
        return response.IsSuccessStatusCode;
    }
}
