using System.Diagnostics;
using System.Threading;

namespace CyveVo.Launcher
{
    // Waits for a process that this one did not start. Mono's WaitForExit(ms) gives up at once on such
    // a process, while HasExited still turns true when it ends, so the wait looks in short steps.
    internal static class ProcessExit
    {
        /// <summary>True once the process has exited, false when it still runs after the bound.</summary>
        internal static bool Within(Process p, int milliseconds)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!p.HasExited)
            {
                if (sw.ElapsedMilliseconds >= milliseconds) return false;
                Thread.Sleep(100);
            }
            return true;
        }
    }
}
