// Stand-in for Windows' sc.exe on the stand-in Service Control Manager (see ServiceRegistry): create, description,
// failure, start, stop, delete and query, with sc.exe's texts and, as exit code, the Windows error number.
// start runs the registered binPath detached, a .exe under mono, its output going to <name>.log in the folder.
using System.Diagnostics;
using System.ServiceProcess;
using System.Text.RegularExpressions;

if (args.Length < 2)
{
    Console.WriteLine("USAGE:\n        sc [command] [service name] <option1> <option2>...\n\n        Commands: query start stop create delete description failure");
    return 1;
}

string verb = args[0].ToLowerInvariant(), name = args[1];
var config = ServiceRegistry.Read(name);
if (verb == "create")
{
    if (config is not null) return Fail("CreateService", 1073, "The specified service already exists.");
    // Options come as "key=" and its value: binPath= "..." start= ... DisplayName= ...
    config = new(StringComparer.OrdinalIgnoreCase);
    for (int i = 2; i + 1 < args.Length; i += 2) config[args[i].TrimEnd('=')] = args[i + 1];
    if (!config.ContainsKey("binPath")) return Fail("CreateService", 87, "The parameter is incorrect.");
    ServiceRegistry.Write(name, config);
    Console.WriteLine("[SC] CreateService SUCCESS");
    return 0;
}

if (config is null) return Fail("OpenService", 1060, "The specified service does not exist as an installed service.");
switch (verb)
{
    case "description" or "failure":
        config[verb] = string.Join(" ", args.Skip(2));
        ServiceRegistry.Write(name, config);
        Console.WriteLine("[SC] ChangeServiceConfig2 SUCCESS");
        return 0;
    case "query":
        Query();
        return 0;
    case "delete":
        // A running service keeps running, as on Windows, where it goes once it stops.
        File.Delete(ServiceRegistry.PathOf(name, ".service"));
        Console.WriteLine("[SC] DeleteService SUCCESS");
        return 0;
    case "start":
        if (ServiceRegistry.State(name) != ServiceControllerStatus.Stopped)
            return Fail("StartService", 1056, "An instance of the service is already running.");
        // binPath is a Windows command line: a quoted or bare program, then its arguments.
        var bin = Regex.Match(config["binPath"].Trim(), "^(?:\"([^\"]*)\"|(\\S+))\\s*(.*)$");
        string exe = bin.Groups[1].Success ? bin.Groups[1].Value : bin.Groups[2].Value;
        var command = new List<string> { exe };
        command.AddRange(bin.Groups[3].Value.Split([' '], StringSplitOptions.RemoveEmptyEntries));
        if (exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) command.Insert(0, "mono");
        var shell = new ProcessStartInfo("/bin/sh") { UseShellExecute = false, RedirectStandardOutput = true };
        foreach (string a in new[] { "-c", "setsid \"$@\" </dev/null >>\"$0\" 2>&1 & echo $!", ServiceRegistry.PathOf(name, ".log") }.Concat(command))
            shell.ArgumentList.Add(a);
        using (var launcher = Process.Start(shell)!)
        {
            int pid = int.Parse(launcher.StandardOutput.ReadToEnd().Trim());
            launcher.WaitForExit();
            // Like the real SCM, wait up to 30 s for the service to report in.
            for (int waited = 0; ServiceRegistry.State(name) == ServiceControllerStatus.Stopped; waited += 250)
            {
                if (!Alive(pid)) return Fail("StartService", 1067, "The process terminated unexpectedly.");
                if (waited >= 30_000) return Fail("StartService", 1053, "The service did not respond to the start or control request in a timely fashion.");
                Thread.Sleep(250);
            }
        }
        Query();
        return 0;
    case "stop":
        if (ServiceRegistry.State(name) == ServiceControllerStatus.Stopped)
            return Fail("ControlService", 1062, "The service has not been started.");
        if (!ServiceRegistry.CanStop(name))
            return Fail("ControlService", 1052, "The requested control is not valid for this service.");
        File.WriteAllText(ServiceRegistry.PathOf(name, ".stop"), "");
        // Waits up to 30 s for OnStop to end, so a delete or start right after finds the service stopped.
        for (int waited = 0; waited < 30_000 && ServiceRegistry.State(name) != ServiceControllerStatus.Stopped; waited += 250)
            Thread.Sleep(250);
        Query();
        return 0;
    default:
        Console.WriteLine($"[SC] Unknown command: {args[0]}");
        return 1;
}

int Fail(string call, int code, string text)
{
    Console.WriteLine($"[SC] {call} FAILED {code}:\n\n{text}\n");
    return code;
}

void Query()
{
    var state = ServiceRegistry.State(name);
    Console.WriteLine($"\nSERVICE_NAME: {name}\n        TYPE               : 10  WIN32_OWN_PROCESS\n        STATE              : {(int)state}  {Regex.Replace(state.ToString(), "(?<=.)([A-Z])", "_$1").ToUpperInvariant()}\n");
}

static bool Alive(int pid)
{
    try { using var p = Process.GetProcessById(pid); return !p.HasExited; }
    catch (ArgumentException) { return false; }
}
