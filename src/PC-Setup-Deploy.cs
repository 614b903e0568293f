/*
 * Installs the embedded utility into a fixed machine folder and places a shortcut to it on the
 * public desktop. Main checks the arguments and administrator or SYSTEM rights, then verifies the
 * embedded bytes against a fixed SHA-256 value. It locks down the folders and writes the bytes to
 * a private staging folder. LocalInstall then installs the copy or, if the installed copy is busy,
 * starts a background update. The shortcut is built in staging and copied to the desktop, and the
 * staging folder is deleted on every exit path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;

internal class Deploy
{
    /// <summary>
    /// Throws only for an existing directory that is a reparse point; a missing path or a plain
    /// file passes.
    /// </summary>
    private static void NoLink(string path)
    {
        if (Directory.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Refusing redirected installation folder: " + path);
    }

    private static byte[] Payload()
    {
        // The resource stream is null when no resource has that name, so the check after the
        // usings turns that case into an IOException instead of a NullReferenceException.
        using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("PCSetupExe"))
        using (MemoryStream copy = new MemoryStream())
        {
            if (resource == null) throw new IOException("Missing embedded utility.");
            resource.CopyTo(copy);
            byte[] bytes = copy.ToArray();
            // BitConverter gives uppercase hex pairs joined by dashes; removing the dashes makes
            // the digest comparable to the fixed uppercase value, and any mismatch stops
            // deployment before anything is written.
            using (SHA256 sha = SHA256.Create())
                if (BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "") != "12D517A38AD32DA7D51DB7763B7560A7FEF11CDE205C68E772AEBFFC105824A0")
                    throw new IOException("Embedded utility integrity check failed.");
            return bytes;
        }
    }

    /// <summary>
    /// Drives the WScript.Shell COM object through late binding; the shortcut is written only by
    /// the final Save call, to the given path.
    /// </summary>
    private static void Shortcut(string path, string target, string folder)
    {
        // Passing true makes a missing ProgID throw here instead of returning null.
        Type type = Type.GetTypeFromProgID("WScript.Shell", true);
        object shell = null, link = null;
        try
        {
            shell = Activator.CreateInstance(type);
            link = type.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
            Type linkType = link.GetType();
            linkType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { target });
            linkType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { folder });
            linkType.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { "Open PC Setup to select Apply or Reverse actions (administrator required)." });
            linkType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { target + ",0" });
            linkType.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
        }
        finally
        {
            // Both COM references are released even when a property set fails part way.
            if (link != null) Marshal.FinalReleaseComObject(link);
            if (shell != null) Marshal.FinalReleaseComObject(shell);
        }
    }

    [STAThread]
    private static int Main(string[] args)
    {
        string staging = null;
        try
        {
            // Help exits with 0 before the rights check, and any argument other than /quiet exits
            // with 2, so a typo never leads to a silent install.
            foreach (string arg in args)
            {
                if (arg == "/?" || arg.Equals("/help", StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine("PC-Setup-Deploy.exe [/quiet] - install/update PC Setup and public desktop shortcut. Requires elevation. Does not launch setup.");
                    return 0;
                }
                if (!arg.Equals("/quiet", StringComparison.OrdinalIgnoreCase))
                {
                    Console.Error.WriteLine("Unknown argument: " + arg);
                    return 2;
                }
            }

            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            // A SYSTEM identity may not count as a member of the administrators role, so it is
            // accepted separately.
            if (!(identity.IsSystem || new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)))
                throw new UnauthorizedAccessException("Run with administrator or SYSTEM rights. Deployment cannot request credentials in a background job.");

            // Payload runs before Prepare, so a missing or altered resource fails before any
            // folder permissions change.
            byte[] setupBytes = Payload();
            LocalInstall.Prepare();
            string machineSetup = LocalInstall.Target;
            staging = LocalInstall.Stage();
            string source = Path.Combine(staging, "PC-Setup.exe");
            File.WriteAllBytes(source, setupBytes);
            // Either installs now or leaves an update running in the background; only an
            // unexpected error reaches the catch below.
            LocalInstall.InstallOrQueue(source);

            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
            if (string.IsNullOrEmpty(desktop) || !Directory.Exists(desktop)) throw new IOException("Public desktop folder unavailable.");
            string shortcutSource = Path.Combine(staging, "PC Setup.lnk");
            // The link is saved inside the staging folder and then copied, so the desktop only
            // receives a finished file.
            Shortcut(shortcutSource, machineSetup, LocalInstall.Folder);
            string shortcut = Path.Combine(desktop, "PC Setup.lnk");
            // An existing desktop entry that is a reparse point is refused rather than overwritten
            // through.
            if (File.Exists(shortcut) && (File.GetAttributes(shortcut) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Refusing redirected shortcut.");
            File.Copy(shortcutSource, shortcut, true);

            Console.WriteLine("PC Setup deployment - Revision 15 | 2026-12-11 20:37:16 EST");
            Console.WriteLine("SUCCESS: Installed PC Setup utility: " + machineSetup);
            Console.WriteLine("Desktop shortcut: " + shortcut);
            Console.WriteLine("No setup actions were run. Open the shortcut from the signed-in desktop when ready.");
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("DEPLOYMENT FAILED: " + ex.Message);
            Console.Error.WriteLine("The utility may have been copied before a later step failed. Fix the error and rerun the package.");
            return 1;
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace the exit code already chosen.
            if (staging != null) { try { Directory.Delete(staging, true); } catch { } }
        }
    }
}

internal class LocalInstall
{
    public const string Folder = @"C:\PRILEDORUtils\PCPrepUtil";
    public static string Target { get { return Path.Combine(Folder, "PC-Setup.exe"); } }

    /// <summary>
    /// Same check as Deploy.NoLink but also covers files, which Prepare and TryInstall need for
    /// Target.
    /// </summary>
    public static void NoLink(string path) { if ((File.Exists(path) || Directory.Exists(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Refusing redirected path: " + path); }

    public static void SecureDirectory(string path, bool users)
    {
        NoLink(path);
        DirectorySecurity security = new DirectorySecurity();
        // Turns off inheritance and drops inherited rules, so only the rules added below apply.
        security.SetAccessRuleProtection(true, false);
        security.SetOwner(new SecurityIdentifier("S-1-5-32-544"));
        // The first two SIDs always get full control; the third gets read-and-execute and is added
        // only when users is true.
        foreach (string sid in new[] { "S-1-5-18", "S-1-5-32-544", "S-1-5-32-545" })
            if (sid != "S-1-5-32-545" || users) security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid), sid == "S-1-5-32-545" ? FileSystemRights.ReadAndExecute : FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        // CreateDirectory applies the security only to a new folder, so SetAccessControl reapplies
        // it to a folder that already exists.
        Directory.CreateDirectory(path, security);
        Directory.SetAccessControl(path, security);
    }
    public static string Stage()
    {
        // A fresh GUID name gives every call its own folder, secured without the read-only rule.
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PRILEDOR-PCPrep-" + Guid.NewGuid().ToString("N"));
        SecureDirectory(path, false); return path;
    }
    public static void Prepare()
    {
        // The parent folder is secured first, then the install folder, and Target is checked for a
        // redirect before any write.
        SecureDirectory(@"C:\PRILEDORUtils", true);
        SecureDirectory(Folder, true);
        NoLink(Target);
    }
    public static int CompareRelease(Version incoming, string incomingLabel, Version current, string currentLabel)
    {
        int r = incoming.CompareTo(current); if (r != 0) return r;
        string sortable = @"\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}";
        // Equal versions fall back to an ordinal comparison of the first timestamp-shaped text in
        // each product version label.
        return string.CompareOrdinal(Regex.Match(incomingLabel ?? "", sortable).Value,
            Regex.Match(currentLabel ?? "", sortable).Value);
    }
    /// <summary>
    /// The digest keeps its dashes; it is only compared with other results of this method,
    /// case-insensitively.
    /// </summary>
    private static string Hash(string path) { using (SHA256 sha = SHA256.Create()) using (FileStream s = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(s)); }
    public static bool TryInstall(string source)
    {
        Prepare();
        // The named global mutex serializes installs across sessions; an abandoned mutex is
        // treated as acquired.
        using (Mutex mutex = new Mutex(false, "Global\\PRILEDOR-PCPrep-Install"))
        {
            bool locked = false;
            // The catches return false for three low-word IOException codes and for access denial,
            // which the callers treat as busy; other errors propagate.
            try
            {
                try { locked = mutex.WaitOne(10000); }
                catch (AbandonedMutexException) { locked = true; }
                if (!locked) return false;
                NoLink(Target);
                if (File.Exists(Target))
                {
                    // Identical bytes count as already installed.
                    if (Hash(source).Equals(Hash(Target), StringComparison.OrdinalIgnoreCase)) return true;
                    Version currentVersion;
                    // A Target that is not a .NET assembly is left in place and reported instead
                    // of being replaced.
                    try { currentVersion = AssemblyName.GetAssemblyName(Target).Version; }
                    catch (BadImageFormatException) { throw new IOException("Existing PC-Setup.exe is not a recognized utility. Preserve it for review before replacement."); }
                    // A result of zero or less means the installed copy is the same release or
                    // newer, so it is kept.
                    if (CompareRelease(AssemblyName.GetAssemblyName(source).Version,
                        FileVersionInfo.GetVersionInfo(source).ProductVersion,
                        currentVersion, FileVersionInfo.GetVersionInfo(Target).ProductVersion) <= 0)
                    {
                        Console.WriteLine("Local utility is the same release or newer; preserved: " + Target);
                        return true;
                    }
                }
                // The temporary copy sits in the install folder, so it gets that folder's rules,
                // and the replace or move stays in one directory.
                string incoming = Path.Combine(Folder, ".incoming-" + Guid.NewGuid().ToString("N") + ".exe");
                try
                {
                    File.Copy(source, incoming, false);
                    if (!string.Equals(Hash(source), Hash(incoming), StringComparison.OrdinalIgnoreCase)) throw new IOException("Local copy checksum mismatch.");
                    // File.Replace consumes incoming; the finally removes it only when copying or
                    // verifying failed first.
                    if (File.Exists(Target)) File.Replace(incoming, Target, null);
                    else File.Move(incoming, Target);
                    Console.WriteLine("Local utility saved: " + Target);
                    return true;
                }
                finally { if (File.Exists(incoming)) File.Delete(incoming); }
            }
            catch (IOException ex) { int code = ex.HResult & 0xffff; if (code == 32 || code == 33 || code == 5) return false; throw; }
            catch (UnauthorizedAccessException) { return false; }
            finally { if (locked) mutex.ReleaseMutex(); }
        }
    }
    public static void InstallOrQueue(string source)
    {
        if (TryInstall(source)) return;
        // This staging folder is not deleted, because the started process runs from it and its log
        // is reported there.
        string staging = Stage();
        string queued = Path.Combine(staging, "PC-Setup.exe");
        File.Copy(source, queued);
        ProcessStartInfo psi = new ProcessStartInfo(queued, "--priledor-update-only");
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        // The process is started without waiting; the using only releases its handle.
        using (Process.Start(psi)) { }
        Console.WriteLine("Local copy is busy. Update queued for after the older utility closes (up to 24 hours). Log: " + Path.Combine(staging, "Update.log"));
    }
    /// <summary>
    /// Logs beside the source file and reports success or failure only through that log and the
    /// return code.
    /// </summary>
    public static int RunUpdate(string source)
    {
        string log = Path.Combine(Path.GetDirectoryName(source), "Update.log");
        try
        {
            DateTime deadline = DateTime.UtcNow.AddHours(24);
            // One attempt every 3000 ms gives at most about 28,800 attempts in 24 hours, each of
            // which may also wait up to 10 seconds for the mutex.
            do { if (TryInstall(source)) { File.WriteAllText(log, "Completed " + DateTime.Now.ToString("o")); return 0; } Thread.Sleep(3000); }
            while (DateTime.UtcNow < deadline);
            throw new IOException("Update timed out waiting for the older utility. Run the newer EXE again.");
        }
        catch (Exception ex) { File.WriteAllText(log, ex.ToString()); return 1; }
    }
}
