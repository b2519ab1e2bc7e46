// Stand-in for the maker's SOLMEVIO.Tools licensing client (SOLMEVIO.Tools and
// SOLMEVIO.Tools.LicensingClient), written from how UptimePier calls it: the license object an app
// holds, loaded from its license file and confirmed by the licensing server (stand-in in
// LicenseServer.cs, which refuses everything), plus trial, activation and revalidation.
using System.Text.Json;
using SOLMEVIO.Tools.LicensingClient;

namespace SOLMEVIO.Tools
{
    public enum AppLicenseTier
    {
        Free,       // no confirmed license
        Standard,
        Pro,
    }

    public static class LicenseManager
    {
        internal static AppLicenseCore? Current;

        /// <summary>A feature of the license loaded last (for example "cloud" or "devices"); null without one.</summary>
        public static string? GetFeature(string name) =>
            Current?.Features.TryGetValue(name, out var v) == true ? v : null;
    }
}

namespace SOLMEVIO.Tools.LicensingClient
{
    /// <summary>The app's license: free until the licensing server confirms one.</summary>
    public sealed class AppLicenseCore
    {
        private sealed record State(AppLicenseTier Tier, IReadOnlyDictionary<string, string> Features, string Status);

        private volatile State _state = new(AppLicenseTier.Free, new Dictionary<string, string>(), "No license loaded: free edition.");
        private string? _path;

        public AppLicenseCore(string product) => Product = product;

        public string Product { get; }
        public AppLicenseTier Tier => _state.Tier;
        public string StatusText => _state.Status;
        internal IReadOnlyDictionary<string, string> Features => _state.Features;

        /// <summary>Raised after every load of the license file.</summary>
        public event Action? Changed;

        /// <summary>Reads the license file and has the server confirm it. Tier and features come from the
        /// server's confirmed copy only; whatever it does not confirm leaves the free edition.</summary>
        public void Load(string path)
        {
            _path = path;
            LicenseManager.Current = this;
            _state = Verify(path);
            Changed?.Invoke();
        }

        /// <summary>Confirms the loaded license file with the server again.</summary>
        public Task RevalidateAsync() => Task.Run(() => { if (_path is not null) Load(_path); });

        public Task<(bool Ok, string Message)> StartTrialAsync(string email, Action<string>? progress = null) =>
            !IsEmail(email) ? Task.FromResult((false, "Enter a valid email address."))
            : RequestAsync("trial", progress);

        public Task<(bool Ok, string Message)> ActivateAsync(string key, string email, Action<string>? progress = null) =>
            string.IsNullOrWhiteSpace(key) ? Task.FromResult((false, "Enter the license key."))
            : !IsEmail(email) ? Task.FromResult((false, "Enter a valid email address."))
            : RequestAsync("activation", progress);

        private async Task<(bool Ok, string Message)> RequestAsync(string request, Action<string>? progress)
        {
            progress?.Invoke("Contacting the SOLMEVIO licensing server...");
            var reply = await Task.Run(() => LicenseServer.Handle(request, Product)).ConfigureAwait(false);
            if (!reply.Ok || reply.License is null) return (false, reply.Message);
            if (_path is null) return (false, "No license file is set: load the license first.");
            // The issued license is saved and loaded like any other, so it is confirmed once more.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, reply.License);
            Load(_path);
            return (Tier != AppLicenseTier.Free, StatusText);
        }

        private State Verify(string path)
        {
            var free = new Dictionary<string, string>();
            if (!File.Exists(path)) return new(AppLicenseTier.Free, free, "No license: free edition.");
            string? key;
            try { key = Parse(File.ReadAllText(path)).Key; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                return new(AppLicenseTier.Free, free, "The license file could not be read: free edition.");
            }
            if (string.IsNullOrWhiteSpace(key)) return new(AppLicenseTier.Free, free, "The license file holds no license key: free edition.");

            var reply = LicenseServer.Handle("license confirmation", Product);
            if (!reply.Ok || reply.License is null)
                return new(AppLicenseTier.Free, free, $"The license file could not be verified ({reply.Message}) Free edition.");
            var confirmed = Parse(reply.License);
            return new(confirmed.Tier, confirmed.Features, $"Licensed: {Product} {confirmed.Tier}.");
        }

        private static (string? Key, AppLicenseTier Tier, Dictionary<string, string> Features) Parse(string json)
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) throw new JsonException("A license is a JSON object.");
            string? Text(JsonElement e, string name) =>
                e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            var features = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (root.TryGetProperty("features", out var f) && f.ValueKind == JsonValueKind.Object)
                foreach (var p in f.EnumerateObject()) features[p.Name] = p.Value.ToString();
            var tier = Enum.TryParse<AppLicenseTier>(Text(root, "tier"), true, out var t) ? t : AppLicenseTier.Free;
            return (Text(root, "key"), tier, features);
        }

        private static bool IsEmail(string? email)
        {
            string e = email?.Trim() ?? "";
            int at = e.IndexOf('@');
            return at > 0 && at == e.LastIndexOf('@') && at < e.Length - 1 && !e.Any(char.IsWhiteSpace);
        }
    }
}
