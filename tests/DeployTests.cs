/*
 * Starts the built deploy executable as a child process, with a fresh, uniquely named temp folder
 * as its working directory, then checks its exit code and both captured output streams.
 * EmptyFolder also supplies the scratch folders for LocalInstallTests.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

/// <summary>
/// Starts the built PC-Setup-Deploy.exe as a user would, each run in its own new empty folder.
/// </summary>
public class DeployTests
{
    private static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PC-Setup-Deploy.exe");

    internal static string EmptyFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "deploy-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    private static (int code, string stdout, string stderr) Run(string folder, string file, string arguments)
    {
        ProcessStartInfo psi = new ProcessStartInfo(file, arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using (Process process = Process.Start(psi))
        {
            // Standard error is read asynchronously while standard output is drained, so a child
            // that fills one pipe buffer cannot stall while this side waits on the other.
            string stderr = process.StandardError.ReadToEndAsync().Result;
            string stdout = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, stdout, stderr);
        }
    }

    [Fact]
    public void HelpPrintsUsage()
    {
        var r = Run(EmptyFolder(), Exe, "/?");
        Assert.Equal(0, r.code);
        Assert.StartsWith("PC-Setup-Deploy.exe [/quiet] - install/update PC Setup", r.stdout);
    }

    [Fact]
    public void UnknownArgumentExits2()
    {
        var r = Run(EmptyFolder(), Exe, "/quiet /bogus");
        // The tests expect exit code 2 for argument errors, apart from 1 for a failed deployment.
        Assert.Equal(2, r.code);
        Assert.Contains("Unknown argument: /bogus", r.stderr);
    }

    [Fact]
    public void StandInFailsIntegrityCheckBeforeWriting()
    {
        string folder = EmptyFolder();
        var r = Run(folder, Exe, "/quiet");
        Assert.Equal(1, r.code);
        Assert.Contains("DEPLOYMENT FAILED: Embedded utility integrity check failed.", r.stderr);
        // The working folder must still be empty, which shows the check fails before anything is
        // written there.
        Assert.Empty(Directory.GetFileSystemEntries(folder));
    }

    [Fact]
    public void UnprivilegedUserIsRefused()
    {
        // The folder is world-readable, so the unprivileged user can start the copy there.
        string folder = EmptyFolder();
        string copy = Path.Combine(folder, "PC-Setup-Deploy.exe");
        File.Copy(Exe, copy);
        // setpriv switches to other user and group ids and drops supplementary groups before
        // starting the copy under mono.
        var r = Run(folder, "setpriv", "--reuid=65534 --regid=65534 --clear-groups mono " + copy + " /quiet");
        Assert.Equal(1, r.code);
        Assert.Contains("Run with administrator or SYSTEM rights", r.stderr);
    }
}
