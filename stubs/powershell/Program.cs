// Stand-in for powershell.exe running UptimePier's remote disk query (Get-CimInstance Win32_LogicalDisk on another
// computer, see Probes.DiskAsync): it reads the computer and drive from the -EncodedCommand script and prints
// "<free> <size>" of the local filesystem UPTIMEPIER_DRIVES maps that drive to ("C=/,D=/tmp"; unset: C is /).
// A drive with no mapping (or one to a missing folder) prints a lone space, as the script does when no disk matches.
using System.Text;
using System.Text.RegularExpressions;

int at = Array.FindIndex(args, a => a.Equals("-EncodedCommand", StringComparison.OrdinalIgnoreCase));
string script = at >= 0 && at + 1 < args.Length ? Encoding.Unicode.GetString(Convert.FromBase64String(args[at + 1])) : "";
var query = Regex.Match(script, @"Win32_LogicalDisk -ComputerName '([^']+)' -Filter ""DeviceID='([A-Za-z]):'""");
if (!query.Success)
{
    Console.Error.WriteLine("This stand-in only answers the Win32_LogicalDisk query given with -EncodedCommand.");
    return 1;
}

string drives = Environment.GetEnvironmentVariable("UPTIMEPIER_DRIVES") is { Length: > 0 } set ? set : "C=/";
string? root = drives.Split(',').Select(d => d.Split(['='], 2))
    .Where(d => d.Length == 2 && d[0].Trim().TrimEnd(':').Equals(query.Groups[2].Value, StringComparison.OrdinalIgnoreCase))
    .Select(d => d[1].Trim()).FirstOrDefault();
if (root is null || !Directory.Exists(root))
{
    Console.WriteLine(" ");
    return 0;
}

// Win32_LogicalDisk's FreeSpace is all free space, not only what one user may use.
var disk = new DriveInfo(root);
Console.WriteLine($"{disk.TotalFreeSpace} {disk.TotalSize}");
return 0;
