using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace CyveVo.Launcher
{
    // The launcher's progress file: a small JSON object that the launcher rewrites while it runs, so
    // another process can poll it for progress. Until <Enable> is called every write is a no-op.
    //
    // Field names and the exit-code -> error mapping are a contract for the readers; do not rename or
    // reorder them without moving them all together.
    internal sealed class ProgressFile : IDisposable
    {
        // state values
        internal const string Starting = "starting";
        internal const string Checking = "checking";
        internal const string Preparing = "preparing";
        internal const string Downloading = "downloading";
        internal const string Verifying = "verifying";
        internal const string Finishing = "finishing";
        internal const string Done = "done";
        internal const string Failed = "failed";
        internal const string Cancelled = "cancelled";

        private readonly string _path;            // null = file disabled
        private readonly int _pid;
        private readonly object _gate = new object();
        private bool _enabled;
        private bool _final;                      // a terminal write has been committed; the file is frozen
        private string _stamp = "";
        private string _state = Starting;
        private bool _seqLoaded;
        private long _seq;
        private long _phaseDone;
        private long _phaseTotal;                 // 0 = indeterminate
        private long _downloadDone;
        private long _downloadTotal = -1;         // -1 = unknown
        private long _speed;
        private long _eta = -1;                   // -1 = unknown
        private string _error = "";
        private int _exitCode = -1;               // -1 = in progress
        private DateTime _lastWrite = DateTime.MinValue;
        private Timer _heartbeat;

        internal ProgressFile(string path, bool enabled, string stamp = null)
        {
            _path = path;
            _pid = Process.GetCurrentProcess().Id;
            _stamp = stamp ?? "";
            if (path != null && enabled) Enable();
        }

        internal bool Active { get { return _path != null && _enabled; } }

        // Switch the file on, start the heartbeat and write the first snapshot.
        internal void Enable()
        {
            if (_path == null) return;
            lock (_gate)
            {
                if (_enabled) return;
                _enabled = true;
                _heartbeat = new Timer(delegate { Beat(); }, null, 500, 500);
                // First write is synchronous so a reader polling right away sees data, not absence.
                WriteLocked(3);
            }
        }

        private void Beat()
        {
            lock (_gate)
            {
                if (!_enabled || _final) return;
                if ((DateTime.UtcNow - _lastWrite).TotalMilliseconds >= 2000) WriteLocked(3);
            }
        }

        internal void SetStamp(string stamp)
        {
            lock (_gate) { _stamp = stamp ?? ""; }
        }

        internal void SetState(string state)
        {
            lock (_gate)
            {
                // Once frozen by Final, no later state change can overwrite the terminal snapshot.
                // Repeating the current state is ignored so phase numbers are not zeroed
                // mid-phase.
                if (_final || _state == state) return;
                _state = state;
                // A new state starts its own phase at 0 of indeterminate and clears any interim
                // error, so a retry after Interim reads as in progress again.
                _phaseDone = 0;
                _phaseTotal = 0;
                _error = "";
                _exitCode = -1;
                WriteLocked(3);
            }
        }

        // Phase progress is throttled: one write per byte count would be far too many.
        internal void SetPhase(long done, long total)
        {
            lock (_gate)
            {
                _phaseDone = done;
                _phaseTotal = total;
                Throttled();
            }
        }

        internal void SetDownload(long done, long total, long speed, long eta)
        {
            lock (_gate)
            {
                _downloadDone = done;
                _downloadTotal = total;
                _speed = speed;
                _eta = eta;
                // The download IS the phase while it runs, so one caller drives both numbers.
                if (_state == Downloading) { _phaseDone = done; _phaseTotal = total; }
                Throttled();
            }
        }

        // A total that becomes known after the first snapshot supersedes "unknown".
        internal void SetDownloadTotal(long total)
        {
            lock (_gate) { _downloadTotal = total; Throttled(); }
        }

        internal void Final(int exitCode)
        {
            lock (_gate)
            {
                if (_final) return;
                _final = true;
                _exitCode = exitCode;
                // Exit code 7 is reported as cancelled, 0 as done, and every other code as failed.
                _state = exitCode == 7 ? Cancelled
                       : exitCode == 0 ? Done : Failed;
                _error = ExitCodes.Code(exitCode);
                // A finished process downloads nothing, so speed reads 0 and time left reads
                // unknown in the terminal snapshot.
                _speed = 0;
                _eta = -1;
                // Terminal writes get 20 attempts instead of 3, since this is the last snapshot a
                // reader will ever see.
                if (_enabled) WriteLocked(20);
            }
        }

        // Records an error code and writes it once without freezing the file, so a later <Final>
        // can still replace it.
        internal void Interim(int exitCode)
        {
            lock (_gate)
            {
                if (_final) return;
                _state = exitCode == 7 ? Cancelled : Failed;
                _error = ExitCodes.Code(exitCode);
                _exitCode = exitCode;
                _speed = 0;
                _eta = -1;
                // Unlike Final, _final stays false, so SetState, throttled setters and the
                // heartbeat may all overwrite this snapshot later.
                if (_enabled) WriteLocked(20);
            }
        }

        private void Throttled()
        {
            // Caller holds _gate. At most one write per 250 ms, so updates in between are only
            // kept in fields and go out with the next write or heartbeat.
            if ((DateTime.UtcNow - _lastWrite).TotalMilliseconds >= 250) WriteLocked(3);
        }

        private void WriteLocked(int tries)
        {
            if (!_enabled || _path == null) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                if (!_seqLoaded)
                {
                    // Set before reading, so a failed read is not retried; the sequence then
                    // simply continues from memory.
                    _seqLoaded = true;
                    // Continue from whatever is already on disk instead of restarting at 1.
                    _seq = Math.Max(_seq, ReadSeq(_path));
                }
                _seq += 1;
                byte[] bytes = Render(_pid, _seq, _stamp, _state, _phaseDone, _phaseTotal,
                                      _downloadDone, _downloadTotal, _speed, _eta, _error, _exitCode,
                                      DateTime.UtcNow);
                // Stamped before the write, so a failing write still counts for the throttle and
                // heartbeat and does not trigger a retry on every call.
                _lastWrite = DateTime.UtcNow;
                AtomicFile.Write(_path, bytes, tries);
            }
            catch (Exception)
            {
                // The file is advisory. A full disk or a racing reader must not fail an update.
            }
        }

        // The highest seq already on disk, so a new launcher process continues the sequence instead
        // of restarting it at 1 (a reader would then see a DECREASING seq and treat the file as stale).
        private static long ReadSeq(string path)
        {
            try
            {
                if (!File.Exists(path)) return 0;
                // A file this large cannot be one of our snapshots, so it is not parsed and the
                // sequence starts over.
                if (new FileInfo(path).Length > 4096) return 0;
                string text = File.ReadAllText(path, Encoding.ASCII);
                var d = MiniJson.Parse(text) as Dictionary<string, object>;
                // Only a format-1 file is trusted for its seq; anything else counts as no file.
                if (d == null || Json.Int(d, "format") != 1) return 0;
                long q = Json.Int(d, "seq");
                return q > 0 ? q : 0;
            }
            catch (Exception) { return 0; }
        }

        internal static byte[] Render(int pid, long seq, string stamp, string state,
            long phaseDone, long phaseTotal, long downloadDone, long downloadTotal,
            long speed, long eta, string error, int exitCode, DateTime utc)
        {
            var inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder(400);
            sb.Append("{\"format\":1");
            sb.Append(",\"pid\":").Append(pid.ToString(inv));
            sb.Append(",\"seq\":").Append(seq.ToString(inv));
            sb.Append(",\"stamp\":").Append(Json.Str(stamp));
            sb.Append(",\"state\":").Append(Json.Str(state));
            // Negative counts are clamped to 0, but the two "unknown" fields keep -1 as their
            // marker.
            sb.Append(",\"phaseDone\":").Append(Math.Max(0, phaseDone).ToString(inv));
            sb.Append(",\"phaseTotal\":").Append(Math.Max(0, phaseTotal).ToString(inv));
            sb.Append(",\"downloadDone\":").Append(Math.Max(0, downloadDone).ToString(inv));
            sb.Append(",\"downloadTotal\":").Append(downloadTotal < 0 ? "-1" : downloadTotal.ToString(inv));
            sb.Append(",\"speedBps\":").Append(Math.Max(0, speed).ToString(inv));
            // Caps etaSeconds at int.MaxValue so a reader parsing it as a 32-bit integer does not
            // overflow.
            sb.Append(",\"etaSeconds\":").Append(eta < 0 ? "-1" : Math.Min(eta, int.MaxValue).ToString(inv));
            sb.Append(",\"error\":").Append(Json.Str(error));
            sb.Append(",\"exitCode\":").Append(exitCode.ToString(inv));
            // Invariant culture and ASCII output keep digits and the timestamp parseable whatever
            // the machine's locale is.
            sb.Append(",\"updatedUtc\":").Append(Json.Str(utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", inv)));
            sb.Append("}\n");
            return Encoding.ASCII.GetBytes(sb.ToString());
        }

        // Keep the current file; delete any other progress-*.json in the update folder that has not
        // been written for 24h. None of it is fatal.
        internal static void DeleteOld(string root, string keep)
        {
            try
            {
                string dir = Path.Combine(root, "update");
                if (!Directory.Exists(dir)) return;
                foreach (FileInfo fi in new DirectoryInfo(dir).EnumerateFiles())
                {
                    if (!Paths.NameStarts(fi.Name, "progress-")) continue;
                    // Compared case-insensitively, since Windows paths differ in case only by
                    // spelling.
                    if (keep != null && string.Equals(fi.FullName, keep, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Files less than a day old are kept, as another launcher process may still be
                    // writing them.
                    if ((DateTime.UtcNow - fi.LastWriteTimeUtc).TotalHours < 24) continue;
                    try { fi.Delete(); }
                    catch (Exception ex) { Log.Warn("old progress file not deleted: " + ex.GetType().Name); }
                }
            }
            catch (Exception ex) { Log.Warn("progress cleanup failed: " + ex.GetType().Name + ": " + ex.Message); }
        }

        public void Dispose()
        {
            lock (_gate)
            {
                // Only stops the heartbeat; the file stays on disk, and direct setter calls still
                // write while enabled.
                if (_heartbeat != null) { _heartbeat.Dispose(); _heartbeat = null; }
            }
        }
    }
}
