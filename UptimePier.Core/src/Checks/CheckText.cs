/*
 * Builds the short label that names what a check looks at, such as "port 22", for both the console
 * and the UI.
 */
using UptimePier.Core.Model;

namespace UptimePier.Core.Checks;

/// <summary>Short, human wordings shared by the console and the UI.</summary>
public static class CheckText
{
    /// <summary>
    /// The certificate label applies the same 443 fallback as CheckRunner, and unknown kinds show
    /// their enum name.
    /// </summary>
    public static string Describe(CheckDef c) => c.Kind switch
    {
        CheckKind.Ping => "ping",
        CheckKind.Tcp => $"port {c.Port}",
        CheckKind.Http => "web page " + c.Url,
        CheckKind.Certificate => $"certificate on port {(c.Port > 0 ? c.Port : 443)}",
        CheckKind.WindowsService => "Windows service " + c.ServiceName,
        CheckKind.DiskSpace => "disk " + c.Drive,
        CheckKind.Snmp => "SNMP " + c.Oid,
        _ => c.Kind.ToString()
    };
}
