/*
 * Builds a fixed pretend configuration of five devices in four groups, each device with one to
 * three checks of various kinds. Settings creates new objects on every call. The Device and Check
 * helpers put "demo-" in front of each id and give every check a 10-second interval and one
 * failure before it counts as down.
 */
using UptimePier.Core.Config;
using UptimePier.Core.Model;

namespace UptimePier.Core.Demo;

/// <summary>
/// The pretend network behind --demo. Every id is fixed, so the engine, which is handed a fresh copy
/// each cycle, keeps one state per pretend check.
/// </summary>
public static class DemoData
{
    public static AppSettings Settings() => new()
    {
        SiteName = "Demo office",
        Devices =
        [
            Device("router", "Office router", "router.demo.lan", "Network",
                Check("router-ping", CheckKind.Ping, "Ping"),
                Check("router-web", CheckKind.Http, "Admin page", c => c.Url = "http://router.demo.lan/")),
            Device("files", "File server", "files.demo.lan", "Servers",
                Check("files-ping", CheckKind.Ping, "Ping"),
                Check("files-disk", CheckKind.DiskSpace, "Disk D:", c => c.Drive = "D:"),
                Check("files-smb", CheckKind.WindowsService, "File sharing", c => c.ServiceName = "LanmanServer")),
            Device("shop", "Web shop", "shop.demo.example", "Web",
                Check("shop-web", CheckKind.Http, "Home page", c => { c.Url = "https://shop.demo.example/"; c.ExpectText = "Welcome"; }),
                Check("shop-cert", CheckKind.Certificate, "Certificate", c => c.Port = 443)),
            Device("printer", "Printer", "printer.demo.lan", "Network",
                Check("printer-toner", CheckKind.Snmp, "Toner", c => { c.Oid = "1.3.6.1.2.1.43.11.1.1.9.1.1"; c.SnmpMin = 10; })),
            Device("nas", "Backup NAS", "nas.demo.lan", "Servers",
                Check("nas-ping", CheckKind.Ping, "Ping"),
                Check("nas-ssh", CheckKind.Tcp, "Port 22", c => c.Port = 22)),
        ],
    };

    /// <summary>
    /// The id "router" becomes "demo-router"; the checks array is copied into a new list.
    /// </summary>
    private static Device Device(string id, string name, string host, string group, params CheckDef[] checks)
        => new() { Id = "demo-" + id, Name = name, Host = host, Group = group, Checks = checks.ToList() };

    private static CheckDef Check(string id, CheckKind kind, string name, Action<CheckDef>? set = null)
    {
        // These defaults make demo states change within one 10-second cycle of a bad answer.
        var c = new CheckDef { Id = "demo-" + id, Kind = kind, Name = name, IntervalSeconds = 10, FailuresBeforeDown = 1 };
        // The optional setter runs after the defaults, so it adds kind-specific fields such as
        // Url, Port or Drive and could also override interval or failure count.
        set?.Invoke(c);
        return c;
    }
}
