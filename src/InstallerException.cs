/*
 * Exception carrying the process exit code that Main returns when it ends the run.
 */
namespace LinuxInstallerV2;

internal sealed class InstallerException : Exception
{
    public InstallerException(int exitCode, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        ExitCode = exitCode;
    }

    public int ExitCode { get; }
}
