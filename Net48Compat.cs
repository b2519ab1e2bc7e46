// net48 compat: the few newer BCL members that the Polyfill package does not give.
// Linked into the projects that need it; the window's part is behind COMPAT_WINFORMS.
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace System.Text.RegularExpressions
{
    /// <summary>Marks a partial method whose Regex is built from this pattern (no source generator on net48).</summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class GeneratedRegexAttribute(string pattern) : Attribute
    {
        public string Pattern { get; } = pattern;

        private static readonly Dictionary<MethodBase, Regex> Built = new();

        /// <summary>The Regex for the calling partial method, built once from its own attribute.</summary>
        public static Regex For(MethodBase method)
        {
            lock (Built)
            {
                if (!Built.TryGetValue(method, out var regex))
                    Built[method] = regex = new Regex(method.GetCustomAttribute<GeneratedRegexAttribute>()!.Pattern, RegexOptions.Compiled);
                return regex;
            }
        }
    }
}

static class Net48Compat
{
    extension(Environment)
    {
        /// <summary>The entry assembly's path: what the process path is on .NET Framework, where the .exe is the process.</summary>
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }

#if COMPAT_CORE
    extension(System.Net.Dns)
    {
        public static Task<System.Net.IPAddress[]> GetHostAddressesAsync(string host, CancellationToken ct)
            => System.Net.Dns.GetHostAddressesAsync(host).WaitAsync(ct);
    }

    extension(System.Net.Security.SslStream ssl)
    {
        public Task AuthenticateAsClientAsync(System.Net.Security.SslClientAuthenticationOptions options, CancellationToken ct)
            => ssl.AuthenticateAsClientAsync(options.TargetHost).WaitAsync(ct);
    }

    extension(System.Net.Mail.SmtpClient client)
    {
        public async Task SendMailAsync(System.Net.Mail.MailMessage message, CancellationToken ct)
        {
            using (ct.Register(client.SendAsyncCancel))
                await client.SendMailAsync(message).ConfigureAwait(false);
        }
    }

#endif
}

#if COMPAT_CORE
namespace System.Net.Http
{
    /// <summary>net48's handler under the newer name. net48 cannot bound the connect alone: the probe's own timeout bounds it.</summary>
    internal sealed class SocketsHttpHandler : HttpClientHandler
    {
        public TimeSpan ConnectTimeout { get; set; }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>What the compiler calls for an array range (array[a..b]); net48's RuntimeHelpers lacks it.</summary>
    internal static class RuntimeHelpers
    {
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            var result = new T[length];
            Array.Copy(array, offset, result, 0, length);
            return result;
        }
    }
}

namespace System.Net.Security
{
    internal sealed class SslClientAuthenticationOptions
    {
        public string TargetHost { get; set; } = "";
    }
}
#endif

#if COMPAT_CORE
namespace UptimePier.Core.Checks
{
    partial class Probes
    {
        private static partial Regex HostPattern() => GeneratedRegexAttribute.For(MethodBase.GetCurrentMethod()!);
        private static partial Regex DrivePattern() => GeneratedRegexAttribute.For(MethodBase.GetCurrentMethod()!);
    }
}
#endif

#if COMPAT_WINFORMS
namespace System.Windows.Forms
{
    /// <summary>The DPI modes of newer Windows Forms; net48 runs every window DPI-unaware unless its manifest says otherwise.</summary>
    internal enum HighDpiMode { Unaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

    internal static class WinFormsCompat
    {
        private static readonly ConditionalWeakTable<TextBox, ToolTip> Hints = new();

        extension(Application)
        {
            /// <summary>Only Unaware can be had at run time on net48, and it is what the process already is.</summary>
            public static bool SetHighDpiMode(HighDpiMode mode) => mode == HighDpiMode.Unaware;
        }

        extension(TextBox box)
        {
            /// <summary>net48 has no cue banner under Mono: the hint is shown as the box's tooltip.</summary>
            public string PlaceholderText
            {
                get => Hints.TryGetValue(box, out var tip) ? tip.GetToolTip(box) : "";
                set => Hints.GetValue(box, _ => new ToolTip()).SetToolTip(box, value);
            }
        }
    }
}
#endif
