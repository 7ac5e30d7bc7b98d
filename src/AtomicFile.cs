using System;
using System.IO;
using System.Threading;

namespace CyveVo.Launcher
{
    internal static class AtomicFile
    {
        /// <summary>
        /// Replaces the whole file through path.tmp, so a reader sees the old bytes or the new ones,
        /// never a mix. A reader holding the file open can refuse the replace for a moment, so it is
        /// tried up to <paramref name="tries"/> times, 20 ms apart; the last failure is thrown.
        /// </summary>
        internal static void Write(string path, byte[] bytes, int tries)
        {
            string tmp = path + ".tmp";
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    FileUtil.WriteThrough(tmp, bytes);
                    if (File.Exists(path)) File.Replace(tmp, path, null);
                    else File.Move(tmp, path);
                    return;
                }
                catch (Exception e)
                {
                    if (attempt >= tries || !(e is IOException || e is UnauthorizedAccessException)) throw;
                    Thread.Sleep(20);
                }
            }
        }
    }
}
