/*
 * Exercises the installer's service and nginx steps against the PBX files from HostFixture and the
 * systemctl found first on PATH. Covered steps are stopping the core unit and stray processes,
 * hooking jalvator.conf into the nginx site file, installing units and the phone system ini, and
 * starting everything in Main's order. Most tests reset the site file and unpack the package
 * before acting, so they don't rely on leftovers from each other. The last test goes all the way
 * to an HTTPS request on port 5001 that must reach the core.
 */
using System.Diagnostics;
using Xunit;

namespace LinuxInstallerV2.Tests;

[Collection("Host")]
public sealed class ServiceTests
{
    private const string ConfDir = "/var/lib/3cxpbx/Bin/nginx/conf";
    /// <summary>
    /// This is the exact line the installer must add; comparisons trim indentation first.
    /// </summary>
    private static readonly string WantedInclude = $"include \"{ConfDir}/jalvator.conf\";";
    /// <summary>
    /// This is where unpacking leaves jalvator.conf. InstallNginxIncludeAsync moves it into
    /// ConfDir, so its absence shows the move happened.
    /// </summary>
    private static readonly string PackagedConf = Path.Combine(Program.InstallRoot, "jalvator.conf");

    [Fact]
    public async Task Stop_EndsTheCoreUnitAndStrayProcesses()
    {
        HostFixture.ResetSite();
        await HostFixture.Unpack();
        await HostFixture.Capture(Program.InstallFilesAsync);
        await HostFixture.Capture(Program.StartServicesAsync);
        var sleep = Path.Combine(Program.InstallRoot, "sleep");
        // Running a copy of sleep from inside InstallRoot creates a process that belongs to no
        // unit, which StopServicesAsync must still find and end.
        File.Copy("/bin/sleep", sleep);
        using var stray = Process.Start(sleep, "600");

        var (output, _) = await HostFixture.Capture(Program.StopServicesAsync);

        Assert.Contains("  stopped JalvaTor", output);
        Assert.Contains($"  ending stray process {stray.Id}", output);
        Assert.True(stray.HasExited);
    }

    [Fact]
    public async Task NginxInclude_GoesIntoTheSslServerBlockOnce()
    {
        HostFixture.ResetSite();
        var before = File.ReadAllBytes(Program.NginxSiteFile);
        await HostFixture.Unpack();

        var (output, _) = await HostFixture.Capture(Program.InstallNginxIncludeAsync);

        var lines = File.ReadAllLines(Program.NginxSiteFile);
        // Yields -1 when the line is absent, which fails the ordering check below.
        var include = Array.FindIndex(lines, l => l.Trim() == WantedInclude);
        Assert.Single(lines, l => l.Contains("jalvator.conf"));
        // The include must follow the SSL listen line, inside that server block, and sit directly
        // above the snippets include.
        Assert.True(include > Array.FindIndex(lines, l => l.Contains("listen 5001 ssl;")));
        Assert.Contains("snippets/*.conf", lines[include + 1]);
        Assert.False(File.Exists(PackagedConf));
        Assert.True(File.Exists(ConfDir + "/jalvator.conf"));
        // The backup name has a variable part, so a wildcard finds it. Exactly one backup may
        // exist, and it must hold the site file's bytes from before the edit.
        var backup = Assert.Single(Directory.GetFiles(Program.InstallRoot, "3cxpbx.jalvator-*.bak"));
        Assert.Equal(before, File.ReadAllBytes(backup));
        Assert.Contains("Reloading nginx", output);

        var hooked = File.ReadAllBytes(Program.NginxSiteFile);
        // Putting the packaged conf back repeats the install. The second call must spot the
        // existing include and leave the site file unchanged byte for byte.
        File.Copy(Path.Combine(HostFixture.Repo, "stubs/package/installer/jalvator.conf"), PackagedConf);
        (output, _) = await HostFixture.Capture(Program.InstallNginxIncludeAsync);
        Assert.Contains("  nginx include already present", output);
        Assert.Equal(hooked, File.ReadAllBytes(Program.NginxSiteFile));
    }

    [Fact]
    public async Task NginxInclude_StaleIncludeIsReplacedAndItsConfDeleted()
    {
        HostFixture.ResetSite(File.ReadAllText(HostFixture.SiteStub)
            .Replace("listen 5001 ssl;\n", "listen 5001 ssl;\n    include \"/etc/nginx/jalvator.conf\";\n"));
        // The referenced file must exist so the test can check that it gets deleted.
        File.WriteAllText("/etc/nginx/jalvator.conf", "# stale\n");
        await HostFixture.Unpack();

        var (output, _) = await HostFixture.Capture(Program.InstallNginxIncludeAsync);

        var lines = File.ReadAllLines(Program.NginxSiteFile);
        // Exactly one jalvator.conf line may remain, and it has to be the wanted include.
        Assert.Equal(WantedInclude, Assert.Single(lines, l => l.Contains("jalvator.conf")).Trim());
        Assert.False(File.Exists("/etc/nginx/jalvator.conf"));
        Assert.Contains("  removed stale /etc/nginx/jalvator.conf", output);
    }

