using System;
using System.Threading;

namespace CyveVo.Launcher
{
    // The update bar and Texts: the counters feed the progress file always and the window when one is shown.
    internal sealed class Reporter : IDisposable
    {
        // The speed sampler behind the speed line and the ETA.
        private readonly SpeedMeter _meter = new SpeedMeter();
        /// <summary>
        /// Written on every change, with or without a window; the updater role passes a null window
        /// and still reports through it.
        /// </summary>
        private readonly ProgressFile _pf;
        private readonly LauncherWindow _w;
        private readonly bool _setupWords;
        /// <summary>
        /// Guards every field below; the timer thread, the worker and the window all read them.
        /// </summary>
        private readonly object _gate = new object();
        private string _state = "starting";
        private string _override;
        /// <summary>
        /// -1 means the download total is not known yet, which gives the non-determinate bar.
        /// </summary>
        private long _dlDone, _dlTotal = -1;
        /// <summary>
        /// An ETA of -1 means no throughput yet; a zero phase total means no phase bar.
        /// </summary>
        private long _speed, _eta = -1, _phaseDone, _phaseTotal;
        private bool _waiting;
        private Timer _tick;
        private DateTime _lastUi = DateTime.MinValue;

        internal Reporter(ProgressFile pf, LauncherWindow w, bool setupWords)
        {
            _pf = pf; _w = w; _setupWords = setupWords;
            // Every 500 ms from a pool thread, so the speed decays and the window refreshes even
            // while no bytes arrive.
            _tick = new Timer(Tick, null, 500, 500);
        }

        internal ProgressFile Progress { get { return _pf; } }
        internal void SetStamp(string s) { _pf.SetStamp(s); }

        /// <summary>
        /// A new state clears the status override and the phase counters, so a text from the
        /// previous step never hangs on.
        /// </summary>
        internal void State(string s)
        {
            lock (_gate)
            {
                _state = s;
                _override = null;
                _phaseDone = 0; _phaseTotal = 0;
                // The waiting flag belongs only to the downloading state; any other state drops
                // it.
                if (s != "downloading") _waiting = false;
            }
            _pf.SetState(s);
            Ui(true);
        }

        internal void Status(string text)
        {
            // Takes the place of the state words and shows the non-determinate bar until the next
            // State call.
            lock (_gate) { _override = text; }
            Ui(true);
        }

        internal void Phase(long done, long total)
        {
            lock (_gate) { _phaseDone = done; _phaseTotal = total; }
            _pf.SetPhase(done, total);
            // Not forced: the 100 ms throttle in Ui limits redraws on fast phase updates.
            Ui(false);
        }

        internal void SetDownloadTotal(long total)
        {
            lock (_gate) { _dlTotal = total; }
            _pf.SetDownloadTotal(total);
        }

        // Begins a download of a known total. The speed and the run reset here; the ETA waits for the real throughput.
        internal void DownloadBegin(long total)
        {
            // The ETA stays -1 until a sample gives a speed above zero.
            lock (_gate) { _dlTotal = total; _dlDone = 0; _speed = 0; _eta = -1; }
            _meter.Reset();
            // A first sample at 0 bytes gives the meter its starting point for this download.
            _meter.Sample(0);
            _pf.SetDownload(0, total, 0, -1);
            Ui(true);
        }

        internal void Download(long done, long total)
        {
            // Sampled and written under the gate, so the timer and the other workers cannot come
            // between; a count below the last one arrives late and is dropped.
            lock (_gate)
            {
                if (done < _dlDone) return;
                long bps = _meter.Sample(done);
                // Rounds up: 1000 bytes left at 300 B/s gives (1000 + 299) / 300 = 4 s, not 3.
                long eta = bps > 0 ? (total - done + bps - 1) / bps : -1;
                _dlDone = done; _dlTotal = total; _speed = bps; _eta = eta;
                _pf.SetDownload(done, total, bps, eta);
            }
            Ui(false);
        }

        internal void Waiting(bool on)
        {
            bool changed;
            // Redraws only when the flag flips while downloading; in other states it is stored
            // without a redraw.
            lock (_gate) { changed = _waiting != on && _state == "downloading"; _waiting = on; }
            if (changed) Ui(true);
        }

        // Keeps the speed window moving while no bytes arrive.
        private void Tick(object unused)
        {
            long done, total;
            lock (_gate)
            {
                // done = -1 marks "not downloading" so the sample below is skipped.
                if (_state != "downloading") { done = -1; total = 0; }
                else { done = _dlDone; total = _dlTotal; }
                // A sample at an unchanged byte count lowers the measured speed while the
                // connection stalls. It is taken and written under the gate, so a worker's newer
                // count cannot land in between.
                if (done >= 0 && total > 0)
                {
                    long bps = _meter.Sample(done);
                    long eta = bps > 0 ? (total - done + bps - 1) / bps : -1;
                    bool changed = bps != _speed || eta != _eta;
                    _speed = bps; _eta = eta;
                    // The progress file is written only when speed or ETA moved, which keeps the
                    // writes down on a steady download.
                    if (changed) _pf.SetDownload(done, total, bps, eta);
                }
            }
            Ui(false);
        }

        // The window side: phase -> Texts words; downloading -> words, the line and a bar (the non-determinate one
        // while the total is not yet known); verifying -> the phase bar, finishing -> a full bar.
        private void Ui(bool force)
        {
            // The updater runs without a window; everything else here is window only.
            if (_w == null) return;
            string status;
            string detail = "";
            double bar;
            lock (_gate)
            {
                DateTime now = DateTime.UtcNow;
                // Unforced updates closer than 100 ms to the last one are dropped; forced ones
                // always draw and reset the clock.
                if (!force && (now - _lastUi).TotalMilliseconds < 100) return;
                _lastUi = now;
                // -1 here selects the non-determinate bar when no phase total is known.
                double phaseBar = _phaseTotal > 0 ? _phaseDone / (double)_phaseTotal : -1;
                if (_override != null)
                {
                    status = _override;
                    bar = -1;
                }
                else
                {
                    switch (_state)
                    {
                        case "starting":
                        case "checking":
                            status = _setupWords ? "Getting ready..." : "Checking for updates...";
                            bar = -1; break;
                        case "preparing":
                            status = "Getting the update ready..."; bar = phaseBar; break;
                        case "downloading":
                            // The determinate fraction only once the total is known; until then the non-determinate bar.
                            bar = _dlTotal > 0 ? _dlDone / (double)_dlTotal : -1;
                            if (_waiting) status = "Waiting for the internet connection...";
                            else
                            {
                                // Math.Max keeps the -1 "unknown" total out of the words.
                                status = Texts.Downloading(_dlDone, Math.Max(0, _dlTotal));
                                detail = Texts.SpeedLine(_speed, _eta) ?? "";
                            }
                            break;
                        case "verifying":
                            status = "Checking the game files..."; bar = phaseBar; break;
                        case "finishing":
                            status = "Checking the game files..."; bar = 1; break;
                        default:
                            // An unknown state leaves the window as it is.
                            return;
                    }
                }
            }
            // Outside the lock, so a window call that blocks cannot hold up the worker or the
            // timer.
            _w.SetStatus(status);
            _w.SetDetail(detail);
            _w.SetBar(bar);
        }

        public void Dispose()
        {
            // Stops the timer so no Tick runs on a disposed reporter.
            if (_tick != null) { _tick.Dispose(); _tick = null; }
        }
    }
}
