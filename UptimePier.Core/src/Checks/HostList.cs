namespace UptimePier.Core.Checks;

/// <summary>
/// Turns a plain list of hosts - one per line, commas welcome - into a clean
/// list of hosts. One parser for every place that reads hosts, so the console
/// and the service can never disagree about what a file contains.
/// </summary>
public static class HostList
{
    /// <summary>
    /// The largest host file worth reading. A list of hosts is never more than
    /// a few kilobytes; this only stops somebody aiming the import at a file
    /// that is not one.
    /// </summary>
    public const long MaxFileBytes = 2 * 1024 * 1024;

    /// <summary>
    /// Reads a host file, or explains in plain words why it could not be.
    /// </summary>
    public static bool TryReadFile(string path, out string text, out string error)
    {
        text = "";
        error = "";

        try
        {
            // The size is checked before reading, so an oversized file is never loaded into
            // memory; a missing file throws FileNotFoundException, an IOException, and gets the
            // generic message.
            if (new FileInfo(path).Length > MaxFileBytes)
            {
                error = $"That file is larger than {MaxFileBytes / (1024 * 1024)} MB, which is too big for a list of hosts.";
                return false;
            }

            text = File.ReadAllText(path);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            error = "That file could not be read.";
            return false;
        }
    }

    /// <param name="text">
    /// One host per line is what people write, so that is the format that
    /// matters: commas, semicolons and tabs are accepted as well because
    /// pasted data is never quite one host per line.
    /// </param>
    /// <returns>
    /// The hosts worth keeping, in the order they were written, with nothing
    /// repeated, and the entries that were removed because they were not
    /// hosts - kept visible so a large clean-up can never go unexplained.
    /// </returns>
    public static (List<string> Hosts, List<string> Skipped) Parse(string text)
    {
        var hosts = new List<string>();
        var skipped = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Splitting on both '\r' and '\n' with empty entries removed handles Windows, Unix and
        // blank lines alike.
        foreach (string rawLine in text.Split([ '\r', '\n' ], StringSplitOptions.RemoveEmptyEntries))
        {
            // Text after a # is a comment, which keeps a list of hosts human
            // even after somebody has annotated it.
            string line = rawLine;
            int comment = line.IndexOf('#');
            if (comment >= 0)
            {
                line = line[..comment];
            }

            // Empty pieces from doubled separators such as ",," are dropped by the split;
            // whitespace-only pieces by the length check below.
            foreach (string piece in line.Split([ ',', ';', '\t' ], StringSplitOptions.RemoveEmptyEntries))
            {
                string entry = piece.Trim();
                if (entry.Length == 0)
                {
                    continue;
                }

                // Entries that are not hosts are reported back instead of
                // being dropped silently.
                if (!Probes.IsValidHost(entry))
                {
                    skipped.Add(entry);
                    continue;
                }

                // Duplicates are matched case-insensitively and the first spelling is kept, so
                // "Server1" then "SERVER1" keeps "Server1".
                if (!seen.Add(entry))
                {
                    continue;
                }

                hosts.Add(entry);
            }
        }

        return (hosts, skipped);
    }
}
