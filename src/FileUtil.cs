using System;
using System.IO;

namespace CyveVo.Launcher
{
    // File helpers shared by the engine, the state file and the finisher.
    internal static class FileUtil
    {
        /// <summary>The whole file, or null when it is missing, unreadable or over the cap.</summary>
        internal static byte[] ReadCapped(string path, long cap)
        {
            try
            {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    if (fs.Length > cap) return null;
                    byte[] b = new byte[fs.Length];
                    int got = 0, n;
                    while (got < b.Length && (n = fs.Read(b, got, b.Length - got)) > 0) got += n;
                    return got == b.Length ? b : null;
                }
            }
            catch (Exception) { return null; }
        }

        internal static bool IsReparse(FileSystemInfo e)
        {
            return (e.Attributes & FileAttributes.ReparsePoint) != 0;
        }

        /// <summary>Nothing happens when the file is missing; a file that cannot be deleted throws.</summary>
        internal static void DeleteFile(string path)
        {
            if (File.Exists(path)) File.Delete(path);
        }

        /// <summary>A file, or a folder with all it holds. A link is removed itself and never followed.</summary>
        internal static void DeleteTree(string path)
        {
            DirectoryInfo d = new DirectoryInfo(path);
            if (!d.Exists) { DeleteFile(path); return; }
            if (!IsReparse(d))
                foreach (FileSystemInfo e in d.EnumerateFileSystemInfos())
                {
                    if (e is DirectoryInfo) DeleteTree(e.FullName);
                    else e.Delete();
                }
            d.Delete(false);
        }

        /// <summary>False, with a log line, when the tree could not be deleted.</summary>
        internal static bool TryDeleteTree(string path, string what)
        {
            try { DeleteTree(path); return true; }
            catch (Exception e)
            {
                Log.Warn("could not delete " + what + ": " + e.GetType().Name + ": " + e.Message);
                return false;
            }
        }

        /// <summary>Creates or replaces the file and returns once its bytes are on the disk.</summary>
        internal static void WriteThrough(string path, byte[] bytes)
        {
            using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                fs.Write(bytes, 0, bytes.Length);
                fs.Flush(true);
            }
        }

        internal static bool BytesEqual(byte[] a, byte[] b)
        {
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }
    }
}
