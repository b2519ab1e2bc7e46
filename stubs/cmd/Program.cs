// Stand-in for cmd.exe running the window's "Install Windows service" line: /c "<program> <args> & pause".
// Each command between & runs in turn (a .exe under mono); the exit code is the last program's.
using System.Diagnostics;
using System.Text.RegularExpressions;

int at = Array.FindIndex(args, a => a.Equals("/c", StringComparison.OrdinalIgnoreCase));
if (at < 0)
{
    Console.Error.WriteLine("This stand-in only runs a /c line.");
    return 1;
}

// As cmd does, a line that starts with a quote loses its outer pair. Under Mono the quotes may already be gone,
// so a bare program is taken up to ".exe".
string line = string.Join(" ", args.Skip(at + 1)).Trim();
if (line.StartsWith("\"") && line.EndsWith("\"")) line = line[1..^1];
int code = 0;
foreach (string command in line.Split('&').Select(c => c.Trim()).Where(c => c.Length > 0))
{
    if (command.Equals("pause", StringComparison.OrdinalIgnoreCase))
    {
        Console.Write("Press any key to continue . . . ");
        Console.Read();
        continue;
    }

    var parts = Regex.Match(command, "^(?:\"([^\"]*)\"|(.+?\\.exe)(?=\\s|$)|(\\S+))\\s*(.*)$", RegexOptions.IgnoreCase);
    string exe = parts.Groups[1].Success ? parts.Groups[1].Value : parts.Groups[2].Success ? parts.Groups[2].Value : parts.Groups[3].Value;
    var start = exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
        ? new ProcessStartInfo("mono", $"\"{exe}\" {parts.Groups[4].Value}")
        : new ProcessStartInfo(exe, parts.Groups[4].Value);
    start.UseShellExecute = false;
    using var process = Process.Start(start)!;
    process.WaitForExit();
    code = process.ExitCode;
}
return code;
