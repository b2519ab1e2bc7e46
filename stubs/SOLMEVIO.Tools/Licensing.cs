// Stand-in for the maker's SOLMEVIO.Tools licensing client (SOLMEVIO.Tools and
// SOLMEVIO.Tools.LicensingClient), written from how UptimePier calls it: the license object an app
// holds, read from its license file for its key, which the licensing server (stand-in in
// LicenseServer.cs) never confirms; trial, activation and revalidation get its refusal.
using System.Text.Json;
using SOLMEVIO.Tools.LicensingClient;

namespace SOLMEVIO.Tools
{
    public enum AppLicenseTier
    {
        Free,       // the only tier the stand-in ever has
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
    /// <summary>The app's license: free, since the licensing server stand-in confirms none.</summary>
    public sealed class AppLicenseCore
    {
        private static readonly IReadOnlyDictionary<string, string> NoFeatures = new Dictionary<string, string>();
        private volatile string _status = "No license loaded: free edition.";
        private string? _path;

        public AppLicenseCore(string product) => Product = product;

        public string Product { get; }
        public AppLicenseTier Tier => AppLicenseTier.Free;
        public string StatusText => _status;
        internal IReadOnlyDictionary<string, string> Features => NoFeatures;

        /// <summary>Raised after every load of the license file.</summary>
        public event Action? Changed;

        /// <summary>Reads the license file for its key and asks the server to confirm it.</summary>
        public void Load(string path)
        {
            _path = path;
            LicenseManager.Current = this;
            _status = Verify(path);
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

        private Task<(bool Ok, string Message)> RequestAsync(string request, Action<string>? progress)
        {
            progress?.Invoke("Contacting the SOLMEVIO licensing server...");
            return Task.FromResult((false, LicenseServer.Refuse(request, Product)));
        }

        private string Verify(string path)
        {
            if (!File.Exists(path)) return "No license: free edition.";
            string? key;
            try { key = ReadKey(File.ReadAllText(path)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                return "The license file could not be read: free edition.";
            }
            if (string.IsNullOrWhiteSpace(key)) return "The license file holds no license key: free edition.";
            return $"The license file could not be verified ({LicenseServer.Refuse("license confirmation", Product)}) Free edition.";
        }

        private static string? ReadKey(string json)
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) throw new JsonException("A license is a JSON object.");
            return root.TryGetProperty("key", out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        }

        private static bool IsEmail(string? email)
        {
            string e = email?.Trim() ?? "";
            int at = e.IndexOf('@');
            return at > 0 && at == e.LastIndexOf('@') && at < e.Length - 1 && !e.Any(char.IsWhiteSpace);
        }
    }
}
