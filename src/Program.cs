/*
 * Installs the integration as root. It reads a license key, derives a host:port from the nginx
 * site file, validates the key, then stops and clears any earlier install. It then downloads two
 * zip packages into the install root, writes the config, wires nginx and systemd, and starts the
 * core service and waits for its port. Main runs these steps in a fixed order because later steps
 * move files that earlier ones extracted. Failures travel as InstallerException with an exit code,
 * and any other exception maps to the install-failed code.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace LinuxInstallerV2;

internal static class Program
{
    /// <summary>
    /// Exit codes returned by Main; InstallerException carries one of these, so a calling script
    /// can tell which stage failed.
    /// </summary>
    private const int ExitSuccess = 0;
    private const int ExitNotRoot = 2;
    private const int ExitNoLicenseKey = 3;
    private const int ExitLicenseInvalid = 4;
    private const int ExitDomainNotFound = 5;
    private const int ExitDownloadFailed = 6;
    private const int ExitInstallFailed = 7;

    /// <summary>
    /// InstallRoot is deleted and recreated on every run, so anything stored there, including
    /// earlier backups, does not survive a reinstall.
    /// </summary>
    internal const string InstallRoot = "/opt/JalvaTor_Integration";
    internal const string NginxSiteFile = "/etc/nginx/sites-enabled/3cxpbx";
    internal const string SystemdRoot = "/etc/systemd/system";
    internal const string PhoneSystemIni = "/var/lib/3cxpbx/Bin/3CXPhoneSystem.ini";
    internal const string CoreUnit = "JalvaTor";
    internal const string UpdaterUnit = "JalvaTorUpdater";
    internal const int IntegrationPort = 2006;

    /// <summary>
    /// Base package and update package, both zip archives extracted into InstallRoot in this order.
    /// </summary>
    internal const string InstallerUrl = "https://downloads.example/api/Download/v5/InstallerForLinux";
    internal const string UpdateUrl = "https://downloads.example/api/Download/v5/UpdateLinux";

    /// <summary>
    /// One client shared by both downloads; a timeout surfaces as TaskCanceledException, which
    /// DownloadAndExtractAsync maps to the download-failed code.
    /// </summary>
    internal static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromMinutes(15),
    };

    /// <summary>
    /// Set once in Main; when true, failures print the full exception, systemctl output is echoed
    /// and mode-setting errors are reported.
    /// </summary>
    private static bool _verbose;

    /// <summary>
    /// Set by ReadLicenseKey in Main and read by WriteLicenseKeyInConfigAsync, so it must be filled
    /// before the config is written.
    /// </summary>
    public static string LicenseKey { get; private set; } = string.Empty;

    public static async Task<int> Main(string[] args)
    {
        // Any argument equal to --verbose in any casing turns verbose output on; it is read first
        // so that even early failures honor it.
        _verbose = args.Any(a => string.Equals(a, "--verbose", StringComparison.OrdinalIgnoreCase));

        try
        {
            // Child processes started later inherit / as their working directory instead of the
            // directory the installer was launched from.
            Environment.CurrentDirectory = "/";

            // Root is checked before any prompt or network call, so a non-root run changes
            // nothing.
            if (!Environment.IsPrivilegedProcess)
            {
                await Console.Error.WriteLineAsync("This installer writes to /opt and /etc and must run as root.");
                await Console.Error.WriteLineAsync("Try: sudo ./" + (Path.GetFileName(Environment.ProcessPath) ?? "JalvaTor.Integration"));
                return ExitNotRoot;
            }

            LicenseKey = ReadLicenseKey(args);
            // An empty result, including a blank line typed at the prompt or end of input, stops
            // with the no-license-key code.
            if (LicenseKey.Length == 0)
            {
                await Console.Error.WriteLineAsync("No license key supplied.");
                return ExitNoLicenseKey;
            }

            // Returns host:port, for example pbx.example.org:5001; this string is what the key is
            // checked and bound against.
            var domain = await GetDomainAsync();
            await Console.Out.WriteLineAsync("Checking if licensekey is valid");

            // On rejection the raw response is printed and nothing on disk has been changed yet.
            var (keyIsValid, apiResponse) = await License.CheckLicenseAsync(LicenseKey, domain);
            if (!keyIsValid)
            {
                await Console.Error.WriteLineAsync("LicenseKey validation failed: " + apiResponse);
                return ExitLicenseInvalid;
            }

            await Console.Out.WriteLineAsync("License is now bound to " + domain);
            await Console.Out.WriteLineAsync("Checking if previous installation is active...");
            // Stopping comes before deletion so running executables let go of the install
            // directory; it throws if the integration port stays bound.
            await StopServicesAsync();

            DeleteOldVersion();

            await Console.Out.WriteLineAsync("Downloading JalvaTor Integration");
            // The update package is extracted over the base package, and extraction overwrites, so
            // update files replace base files of the same name.
            await DownloadAndExtractAsync(InstallerUrl, "JalvaTor Integration");

            await Console.Out.WriteLineAsync("Updating to newest version");
            await DownloadAndExtractAsync(UpdateUrl, "update");

            await Console.Out.WriteLineAsync("Creating config file");
            // Written after both extractions, so this file wins over any same-named file a package
            // may contain, and InstallRoot exists again after DeleteOldVersion removed it.
            await WriteLicenseKeyInConfigAsync();

            await Console.Out.WriteLineAsync("Installing.....");
            // Moves the nginx conf and unit files out of the extracted tree, so it must run after
            // extraction.
            await InstallFilesAsync();

            // Both binaries end up at mode 0755 whatever the archive stored; a missing one only
            // prints a warning.
            EnsureExecutable(Path.Combine(InstallRoot, "3CX_JalvaTor_Integration_Core"));
            EnsureExecutable(Path.Combine(InstallRoot, "Updater", "Updater"));

            await StartServicesAsync();

            await Console.Out.WriteLineAsync("Installation completed");
            return ExitSuccess;
        }
        catch (InstallerException ex)
        {
            // Expected failures keep their stage-specific code; anything else is reported as a
            // general install failure.
            return Fail(ex, ex.ExitCode);
        }
        catch (Exception ex)
        {
            return Fail(ex, ExitInstallFailed);
        }
    }

    /// <summary>
    /// Always prints the message, the full exception with stack and inner exceptions only in
    /// verbose mode, then hands the code back for Main to return.
    /// </summary>
    private static int Fail(Exception ex, int exitCode)
    {
        Console.Error.WriteLine("ERROR: " + ex.Message);
        if (_verbose)
        {
            Console.Error.WriteLine(ex);
        }
        else
        {
            Console.Error.WriteLine("Re-run with --verbose for the full stack trace.");
        }

        return exitCode;
    }

    private static string ReadLicenseKey(string[] args)
    {
        // The first argument not starting with -- is the key, so flags may come before or after
        // it: --verbose ABC-123 yields ABC-123.
        var key = args.FirstOrDefault(a => !a.StartsWith("--", StringComparison.Ordinal));
        if (string.IsNullOrWhiteSpace(key))
        {
            Console.Write("Please enter your licenseKey: ");
            key = Console.ReadLine();
        }

        // A null from ReadLine at end of input becomes an empty string, which Main treats as no
        // key.
        return key?.Trim() ?? string.Empty;
    }

    /// <summary>
    ///     Reads the 3CX domain and HTTPS port from the nginx site config.
    /// </summary>
    public static async Task<string> GetDomainAsync()
    {
        // A missing file stops the run with the domain-not-found code before any state changes.
        if (!File.Exists(NginxSiteFile))
        {
            throw new InstallerException(ExitDomainNotFound,
                $"3CX nginx configuration file was not found: {NginxSiteFile}");
        }

        // The scan keeps the first server_name value and the first port from a listen line
        // mentioning ssl, skipping blank lines and # comments.
        string? domain = null;
        int? port = null;
        using var reader = File.OpenText(NginxSiteFile);
        string? line;
        while ((line = await reader.ReadLineAsync()) != null)
        {
            var trimmed = line.Trim();
            if (string.IsNullOrWhiteSpace(trimmed) || trimmed.StartsWith('#'))
            {
                continue;
            }

            if (domain == null && trimmed.StartsWith("server_name ", StringComparison.OrdinalIgnoreCase))
            {
                // Takes the first token after the directive and strips the semicolon: server_name
                // pbx.example.org; gives pbx.example.org.
                domain = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Skip(1)
                    .FirstOrDefault()
                    ?.TrimEnd(';');
            }

            if (port == null && trimmed.StartsWith("listen ", StringComparison.OrdinalIgnoreCase) &&
                trimmed.Contains("ssl", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var part in trimmed["listen ".Length..]
                             .Split([' ', ':', ';'], StringSplitOptions.RemoveEmptyEntries))
                {
                    if (int.TryParse(part, out var parsed))
                    {
                        port = parsed;
                        break;
                    }
                }
            }

            // Reading stops as soon as both values are known, so later server blocks are not
            // consulted.
            if (!string.IsNullOrWhiteSpace(domain) && port != null)
            {
                break;
            }
        }

        // Each missing value gets its own message but the same domain-not-found exit code.
        if (string.IsNullOrWhiteSpace(domain))
        {
            throw new InstallerException(ExitDomainNotFound,
                "Unable to determine the 3CX domain from nginx configuration.");
        }

        if (port == null)
        {
            throw new InstallerException(ExitDomainNotFound,
                "Unable to determine the 3CX HTTPS port from nginx configuration.");
        }

        var domainPort = $"{domain}:{port.Value}";
        await Console.Out.WriteLineAsync("3CX Domain: " + domainPort);
        return domainPort;
    }

    internal static void DeleteOldVersion()
    {
        // The whole install directory is removed recursively, so nothing from the previous version
        // mixes with the fresh extraction.
        if (Directory.Exists(InstallRoot))
        {
            Directory.Delete(InstallRoot, true);
        }

        // A package source list under /etc/apt is also removed when present.
        if (File.Exists("/etc/apt/sources.list.d/microsoft-prod.list"))
        {
            File.Delete("/etc/apt/sources.list.d/microsoft-prod.list");
        }
    }

    /// <summary>
    ///     Streams the package straight to disk and reports progress as it goes
    ///     instead of holding it in memory.
    /// </summary>
    internal static async Task DownloadAndExtractAsync(string url, string label)
    {
        // The install root is created first; the temp zip sits in its parent under a fresh GUID
        // name, outside the directory being extracted into.
        Directory.CreateDirectory(InstallRoot);
        var tempZip = Path.Combine(Path.GetDirectoryName(InstallRoot) ?? Path.GetTempPath(),
            $".jalvator-{Guid.NewGuid():N}.zip");

        try
        {
            try
            {
                // ResponseHeadersRead returns once headers arrive, so the body is streamed to disk
                // instead of buffered; a non-success status throws HttpRequestException.
                using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();

                await using var source = await response.Content.ReadAsStreamAsync();
                await using var target = new FileStream(tempZip, FileMode.Create, FileAccess.Write,
                    FileShare.None, 81920, useAsync: true);
                // ContentLength is null when the server sends no length, which switches progress
                // to fixed 10 MB steps.
                await CopyWithProgressAsync(source, target, response.Content.Headers.ContentLength, label);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // Only HTTP errors and cancellations, timeouts included, are relabeled; disk
                // errors while writing propagate as they are and end as a general install failure.
                throw new InstallerException(ExitDownloadFailed, $"Failed to download {label} from {url}: {ex.Message}", ex);
            }

            // The using scopes above have closed the file stream by now, so the zip is complete
            // and unlocked when opened.
            ExtractZip(tempZip, InstallRoot);
        }
        finally
        {
            // Runs on success and on every failure, including a failed or partial extraction.
            if (File.Exists(tempZip))
            {
                File.Delete(tempZip);
            }
        }
    }

    /// <summary>
    /// With a known length, a line prints whenever the percentage has grown by at least 10 points;
    /// lastPercent starts at -1, so with small reads lines appear at 9%, 19% and on to 99%. Without
    /// a length, a line prints every 10 MB. The final line always reports the total.
    /// </summary>
    private static async Task CopyWithProgressAsync(Stream source, Stream target, long? totalBytes, string label)
    {
        var buffer = new byte[81920];
        long copied = 0;
        long lastReported = 0;
        int lastPercent = -1;

        int read;
        while ((read = await source.ReadAsync(buffer)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read));
            copied += read;

            if (totalBytes is > 0)
            {
                // The product is computed in long, so it does not overflow for large files before
                // dividing.
                var percent = (int)(copied * 100 / totalBytes.Value);
                if (percent >= lastPercent + 10)
                {
                    lastPercent = percent;
                    await Console.Out.WriteLineAsync($"  {label}: {percent}% ({Megabytes(copied)} MB)");
                }
            }
            else if (copied - lastReported >= 10L * 1024 * 1024)
            {
                lastReported = copied;
                await Console.Out.WriteLineAsync($"  {label}: {Megabytes(copied)} MB");
            }
        }

        await Console.Out.WriteLineAsync($"  {label}: {Megabytes(copied)} MB downloaded");
    }

    /// <summary>
    /// Integer division truncates: 1.9 MiB shows as 1 and anything under 1 MiB as 0.
    /// </summary>
    private static long Megabytes(long bytes)
    {
        return bytes / (1024 * 1024);
    }

    internal static void ExtractZip(string zipPath, string destination)
    {
        // Every entry must resolve to a path starting with the destination plus a separator; ../x,
        // an absolute path elsewhere or the destination itself aborts with IOException, and files
        // already written stay.
        var destinationFullPath = Path.GetFullPath(destination);
        using var archive = ZipFile.OpenRead(zipPath);
        foreach (var entry in archive.Entries)
        {
            var destinationPath = Path.GetFullPath(Path.Combine(destination, entry.FullName));
            if (!destinationPath.StartsWith(destinationFullPath + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                throw new IOException("Invalid ZIP entry detected: " + entry.FullName);
            }

            // Directory entries have an empty name part because their full name ends in a slash,
            // so only the directory is created.
            if (string.IsNullOrEmpty(entry.Name)) // directory entry
            {
                Directory.CreateDirectory(destinationPath);
                continue;
            }

            // Parents are created because archives need not contain separate directory entries.
            var parent = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrEmpty(parent))
            {
                Directory.CreateDirectory(parent);
            }

            // Existing files are overwritten, which is how the update package replaces base files.
            entry.ExtractToFile(destinationPath, true);
            ApplyUnixMode(entry, destinationPath);
        }
    }

    /// <summary>
    ///     Applies the POSIX permissions stored in the zip entry to the extracted file.
    /// </summary>
    private static void ApplyUnixMode(ZipArchiveEntry entry, string path)
    {
        if (!OperatingSystem.IsLinux())
        {
            return;
        }

        // Archives made on Unix keep st_mode in the upper 16 bits of the external attributes;
        // masking with 0xFFF keeps permission, setuid, setgid and sticky bits and drops the file
        // type. 0x81ED0000 gives 0x1ED, which is 0755.
        var mode = (UnixFileMode)((entry.ExternalAttributes >> 16) & 0xFFF);
        if (mode == UnixFileMode.None)
        {
            return; // archive carries no Unix permissions
        }

        try
        {
            File.SetUnixFileMode(path, mode);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            if (_verbose)
            {
                Console.Error.WriteLine($"  could not set mode on {path}: {ex.Message}");
            }
        }
    }

    internal static void EnsureExecutable(string path)
    {
        // Equals mode 0755.
        const UnixFileMode executable = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                                        | UnixFileMode.GroupRead | UnixFileMode.GroupExecute
                                        | UnixFileMode.OtherRead | UnixFileMode.OtherExecute;

        if (!File.Exists(path))
        {
            Console.Error.WriteLine("WARNING: expected executable was not found: " + path);
            return;
        }

        // A file at exactly 0755 is left alone; any other mode, broader ones such as 0777
        // included, is reset to 0755.
        if (!OperatingSystem.IsLinux() || File.GetUnixFileMode(path) == executable)
        {
            return;
        }

        File.SetUnixFileMode(path, executable);
    }

    internal static async Task WriteLicenseKeyInConfigAsync()
    {
        // The key is written as given after key=; Main has already trimmed it and rejected an
        // empty one.
        var lines = new[]
        {
            "[IntegrationCon]",
            "Ip=127.0.0.1",
            $"Port={IntegrationPort}",
            "Domain=",
            "certPath=",
            "certPsw=",
            "",
            "[LicenseKey]",
            "key=" + LicenseKey,
            "",
            "[Settings]",
            "Profile=Custom 2",
        };

        await File.WriteAllLinesAsync(Path.Combine(InstallRoot, "SYLALIX_Integration_Config.ini"), lines);
    }

    internal static async Task InstallFilesAsync()
    {
        // nginx is handled first: a failed config test or reload throws before the unit files are
        // moved.
        await InstallNginxIncludeAsync();

        InstallUnitFile("JalvaTor.service");
        InstallUnitFile("JalvaTorUpdater.service");
        CopyPhoneSystemIni();
    }

    internal static async Task InstallNginxIncludeAsync()
    {
        if (!File.Exists(NginxSiteFile))
        {
            throw new InstallerException(ExitInstallFailed,
                $"3CX nginx site file was not found: {NginxSiteFile}");
        }

        // The lines are read once and used both to pick the conf directory and to decide whether
        // the site file needs rewriting.
        var lines = await File.ReadAllLinesAsync(NginxSiteFile);
        var confDir = NginxPaths.DetectConfDir(lines);
        await Console.Out.WriteLineAsync("  nginx conf dir: " + confDir);

        // The conf is put in place before the site file changes, so the include points at an
        // existing file when nginx -t runs.
        InstallJalvatorConf(confDir);

        string? backupFile = null;
        var includePresent = lines.Any(l => NginxPaths.IsWantedJalvatorInclude(l, confDir));
        var wrongDirPresent = lines.Any(l => NginxPaths.IsStaleJalvatorInclude(l, confDir));
        // The site file is left untouched only when the include for the chosen directory exists
        // and none points elsewhere.
        if (includePresent && !wrongDirPresent)
        {
            await Console.Out.WriteLineAsync("  nginx include already present");
        }
        else
        {
            // Rewriting happens before the backup and write, so when it throws the site file on
            // disk is still unchanged.
            var updated = RewriteJalvatorInclude(lines, confDir);

            // The backup goes into the install root under a UTC timestamp to the second.
            backupFile = Path.Combine(InstallRoot, "3cxpbx.jalvator-" + Timestamp() + ".bak");
            File.Copy(NginxSiteFile, backupFile, true);
            await Console.Out.WriteLineAsync("  backed up nginx config to " + backupFile);

            // backupFile is set only on this path, which tells the catch below whether there is
            // anything to restore.
            await File.WriteAllLinesAsync(NginxSiteFile, updated);
        }

        try
        {
            // The test and reload also run when nothing was rewritten, because the conf file
            // itself was just replaced.
            if (!await NginxConfigIsValidAsync())
            {
                throw new InstallerException(ExitInstallFailed, "nginx rejected the updated configuration.");
            }

            await Console.Out.WriteLineAsync("Reloading nginx");
            if (await SystemctlAsync("reload", "nginx") != 0)
            {
                throw new InstallerException(ExitInstallFailed, "nginx reload failed.");
            }

            // Copies in other candidate directories are removed only after nginx accepted and
            // reloaded the new config.
            DeleteStaleJalvatorConfs(confDir);
        }
        catch
        {
            // Put the previous site file back before passing the error on.
            if (backupFile != null)
            {
                // Only the site file is restored; the exception is then rethrown, so Main keeps
                // its exit code.
                File.Copy(backupFile, NginxSiteFile, true);
                await Console.Error.WriteLineAsync("Restored the previous nginx config from " + backupFile);
            }

            throw;
        }
    }

    /// <summary>
    ///     Rewrites the 3CX site file so that the include inside its SSL server
    ///     block points at <paramref name="confDir"/>, dropping includes that
    ///     point at any other directory.
    /// </summary>
    private static List<string> RewriteJalvatorInclude(string[] lines, string confDir)
    {
        var wanted = NginxPaths.IncludeLine(confDir);
        // Stale includes are always dropped; if the wanted one is absent, it is inserted once,
        // indented, just before the first SnippetsInclude match that follows a line mentioning
        // ssl.
        var wantedPresent = lines.Any(l => NginxPaths.IsWantedJalvatorInclude(l, confDir));

        var updated = new List<string>(lines.Length + 1);
        var inSslServerBlock = false;
        var added = false;

        foreach (var line in lines)
        {
            if (NginxPaths.IsStaleJalvatorInclude(line, confDir))
            {
                Console.Out.WriteLine("  removed stale include: " + line.Trim());
                continue;
            }

            if (!wantedPresent && !added)
            {
                var snippet = NginxPaths.SnippetsInclude.Match(line);
                // The match is tested before the ssl check, so the line that first mentions ssl
                // never serves as the anchor itself.
                if (inSslServerBlock && snippet.Success)
                {
                    updated.Add("        " + wanted);
                    added = true;
                }
                else if (line.Contains("ssl", StringComparison.OrdinalIgnoreCase))
                {
                    // The flag is never cleared, so any later match qualifies, even outside the
                    // block that set it.
                    inSslServerBlock = true;
                }
            }

            // The original line follows the inserted one, placing the include directly above the
            // anchor.
            updated.Add(line);
        }

        if (!wantedPresent && !added)
        {
            throw new InstallerException(ExitInstallFailed,
                $"Could not find the 3CX snippets include in {NginxSiteFile}; nginx was left untouched.");
        }

        return updated;
    }

    private static void InstallJalvatorConf(string confDir)
    {
        // The packaged conf is moved, not copied, into confDir; a missing one stops the install.
        var packaged = Path.Combine(InstallRoot, NginxPaths.JalvatorConfName);
        if (!File.Exists(packaged))
        {
            throw new InstallerException(ExitInstallFailed,
                $"jalvator.conf was missing from the downloaded package ({packaged}).");
        }

        Directory.CreateDirectory(confDir);

        var target = NginxPaths.ConfPath(confDir);
        if (File.Exists(target))
        {
            // An existing target is backed up to the install root under a UTC-timestamped name
            // before being replaced.
            File.Copy(target, Path.Combine(InstallRoot, NginxPaths.JalvatorConfName + "." + Timestamp() + ".bak"), true);
        }

        File.Move(packaged, target, true);
    }

    /// <summary>
    ///     Removes jalvator.conf from every other directory nginx might read, so a
    ///     stale copy cannot be loaded later as well. Only once the configuration
    ///     test has passed: until then the previous config must stay fully intact.
    /// </summary>
    private static void DeleteStaleJalvatorConfs(string confDir)
    {
        // Every candidate other than the chosen directory is checked; a failed delete is only
        // reported because the new config is already live.
        foreach (var path in NginxPaths.ConfDirCandidates.Where(d => d != confDir).Select(NginxPaths.ConfPath))
        {
            if (!File.Exists(path))
            {
                continue;
            }

            try
            {
                File.Delete(path);
                Console.Out.WriteLine("  removed stale " + path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Console.Error.WriteLine("  could not delete " + path + ": " + ex.Message);
            }
        }
    }

    private static void InstallUnitFile(string unitFileName)
    {
        // The unit file is moved from the extracted package into the systemd directory, replacing
        // any existing one; systemd sees it after the daemon-reload in StartServicesAsync.
        var packaged = Path.Combine(InstallRoot, unitFileName);
        if (!File.Exists(packaged))
        {
            throw new InstallerException(ExitInstallFailed,
                $"{unitFileName} was missing from the downloaded package ({packaged}).");
        }

        File.Move(packaged, Path.Combine(SystemdRoot, unitFileName), true);
    }

    private static void CopyPhoneSystemIni()
    {
        // A missing phone-system ini only warns; when present it is copied into the install root,
        // replacing an earlier copy.
        if (!File.Exists(PhoneSystemIni))
        {
            Console.Error.WriteLine("WARNING: " + PhoneSystemIni + " was not found; skipping.");
            return;
        }

        File.Copy(PhoneSystemIni, Path.Combine(InstallRoot, "3CXPhoneSystem.ini"), true);
    }

    private static string Timestamp()
    {
        // Two backups made within the same second share a name, and the later one overwrites the
        // earlier.
        return DateTime.UtcNow.ToString("yyyyMMddHHmmss");
    }

    internal static async Task StopServicesAsync()
    {
        // Both units are stopped whether or not they exist; a non-zero systemctl result is silent.
        foreach (var unit in new[] { CoreUnit, UpdaterUnit })
        {
            if (await SystemctlAsync("stop", unit) == 0)
            {
                await Console.Out.WriteLineAsync("  stopped " + unit);
            }
        }

        await EndStrayProcessesAsync();

        // The port must be free within 30 s, or the install stops before anything is deleted.
        if (!await WaitForPortAsync(open: false, TimeSpan.FromSeconds(30)))
        {
            throw new InstallerException(ExitInstallFailed,
                $"Port {IntegrationPort} is still in use after the services were stopped. " +
                $"Run 'ss -ltnp | grep :{IntegrationPort}' to see which process holds it.");
        }
    }

    /// <summary>
    ///     Ends processes still running from the install directory, first politely
    ///     and then forcibly if they do not stop in time.
    /// </summary>
    private static async Task EndStrayProcessesAsync()
    {
        var pids = FindProcessesUnderInstallRoot();
        if (pids.Count == 0)
        {
            return;
        }

        foreach (var pid in pids)
        {
            await Console.Out.WriteLineAsync($"  ending stray process {pid}");
            // The exit code of kill is ignored, so a process that has already exited causes no
            // error.
            await RunAsync("kill", "-TERM", pid.ToString());
        }

        // Give them time to release the executable before anything is overwritten.
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(30);
        // Polls once a second for up to 30 s, until nothing runs from the install root.
        while (DateTime.UtcNow < deadline && FindProcessesUnderInstallRoot().Count > 0)
        {
            await Task.Delay(1000);
        }

        // The list is rebuilt, so only processes still alive after the wait get SIGKILL.
        foreach (var pid in FindProcessesUnderInstallRoot())
        {
            await Console.Out.WriteLineAsync($"  killing stray process {pid} (did not stop within 30 s)");
            await RunAsync("kill", "-KILL", pid.ToString());
        }
    }

    /// <summary>
    ///     Every process whose executable lives under <see cref="InstallRoot"/>,
    ///     found by scanning /proc.
    /// </summary>
    private static List<int> FindProcessesUnderInstallRoot()
    {
        var found = new List<int>();
        var self = Environment.ProcessId;
        foreach (var dir in Directory.EnumerateDirectories("/proc"))
        {
            // Only numeric /proc entries are processes; the installer skips its own PID.
            if (!int.TryParse(Path.GetFileName(dir), out var pid) || pid == self)
            {
                continue; // not a process directory, or us (this installer must not end it)
            }

            string target;
            try
            {
                // A non-link exe entry yields null and so an empty target, which matches nothing
                // below.
                target = File.ResolveLinkTarget(Path.Combine(dir, "exe"), false)?.FullName ?? string.Empty;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue; // vanished, or a kernel thread with no exe link
            }

            // The trailing slash keeps a sibling directory whose name merely starts with the same
            // text from matching.
            if (target.StartsWith(InstallRoot + "/", StringComparison.Ordinal))
            {
                found.Add(pid);
            }
        }

        return found;
    }

    internal static async Task StartServicesAsync()
    {
        await Console.Out.WriteLineAsync("Registering services");
        // Makes systemd read the unit files just moved in; its result is not checked.
        await SystemctlAsync("daemon-reload");

        // enable --now enables the core unit at boot and starts it in one call; failure ends the
        // install.
        if (await SystemctlAsync("enable", "--now", CoreUnit) != 0)
        {
            throw new InstallerException(ExitInstallFailed,
                $"Failed to enable and start {CoreUnit}. Run 'systemctl status {CoreUnit}' for details.");
        }

        var watch = Stopwatch.StartNew();
        // A started unit need not be listening yet, so the loopback port is polled once a second
        // for up to 120 s.
        if (!await WaitForPortAsync(open: true, TimeSpan.FromSeconds(120)))
        {
            throw new InstallerException(ExitInstallFailed,
                $"{CoreUnit} did not open port {IntegrationPort} within 120 s. " +
                $"Run 'systemctl status {CoreUnit}' and 'journalctl -u {CoreUnit} -n 50' for details.");
        }

        await Console.Out.WriteLineAsync($"  {CoreUnit} is running (port {IntegrationPort} open after {watch.Elapsed.TotalSeconds:F0} s)");
        // The updater unit is left disabled; the result of this call is not checked.
        await SystemctlAsync("disable", UpdaterUnit);
        await Console.Out.WriteLineAsync("  JalvaTorUpdater registered (the integration installs and starts the current updater within 3 minutes)");
    }

    /// <summary>
    /// The port is probed before the deadline is checked, so even a zero timeout gets one probe; a
    /// 30 s timeout allows about 31 probes.
    /// </summary>
    private static async Task<bool> WaitForPortAsync(bool open, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            if (IsIntegrationPortOpen() == open)
            {
                return true;
            }

            if (DateTime.UtcNow >= deadline)
            {
                return false;
            }

            await Task.Delay(1000);
        }
    }

    private static bool IsIntegrationPortOpen()
    {
        try
        {
            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, IntegrationPort);
            return true; // something answered on 2006
        }
        catch (SocketException)
        {
            return false; // nothing is (or is no longer) bound there
        }
    }

    /// <summary>
    /// Returns only the exit code; systemctl output is shown just in verbose mode.
    /// </summary>
    private static async Task<int> SystemctlAsync(params string[] args)
    {
        var (exitCode, stdout, stderr) = await RunAsync("systemctl", args);
        if (_verbose)
        {
            if (!string.IsNullOrWhiteSpace(stdout)) await Console.Out.WriteLineAsync(stdout.TrimEnd());
            if (!string.IsNullOrWhiteSpace(stderr)) await Console.Error.WriteLineAsync(stderr.TrimEnd());
        }

        return exitCode;
    }

    private static async Task<bool> NginxConfigIsValidAsync()
    {
        // nginx -t reports its diagnostics on stderr, which is printed only when the test fails.
        var (exitCode, _, stderr) = await RunAsync("nginx", "-t");
        if (exitCode != 0 && !string.IsNullOrWhiteSpace(stderr))
        {
            await Console.Error.WriteLineAsync(stderr.TrimEnd());
        }

        return exitCode == 0;
    }

    private static async Task<(int ExitCode, string Stdout, string Stderr)> RunAsync(string fileName, params string[] args)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        // ArgumentList passes each value as one argument without shell quoting.
        foreach (var arg in args)
        {
            startInfo.ArgumentList.Add(arg);
        }

        using var process = new Process { StartInfo = startInfo };
        try
        {
            process.Start();
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // A program that cannot be started becomes an install failure with the install-failed
            // code.
            throw new InstallerException(ExitInstallFailed, $"Could not run '{fileName}': {ex.Message}", ex);
        }

        // Both streams are read while waiting, since reading only after exit could block once a
        // pipe buffer fills.
        var stdoutTask = process.StandardOutput.ReadToEndAsync();
        var stderrTask = process.StandardError.ReadToEndAsync();

        await process.WaitForExitAsync();

        return (process.ExitCode, await stdoutTask, await stderrTask);
    }
}
