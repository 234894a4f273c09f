/*
 * Prepares the one environment shared by every test in the "Host" collection. The constructor runs
 * stubs/pbx/setup to lay out PBX files, starts stubs/server.cs on a free loopback port and waits
 * for it to answer, then points the installer's licence URL at it and puts stubs/bin first on
 * PATH. Parallel runs are disabled for the whole assembly, because Program's paths and statics are
 * global and Capture swaps the Console streams for the entire process. The static helpers let
 * tests reset the site file, run programs, capture console I/O and unpack the downloaded package
 * in Main's order.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using LinuxInstallerV2;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: System.Runtime.Versioning.SupportedOSPlatform("linux")]

namespace LinuxInstallerV2.Tests;

[CollectionDefinition("Host")]
public sealed class HostCollection : ICollectionFixture<HostFixture>;

/// <summary>
///     Lays out the PBX stand-in, starts the licence and download stand-in and puts the systemctl
///     stand-in first on PATH, once for every test: the installer's paths and statics are global.
/// </summary>
public sealed class HostFixture : IDisposable
{
    public static readonly string Repo = FindRepo();
    public static readonly string SiteStub = Path.Combine(Repo, "stubs/pbx/3cxpbx");
    /// <summary>
    /// Stays empty until the constructor picks a port; tests build download URLs from it.
    /// </summary>
    public static string ServerBase { get; private set; } = string.Empty;

    private readonly Process _server;

    public HostFixture()
    {
        var (code, output) = Run("bash", Path.Combine(Repo, "stubs/pbx/setup"));
        // The setup output serves as the assertion message, so a failed layout shows its reason.
        Assert.True(code == 0, output);

        // Port 0 lets the OS choose a free port. The listener is stopped right away so the server
        // can bind that same port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        ServerBase = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // Arguments after -- are passed to the server, so it listens on exactly ServerBase.
        _server = Process.Start(new ProcessStartInfo("dotnet", ["run", "stubs/server.cs", "--", "--urls", ServerBase])
        {
            WorkingDirectory = Repo, RedirectStandardOutput = true, RedirectStandardError = true,
        })!;
        // Draining both redirected pipes keeps the server from blocking once a pipe buffer fills.
        _server.BeginOutputReadLine();
        _server.BeginErrorReadLine();
        using var client = new HttpClient();
        // Polls once a second until any HTTP response arrives. GetAsync throws only when the
        // connection fails, so a 404 from the root still ends the wait. After 180 failed tries, or
        // once the server has exited, the filter no longer matches and the exception fails the
        // fixture.
        for (var tries = 0; ; tries++)
        {
            try { client.GetAsync(ServerBase).Wait(); break; }
            catch (AggregateException) when (tries < 180 && !_server.HasExited) { Thread.Sleep(1000); }
        }

        // Sends the installer's licence check to the local server's CheckLicense route.
        Environment.SetEnvironmentVariable("INSTALLER_LICENSE_URL", ServerBase + "/Api/Authentication/CheckLicense");
        // Programs in stubs/bin, such as systemctl, now take precedence over system ones, for both
        // the installer and Run.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo, "stubs/bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    /// <summary>
    /// Kills the whole tree, because the server can run as a child of the dotnet run process.
    /// </summary>
    public void Dispose() => _server.Kill(entireProcessTree: true);

    public static (int Code, string Output) Run(string fileName, params string[] args)
    {
        using var process = Process.Start(new ProcessStartInfo(fileName, args) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Reading stdout asynchronously while stderr is read synchronously means neither pipe can
        // fill and stall the child.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Result + error);
    }

    /// <summary>Runs <paramref name="action"/> with stdout and stderr captured.</summary>
    public static async Task<(string Out, string Err)> Capture(Func<Task> action, string input = "")
    {
        // The original streams are kept so the finally block restores them even when the action
        // throws. The exception still reaches the caller, which tests use with Assert.ThrowsAsync.
        var (stdout, stderr, stdin) = (Console.Out, Console.Error, Console.In);
        var (capturedOut, capturedErr) = (new StringWriter(), new StringWriter());
        Console.SetOut(capturedOut);
        Console.SetError(capturedErr);
        // The input string answers prompts. The empty default gives end of input at once.
        Console.SetIn(new StringReader(input));
        try
        {
            await action();
        }
        finally
        {
            Console.SetOut(stdout);
            Console.SetError(stderr);
            Console.SetIn(stdin);
        }

        return (capturedOut.ToString(), capturedErr.ToString());
    }

    /// <summary>
    /// With null, the template at SiteStub is copied in; any other text replaces the site file
    /// wholesale.
    /// </summary>
    public static void ResetSite(string? text = null) => File.WriteAllText(Program.NginxSiteFile, text ?? File.ReadAllText(SiteStub));

    /// <summary>The package unpacked from the download stand-in into InstallRoot, as Main does it.</summary>
    public static async Task<string> Unpack()
    {
        // Clears the old install root first, so each unpack starts from an empty folder.
        Program.DeleteOldVersion();
        var (output, _) = await Capture(async () =>
        {
            // Only the path of the installer's real URLs is kept and appended to ServerBase, which
            // hits the local server's matching routes. The installer is fetched before the update.
            await Program.DownloadAndExtractAsync(ServerBase + new Uri(Program.InstallerUrl).AbsolutePath, "JalvaTor Integration");
            await Program.DownloadAndExtractAsync(ServerBase + new Uri(Program.UpdateUrl).AbsolutePath, "update");
        });
        return output;
    }

    private static string FindRepo()
    {
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }
}
