// Stand-in for the maker's Ratchet client (SOLMEVIO.Tools.Ratchet), written from how UptimePier's
// update notices use it: ask the Ratchet service what versions it holds for a product, and add a
// product to Ratchet. It talks to whatever address it is given (the Ratchet stand-in service in
// stubs/StandInServices/Ratchet.cs in runs and tests).
using System.Net;
using System.Text;
using System.Text.Json;

namespace SOLMEVIO.Tools.Ratchet;

/// <summary>What the Ratchet service holds for a product: the newest version, the lowest version
/// still supported, and the newest version's release notes and message (which may hold web links).</summary>
public sealed record ProductVersions(string Latest, string Minimum, string? ReleaseNotesUrl, string? Message);

public sealed class RatchetClient(Uri service)
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The versions the service holds for <paramref name="product"/>, or null when it does not
    /// know the product. Only the product name and <paramref name="currentVersion"/> are sent.
    /// Throws HttpRequestException when the service cannot be reached or fails.</summary>
    public async Task<ProductVersions?> GetVersionsAsync(string product, string currentVersion, CancellationToken ct = default)
    {
        using var response = await Http.GetAsync(Address(product, "versions?current=" + Uri.EscapeDataString(currentVersion)), ct).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        response.EnsureSuccessStatusCode();
        return JsonSerializer.Deserialize<ProductVersions>(await response.Content.ReadAsStringAsync().ConfigureAwait(false), Json);
    }

    /// <summary>Adds <paramref name="product"/> at <paramref name="currentVersion"/> to Ratchet, which then
    /// keeps it at the minimum version. Throws HttpRequestException when the service refuses or cannot be reached.</summary>
    public async Task AddAsync(string product, string currentVersion, CancellationToken ct = default)
    {
        using var content = new StringContent(JsonSerializer.Serialize(new { version = currentVersion }), Encoding.UTF8, "application/json");
        using var response = await Http.PostAsync(Address(product, "adds"), content, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }

    private Uri Address(string product, string rest) =>
        new(new Uri(service.AbsoluteUri.TrimEnd('/') + "/"), $"products/{Uri.EscapeDataString(product)}/{rest}");
}
