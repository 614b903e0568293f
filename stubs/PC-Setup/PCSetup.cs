/*
 * Stand-in for PC-Setup.exe, the utility that PC-Setup-Deploy installs; the real one is outside
 * code. Deploy and LocalInstall read only its assembly version, so an executable that exits with 0
 * is all it needs to be. Its SHA-256 differs from the pinned one, so deployment stops at the
 * integrity check.
 */
internal class PCSetup
{
    private static int Main(string[] args)
    {
        return 0;
    }
}
