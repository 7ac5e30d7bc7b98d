/*
 * Manages where the launcher sits on a Windows machine: it copies the running executable into an
 * install root, writes and removes the Desktop and Start-menu shortcuts and a per-user Apps entry
 * under HKCU, swaps in a downloaded launcher, and uninstalls through a separate finisher copy.
 * Installing and self-updating use the same swap of three names: the new bytes go to the .new
 * file, the current exe is renamed to .old, and then .new takes the exe name, with .old as the way
 * back on failure. Uninstall is split across two processes. HandOffUninstall removes the shell
 * entries, copies the running exe into a fresh folder and starts it. That copy runs Finish, which
 * waits for the parent, takes the root mutex and deletes only a fixed set of names. The Options
 * decide where shortcuts and the registry entry go, so a test --root with no mirror options gets
 * neither.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace CyveVo.Launcher
{
    // ------------------------------------------------------------------
    // This copy, the installed copy, shortcuts, and the uninstall entry.
    // Only the installer and the finisher touch these;
    // only the finisher deletes the tree, and it deletes exactly the
    // names the launcher creates, roots only.
    // ------------------------------------------------------------------
    internal static class Shell
    {
        /// <summary>
        /// The per-user Add/Remove Programs key under HKCU; AppsKey returns it only when neither
        /// --root nor --uninstall-key was given.
        /// </summary>
        private const string UninstallKeyPath =
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\CyveVo";

        /// <summary>
        /// Parent key for --uninstall-key mirrors; RemoveShellEntries deletes it once its last
        /// subkey is gone and it holds no values.
        /// </summary>
        private const string LabKeyParent = @"Software\CyveVoLab";

        /// <summary>
        /// The complete list of file names the finisher deletes at the root; any other file in the
        /// folder is left, which is why the root can survive an uninstall.
        /// </summary>
        private static readonly string[] OwnFiles =
            {
                "CyveVo.exe", "CyveVo.exe.new", "CyveVo.exe.old",
            };

        /// <summary>
        /// Folder names deleted whole by the finisher, besides every top-level folder whose name
        /// starts with app-.
        /// </summary>
        private static readonly string[] OwnDirs =
            { "update", "logs" };

        /// <summary>
        /// Full path of the entry assembly's file; used to tell whether the process already runs
        /// from the root's exe, and as the byte source for the self-copy and the finisher copy.
        /// </summary>
        internal static string SelfPath()
        {
            return Path.GetFullPath(Assembly.GetEntryAssembly().Location);
        }

        /// <summary>
        /// The version compiled into the launcher as text; Version.Parse throws if that text is not
        /// a dotted version, and the result is compared with versions read from files on disk.
        /// </summary>
        internal static Version SelfVersion()
        {
            return Version.Parse(LauncherVersion.File);
        }

        internal static Version FileVersionOf(string path)
        {
            // the Version of the file, or null when it cannot be read
            try
            {
                // Built from the four numeric file-version fields, so a file is judged by its
                // version resource and not its name; e.g. fields 2,5,0,0 give 2.5.0.0.
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
                return new Version(info.FileMajorPart, info.FileMinorPart,
                                   info.FileBuildPart, info.FilePrivatePart);
            }
            catch (Exception)
            {
                // Any failure maps to null, and the callers treat null differently: self-copy
                // overwrites a target with an unreadable version, while self-update refuses a
                // download with one.
                return null;
            }
        }

        internal static string FileSha(string path)
        {
            // the Sha of the file, or null when it cannot be read
            try
            {
                // Hashing here cannot be cancelled; the result is compared with == against other
                // hash strings in SelfCopy and TrySelfUpdate.
                return Sha.File(path, CancellationToken.None, null);
            }
            catch (Exception)
            {
                // A null result never equals a non-null hash string, so an unreadable target
                // counts as holding different bytes.
                return null;
            }
        }

        // ---- shortcuts and the Apps entry; skipped for a test --root ----

        private static string DesktopLink(Options o)
        {
            // a --shell-dir mirror, or a default installation
            if (o.ShellDir != null)
            {
                // With --shell-dir the link goes into a Desktop subfolder of that directory even
                // when --root was also given; e.g. a mirror dir D gives D\Desktop plus the link
                // name.
                return Path.Combine(o.ShellDir, "Desktop", "CyveVo.lnk");
            }

            // With no mirror, a test --root gets no desktop link; the null is skipped by both
            // WriteShellEntries and RemoveShellEntries.
            return o.RootGiven ? null :
                Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.DesktopDirectory),
                    "CyveVo.lnk");
        }

        private static string ProgramsLink(Options o)
        {
            if (o.ShellDir != null)
            {
                // Same mirror rule as the desktop link, under a Programs subfolder.
                return Path.Combine(o.ShellDir, "Programs", "CyveVo.lnk");
            }

            // The per-user Start menu Programs folder, again null for a --root without a mirror.
            return o.RootGiven ? null :
                Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.Programs), "CyveVo.lnk");
        }

        private static string AppsKey(Options o)
        {
            // a --uninstall-key mirror; a root gets none
            if (o.UninstallKey != null)
            {
                // A mirror entry lives under the lab parent; e.g. --uninstall-key T gives
                // Software\CyveVoLab\T under HKCU.
                return LabKeyParent + @"\" + o.UninstallKey;
            }

            // The mirror takes precedence over --root; the real Uninstall key is used only when
            // neither option is present.
            return o.RootGiven ? null : UninstallKeyPath;
        }

        /// <summary>
        /// Each shortcut and the registry entry are written on their own, so one failing does not
        /// stop the others. sizeBytes becomes EstimatedSize in kilobytes, and installedUtc, when it
        /// parses, fixes InstallDate.
        /// </summary>
        internal static void WriteShellEntries(Options o, string root, long sizeBytes,
                                               string installedUtc)
        {
            // install writes the three names again; failures are Warn
            string target = Path.Combine(root, "CyveVo.exe");
            // A null entry stands for a link that this configuration does not get.
            string[] links = { DesktopLink(o), ProgramsLink(o) };
            for (int i = 0; i < links.Length; i++)
            {
                string link = links[i];
                if (link == null)
                {
                    continue;
                }

                try
                {
                    // The Desktop or Programs folder of a --shell-dir mirror may not exist yet.
                    Directory.CreateDirectory(Path.GetDirectoryName(link));
                    ShellLinks.Write(link, target, root, "Play CyveVo");
                    Log.Info("shortcut written: " + link);
                }
                catch (Exception e)
                {
                    Log.Warn("shortcut not written (" + link + "): " + e.GetType().Name +
                             ": " + e.Message);
                }
            }

            string key = AppsKey(o);
            if (key == null)
            {
                return;
            }

            try
            {
                // Today's local date is the fallback when no install time was recorded or the
                // recorded one does not parse.
                string installDate = DateTime.Now.ToString(
                    "yyyyMMdd", CultureInfo.InvariantCulture);
                DateTime parsedUtc;
                // AssumeUniversal with AdjustToUniversal reads a stamp without a zone as UTC and
                // keeps the result in UTC, so ToLocalTime converts exactly once; e.g. a stamp at
                // 23:30 UTC lands on the next calendar day for a user at UTC+2.
                if (!string.IsNullOrEmpty(installedUtc) &&
                    DateTime.TryParse(installedUtc, CultureInfo.InvariantCulture,
                                      DateTimeStyles.AdjustToUniversal |
                                          DateTimeStyles.AssumeUniversal, out parsedUtc))
                {
                    // the recorded install date, shown locally
                    installDate = parsedUtc.ToLocalTime().ToString(
                        "yyyyMMdd", CultureInfo.InvariantCulture);
                }

                // The exe path is quoted so the command line splits it from the switches even when
                // the root contains spaces.
                string quoted = "\"" + target + "\"";
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(key))
                {
                    k.SetValue("DisplayName", "CyveVo",
                               RegistryValueKind.String);
                    // The ,0 suffix selects the first icon resource in the exe.
                    k.SetValue("DisplayIcon", target + ",0", RegistryValueKind.String);
                    // DisplayVersion has no "/"; a file without a
                    // full build number contributes 0, missing = 1.0.0
                    k.SetValue("DisplayVersion", InstalledVersionText(target),
                               RegistryValueKind.String);
                    k.SetValue("Publisher", "CyveVo",
                               RegistryValueKind.String);
                    k.SetValue("InstallLocation", root, RegistryValueKind.String);
                    k.SetValue("InstallDate", installDate, RegistryValueKind.String);
                    // Windows runs this command line to uninstall from the Apps list; the quiet
                    // variant below adds --quiet.
                    k.SetValue("UninstallString", quoted + " --uninstall",
                               RegistryValueKind.String);
                    k.SetValue("QuietUninstallString",
                               quoted + " --uninstall --quiet", RegistryValueKind.String);
                    // ModifyPath passes --repair, while NoRepair = 1 hides the separate Repair
                    // button.
                    k.SetValue("ModifyPath", quoted + " --repair", RegistryValueKind.String);
                    k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    // EstimatedSize is a DWORD in kilobytes, which is why SizeKb clamps to int
                    // range.
                    k.SetValue("EstimatedSize", SizeKb(sizeBytes), RegistryValueKind.DWord);
                    // The About and Help links shown on the Apps entry.
                    k.SetValue("URLInfoAbout", "https://game-site.example", RegistryValueKind.String);
                    k.SetValue("HelpLink", "https://game-site.example/download.php",
                               RegistryValueKind.String);
                }

                Log.Info("Apps entry written: HKCU\\" + key);
            }
            catch (Exception e)
            {
                Log.Warn("Apps entry not written: " + e.GetType().Name + ": " + e.Message);
            }
        }

        private static string InstalledVersionText(string exe)
        {
            // File.Exists is checked first so that a missing exe takes the fallback without going
            // through FileVersionOf's exception path.
            Version v = File.Exists(exe) ? FileVersionOf(exe) : null;
            return v == null ? LauncherVersion.Text :
                v.Major.ToString() + "." + v.Minor.ToString() + "." +
                Math.Max(0, v.Build).ToString();
        }

        private static int SizeKb(long bytes)
        {
            // Negative sizes count as 0 and the division truncates; e.g. 1,536,000 bytes give 1500
            // KB, and 1023 bytes give 0.
            long kb = Math.Max(0L, bytes) / 1024L;
            // Clamped so the cast never wraps to a negative DWORD; anything above int.MaxValue
            // kilobytes (about 2 TB) is stored as int.MaxValue.
            return kb > int.MaxValue ? int.MaxValue : (int)kb;
        }

        /// <summary>
        /// Only an Apps key that already exists is changed; OpenSubKey returns null for a missing
        /// key, and then nothing is created.
        /// </summary>
        internal static void UpdateEstimatedSize(Options o, long totalBytes)
        {
            // the update path also rewrites EstimatedSize (not DisplayVersion)
            string key = AppsKey(o);
            if (key == null)
            {
                return;
            }

            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(key, true))
                {
                    if (k != null)
                    {
                        k.SetValue("EstimatedSize", SizeKb(totalBytes), RegistryValueKind.DWord);
                    }
                }
            }
            catch (Exception e)
            {
                // Only the exception type is logged, and the update carries on.
                Log.Warn("EstimatedSize not written: " + e.GetType().Name);
            }
        }

        /// <summary>
        /// Undoes WriteShellEntries for the same Options. A link is deleted only if it still points
        /// at this root's exe, and the Apps key is deleted together with its subkeys. Failures in
        /// these steps are logged as warnings rather than thrown.
        /// </summary>
        internal static void RemoveShellEntries(Options o, string root)
        {
            // remove: a shortcut somebody else used is not deleted (root only)
            string target = Path.Combine(root, "CyveVo.exe");
            string[] links = { DesktopLink(o), ProgramsLink(o) };
            for (int i = 0; i < links.Length; i++)
            {
                string link = links[i];
                // Links that are not configured, or not on disk, are skipped without a log line.
                if (link == null || !File.Exists(link))
                {
                    continue;
                }

                try
                {
                    string original = ShellLinks.ReadTarget(link);
                    // A shortcut is deleted only when its resolved target equals this root's
                    // CyveVo.exe, ignoring case; a shortcut with an empty or different target
                    // stays.
                    if (!string.IsNullOrEmpty(original) && string.Equals(
                            Path.GetFullPath(original), target, StringComparison.OrdinalIgnoreCase))
                    {
                        File.Delete(link);
                        Log.Info("shortcut removed: " + link);
                    }
                    else
                    {
                        Log.Info("shortcut kept (it points elsewhere): " + link);
                    }
                }
                catch (Exception e)
                {
                    Log.Warn("shortcut not removed (" + link + "): " + e.GetType().Name +
                             ": " + e.Message);
                }
            }

            string key = AppsKey(o);
            if (key == null)
            {
                return;
            }

            try
            {
                // The false argument means a key that is already gone raises no error.
                Registry.CurrentUser.DeleteSubKeyTree(key, false);
                Log.Info("Apps entry removed: HKCU\\" + key);
                // Applies only to a mirror. The lab parent is deleted only when this was its last
                // subkey and it holds no values, so mirrors of other tests keep it.
                if (o.UninstallKey != null)
                {
                    using (RegistryKey parent = Registry.CurrentUser.OpenSubKey(
                               LabKeyParent, false))
                    {
                        bool empty = parent != null && parent.SubKeyCount == 0 &&
                                     parent.ValueCount == 0;
                        if (parent != null)
                        {
                            // The handle is closed before the delete; the using block's Dispose
                            // afterwards has nothing left to release.
                            parent.Close();
                        }
                        if (empty)
                        {
                            // The false argument means no exception if the key was already removed
                            // in the meantime.
                            Registry.CurrentUser.DeleteSubKey(LabKeyParent, false);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warn("Apps entry not removed: " + e.GetType().Name + ": " + e.Message);
            }
        }

        // ---- the self copy ----

        internal static void SelfCopy(string root)
        {
            // self-copy: overwrite (Move, .old backup, undo)
            string self = SelfPath();
            string target = Path.Combine(root, "CyveVo.exe");
            // The paths are compared ignoring case, as Windows file names are; a process already
            // running from the root's exe has nothing to copy.
            if (string.Equals(self, target, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The bytes are read once and used both for the hash and for the write, so what is
            // compared is exactly what gets written.
            byte[] own = File.ReadAllBytes(self);
            string ownSha = Sha.Hex(own, own.Length);
            if (File.Exists(target))
            {
                // Identical bytes need no swap, whatever the versions say.
                if (FileSha(target) == ownSha)
                {
                    Log.Info("self-copy: the installed launcher is already these bytes");
                    return;
                }

                // a file version HIGHER than this copy is kept; = or lower is replaced
                Version existing = FileVersionOf(target);
                if (existing != null && existing > SelfVersion())
                {
                    Log.Info("self-copy: the installed launcher " + existing +
                             " is newer than this setup " + SelfVersion() + "; kept");
                    return;
                }
            }

            string newPath = Path.Combine(root, "CyveVo.exe.new");
            string oldPath = Path.Combine(root, "CyveVo.exe.old");
            bool movedAside = false;
            try
            {
                // A .new file left by an earlier attempt is removed before writing.
                FileUtil.DeleteFile(newPath);
                FileUtil.WriteThrough(newPath, own);
                if (File.Exists(target))
                {
                    // one backup only; the previous backup is deleted first
                    if (File.Exists(oldPath))
                    {
                        FileUtil.DeleteFile(oldPath);
                    }
                    // The target is moved aside before the new file takes its name, so at every
                    // step one of CyveVo.exe or CyveVo.exe.old holds a whole launcher.
                    File.Move(target, oldPath);
                    // Records that .old now holds the displaced launcher, so the catch block may
                    // move it back.
                    movedAside = true;
                }
                File.Move(newPath, target);
                Log.Info("self-copy: launcher " + LauncherVersion.Text + " written to the root");
            }
            catch (Exception e)
            {
                Log.Error("self-copy failed: " + e.GetType().Name + ": " + e.Message);
                // undo so nothing is left in the .new state
                try
                {
                    // The backup goes back only if the old exe was moved aside and the exe name is
                    // still free; if the .new move had already happened, the target exists and
                    // stays.
                    if (movedAside && !File.Exists(target))
                    {
                        File.Move(oldPath, target);
                    }
                    FileUtil.DeleteFile(newPath);
                }
                catch (Exception)
                {
                }

                // After the undo attempt the caller gets an Internal failure; errors during the
                // undo are swallowed so that this exception is the one that surfaces.
                throw new LauncherFail(ExitCode.Internal, "self-copy");
            }
        }

        // ---- the self-update ----

        internal static bool TrySelfUpdate(Ctx c, byte[] manifestJson, RootMutex mx,
                                           List<string> restartArgs)
        {
            // self-update: runs as soon as the manifest is parsed, best-effort
            ManifestHead head = Manifest.PeekHead(manifestJson);
            // PeekHead can return null; both that case and a manifest without a launcher entry
            // leave the running launcher in place.
            LauncherEntry entry = head == null ? null : head.launcher;
            if (entry == null)
            {
                return false; // no entry: nothing happens
            }

            // Before any download, the entry must carry 64 hex characters and a size from 1 up to
            // Paths.LauncherCap bytes.
            if (!Hex.Is64(entry.sha256) || entry.size < 1 ||
                entry.size > Paths.LauncherCap)
            {
                Log.Warn("self-update: the launcher entry breaks its rules; ignored");
                return false;
            }

            string target = Path.Combine(c.Root, "CyveVo.exe");
            // A root whose exe already hashes to the entry needs nothing; a missing or unreadable
            // exe goes on to the download.
            if (File.Exists(target) && FileSha(target) == entry.sha256)
            {
                // never a file without the very bytes of the entry
                return false;
            }

            c.Rep.Status("Updating CyveVo...");
            Log.Info("self-update: the manifest names launcher " + entry.sha256 +
                     " (" + entry.size + " bytes)");
            byte[] newBytes;
            try
            {
                newBytes = Fetch.LauncherBytes(c.Http, c.Cdn, entry, c.Cancel);
            }
            catch (OperationCanceledException)
            {
                // Cancelled rolls back
                throw;
            }

            // A null download means failure. Returning false tells the caller to carry on with the
            // running launcher, after the status line is set back to the normal check.
            if (newBytes == null)
            {
                Log.Warn("self-update: download failed; carrying on with launcher " + LauncherVersion.Text);
                c.Rep.Status("Checking for updates...");
                return false;
            }

            string newPath = Path.Combine(c.Root, "CyveVo.exe.new");
            string oldPath = Path.Combine(c.Root, "CyveVo.exe.old");
            bool movedAside = false;
            Version v;

            try
            {
                // The root may not exist yet on a first run.
                Directory.CreateDirectory(c.Root);
                FileUtil.DeleteFile(newPath);
                FileUtil.WriteThrough(newPath, newBytes);
                // self-update: refuse a launcher bearing an older version
                Version newVersion = FileVersionOf(newPath);
                Version self = SelfVersion();
                bool lower = newVersion == null || newVersion < self;
                // the SAME version with DIFFERENT bytes is refused as well
                bool sameVersionOtherBytes = !lower && newVersion == self &&
                                             File.Exists(target);
                // A higher version is accepted. The same version is accepted only when the root
                // had no exe, because an existing exe with the entry's hash already returned
                // above.
                if (lower || sameVersionOtherBytes)
                {
                    Log.Warn("self-update: downloaded launcher " +
                             (newVersion == null ? "?" : newVersion.ToString()) +
                             (sameVersionOtherBytes
                                  ? " has the same version as running " + self +
                                        " but other bytes; discarded"
                                  : " is lower than running " + self + "; discarded"));
                    FileUtil.DeleteFile(newPath);
                    c.Rep.Status("Checking for updates...");
                    return false;
                }

                // a leftover backup without its launcher is taken back first
                if (!File.Exists(target) && File.Exists(oldPath))
                {
                    File.Move(oldPath, target);
                    Log.Warn("self-update: CyveVo.exe was missing; put CyveVo.exe.old back first");
                }
                if (File.Exists(oldPath))
                {
                    // Only one backup is kept, so the previous .old is dropped before the current
                    // exe becomes the new backup.
                    FileUtil.DeleteFile(oldPath);
                }
                if (File.Exists(target))
                {
                    File.Move(target, oldPath);
                    // From here, both the catch block and the failed-start path rely on .old
                    // holding the launcher from before the update.
                    movedAside = true;
                }
                File.Move(newPath, target);
                // Hashing again after the move checks the bytes now under the exe name against the
                // entry; a mismatch throws into the undo below.
                if (FileSha(target) != entry.sha256)
                {
                    throw new IOException("the swapped launcher does not hash to the entry");
                }
            }
            catch (Exception e)
            {
                Log.Warn("self-update failed: " + e.GetType().Name + ": " + e.Message +
                         "; carrying on with launcher " + LauncherVersion.Text);
                try
                {
                    // The new exe is deleted and the backup moved back, but only when an old exe
                    // was moved aside.
                    if (movedAside)
                    {
                        if (File.Exists(target))
                        {
                            FileUtil.DeleteFile(target);
                        }
                        File.Move(oldPath, target);
                    }
                    FileUtil.DeleteFile(newPath);
                }
                catch (Exception u)
                {
                    // A failed undo is only logged; the method still returns false and the caller
                    // keeps the running launcher.
                    Log.Warn("self-update: undo failed: " + u.GetType().Name + ": " + u.Message);
                }
                c.Rep.Status("Checking for updates...");
                return false;
            }

            // swap: log line with the new version and hand-off
            v = FileVersionOf(target);
            // The root mutex is released before the new launcher starts, so this process does not
            // hold the root against it.
            mx.Release();
            try
            {
                // The Process handle is disposed at once while the child keeps running; true
                // reports the hand-off to the caller.
                using (StartSelf(target, restartArgs, c.Root))
                {
                }
                Log.Info("self-update: started launcher " + v + " with --self-updated");
                return true;
            }
            catch (Exception e)
            {
                // the undo — put this launcher back, re-take the mutex
                Log.Error("self-update: the new launcher did not start: " + e.GetType().Name +
                          ": " + e.Message + "; putting launcher " + LauncherVersion.Text + " back");
            }

            try
            {
                // The old launcher can be put back only when it was moved aside; a root that had
                // no CyveVo.exe before the swap keeps the new one.
                if (movedAside)
                {
                    // The new exe is deleted first because File.Move throws when the destination
                    // already exists.
                    FileUtil.DeleteFile(target);
                    File.Move(oldPath, target);
                    Log.Info("self-update: launcher " + LauncherVersion.Text + " is back as CyveVo.exe");
                }
            }
            catch (Exception e)
            {
                Log.Error("self-update: putting the old launcher back failed: " +
                          e.GetType().Name + ": " + e.Message);
                // never an empty root after a failed swap
                throw new LauncherFail(ExitCode.Internal, "self-update undo");
            }

            // TryAcquire(0) does not wait. If another launcher took the root after Release, this
            // one stops with LauncherRunning instead of working on a root it no longer holds.
            if (!mx.TryAcquire(0))
            {
                Log.Warn("self-update: another launcher took the root while the old launcher was put back");
                throw new LauncherFail(ExitCode.LauncherRunning, "root taken during the self-update undo");
            }

            c.Rep.Status("Checking for updates...");
            return false;
        }

        // ---- the launch hand-off ----

        internal static Process StartSelf(string exe, IList<string> args, string workDir)
        {
            // With UseShellExecute false the exe is started directly, with the joined arguments
            // and the given working folder; the caller owns the returned Process and disposes it.
            return Process.Start(new ProcessStartInfo(exe, Paths.JoinArgs(args))
                {
                    UseShellExecute = false,
                    WorkingDirectory = workDir,
                });
        }

        // ---- the uninstall hand-off and the finisher ----

        internal static string TempBase(Options o, string root)
        {
            // a --root puts the hand-off folder next to it
            if (o.RootGiven)
            {
                // Trailing backslashes are trimmed first; e.g. C:\Games\Root\ then has the parent
                // C:\Games rather than C:\Games\Root.
                string parent = Path.GetDirectoryName(
                    root.TrimEnd('\\'));
                // A drive root such as C:\ trims to C:, which has no parent, so the temp folder is
                // used instead.
                if (!string.IsNullOrEmpty(parent))
                {
                    return parent;
                }
            }

            // Default installations and roots without a parent hand off through the user's temp
            // folder.
            return Path.GetTempPath();
        }

        internal static string FinisherLogBase(string selfPath)
        {
            // next to the hand-off folder when running as the finisher, else %TEMP%
            try
            {
                string folder = Path.GetDirectoryName(selfPath);
                string folderName = Path.GetFileName(folder);
                string parent = Path.GetDirectoryName(folder);
                // True when the running file carries the finisher's exe name.
                bool standing = string.Equals(Path.GetFileName(selfPath),
                    "CyveVo-Uninstall.exe", StringComparison.OrdinalIgnoreCase);
                // A hand-off folder has a name of the form CyveVo-Uninstall- plus 16 hex digits,
                // which is what HandOffUninstall makes from 8 random bytes.
                bool handedOff = folderName != null &&
                                 folderName.Length == "CyveVo-Uninstall-".Length + 16 &&
                                 Paths.NameStarts(folderName, "CyveVo-Uninstall-") &&
                                 Hex.Parse(folderName.Substring(
                                       "CyveVo-Uninstall-".Length)) != null;
                // Both the exe name and the folder name must match; the log then goes to the
                // folder holding the hand-off folder, which is the base that TempBase chose.
                if (standing && handedOff && !string.IsNullOrEmpty(parent))
                {
                    return parent; // handed off: the root is probably already removed
                }
            }
            catch (Exception)
            {
            }

            // Any other start, or a path error caught above, sends the log to the temp folder.
            return Path.GetTempPath();
        }

        internal static void HandOffUninstall(Options o, string root, bool quiet)
        {
            // uninstall: hand off
            RemoveShellEntries(o, root);
            string tempBase = TempBase(o, root);
            string finisherDir = null;
            // Seeding from a fresh Guid's hash gives each run its own sequence rather than the
            // clock-based default.
            Random rng = new Random(Guid.NewGuid().GetHashCode());
            // Makes up to 8 tries. Each candidate name is the prefix plus 8 random bytes as hex,
            // and a candidate is used only when Native.CreateFreshDirectory returns true.
            for (int attempt = 0; attempt < 8 && finisherDir == null; attempt++)
            {
                byte[] suffix = new byte[8];
                rng.NextBytes(suffix);
                string candidate = Path.Combine(tempBase,
                    "CyveVo-Uninstall-" + Hex.Lower(suffix));
                if (Native.CreateFreshDirectory(candidate))
                {
                    finisherDir = candidate;
                }
            }

            if (finisherDir == null)
            {
                // The shell entries are already removed at this point, but nothing has been copied
                // or started.
                throw new LauncherFail(ExitCode.Internal, "uninstall folder");
            }

            string finisher = Path.Combine(finisherDir, "CyveVo-Uninstall.exe");
            // a running EXE cannot be deleted, so the finisher runs from a copy
            byte[] own = File.ReadAllBytes(SelfPath());
            // CreateNew throws if the file already exists in the folder, and FileShare.None keeps
            // others from opening it during the write.
            using (FileStream w = new FileStream(finisher, FileMode.CreateNew,
                       FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                w.Write(own, 0, own.Length);
            }

            // Only the Process handles are disposed here; the finisher keeps running on its own.
            using (Process self = Process.GetCurrentProcess())
            using (StartSelf(finisher, o.FinisherArgs(self.Id, quiet), finisherDir))
            {
            }
            Log.Info("uninstall: finisher started from " + finisherDir);
        }

        /// <summary>
        /// Runs inside the finisher copy and returns the process exit code. It returns 0 when it
        /// gets through, even if some names were left behind, and LauncherRunning, Refusal or
        /// GameRunning when it refuses with nothing deleted. Its notes go only to the uninstall log
        /// written by WriteUninstallLog.
        /// </summary>
        internal static int Finish(Options o, string root)
        {
            // the finisher: wait, lock check, strict deletion
            Log.Disable();
            // Notes gathered here are written once, on whichever path the method leaves by.
            List<string> lines = new List<string>();
            string logBase = FinisherLogBase(SelfPath());

            // wait for the parent, bounded at 30 s
            try
            {
                // GetProcessById throws ArgumentException when no process has that id, which
                // counts as the parent having exited.
                using (Process parent = Process.GetProcessById(o.Pid))
                {
                    // A parent still alive after 30 s is only noted; the mutex wait below decides
                    // whether deletion goes ahead.
                    if (!ProcessExit.Within(parent, 30000))
                    {
                        lines.Add("the uninstall process " + o.Pid + " did not exit within 30 s");
                    }
                }
            }
            catch (ArgumentException)
            {
                // already gone
            }
            catch (InvalidOperationException)
            {
                // already gone
            }

            using (RootMutex mx = new RootMutex(root))
            {
                // The mutex is held for the whole deletion, which keeps out any launcher that
                // takes the same root mutex.
                if (!mx.TryAcquire(30000))
                {
                    lines.Add("refused: another launcher held the root of " + root +
                              " for 30 s; nothing deleted");
                    WriteUninstallLog(logBase, lines);
                    return (int)ExitCode.LauncherRunning;
                }

                // deletion: every check runs again under the mutex
                if (!StateStore.IsValidStateFile(root))
                {
                    lines.Add("refused: " + root + " has no state.json of format 1; nothing deleted");
                    WriteUninstallLog(logBase, lines);
                    return (int)ExitCode.Refusal;
                }

                // The game name comes from the state file, which is read again here; a game
                // running from the root refuses the uninstall.
                using (GameScan scan = Games.Scan(root,
                           Engine.GameName(root, StateStore.TryRead(root))))
                {
                    if (scan.Running)
                    {
                        lines.Add("refused: the game runs from " + root + "; nothing deleted");
                        WriteUninstallLog(logBase, lines);
                        return (int)ExitCode.GameRunning;
                    }
                }

                List<string> failed = null;
                // Makes up to 5 passes, one second apart, each retrying every name, so a file
                // still held by a closing process can go on a later pass; afterwards failed holds
                // what the last pass could not delete.
                for (int pass = 1; pass <= 5; pass++)
                {
                    failed = DeleteOwnNames(root);
                    if (failed.Count == 0)
                    {
                        break;
                    }

                    Thread.Sleep(1000);
                }

                if (failed.Count == 0)
                {
                    // The state file goes last and only after every own name is gone, so a partly
                    // removed root still passes IsValidStateFile when a later uninstall runs.
                    foreach (string meta in new string[] { "state.json.tmp", "state.json" })
                    {
                        try
                        {
                            FileUtil.DeleteFile(Path.Combine(root, meta));
                        }
                        catch (Exception e)
                        {
                            failed.Add(meta + " (" + e.GetType().Name + ")");
                        }
                    }

                    try
                    {
                        // the fixed folder disappears only when empty
                        if (Directory.Exists(root) && IsEmptyDir(root))
                        {
                            // The false argument makes this a non-recursive delete, which fails if
                            // an entry appeared in the meantime; that failure is ignored and the
                            // folder stays.
                            Directory.Delete(root, false);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                else
                {
                    failed.Add("state.json (kept while other names remain)");
                }

                if (failed.Count > 0)
                {
                    lines.Add("left behind in " + root + ":");
                    foreach (string f in failed)
                    {
                        lines.Add("  " + f);
                    }
                }
                else
                {
                    lines.Add(Directory.Exists(root)
                        ? "removed the launcher's own names from " + root +
                              "; the folder stays (other files are in it)"
                        : "removed " + root);
                }
            }

            WriteUninstallLog(logBase, lines);
            return 0;
        }

        private static bool IsEmptyDir(string dir)
        {
            // true when the folder holds no entry at all
            using (IEnumerator<string> it = Directory.EnumerateFileSystemEntries(dir).GetEnumerator())
            {
                // Stops at the first entry instead of listing the whole folder.
                return !it.MoveNext();
            }
        }

        private static List<string> DeleteOwnNames(string root)
        {
            // deleted: the fixed roster only; returns the names still standing
            List<string> failed = new List<string>();
            // A root that is already gone counts as fully deleted.
            if (!Directory.Exists(root))
            {
                return failed;
            }

            foreach (string name in OwnFiles)
            {
                string path = Path.Combine(root, name);
                try
                {
                    if (File.Exists(path))
                    {
                        FileUtil.DeleteFile(path);
                    }
                }
                catch (Exception e)
                {
                    // a locked or still-open file is retried, never forced
                    failed.Add(name + " (" + e.GetType().Name + ")");
                }
            }

            List<string> dirs = new List<string>(OwnDirs);
            try
            {
                // Every top-level folder whose name begins with app- is added to the fixed
                // folders; if the listing fails, that is recorded and the fixed folders are still
                // deleted.
                DirectoryInfo[] entries = new DirectoryInfo(root).GetDirectories();
                for (int i = 0; i < entries.Length; i++)
                {
                    if (Paths.NameStarts(entries[i].Name, "app-"))
                    {
                        dirs.Add(entries[i].Name);
                    }
                }
            }
            catch (Exception e)
            {
                failed.Add("(listing failed: " + e.GetType().Name + ")");
            }

            foreach (string d in dirs)
            {
                string path = Path.Combine(root, d);
                try
                {
                    if (Directory.Exists(path))
                    {
                        FileUtil.DeleteTree(path);
                    }
                }
                catch (Exception e)
                {
                    // The trailing backslash marks folders in the uninstall log.
                    failed.Add(d + "\\ (" + e.GetType().Name + ")");
                }
            }

            return failed;
        }

        private static void WriteUninstallLog(string dir, List<string> lines)
        {
            // the uninstall log's line format, after the lock
            try
            {
                StringBuilder sb = new StringBuilder();
                // One UTC stamp is taken per call and shared by every line written in it.
                string stamp = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",
                                                        CultureInfo.InvariantCulture);
                foreach (string line in lines)
                {
                    // Each line passes through Log.Ascii, goes after the stamp and a space, and
                    // ends with a bare \n.
                    sb.Append(stamp).Append(' ').Append(Log.Ascii(line))
                        .Append('\n');
                }

                // The text is appended, so the log collects the results of repeated uninstalls; a
                // failed write is swallowed, since the launcher log was disabled at the start of
                // Finish.
                File.AppendAllText(Path.Combine(dir, "CyveVo-Uninstall.log"), sb.ToString(),
                                   Encoding.ASCII);
            }
            catch (Exception)
            {
            }
        }
    }
}
