/*
 * Parses the command line, answers bad input with exit code 2, and runs one role. The two check
 * commands run with logging disabled, and the uninstall finisher is handled before any role is
 * picked, either quietly or behind the window. Every other role sets logging to the normalized
 * root, settles the signature key, and gets one Http client and one progress file through a
 * RoleRun until it returns its exit code. Windowed roles go through RunWindowed, where the work
 * runs on a separate STA thread while the calling thread runs the window's message loop.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace CyveVo.Launcher
{
    /// <summary>Entry point: parse the command line, pick the role, run it quietly or behind the window.</summary>
    internal static class Program
    {
        /// <summary>
        /// Set only by OnUiFault through Interlocked.Exchange, so the message box shows for the
        /// first window-thread fault and not for later ones.
        /// </summary>
        private static int _uiFault;

        [STAThread]
        private static int Main(string[] args)
        {
            // Comes before any other work, so every later library load in this process uses this
            // search rule.
            Native.SetDefaultDllDirectories(0x800u); // system32 only
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                var x = e.ExceptionObject as Exception;
                Log.Error("unhandled on a background thread (the process ends): " + (x == null ? "?" : x.GetType().Name + ": " + x.Message + " at " + x.StackTrace));
            };
            // Anything Run lets escape is logged and becomes exit code 1.
            try { return Run(args); }
            catch (Exception x)
            {
                Log.Error("unhandled " + x.GetType().Name + ": " + x.Message);
                return 1;
            }
        }

        private static int Run(string[] args)
        {
            Options o = Options.Parse(args);
            if (o.Error != null)
            {
                // After a parse error Root is the given path or null. The warning goes to the
                // default root's log (when that root exists) only when none was given, never to
                // a root this run did not pick.
                if (!o.RootGiven) Log.TryAttach(o.Root ?? Paths.DefaultRoot());
                Log.Warn("usage: " + o.Error + " (exit 2)");
                Console.Error.WriteLine("usage: " + o.Error);
                // Nothing else has run yet; exit 2 means the command line was refused.
                return 2;
            }
            try
            {
                // Adds TLS 1.2 and keeps the protocols already enabled; a value of 0
                // (SystemDefault) is left as it is, so the OS keeps choosing.
                if (ServicePointManager.SecurityProtocol != 0) ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch { }

            if (o.SelfTest) { Log.Disable(); return SelfTest.Run(); }
            if (o.VerifyJson != null) { Log.Disable(); return VerifyCommand(o); }
            if (o.UninstallFinish)
            {
                if (o.Quiet) return Shell.Finish(o, o.Root);
                return RunWindowed(w =>
                {
                    int code = Shell.Finish(o, o.Root);
                    // Codes 10 and 8 get a sentence from Texts; any other nonzero code closes the
                    // window without a message.
                    if (code == 0) w.Ask("CyveVo was removed from this PC.", null, null, "Close");
                    else if (code == 10 || code == 8) w.Ask(Texts.Sentence(code, 0L, null), null, null, "Close");
                    return code;
                });
            }

            Role role = o.GetRole();
            // Every role here counts as an install except Uninstall, which counts only when the
            // root holds a valid state file. The flag goes to both the logger and the progress
            // file.
            bool install = role != Role.Checks && (role != Role.Uninstall || StateStore.IsValidStateFile(o.Root));
            Log.SetRoot(o.Root, install);
            Log.Info("launcher " + LauncherVersion.Text + " role " + role.ToString() + " args: " + Paths.JoinArgs(args));
            KeyPair key = KeyPair.Embedded();
            // A --test-key replaces the embedded key. The PEM is read with a 64 KiB cap, and an
            // unreadable or unparsable file exits 2 before any network or progress work starts.
            if (o.TestKey != null)
            {
                byte[] pem = FileUtil.ReadCapped(o.TestKey, 65536);
                key = pem == null ? null : KeyPair.FromPem(Encoding.ASCII.GetString(pem));
                if (key == null)
                {
                    Log.Warn("usage: --test-key is not a readable PEM public key (exit 2)");
                    return 2;
                }
            }

            // Both are disposed once the role returns, which for windowed roles is after the
            // window has closed. Only the Updater role hands its stamp to the progress file.
            using (var http = new Http())
            using (var progress = new ProgressFile(o.Progress, install, role == Role.Updater ? o.Update : null))
            {
                var run = new RoleRun { O = o, Key = key, Http = http, Progress = progress };
                switch (role)
                {
                    case Role.Updater: return run.Updater();
                    // A --quiet uninstall runs with no window and gets null in its place.
                    case Role.Uninstall: return o.Quiet ? run.Uninstall(null) : RunWindowed(run.Uninstall);
                    case Role.Repair: return RunWindowed(run.Repair);
                    case Role.Setup: return RunWindowed(run.Setup);
                    default: return RunWindowed(run.Launcher);
                }
            }
        }

        /// <summary>Shows the window and runs the work on its own STA thread once the window is shown; the window closes when the work ends.</summary>
        private static int RunWindowed(Func<LauncherWindow, int> work)
        {
            // The call throws InvalidOperationException once a window has been created; catching
            // it keeps the mode already in force.
            try { Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException); }
            catch (InvalidOperationException) { }
            Application.ThreadException += (s, e) => OnUiFault(e.Exception);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Stays 1 if the window closes before the work sets a code.
            int code = 1;
            LauncherWindow w = new LauncherWindow();
            try
            {
                Thread worker = null;
                w.Shown += (s, e) =>
                {
                    // This guard keeps it to one worker even if Shown is raised again.
                    if (worker != null) return;
                    worker = new Thread(() =>
                    {
                        // Whether the work returns or throws, the finally closes the window, which
                        // ends Application.Run below.
                        try { code = work(w); }
                        catch (Exception x)
                        {
                            Log.Error("unhandled " + x.GetType().Name + ": " + x.Message);
                            code = 1;
                        }
                        finally { w.CloseFromWorker(); }
                    });
                    // A foreground thread keeps the process alive until the work ends.
                    worker.IsBackground = false;
                    worker.SetApartmentState(ApartmentState.STA);
                    worker.Start();
                };
                Application.Run(w);
                // Waits for the worker so that code holds its result before it is returned.
                if (worker != null) worker.Join();
            }
            finally
            {
                if (w != null) w.Dispose();
            }
            return code;
        }

        private static void OnUiFault(Exception x)
        {
            Log.Error("unhandled on the window's thread (the run ends, exit 1): " + (x == null ? "?" : x.GetType().Name + ": " + x.Message + " at " + x.StackTrace));
            if (Interlocked.Exchange(ref _uiFault, 1) == 0)
            {
                try
                {
                    MessageBox.Show("Something went wrong. Please try again. If it keeps happening, contact support at cyvevo.example.", "CyveVo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
                catch { }
            }
            // Ends the whole process, including the foreground worker, so no role code runs after
            // a window-thread fault.
            Environment.Exit(1);
        }

        /// <summary>--verify-manifest: prints VERIFY: OK (exit 0) or VERIFY: REFUSED with the reason (exit 5; 2 for an unreadable test key).</summary>
        private static int VerifyCommand(Options o)
        {
            KeyPair key = KeyPair.Embedded();
            if (o.TestKey != null)
            {
                byte[] pem = FileUtil.ReadCapped(o.TestKey, 65536);
                key = pem == null ? null : KeyPair.FromPem(Encoding.ASCII.GetString(pem));
                if (key == null)
                {
                    Console.Out.WriteLine("VERIFY: REFUSED - the test key is not a readable PEM public key");
                    return 2;
                }
            }
            // Each read is capped, at 32 MiB for the manifest and 4096 bytes for the signature. A
            // missing file or one over its cap comes back null.
            byte[] json = FileUtil.ReadCapped(o.VerifyJson, Paths.ManifestCap);
            byte[] sig = FileUtil.ReadCapped(o.VerifySig, Paths.SigCap);
            string why = null;
            if (json == null || sig == null) why = "a file is missing or over its cap";
            else if (sig.Length != Paths.SigLength || !Manifest.Verify(json, sig, key)) why = "the signature does not verify";
            else
            {
                // The checks run in order: a signature of exactly 384 bytes, format 1, Validate,
                // then CheckResolve against a partial folder under the temp directory named like
                // the real one. Only the first failing reason is printed.
                ManifestHead head = Manifest.PeekHead(json);
                if (head == null || head.format != 1) why = "format is not 1";
                else
                {
                    ManifestDoc doc = Manifest.Parse(json);
                    why = Manifest.Validate(doc);
                    if (why == null)
                        why = Manifest.CheckResolve(doc, Path.Combine(Path.GetTempPath(), "CyveVo-check", Paths.AppPrefix + doc.stamp + Paths.PartialSuffix));
                }
            }
            Console.Out.WriteLine(why == null ? "VERIFY: OK" : "VERIFY: REFUSED - " + why);
            // Any refusal exits 5.
            return why != null ? 5 : 0;
        }
    }
}
