/*
 * Each role method builds a Reporter over the shared Progress file, takes the per-root RootMutex
 * before it changes the install, and turns every outcome into an integer exit code, which End logs
 * and writes as the final progress. A Ctx from NewCtx carries the options, key, HTTP client and
 * cancel token into Fetch and Engine. Its CDN is set again by ResolveCdn once the world config is
 * in, and LoadState supplies the state that Engine.Run updates. The windowed roles loop on "Try
 * again" through ShowFailure, whose -1 means another round. Codes used here: 0 done, 1 internal, 3
 * unreachable, 4 no stamp, 5 incomplete folder, 7 cancelled, 8 busy, 9 stale, 10 game running, 12
 * game still closing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace CyveVo.Launcher
{
    // The roles: updater (windowless), launcher (the user's double click), setup, repair and uninstall.
    internal sealed class RoleRun
    {
        /// <summary>
        /// O, Key, Http and Progress must hold values before any role runs, since every role reads
        /// them and Root is read from O on each use.
        /// </summary>
        internal Options O;
        internal KeyPair Key;
        internal Http Http;
        internal ProgressFile Progress;
        private string Root { get { return O.Root; } }

        /// <summary>
        /// A new context is built for each attempt. Its Cdn starts as the --cdn value or the
        /// built-in default, and callers replace it with ResolveCdn's answer once the world config
        /// has been fetched.
        /// </summary>
        private Ctx NewCtx(Reporter rep, CancellationToken ct)
        {
            Ctx c = new Ctx();
            c.Opt = O; c.Root = Root; c.Rep = rep; c.Http = Http; c.Key = Key;
            c.Cancel = ct; c.FakeFree = O.FakeFree;
            c.Api = O.Api ?? Paths.DefaultApi;
            c.Cdn = O.Cdn ?? "https://cdn.cyvevo.example";
            return c;
        }

        // --cdn is a development override and wins above all. After that the world config's client_win_base
        // replaces the default CDN when it is an allowed base.
        private string ResolveCdn(WorldConfig wc)
        {
            // A non-null O.Cdn returns before the world config is even looked at, so it beats both
            // client_win_base and the default.
            if (O.Cdn != null) return O.Cdn;
            if (wc != null && !string.IsNullOrEmpty(wc.ClientWinBase))
            {
                // Paths.AllowedBase gives null for a base it rejects. The rejected value is only
                // logged as a warning, and control falls through to the default.
                string b = Paths.AllowedBase(wc.ClientWinBase);
                if (b != null) { Log.Info("CDN base from world_config client_win_base"); return b; }
                Log.Warn("world_config client_win_base ignored: not an allowed base");
            }
            // The default is reached when there is no world config, when client_win_base is empty,
            // or when it was rejected.
            return "https://cdn.cyvevo.example";
        }

        // Loads state.json; when it had to be rebuilt, the rebuilt state.json is saved right away.
        private StateData LoadState(Ctx c, string fleet)
        {
            // The fleet stamp passed in may be null when the caller has no valid stamp.
            bool repaired;
            StateData s = StateStore.Load(Root, Key, fleet, out repaired);
            // The rebuilt state is saved only when the root folder already exists, so loading
            // never creates the folder. A failed write is only logged, and the rebuilt state is
            // still returned.
            if (repaired && Directory.Exists(Root)) try { Engine.SaveState(Root, s); }
                catch (Exception e) { Log.Warn("state.json not written after the rebuild: " + e.GetType().Name); }
            return s;
        }

        private int ShowFailure(LauncherWindow w, int code, LauncherFail f, bool retry)
        {
            // Texts.Sentence can give null, and then the generic sentence is used. The
            // missing-disk count and the drive come only from a LauncherFail, so a null f passes 0
            // and null.
            string sentence = Texts.Sentence(code, f == null ? 0 : f.DiskMissing, f == null ? null : f.Drive)
                              ?? "Something went wrong. Please try again. If it keeps happening, contact support at cyvevo.example.";
            // The code is written to the progress file as an interim result before the window
            // question blocks, so the file shows the failure while the user decides.
            Progress.Interim(code);
            LauncherWindow.Choice c = w.Ask(sentence, null, retry ? "Try again" : null, "Close");
            // Callers with retry false have no primary button to offer; they still map a negative
            // result back to 8.
            return c == LauncherWindow.Choice.Primary ? -1 : code; // -1: go round again
        }

        private int End(int code)
        {
            // Every path through End writes the code to the progress file first and then logs it.
            Progress.Final(code);
            Log.Info("exit " + code);
            return code;
        }

        // ---------------------------------------------------------------- updater

        internal int Updater()
        {
            // The updater has no window (null), so the Reporter only feeds the progress file. Its
            // stamp is the --update value.
            using (Reporter rep = new Reporter(Progress, null, false))
            {
                rep.SetStamp(O.Update);
                ProgressFile.DeleteOld(Root, O.Progress);
                Ctx c = NewCtx(rep, CancellationToken.None);
                int code;
                try
                {
                    using (RootMutex mx = new RootMutex(Root))
                    {
                        // A zero-wait try: if another launcher holds the root, the updater stops
                        // at once with 8 and does not queue.
                        if (!mx.TryAcquire(0)) throw new LauncherFail(8, "another launcher holds the root");
                        rep.State("checking");
                        WorldConfig wc = Fetch.WorldConfig(Http, c.Api, c.Cancel);
                        if (!wc.Reachable) throw new LauncherFail(3, "world_config unreachable");
                        // The requested stamp must equal the fleet stamp from the world config. On
                        // a mismatch it ends as 9 without loading state or downloading.
                        if (wc.Fleet != O.Update)
                        {
                            Log.Warn("--update " + O.Update + " but the fleet stamp is " + Log.Ascii(wc.Fleet));
                            throw new LauncherFail(9, "stale");
                        }
                        c.Cdn = ResolveCdn(wc);
                        StateData state = LoadState(c, wc.Fleet);
                        Engine.Run(c, O.Update, state);
                        // This explicit release happens only on success. On an exception the using
                        // block's Dispose still runs.
                        mx.Release();
                    }
                    code = 0;
                }
                catch (LauncherFail f) { code = f.Code; }
                catch (OperationCanceledException) { code = 7; }
                catch (Exception e)
                {
                    // Only the exception's type and message are logged, and the exit code is 1.
                    Log.Error("internal " + e.GetType().Name + ": " + e.Message);
                    code = 1;
                }
                // Every outcome of the try, including cancellation (7), reaches End.
                return End(code);
            }
        }

        // ---------------------------------------------------------------- launcher

        // One attempt, re-entered after a "try again".
        private int LauncherAttempt(LauncherWindow w, Reporter rep, RootMutex mx)
        {
            // The attempt is cancelable while it checks and downloads. StartGame turns this off
            // before it launches anything.
            w.SetCancelable(true);
            rep.State("checking");
            Ctx c = NewCtx(rep, w.CancelToken);
            WorldConfig wc = Fetch.WorldConfig(Http, c.Api, c.Cancel);
            // State is loaded with the fleet stamp only when the world config was reached and its
            // stamp passes Paths.IsStamp; otherwise null is passed.
            StateData state = LoadState(c, wc.Reachable && Paths.IsStamp(wc.Fleet) ? wc.Fleet : null);
            EngineResult e;
            // Without a usable world config, the installed build is started as it is, and fleet is
            // passed to StartGame as null.
            if (!wc.Reachable || !Paths.IsStamp(wc.Fleet))
            {
                // An empty Current means nothing is installed. A null from LocalManifest.Load is
                // treated the same way, and such an attempt fails with 3 or 4.
                LocalManifest cur = state.Current != ""
                    ? LocalManifest.Load(Paths.AppDir(Root, state.Current), Key, state.Current) : null;
                if (!wc.Reachable)
                {
                    if (cur != null) { Log.Warn("world_config unreachable: starting the current build"); return StartGame(w, rep, mx, cur.Dir, cur.Doc, null); }
                    throw new LauncherFail(3, "world_config unreachable and nothing installed");
                }
                Log.Warn("fleet_build_stamp is empty or breaks the stamp rule: " + Log.Ascii(wc.Fleet));
                if (cur != null) return StartGame(w, rep, mx, cur.Dir, cur.Doc, null);
                throw new LauncherFail(4, "no fleet stamp and nothing installed");
            }
            c.Cdn = ResolveCdn(wc);
            // The self-update hook is set only for a launcher that was not itself started by a
            // self-update. The restart arguments are captured now, before the engine runs.
            if (!O.SelfUpdated)
            {
                List<string> restart = O.RestartArgs();
                c.SelfUpdate = b => Shell.TrySelfUpdate(c, b, mx, restart);
            }
            // Engine.Run yields the app folder and the manifest of the build to start.
            e = Engine.Run(c, wc.Fleet, state);
            return StartGame(w, rep, mx, e.AppDir, e.Doc, wc.Fleet);
        }

        // Opens the build the manifest in hand points at.
        private int StartGame(LauncherWindow w, Reporter rep, RootMutex mx, string appDir, ManifestDoc doc, string fleet)
        {
            // Cancel is switched off first, so the game launch cannot be cut short by the window.
            w.SetCancelable(false);
            rep.Status("Starting the game...");
            string exe = Path.Combine(appDir, doc.exe);
            // Both the .complete marker and the exe named by the manifest must exist; otherwise it
            // ends with 5.
            if (!File.Exists(Path.Combine(appDir, ".complete")) || !File.Exists(exe)) throw new LauncherFail(5, "the app folder is not complete");
            // With --no-start this returns 0 while the mutex is still held; the caller's using
            // block releases it.
            if (O.NoStart)
            {
                Log.Info("--no-start: not starting " + doc.exe + " in " + Path.GetFileName(appDir));
                return 0;
            }
            List<string> argv = new List<string>();
            if (O.PassThrough != null) argv.AddRange(O.PassThrough);
            Process p;
            try
            {
                // No shell is used. The working folder is the app folder, and the pass-through
                // arguments are joined into one string by Paths.JoinArgs.
                p = Process.Start(new ProcessStartInfo(exe, Paths.JoinArgs(argv)) { UseShellExecute = false, WorkingDirectory = appDir });
            }
            catch (Exception ex)
            {
                Log.Error("the game did not start: " + ex.GetType().Name + ": " + ex.Message);
                // A failed start is logged with its details and surfaces as code 1.
                throw new LauncherFail(1, "start");
            }
            using (p)
            {
            // The game's pid is allowed to take the foreground. The root mutex is released right
            // after the start, so other launchers can work while the game runs.
            Native.AllowForeground(p.Id);
            mx.Release();
            Log.Info("started " + doc.exe + " (pid " + p.Id + ") from " + Path.GetFileName(appDir));
            Stopwatch sw = Stopwatch.StartNew();
            // The process is polled every 200 ms for up to 15 s. The poll stops early when the
            // game exits, when its main window appears (which is brought to the front), or when
            // any call throws.
            while (sw.ElapsedMilliseconds < 15000)
            {
                try
                {
                    p.Refresh();
                    if (p.HasExited) break;
                    if (p.MainWindowHandle != IntPtr.Zero) { Native.Front(p.MainWindowHandle); break; }
                }
                catch (Exception) { break; }
                Thread.Sleep(200);
            }
            // The launcher window is closed as soon as polling ends, whether or not the game's
            // window was found.
            w.CloseFromWorker();
            // Cleanup runs only when the game is still running after 15 s; a game that exited earlier leaves the
            // folders unchanged.
            long remaining = 15000 - sw.ElapsedMilliseconds;
            bool exited;
            // The wait covers the rest of the 15 s. For example, a window seen at 3.2 s leaves
            // 11.8 s of waiting. If the time has already run out, HasExited is checked instead,
            // and an exception counts as exited.
            try { exited = remaining > 0 ? p.WaitForExit((int)remaining) : p.HasExited; }
            catch (Exception) { exited = true; }
            if (exited) { Log.Warn("the game exited within 15 s; lastGood and the folders are unchanged"); return 0; }
            // The mutex is retaken without waiting. If another launcher took the root in the
            // meantime, cleanup is skipped and the result is still 0.
            if (!mx.TryAcquire(0)) { Log.Info("cleanup skipped: another launcher holds the root"); return 0; }
            try
            {
                // State is read fresh from disk rather than reused from the attempt. Cleanup runs
                // only when something is recorded as current.
                StateData fresh = StateStore.TryRead(Root);
                if (fresh != null && fresh.Current != "") Engine.Cleanup(Root, fresh, fleet, O.Progress);
            }
            finally { mx.Release(); }
            }
            return 0;
        }

        // Brings a running game of this folder to the front.
        private bool FrontRunningGame()
        {
            // The game name comes from state on disk, which may be null here. Disposing the scan
            // releases the processes it found.
            using (GameScan scan = Games.Scan(Root, Engine.GameName(Root, StateStore.TryRead(Root))))
            {
                if (!scan.Running) return false;
                Log.Info("the game is already running: bringing it to the front");
                // The first game process that has a main window is fronted. True is returned even
                // when none has one.
                foreach (Process g in scan.Games)
                    try
                    {
                        g.Refresh();
                        if (g.MainWindowHandle != IntPtr.Zero) { Native.Front(g.MainWindowHandle); break; }
                    }
                    catch (Exception) { }
                return true;
            }
        }

        internal int Launcher(LauncherWindow w)
        {
            using (Reporter rep = new Reporter(Progress, w, false))
            {
                ProgressFile.DeleteOld(Root, O.Progress);
                // On a relaunch, the old game process named by --pid gets up to 120 s to exit. If
                // it is still running, the role ends with 12 after one message.
                if (O.Relaunch)
                {
                    rep.Status("Restarting...");
                    // OpenGame gives null when there is no matching process, and then the wait is
                    // skipped.
                    using (Process r = Games.OpenGame(Root, O.Pid, Engine.GameName(Root, StateStore.TryRead(Root))))
                    {
                        if (r != null)
                        {
                            Log.Info("relaunch: waiting up to 120 s for the game (pid " + O.Pid + ") to exit");
                            if (!ProcessExit.Within(r, 120000))
                            {
                                Log.Warn("relaunch: the game is still running after 120 s");
                                Progress.Interim(12);
                                w.Ask("The game is still closing. Start CyveVo again in a moment.", null, null, "Close");
                                return End(12);
                            }
                        }
                    }
                }
                // A game that is already running is brought forward, and the role ends with 0
                // without any update.
                if (FrontRunningGame()) return End(0);
                using (RootMutex mx = new RootMutex(Root))
                {
                    // After a failed try, the wait lasts up to 30 min and can be cancelled. A
                    // timeout shows the busy sentence without a retry, and a cancel ends with 8,
                    // not 7.
                    if (!mx.TryAcquire(0)) // another launcher is at work: the window says so and waits on it
                    {
                        rep.Status("Finishing an update that is already running...");
                        w.SetCancelable(true);
                        try
                        {
                            if (!mx.Acquire(TimeSpan.FromMinutes(30), w.CancelToken)) // 30 min: past it, the busy sentence
                            {
                                int c = ShowFailure(w, 8, null, false);
                                return End(c < 0 ? 8 : c);
                            }
                        }
                        catch (OperationCanceledException) { return End(8); }
                    }
                    // Checked again after the wait, because the launcher that held the root may
                    // have started the game meanwhile.
                    if (FrontRunningGame()) return End(0);
                    while (true)
                    {
                        int code;
                        LauncherFail lf = null;
                        // Each pass is one full attempt. Everything but SelfUpdatedRestart is
                        // turned into a code here.
                        try { code = LauncherAttempt(w, rep, mx); }
                        catch (LauncherFail f) { lf = f; code = f.Code; }
                        catch (SelfUpdatedRestart)
                        {
                            // The self-updated launcher owns the exit log.
                            Log.Info("exit 0 (the self-updated launcher carries on)");
                            return 0;
                        }
                        catch (OperationCanceledException) { code = 7; }
                        catch (Exception e)
                        {
                            Log.Error("internal " + e.GetType().Name + ": " + e.Message);
                            code = 1;
                        }
                        // Success and cancellation end at once, without a question.
                        if (code == 0 || code == 7) return End(code);
                        // A failure that arrives after the user cancelled the window is reported
                        // as 7.
                        if (w.Cancelled) return End(7);
                        // A negative value means "Try again"; any other value ends the role with
                        // that code.
                        int again = ShowFailure(w, code, lf, true);
                        if (again >= 0) return End(again);
                        // An attempt can end with the mutex released, as StartGame does once the
                        // game is started. It is retaken before another round. If it cannot be
                        // retaken, that is busy (8); if the game is now running, the loop is left.
                        if (!mx.Held)
                        {
                            if (!mx.TryAcquire(0))
                            {
                                int busy = ShowFailure(w, 8, null, false);
                                return End(busy < 0 ? 8 : busy);
                            }
                            if (FrontRunningGame()) break;
                        }
                    }
                    // This line is reached only through the break above.
                    return End(0);
                }
            }
        }

        // ---------------------------------------------------------------- setup

        // The setup role: without state.json the install question comes first, with its size when the manifest
        // can be fetched; with state.json present there is no question.
        internal int Setup(LauncherWindow w)
        {
            // Passing true makes the checking states read "Getting ready..." in the window.
            using (Reporter rep = new Reporter(Progress, w, true))
            {
                // Whether state.json exists decides whether the install question is asked at all.
                bool present = File.Exists(Path.Combine(Root, "state.json"));
                long total = -1;
                if (!present)
                {
                    // The loop leaves only when the world config and the fetch of the manifest for
                    // its size succeed. Each failure asks "Try again" or "Close", and Close
                    // returns the code.
                    while (true)
                    {
                        LauncherFail lf = null;
                        int code;
                        try
                        {
                            w.SetCancelable(true);
                            rep.State("checking");
                            Ctx c = NewCtx(rep, w.CancelToken);
                            WorldConfig wc = Fetch.WorldConfig(Http, c.Api, c.Cancel);
                            if (!wc.Reachable) throw new LauncherFail(3, "world_config unreachable");
                            if (!Paths.IsStamp(wc.Fleet)) throw new LauncherFail(4, "no fleet stamp");
                            c.Cdn = ResolveCdn(wc);
                            byte[] j, s;
                            ManifestDoc m = Engine.FetchManifest(c, wc.Fleet, out j, out s);
                            // A null manifest leaves total at -1, so the question is asked without
                            // a size.
                            if (m != null) total = m.totalBytes;
                            break;
                        }
                        catch (LauncherFail f) { lf = f; code = f.Code; }
                        catch (OperationCanceledException) { return 7; }
                        catch (Exception e)
                        {
                            Log.Error("internal " + e.GetType().Name + ": " + e.Message);
                            code = 1;
                        }
                        if (w.Cancelled) return 7;
                        string headline = Texts.Sentence(code, lf == null ? 0 : lf.DiskMissing, lf == null ? null : lf.Drive)
                                          ?? "Something went wrong. Please try again. If it keeps happening, contact support at cyvevo.example.";
                        LauncherWindow.Choice ch = w.Ask(headline, null, "Try again", "Close");
                        if (ch != LauncherWindow.Choice.Primary) return code; // "Try again" goes round the whole block
                    }
                    // The size line appears only when a manifest gave a total.
                    string detail = total >= 0 ? Texts.InstallDetail(total) : "";
                    LauncherWindow.Choice ok = w.Ask("Install CyveVo on this PC?", detail, "Install", "Cancel");
                    if (ok != LauncherWindow.Choice.Primary)
                    {
                        Log.Info("setup: Install was not chosen");
                        return 7;
                    }
                }
                try
                {
                    rep.Status("Getting ready...");
                    w.SetCancelable(false);
                    // The root folder is created before the log is attached to it and before state
                    // is written there.
                    Directory.CreateDirectory(Root);
                    Log.TryAttach(Root);
                    Log.Info("setup: Install chosen (" + (present ? "state.json present, no question" : "fresh") + ")");
                    // An existing state keeps its InstalledUtc; a new one is stamped now. The new
                    // state is saved only on a fresh install.
                    StateData state = StateStore.TryRead(Root) ?? new StateData { InstalledUtc = StateStore.NowUtc() };
                    if (!present) StateStore.Save(Root, state);
                    using (RootMutex mx = new RootMutex(Root))
                    {
                        // Same 30-minute bounded wait as the launcher. A cancel during it surfaces
                        // as OperationCanceledException and ends with 8.
                        if (!mx.TryAcquire(0))
                        {
                            rep.Status("Finishing an update that is already running...");
                            w.SetCancelable(true);
                            // The bounded wait: at 30 min the busy sentence.
                            if (!mx.Acquire(TimeSpan.FromMinutes(30), w.CancelToken)) throw new LauncherFail(8, "busy");
                            w.SetCancelable(false);
                        }
                        // The launcher is copied into the root while the mutex is held. After that
                        // the shell entries are written with the size, clamped to 0 when unknown.
                        Shell.SelfCopy(Root);
                        if (total < 0 && state.Current != "")
                        {
                            // The question (and its size) was skipped: take the size from the current build's manifest.
                            LocalManifest cur = LocalManifest.Load(Paths.AppDir(Root, state.Current), Key, state.Current);
                            if (cur != null) total = cur.Doc.totalBytes;
                        }
                        Shell.WriteShellEntries(O, Root, Math.Max(0, total), state.InstalledUtc);
                        mx.Release();
                    }
                    // The installed copy is started and its handle disposed at once, without
                    // waiting on it. This path returns 0 without End.
                    using (Shell.StartSelf(Path.Combine(Root, "CyveVo.exe"), O.SetupChildArgs(), Root)) { }
                    Log.Info("setup: started the installed launcher with --after-setup; exit 0");
                    return 0;
                }
                catch (OperationCanceledException)
                {
                    // The catch paths first enable the progress file, then write the code.
                    Progress.Enable();
                    return End(8);
                }
                catch (LauncherFail f)
                {
                    Progress.Enable();
                    Progress.Interim(f.Code);
                    w.Ask(Texts.Sentence(f.Code, f.DiskMissing, f.Drive) ?? "Something went wrong. Please try again. If it keeps happening, contact support at cyvevo.example.", null, null, "Close");
                    return End(f.Code);
                }
                catch (Exception e)
                {
                    Log.Error("setup failed: " + e.GetType().Name + ": " + e.Message);
                    Progress.Enable();
                    Progress.Interim(1);
                    w.Ask("Something went wrong. Please try again. If it keeps happening, contact support at cyvevo.example.", null, null, "Close");
                    return End(1);
                }
            }
        }

        // ---------------------------------------------------------------- repair

        internal int Repair(LauncherWindow w)
        {
            // Repair takes no wait: a running game gives 10 and a held root gives 8, each after
            // one message.
            using (Reporter rep = new Reporter(Progress, w, false))
            {
                ProgressFile.DeleteOld(Root, O.Progress);
                // A running game ends the repair with exit 10 before the root lock changes anything.
                using (GameScan pre = Games.Scan(Root, Engine.GameName(Root, StateStore.TryRead(Root))))
                    if (pre.Running)
                    {
                        Progress.Interim(10);
                        w.Ask("Close CyveVo first, then try again.", null, null, "Close");
                        return End(10);
                    }
                using (RootMutex mx = new RootMutex(Root))
                {
                    // Unlike the launcher and setup, repair does not wait for a busy root.
                    if (!mx.TryAcquire(0))
                    {
                        Progress.Interim(8);
                        w.Ask("CyveVo is busy with another update. Try again in a minute.", null, null, "Close");
                        return End(8);
                    }
                    // The mutex stays held across every retry of the loop.
                    while (true)
                    {
                        LauncherFail lf = null;
                        int code;
                        try
                        {
                            w.SetCancelable(true);
                            rep.State("checking");
                            Ctx c = NewCtx(rep, w.CancelToken);
                            WorldConfig wc = Fetch.WorldConfig(Http, c.Api, c.Cancel);
                            // The CDN is resolved even when the world config was unreachable,
                            // since an in-place repair may still proceed.
                            c.Cdn = ResolveCdn(wc);
                            StateData state = LoadState(c, wc.Reachable && Paths.IsStamp(wc.Fleet) ? wc.Fleet : null);
                            LocalManifest cur = state.Current != ""
                                ? LocalManifest.Load(Paths.AppDir(Root, state.Current), Key, state.Current) : null;
                            long total;
                            if (cur != null) // the normal case: every file re-checked from its own build's manifest
                            {
                                // Every file is checked against the current build's own manifest,
                                // and the size for the shell entries comes from that manifest.
                                Engine.RepairInPlace(c, state, cur, state.Current);
                                total = cur.Doc.totalBytes;
                            }
                            else // nothing installed: a full install of the current build
                            {
                                // Only the full-install branch needs a reachable world config and
                                // a valid stamp.
                                if (!wc.Reachable) throw new LauncherFail(3, "world_config unreachable");
                                if (!Paths.IsStamp(wc.Fleet)) throw new LauncherFail(4, "no fleet stamp");
                                total = Engine.Run(c, wc.Fleet, state).Doc.totalBytes;
                            }
                            // State as saved on disk after the repair is preferred; the copy
                            // loaded before the repair is the fallback.
                            StateData healed = StateStore.TryRead(Root) ?? state;
                            Shell.WriteShellEntries(O, Root, total, healed.InstalledUtc);
                            // The final 0 is written before the closing message, so the progress
                            // file reports success while the window waits.
                            Progress.Final(0);
                            w.SetCancelable(false);
                            w.Ask("CyveVo is repaired.", null, null, "Close");
                            return End(0);
                        }
                        catch (LauncherFail f) { lf = f; code = f.Code; }
                        catch (OperationCanceledException) { return End(7); }
                        catch (Exception e)
                        {
                            Log.Error("internal " + e.GetType().Name + ": " + e.Message);
                            code = 1;
                        }
                        // Failures go through the shared retry question; a negative answer runs
                        // the whole pass again.
                        int again = ShowFailure(w, code, lf, true);
                        if (again >= 0) return End(again);
                    }
                }
            }
        }

        // ---------------------------------------------------------------- uninstall

        internal int Uninstall(LauncherWindow w)
        {
            // The window may be null here, for an uninstall without one. Every message is guarded,
            // and only the log and the exit code remain.
            using (Reporter rep = new Reporter(Progress, w, false))
            {
                rep.Status("Getting ready...");
                // A running game ends the uninstall with 10 before the root is locked.
                using (GameScan pre = Games.Scan(Root, Engine.GameName(Root, StateStore.TryRead(Root))))
                    if (pre.Running)
                    {
                        Log.Warn("uninstall: the game is running (exit 10)");
                        if (w != null) { Progress.Interim(10); w.Ask("Close CyveVo first, then try again.", null, null, "Close"); }
                        return End(10);
                    }
                using (RootMutex mx = new RootMutex(Root))
                {
                    // No wait here either: a held root ends with 8.
                    if (!mx.TryAcquire(0))
                    {
                        Log.Warn("uninstall: another launcher holds the root (exit 8)");
                        if (w != null) { Progress.Interim(8); w.Ask("CyveVo is busy with another update. Try again in a minute.", null, null, "Close"); }
                        return End(8);
                    }
                    // Only a window asks for confirmation. Any answer other than Remove ends with
                    // 7, and without a window the removal goes ahead.
                    if (w != null && w.Ask("Remove CyveVo from this PC?", "Your account and your skins stay safe on our servers.", "Remove", "Cancel") != LauncherWindow.Choice.Primary)
                        return End(7);
                    try
                    {
                        // The root mutex is released before the hand-off to the finisher.
                        mx.Release();
                        // Whether a window is absent is passed on. A final 0 is written only after
                        // the hand-off returns without throwing.
                        Shell.HandOffUninstall(O, Root, w == null);
                        Progress.Final(0);
                        Log.Info("exit 0 (the finisher carries on)");
                        return 0;
                    }
                    catch (LauncherFail f)
                    {
                        // The sentence is built without disk details, and the generic sentence is
                        // used when it is null.
                        if (w != null) w.Ask(Texts.Sentence(f.Code, 0, null) ?? "Something went wrong. Please try again. If it keeps happening, contact support at cyvevo.example.", null, null, "Close");
                        return End(f.Code);
                    }
                    catch (Exception e)
                    {
                        Log.Error("uninstall failed: " + e.GetType().Name + ": " + e.Message);
                        if (w != null) w.Ask("Something went wrong. Please try again. If it keeps happening, contact support at cyvevo.example.", null, null, "Close");
                        return End(1);
                    }
                }
            }
        }
    }
}
