using System.Text.RegularExpressions;

namespace LinuxInstallerV2;

// nginx layout discovery: the 3CX-managed conf root (stock nginx when it isn't
// there), and the jalvator.conf include within the site conf.
internal static class NginxPaths
{
    // The 3CX-managed conf root, then the stock nginx root.
    public static readonly string[] ConfDirCandidates = ["/var/lib/3cxpbx/Bin/nginx/conf", "/etc/nginx"];

    public static readonly Regex SnippetsInclude = new("include\\s+\"?(?<dir>[^\"\\s;]+)/snippets/\\*\\.conf\"?\\s*;", RegexOptions.Compiled);
    /// <summary>
    /// Anchored at line start, so a commented-out include (leading #) never counts. Quotes around
    /// the path are optional.
    /// </summary>
    public static readonly Regex JalvatorInclude = new("^\\s*include\\s+\"?(?<path>[^\"\\s;]*/jalvator\\.conf)\"?\\s*;", RegexOptions.Compiled);

    public const string JalvatorConfName = "jalvator.conf";

    /// <summary>
    /// Where the 3CX site conf pulls in its snippets, taken from the snippets
    /// include line (e.g. include "/var/lib/3cxpbx/Bin/nginx/conf/snippets/*.conf";).
    /// Falls back to the first existing candidate, else the first candidate.
    /// </summary>
    public static string DetectConfDir(IEnumerable<string> siteLines)
    {
        foreach (var line in siteLines)
        {
            var m = SnippetsInclude.Match(line);
            // The first matching line wins. Trailing slashes are trimmed so confDir + "/"
            // comparisons stay exact.
            if (m.Success) return m.Groups["dir"].Value.TrimEnd('/');
        }

        // When no candidate exists, the first one is still returned, so the result may not exist
        // on disk.
        return ConfDirCandidates.FirstOrDefault(Directory.Exists) ?? ConfDirCandidates[0];
    }

    public static string ConfPath(string confDir) => Path.Combine(confDir, JalvatorConfName);
    public static string IncludeLine(string confDir) => $"include \"{confDir}/{JalvatorConfName}\";";

    /// <summary>This exact jalvator.conf include for the expected dir.</summary>
    public static bool IsWantedJalvatorInclude(string line, string confDir)
    {
        var m = JalvatorInclude.Match(line);
        return m.Success && m.Groups["path"].Value == confDir + "/" + JalvatorConfName;
    }

    /// <summary>A jalvator.conf include that points anywhere but the expected dir.</summary>
    public static bool IsStaleJalvatorInclude(string line, string confDir)
    {
        var m = JalvatorInclude.Match(line);
        // Compared exactly, so any other spelling of the path counts as stale. Lines without a
        // jalvator include are neither wanted nor stale.
        return m.Success && m.Groups["path"].Value != confDir + "/" + JalvatorConfName;
    }
}
