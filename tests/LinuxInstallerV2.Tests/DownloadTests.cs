/*
 * Drives the installer's licence, config, cleanup, download and zip-extraction steps against the
 * local server started by HostFixture, and checks exit codes, console text and the files under
 * Program.InstallRoot. Tests whose step reads the PBX domain reset the nginx site file first,
 * because every test shares one fixture and the installer's global paths.
 */
using System.IO.Compression;
using Xunit;

namespace LinuxInstallerV2.Tests;

[Collection("Host")]
public sealed class DownloadTests
{
    [Fact]
    public async Task Licence_RefusedKeyExits4WithTheServersReason()
    {
        // ResetSite puts back the site file, so the domain sent is pbx.example.test:5001. The
        // server echoes key and domain in its 403 text, which appears in stderr after the
        // installer's prefix.
        HostFixture.ResetSite();
        var code = 0;
        var (_, error) = await HostFixture.Capture(async () => code = await Program.Main(["LICENCE-KEY"]));

        Assert.Equal(4, code);
        Assert.Contains("LicenseKey validation failed: License key 'LICENCE-KEY' is not valid for pbx.example.test:5001.", error);
    }

    [Fact]
    public async Task Config_HoldsTheKeyOfTheRun()
    {
        HostFixture.ResetSite();
        // Main runs first so that WriteLicenseKeyInConfigAsync writes the key this run was given,
        // even though the licence check refuses that key.
        await HostFixture.Capture(() => Program.Main(["CONFIG-KEY"]));
        // Makes sure the folder exists for the ini to be written into.
        Directory.CreateDirectory(Program.InstallRoot);

        await Program.WriteLicenseKeyInConfigAsync();

        var config = File.ReadAllLines(Path.Combine(Program.InstallRoot, "SYLALIX_Integration_Config.ini"));
        Assert.Contains("key=CONFIG-KEY", config);
        Assert.Contains("Port=2006", config);
    }

    [Fact]
    public void OldVersion_InstallRootIsRemoved()
    {
        // A file inside a subfolder means DeleteOldVersion has to remove a non-empty tree, not
        // just an empty folder.
        Directory.CreateDirectory(Path.Combine(Program.InstallRoot, "Updater"));
        File.WriteAllText(Path.Combine(Program.InstallRoot, "Updater", "old"), "old");

        Program.DeleteOldVersion();

        Assert.False(Directory.Exists(Program.InstallRoot));
    }

    [Fact]
    public async Task Download_UnpacksTheInstallerWithTheUpdateOverIt()
    {
        var output = await HostFixture.Unpack();

        // The update zip is small enough to be reported as 0 MB.
        Assert.Contains("  update: 0 MB downloaded", output);
        var core = Path.Combine(Program.InstallRoot, "3CX_JalvaTor_Integration_Core");
        // 0b111_101_101 is mode 0755, so the unpacked core binary has to come out executable.
        Assert.Equal((UnixFileMode)0b111_101_101, File.GetUnixFileMode(core));
        // The update is extracted after the installer, so its Updater file has to replace the
        // installer's copy.
        Assert.Equal(File.ReadAllText(Path.Combine(HostFixture.Repo, "stubs/package/update/Updater/Updater")),
            File.ReadAllText(Path.Combine(Program.InstallRoot, "Updater/Updater")));
        foreach (var name in new[] { "jalvator.conf", "JalvaTor.service", "JalvaTorUpdater.service" })
        {
            Assert.True(File.Exists(Path.Combine(Program.InstallRoot, name)), name);
        }
    }

    [Fact]
    public async Task Download_UnservedPathExits6AndEscapingZipIsRefused()
    {
        // The server maps no route for Missing, so the download fails and surfaces as
        // InstallerException with exit code 6.
        var failed = await Assert.ThrowsAsync<InstallerException>(() => HostFixture.Capture(
            () => Program.DownloadAndExtractAsync(HostFixture.ServerBase + "/api/Download/v5/Missing", "missing")));
        Assert.Equal(6, failed.ExitCode);

        var dir = Directory.CreateTempSubdirectory("zip-");
        try
        {
            var zip = Path.Combine(dir.FullName, "evil.zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                // An entry named ../escaped.txt would resolve outside the destination, so
                // ExtractZip has to refuse it before writing anything.
                using var writer = new StreamWriter(archive.CreateEntry("../escaped.txt").Open());
                writer.Write("outside");
            }

            var destination = Path.Combine(dir.FullName, "dest");
            var refused = Assert.Throws<IOException>(() => Program.ExtractZip(zip, destination));
            Assert.Equal("Invalid ZIP entry detected: ../escaped.txt", refused.Message);
            // Confirms nothing reached the parent folder despite the refusal.
            Assert.False(File.Exists(Path.Combine(dir.FullName, "escaped.txt")));
        }
        finally
        {
            dir.Delete(true);
        }
    }
}
