/*
 * Covers how a run begins: the licence key from arguments or from the prompt, the root check, and
 * reading the PBX domain from the nginx site file. It asserts the exit code and message for each
 * failure.
 */
using Xunit;

namespace LinuxInstallerV2.Tests;

[Collection("Host")]
public sealed class StartTests
{
    [Fact]
    public async Task Key_EmptyAnswerAtThePromptExits3()
    {
        var code = 0;
        // A lone newline answers the prompt with an empty key, which must end the run with exit
        // code 3.
        var (output, error) = await HostFixture.Capture(async () => code = await Program.Main([]), "\n");

        Assert.Equal(3, code);
        Assert.Contains("Please enter your licenseKey: ", output);
        Assert.Contains("No license key supplied.", error);
    }

    [Fact]
    public async Task Key_TypedAtThePromptIsTakenAndTheRunGoesOn()
    {
        HostFixture.ResetSite();
        // The surrounding spaces must be trimmed; the server's refusal on stderr shows that
        // exactly PROMPT-KEY was sent.
        var (output, error) = await HostFixture.Capture(() => Program.Main([]), "  PROMPT-KEY \n");

        Assert.Contains("3CX Domain: pbx.example.test:5001", output);
        Assert.Contains("'PROMPT-KEY'", error);
    }

    [Fact]
    public void RootCheck_UnprivilegedUserExits2()
    {
        var dir = Directory.CreateTempSubdirectory("installer-");
        try
        {
            // CreateTempSubdirectory makes a folder only its owner can enter. Mode 0755 lets user
            // 65534 read and run the copied files.
            File.SetUnixFileMode(dir.FullName, (UnixFileMode)0b111_101_101);
            // Only the assembly and its runtimeconfig are copied, which is enough for dotnet to
            // start the installer from a folder the unprivileged user can reach.
            foreach (var file in new[] { "LinuxInstallerV2.dll", "LinuxInstallerV2.runtimeconfig.json" })
            {
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(dir.FullName, file));
            }

            // setpriv switches to uid and gid 65534 and clears supplementary groups, so the
            // installer runs without root.
            var (code, output) = HostFixture.Run("setpriv", "--reuid=65534", "--regid=65534", "--clear-groups",
                "dotnet", Path.Combine(dir.FullName, "LinuxInstallerV2.dll"), "SOME-KEY");

            Assert.Equal(2, code);
            Assert.Contains("This installer writes to /opt and /etc and must run as root.", output);
        }
        finally
        {
            dir.Delete(true);
        }
    }

    [Fact]
    public async Task Domain_IsServerNameAndSslPortOfTheSiteFile()
    {
        HostFixture.ResetSite();
        // The domain is the server_name joined to the port of the ssl listen line.
        Assert.Equal("pbx.example.test:5001", await Program.GetDomainAsync());
    }

    [Fact]
    public async Task Domain_NoSslListenOrNoSiteFileExits5()
    {
        try
        {
            // This site has only a plain listen on 5000, with no ssl listen to take a port from.
            HostFixture.ResetSite("server {\n    listen 5000;\n    server_name pbx.example.test;\n}\n");
            var noPort = await Assert.ThrowsAsync<InstallerException>(Program.GetDomainAsync);
            Assert.Equal((5, "Unable to determine the 3CX HTTPS port from nginx configuration."), (noPort.ExitCode, noPort.Message));

            File.Delete(Program.NginxSiteFile);
            var missing = await Assert.ThrowsAsync<InstallerException>(Program.GetDomainAsync);
            Assert.Equal((5, "3CX nginx configuration file was not found: " + Program.NginxSiteFile), (missing.ExitCode, missing.Message));
        }
        finally
        {
            // Restores the site file, which the test deleted.
            HostFixture.ResetSite();
        }
    }
}