    [Fact]
    public async Task NginxInclude_RejectedConfExits7AndRestoresTheSiteFile()
    {
        HostFixture.ResetSite();
        var before = File.ReadAllBytes(Program.NginxSiteFile);
        await HostFixture.Unpack();
        // Replaces the packaged conf with a directive nginx does not know, so the config check
        // fails.
        File.WriteAllText(PackagedConf, "not_a_directive on;\n");

        var failed = await Assert.ThrowsAsync<InstallerException>(() => HostFixture.Capture(Program.InstallNginxIncludeAsync));

        Assert.Equal(7, failed.ExitCode);
        // After the failure, the site file must be back to its original bytes.
        Assert.Equal(before, File.ReadAllBytes(Program.NginxSiteFile));
    }

    [Fact]
    public async Task UnitsAndIni_AreInstalledAndAMissingIniIsOnlyWarnedAbout()
    {
        HostFixture.ResetSite();
        await HostFixture.Unpack();
        await HostFixture.Capture(Program.InstallFilesAsync);

        Assert.True(File.Exists(Path.Combine(Program.SystemdRoot, "JalvaTor.service")));
        Assert.True(File.Exists(Path.Combine(Program.SystemdRoot, "JalvaTorUpdater.service")));
        // The phone system ini is copied into InstallRoot unchanged.
        Assert.Equal(File.ReadAllText(Program.PhoneSystemIni), File.ReadAllText(Path.Combine(Program.InstallRoot, "3CXPhoneSystem.ini")));

        var ini = File.ReadAllBytes(Program.PhoneSystemIni);
        // Deleting the ini reaches the missing-ini path. The finally block writes the original
        // bytes back so later tests still find the file.
        File.Delete(Program.PhoneSystemIni);
        try
        {
            HostFixture.ResetSite();
            await HostFixture.Unpack();
            var (_, error) = await HostFixture.Capture(Program.InstallFilesAsync);
            Assert.Contains($"WARNING: {Program.PhoneSystemIni} was not found; skipping.", error);
            Assert.False(File.Exists(Path.Combine(Program.InstallRoot, "3CXPhoneSystem.ini")));
        }
        finally
        {
            File.WriteAllBytes(Program.PhoneSystemIni, ini);
        }
    }

    [Fact]
    public async Task Start_StepsInMainsOrderEndWithTheCoreBehindNginx()
    {
        HostFixture.ResetSite();
        // Stops whatever earlier tests left running before the steps are replayed in Main's order.
        await HostFixture.Capture(Program.StopServicesAsync);
        await HostFixture.Unpack();
        await HostFixture.Capture(Program.WriteLicenseKeyInConfigAsync);
        await HostFixture.Capture(Program.InstallFilesAsync);
        // The updater unit is enabled beforehand so the test can check that StartServicesAsync
        // disables it. The systemctl on PATH keeps a .enabled file under /run/systemctl-stub for
        // each enabled unit.
        Assert.Equal(0, HostFixture.Run("systemctl", "enable", "--now", Program.UpdaterUnit).Code);
        var core = Path.Combine(Program.InstallRoot, "3CX_JalvaTor_Integration_Core");
        // Dropping the core to 0644 gives EnsureExecutable something to do; the result must be
        // 0755.
        File.SetUnixFileMode(core, (UnixFileMode)0b110_100_100);
        Program.EnsureExecutable(core);
        Program.EnsureExecutable(Path.Combine(Program.InstallRoot, "Updater", "Updater"));
        Assert.Equal((UnixFileMode)0b111_101_101, File.GetUnixFileMode(core));

        try
        {
            var (output, _) = await HostFixture.Capture(Program.StartServicesAsync);

            Assert.Contains("  JalvaTor is running (port 2006 open after", output);
            Assert.False(File.Exists("/run/systemctl-stub/JalvaTorUpdater.enabled"));
            using var https = new HttpClient(new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator,
            });
            var body = string.Empty;
            // Retries up to 20 times with delays of 0, 250, 500 ms and so on, which adds up to at
            // most 47.5 s of waiting before the body is checked.
            for (var tries = 0; tries < 20 && body != "JalvaTor core stand-in\n"; tries++)
            {
                await Task.Delay(tries * 250); // the reload hands over to new nginx workers in the background
                body = await https.GetStringAsync("https://127.0.0.1:5001/jalvator/");
            }

            Assert.Equal("JalvaTor core stand-in\n", body);
        }
        finally
        {
            // Stops the services even when an assertion fails, so later tests don't find them
            // running.
            await HostFixture.Capture(Program.StopServicesAsync);
        }
    }
}
