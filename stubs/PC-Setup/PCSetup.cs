/*
 * Stand-in for PC-Setup.exe, the utility that PC-Setup-Deploy installs; the real one is outside
 * code. Deploy and LocalInstall read only its assembly version, and a queued update starts it with
 * --priledor-update-only, so it does only that update, through the project's own LocalInstall. Its
 * SHA-256 differs from the pinned one, so deployment stops at the integrity check.
 */
using System.Reflection;

internal class PCSetup
{
    private static int Main(string[] args)
    {
        // LocalInstall.InstallOrQueue starts this copy from its staging folder, so it installs itself.
        if (args.Length == 1 && args[0] == "--priledor-update-only") return LocalInstall.RunUpdate(Assembly.GetExecutingAssembly().Location);
        return 0;
    }
}
