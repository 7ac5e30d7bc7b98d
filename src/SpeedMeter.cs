using System.Collections.Generic;
using System.Diagnostics;

namespace CyveVo.Launcher
{
    // Five-second rolling average of downloaded bytes. Clocked with Stopwatch (monotonic millisecond
    // ticks), never DateTime.Now: clock changes must not make "speed" jump or go negative.
    internal sealed class SpeedMeter
    {
        private readonly object _gate = new object();
        private readonly Queue<KeyValuePair<long, long>> _samples = new Queue<KeyValuePair<long, long>>();
        private readonly Stopwatch _clock = Stopwatch.StartNew();

        internal void Reset()
        {
            lock (_gate) _samples.Clear();
        }

        // Add a sample of TOTAL bytes done so far; get back bytes/second, 0 until at least one second
        // of history is available. The window is in ELAPSED time rather than a fixed sample count.
        internal long Sample(long done)
        {
            lock (_gate)
            {
                long now = _clock.ElapsedMilliseconds;
                _samples.Enqueue(new KeyValuePair<long, long>(now, done));
                while (_samples.Count > 2 && now - _samples.Peek().Key > 5000) _samples.Dequeue();
                KeyValuePair<long, long> oldest = _samples.Peek();
                long dt = now - oldest.Key;
                // Less than a second of history gives too noisy a rate, so it reports 0.
                if (dt < 1000) return 0;
                long dbytes = done - oldest.Value;
                // A done count that fell, e.g. after a restarted download without Reset, reads as
                // 0 rather than negative. Example: 3,000,000 bytes over 2,500 ms gives 1,200,000
                // B/s.
                return dbytes <= 0 ? 0 : dbytes * 1000 / dt;
            }
        }
    }
}
