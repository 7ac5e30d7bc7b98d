using System;
using System.Runtime.InteropServices;
using System.Text;

namespace CyveVo.Launcher
{
    // The Win32 calls the launcher makes (kernel32 and user32).
    internal static class Native
    {
        private const uint OpenExisting = 3;
        private const uint BackupSemantics = 0x02000000; // also opens a folder
        private const uint ShareAll = 7;                 // read, write and delete
        private const uint QueryLimitedInformation = 0x1000;
        private static readonly IntPtr Invalid = new IntPtr(-1);

        // BY_HANDLE_FILE_INFORMATION: its FILETIMEs sit on four-byte boundaries.
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct ByHandleFileInformation
        {
            internal uint Attributes;
            internal long Created, Accessed, Written;
            internal uint VolumeSerial;
            internal uint SizeHigh, SizeLow;
            internal uint Links;
            internal uint IndexHigh, IndexLow;
        }

        /// <summary>A file's identity on its volume and how many names it has.</summary>
        internal sealed class FileId
        {
            internal uint Volume;
            internal ulong Index;
            internal uint Links;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool SetDefaultDllDirectories(uint flags);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateFileW(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr h);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(IntPtr h, out ByHandleFileInformation info);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetFinalPathNameByHandleW(IntPtr h, StringBuilder path, uint size, uint flags);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetLongPathNameW(string shortPath, StringBuilder longPath, uint size);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryFullProcessImageNameW(IntPtr process, uint flags, StringBuilder name, ref uint size);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateHardLinkW(string newPath, string existing, IntPtr security);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetDiskFreeSpaceExW(string path, out ulong freeToCaller, out ulong total, out ulong totalFree);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateDirectoryW(string path, IntPtr security);

        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(int pid);

        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr window);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr window, int command);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr window);

        private static IntPtr Open(string path)
        {
            return CreateFileW(path, 0, ShareAll, IntPtr.Zero, OpenExisting, BackupSemantics, IntPtr.Zero);
        }

        /// <summary>Where a file or folder really is, links resolved; null when it cannot be read.</summary>
        internal static string FinalPath(string path)
        {
            IntPtr h = Open(path);
            if (h == Invalid) return null;
            try
            {
                StringBuilder sb = new StringBuilder(1024);
                uint n = GetFinalPathNameByHandleW(h, sb, (uint)sb.Capacity, 0);
                if (n == 0 || n >= sb.Capacity) return null;
                string r = sb.ToString();
                // The answer comes with the \\?\ prefix: \\?\C:\x becomes C:\x, \\?\UNC\s\x becomes \\s\x.
                if (r.StartsWith(@"\\?\UNC\", StringComparison.Ordinal)) return @"\\" + r.Substring(8);
                if (r.StartsWith(@"\\?\", StringComparison.Ordinal)) return r.Substring(4);
                return r;
            }
            finally { CloseHandle(h); }
        }

        /// <summary>The full path of a process's image, or null when it cannot be read.</summary>
        internal static string ImagePath(int pid)
        {
            IntPtr h = OpenProcess(QueryLimitedInformation, false, pid);
            if (h == IntPtr.Zero) return null;
            try
            {
                StringBuilder sb = new StringBuilder(1024);
                uint size = (uint)sb.Capacity;
                return QueryFullProcessImageNameW(h, 0, sb, ref size) ? sb.ToString() : null;
            }
            finally { CloseHandle(h); }
        }

        /// <summary>Lets the started game take the foreground from the launcher.</summary>
        internal static void AllowForeground(int pid)
        {
            AllowSetForegroundWindow(pid);
        }

        /// <summary>Brings a window to the front, restoring it when it is minimized.</summary>
        internal static void Front(IntPtr window)
        {
            if (IsIconic(window)) ShowWindow(window, 9); // SW_RESTORE
            SetForegroundWindow(window);
        }

        internal static bool HardLink(string newPath, string existing, out int err)
        {
            bool ok = CreateHardLinkW(newPath, existing, IntPtr.Zero);
            err = ok ? 0 : Marshal.GetLastWin32Error();
            return ok;
        }

        /// <summary>The file's volume, index and link count, or null when it cannot be read.</summary>
        internal static FileId GetFileId(string path)
        {
            IntPtr h = Open(path);
            if (h == Invalid) return null;
            try
            {
                ByHandleFileInformation info;
                if (!GetFileInformationByHandle(h, out info)) return null;
                return new FileId { Volume = info.VolumeSerial, Index = ((ulong)info.IndexHigh << 32) | info.IndexLow, Links = info.Links };
            }
            finally { CloseHandle(h); }
        }

        /// <summary>The bytes free to this user on the path's volume, or -1 with the error.</summary>
        internal static long FreeBytes(string path, out int err)
        {
            ulong free, total, totalFree;
            if (GetDiskFreeSpaceExW(path, out free, out total, out totalFree)) { err = 0; return (long)Math.Min(free, long.MaxValue); }
            err = Marshal.GetLastWin32Error();
            return -1;
        }

        /// <summary>The long form of an existing path, or null when there is none.</summary>
        internal static string LongPath(string path)
        {
            StringBuilder sb = new StringBuilder(1024);
            uint n = GetLongPathNameW(path, sb, (uint)sb.Capacity);
            return n == 0 || n >= sb.Capacity ? null : sb.ToString();
        }

        /// <summary>Creates the folder; false when it already exists or cannot be made.</summary>
        internal static bool CreateFreshDirectory(string path)
        {
            return CreateDirectoryW(path, IntPtr.Zero);
        }
    }
}
