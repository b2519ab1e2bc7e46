/*
 * Sends one plain-text mail through the SMTP server named in the settings. Each call builds its
 * own SmtpClient and MailMessage and disposes both once the send finishes or fails.
 */
using System.Net;
using System.Net.Mail;
using UptimePier.Core.Config;

namespace UptimePier.Core.Alerts;

/// <summary>
/// Sends one mail per send: <c>SmtpClient</c> is single-use and cheap to build.
/// </summary>
public sealed class SmtpMailSender : IMailSender
{
    public async Task SendAsync(
        SmtpSettings smtp, string? password, string subject, string body, CancellationToken ct)
    {
        using var client = new SmtpClient(smtp.Host, smtp.Port)
        {
            EnableSsl = smtp.UseSsl,
            Timeout = 20_000,
        };
        // Credentials are attached only when a user name is set; a null password is then sent as
        // an empty string.
        if (smtp.User.Length > 0)
            client.Credentials = new NetworkCredential(smtp.User, password ?? "");

        using var message = new MailMessage { From = new MailAddress(smtp.From), Subject = subject, Body = body };
        foreach (string to in smtp.To.Where(t => t.Trim().Length > 0))
            message.To.Add(to.Trim());

        await client.SendMailAsync(message, ct).ConfigureAwait(false);
    }
}
