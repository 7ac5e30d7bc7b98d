/*
 * Writes and reads Windows .lnk shortcuts through the shell link COM object, setting fields with
 * IShellLinkW and saving or loading with IPersistFile. Each call makes its own COM object and
 * releases it in finally, even when a step throws.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace CyveVo.Launcher {

    internal static class ShellLinks {
        /// <summary>
        /// Passed to GetPath so the stored path comes back without environment-variable expansion.
        /// </summary>
        const uint SLGP_RAWPATH = 4;

        internal static void Write(string lnkPath, string target, string workDir, string comment) {
            IShellLinkW link = (IShellLinkW)new ShellLinkCoClass();
            try {
                link.SetPath(target);
                link.SetArguments("");
                link.SetWorkingDirectory(workDir);
                // The icon is taken from the target itself, at index 0.
                link.SetIconLocation(target, 0);
                link.SetDescription(comment);
                ((IPersistFile)link).Save(lnkPath, true);
            } finally {
                Marshal.FinalReleaseComObject(link);
            }
        }

        // The raw target path stored in a shortcut.
        internal static string ReadTarget(string lnkPath) {
            IShellLinkW link = (IShellLinkW)new ShellLinkCoClass();
            try {
                ((IPersistFile)link).Load(lnkPath, 0);
                StringBuilder sb = new StringBuilder(1024);
                // GetPath fills at most sb.Capacity characters, 1024 here; IntPtr.Zero asks for no
                // find-data output.
                link.GetPath(sb, sb.Capacity, IntPtr.Zero, SLGP_RAWPATH);
                return sb.ToString();
            } finally {
                Marshal.FinalReleaseComObject(link);
            }
        }
    }
}
