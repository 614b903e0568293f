/*
 * Checks two things. CompareRelease orders releases by version first and, when versions are equal,
 * by the first timestamp in each label, and returns a positive value when the first release is
 * newer. NoLink throws IOException for symbolic links but passes plain and missing paths.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

/// <summary>
/// The release order and the redirect refusal that guard every install and update.
/// </summary>
public class LocalInstallTests
{
    private static readonly Version V1 = new Version(1, 0, 0, 0), V2 = new Version(2, 0, 0, 0);

    [Fact]
    public void DifferentVersionDecidesWhateverTheLabels()
    {
        // V2 wins although its label date is earlier, so labels are ignored once versions differ.
        Assert.True(LocalInstall.CompareRelease(V2, "2026-01-01 00:00:00", V1, "2026-12-31 23:59:59") > 0);
        Assert.True(LocalInstall.CompareRelease(V1, "2026-12-31 23:59:59", V2, "2026-01-01 00:00:00") < 0);
    }

    [Fact]
    public void EqualVersionsFallBackToFirstTimestampInLabel()
    {
        // 2026-12-11 20:37:16 beats 2026-12-10 09:00:00. The later 2020 stamp in the same label is
        // ignored because only the first timestamp counts.
        Assert.True(LocalInstall.CompareRelease(V1, "Rev 15 | 2026-12-11 20:37:16 | 2020-01-01 00:00:00", V1, "Rev 14 | 2026-12-10 09:00:00") > 0);
        Assert.True(LocalInstall.CompareRelease(V1, "2026-12-10 09:00:00", V1, "2026-12-11 20:37:16") < 0);
    }

    [Fact]
    public void EqualVersionsWithoutTimestampKeepInstalledCopy()
    {
        // Revision numbers in labels are not compared, so the result is a tie.
        Assert.Equal(0, LocalInstall.CompareRelease(V1, "Rev 15", V1, "Rev 14"));
        Assert.Equal(0, LocalInstall.CompareRelease(V1, null, V1, null));
    }

    [Fact]
    public void NoLinkRefusesLinksToFoldersAndFiles()
    {
        string folder = DeployTests.EmptyFolder();
        string file = Path.Combine(folder, "file");
        File.WriteAllText(file, "x");
        foreach (string target in new[] { folder, file })
        {
            string link = Path.Combine(DeployTests.EmptyFolder(), "link");
            using (Process ln = Process.Start("ln", "-s " + target + " " + link)) ln.WaitForExit();
            Assert.Throws<IOException>(() => LocalInstall.NoLink(link));
        }
    }

    [Fact]
    public void NoLinkPassesPlainFolderFileAndMissingPath()
    {
        string folder = DeployTests.EmptyFolder();
        string file = Path.Combine(folder, "file");
        File.WriteAllText(file, "x");
        LocalInstall.NoLink(folder);
        LocalInstall.NoLink(file);
        LocalInstall.NoLink(Path.Combine(folder, "missing"));
    }
}
