using System.Text.Json.Serialization;

namespace UptimePier.Core.Config;

/// <summary>
/// Where email alerts go. The password is not here: it is a secret in
/// CredentialStore under AlertSettings.SmtpPasswordKey.
/// </summary>
public sealed class SmtpSettings
{
    public string Host { get; set; } = "";
    public int Port { get; set; } = 587;
    public bool UseSsl { get; set; } = true;
    public string User { get; set; } = "";
    public string From { get; set; } = "";
    public List<string> To { get; set; } = new();

    /// <summary>
    /// Computed, not saved. User may be empty, so a server without sign-in still counts as
    /// complete.
    /// </summary>
    [JsonIgnore]
    public bool IsComplete => Host.Length > 0 && From.Length > 0 && To.Count > 0;
}
