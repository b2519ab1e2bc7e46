using System.Text.Json;
using System.Text.RegularExpressions;
using Serilog;
using SOLMEVIO.Tools.Ratchet;
using UptimePier.Core.Config;

namespace UptimePier.Core.Updates;

/// <summary>One notice for the window's update strip. <see cref="Version"/> is the version it is
/// about: the newer version on offer, or the raised minimum.</summary>
public sealed record UpdateNotice(UpdateNoticeKind Kind, string Version, string Text, string? ReleaseNotesUrl, bool OfferAddToRatchet);

/// <summary>
/// The update check against SOLMEVIO's Ratchet service (only the product name and version number
/// are sent) and which notices to show from its answer. The user's choices (a skipped version,
/// messages off, the Ratchet reminder) are kept in updates.json under <see cref="Paths.Root"/> so
/// they last across starts. UPTIMEPIER_RATCHET_URL sets the service address;
/// UPTIMEPIER_POLICY_DISABLEUPDATECHECKS=1 stands for the administrator's DisableUpdateChecks
/// policy and turns the check off.
/// </summary>
public sealed class UpdateNoticeModel
{
    private const string Product = "UptimePier";
    private const string DefaultServiceUrl = "https://ratchet.example/";
    // "Remind me later" hides the Ratchet notice for this long.
    internal static readonly TimeSpan ReminderInterval = TimeSpan.FromDays(7);
    // An http or https address up to the next space or quote; a closing '.', ',', ';', ':', '!', '?'
    // or ')' ends the sentence, not the address.
    private static readonly Regex WebLink = new(@"(?i)https?://[^\s<>""']*[^\s<>""'.,;:!?)]");

    private readonly string _version;
    private readonly RatchetClient _client;
    private readonly bool _checksDisabled;
    private readonly string _stateFile;
    private readonly Func<DateTime> _utcNow;
    private readonly State _state;

    internal UpdateNoticeModel(string version, RatchetClient client, bool checksDisabled, string stateFile, Func<DateTime> utcNow)
    {
        _version = version;
        _client = client;
        _checksDisabled = checksDisabled;
        _stateFile = stateFile;
        _utcNow = utcNow;
        _state = Load(stateFile);
    }

    public static UpdateNoticeModel ForProduct(string version)
    {
        var url = Environment.GetEnvironmentVariable("UPTIMEPIER_RATCHET_URL");
        return new UpdateNoticeModel(version, new RatchetClient(new Uri(string.IsNullOrEmpty(url) ? DefaultServiceUrl : url)),
            Environment.GetEnvironmentVariable("UPTIMEPIER_POLICY_DISABLEUPDATECHECKS") == "1",
            Path.Combine(Paths.Root, "updates.json"), () => DateTime.UtcNow);
    }

    public bool MessagesOff => _state.MessagesOff;

    /// <summary>The service's answer, or null when the policy turns the check off, the service does not
    /// know the product or cannot be reached: a failed check shows nothing.</summary>
    public async Task<ProductVersions?> CheckAsync()
    {
        if (_checksDisabled) return null;
        try
        {
            return await _client.GetVersionsAsync(Product, _version);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            Log.Warning("Update check failed: {Error}", ex.Message);
            return null;
        }
    }

    public IReadOnlyList<UpdateNotice> NoticesFor(ProductVersions? answer)
    {
        var notices = new List<UpdateNotice>();
        var current = Parse(_version);
        if (answer is null || current is null) return notices;

        if (!_state.MessagesOff && Parse(answer.Latest) is { } latest && latest > current && latest != Parse(_state.SkippedVersion))
            notices.Add(new UpdateNotice(UpdateNoticeKind.NewVersion, answer.Latest,
                $"{Product} {answer.Latest} is available (you have {_version}).{(string.IsNullOrEmpty(answer.Message) ? "" : " " + answer.Message)}",
                answer.ReleaseNotesUrl, false));

        if (!_state.ReminderOff && Parse(answer.Minimum) is { } minimum && minimum > current
            && (_state.RemindAfterUtc is not { } due || _utcNow() >= due))
            notices.Add(new UpdateNotice(UpdateNoticeKind.Ratchet, answer.Minimum,
                $"SOLMEVIO raised the minimum version of {Product} to {answer.Minimum}; you have {_version}. " +
                (_state.AddedToRatchet ? "Ratchet will bring it up to date." : "Update it, or add it to Ratchet to have it kept up to date."),
                null, !_state.AddedToRatchet));
        return notices;
    }

    /// <summary>Show update messages (the About tab's check box), or not.</summary>
    public void SetMessages(bool show) => Change(s => s.MessagesOff = !show);

    public void SkipVersion(UpdateNotice notice) => Change(s => s.SkippedVersion = notice.Version);

    /// <summary>"Remind me later": the Ratchet notice comes back after <see cref="ReminderInterval"/>.</summary>
    public void ReminderShown() => Change(s => s.RemindAfterUtc = _utcNow() + ReminderInterval);

    public void DontShowReminderAgain() => Change(s => s.ReminderOff = true);

    /// <summary>Adds UptimePier to Ratchet; the text says how it went. A successful add also counts
    /// as a reminder shown.</summary>
    public async Task<(bool Ok, string Text)> AddToRatchetAsync()
    {
        try
        {
            await _client.AddAsync(Product, _version);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return (false, $"{Product} could not be added to Ratchet: {ex.Message}");
        }
        Change(s => { s.AddedToRatchet = true; s.RemindAfterUtc = _utcNow() + ReminderInterval; });
        return (true, $"{Product} was added to Ratchet.");
    }

    /// <summary>Each http or https address in <paramref name="text"/>: where it starts, its length and the address.</summary>
    public static IEnumerable<(int Start, int Length, string Url)> LinksIn(string text) =>
        WebLink.Matches(text).Cast<Match>().Select(m => (m.Index, m.Length, m.Value));

    /// <summary>Only absolute http and https addresses are opened.</summary>
    public static bool IsWebLink(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    // "1.4" and "1.4.0" are the same version; anything after '-' or '+' is ignored.
    private static Version? Parse(string? v) =>
        Version.TryParse(v?.Split('-', '+')[0], out var p) ? new Version(p.Major, p.Minor, Math.Max(p.Build, 0), Math.Max(p.Revision, 0)) : null;

    private void Change(Action<State> change)
    {
        change(_state);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_stateFile)!);
            File.WriteAllText(_stateFile, JsonSerializer.Serialize(_state));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The choice still holds until the window closes.
            Log.Warning("Update choices not saved: {Error}", ex.Message);
        }
    }

    private static State Load(string file)
    {
        try
        {
            return File.Exists(file) ? JsonSerializer.Deserialize<State>(File.ReadAllText(file)) ?? new State() : new State();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new State();
        }
    }

    private sealed class State
    {
        public string? SkippedVersion { get; set; }
        public bool MessagesOff { get; set; }
        public DateTime? RemindAfterUtc { get; set; }
        public bool ReminderOff { get; set; }
        public bool AddedToRatchet { get; set; }
    }
}
