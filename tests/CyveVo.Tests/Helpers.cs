using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using CyveVo.GameServers;
using CyveVo.Launcher;
using Microsoft.CSharp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyveVo.Tests
{
    // What the tests share: fresh folders, the program run from its start script, the stand-in
    // servers with one signing key for the whole run, programs compiled for a test, and a role run
    // behind the window as Program.RunWindowed runs it.
    internal static class Helpers
    {
        internal static readonly string Bin = Environment.GetEnvironmentVariable("CYVEVO_BIN");
        internal static readonly string Exe = Path.Combine(Bin, "CyveVo.exe");
        private static readonly string Work = Path.Combine(Path.GetTempPath(), "cyvevo-tests-" + Process.GetCurrentProcess().Id);
        private static readonly Lazy<string> KeyFile = new Lazy<string>(delegate { return new Publisher(NewDir()).KeyPem; });

        internal static string NewDir()
        {
            string d = Path.Combine(Work, Guid.NewGuid().ToString("N").Substring(0, 12));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>A publisher of a fresh CDN tree signing with the run's one key.</summary>
        internal static Publisher NewPublisher()
        {
            string tree = NewDir();
            File.Copy(Path.Combine(Path.GetDirectoryName(KeyFile.Value), "signing-key.xml"), Path.Combine(tree, "signing-key.xml"));
            return new Publisher(tree);
        }

        internal static KeyPair Key(Publisher p)
        {
            return KeyPair.FromPem(File.ReadAllText(p.KeyPem));
        }

        /// <summary>A game folder holding these files (path, bytes) and the stand-in game as Game.exe.</summary>
        internal static string GameDir(params object[] files)
        {
            string d = NewDir();
            File.Copy(GameExe.Value, Path.Combine(d, "Game.exe"));
            for (int i = 0; i < files.Length; i += 2)
            {
                string f = Path.Combine(d, (string)files[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(f));
                File.WriteAllBytes(f, (byte[])files[i + 1]);
            }
            return d;
        }

        internal static byte[] Bytes(int length, int seed)
        {
            byte[] b = new byte[length];
            new Random(seed).NextBytes(b);
            return b;
        }

        internal static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        internal static Server Serve(Publisher p, string fleet, out int port)
        {
            port = FreePort();
            return new Server(p.Out, port, "/sf_main", fleet);
        }

        /// <summary>A fresh %LOCALAPPDATA% for this process, so the default root is the test's own.</summary>
        internal static string NewRoot()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewDir());
            return Paths.DefaultRoot();
        }

        /// <summary>Options as Program parses them, pointed at the stand-in servers on this port and at shell folders of the test's.</summary>
        internal static Options Opts(int port, params string[] args)
        {
            Options o = Options.Parse(args);
            Assert.Null(o.Error);
            o.Api = "http://127.0.0.1:" + port + "/sf_main";
            o.Cdn = "http://127.0.0.1:" + port;
            o.ShellDir = o.Root + "-shell";
            o.UninstallKey = "CyveVoTests-" + Guid.NewGuid().ToString("N");
            return o;
        }

        /// <summary>The updater as Program builds it for --update with --progress.</summary>
        internal static int Updater(Options o, KeyPair key)
        {
            using (Http http = new Http())
            using (ProgressFile progress = new ProgressFile(o.Progress, true, o.Update))
                return new RoleRun { O = o, Key = key, Http = http, Progress = progress }.Updater();
        }

        // The stand-in game: notes where it started in the root's game-started.txt, then stays as
        // many seconds as the root's game-seconds.txt says (none without it).
        private static readonly Lazy<string> GameExe = new Lazy<string>(delegate
        {
            return Compile("Game", "using System.IO; class Game { static void Main() { string root = Path.GetDirectoryName(Directory.GetCurrentDirectory());"
                + " File.AppendAllText(Path.Combine(root, \"game-started.txt\"), Directory.GetCurrentDirectory() + \"\\n\");"
                + " string s = Path.Combine(root, \"game-seconds.txt\"); if (File.Exists(s)) System.Threading.Thread.Sleep(int.Parse(File.ReadAllText(s)) * 1000); } }");
        });

        internal static string Compile(string name, string source)
        {
            string exe = Path.Combine(NewDir(), name + ".exe");
            CompilerResults r = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { GenerateExecutable = true, OutputAssembly = exe }, source);
            Assert.False(r.Errors.HasErrors, r.Errors.Count > 0 ? r.Errors[0].ToString() : "");
            return exe;
        }

        internal sealed class Ran
        {
            internal int Code;
            internal string Out;
            internal string Err;
        }

        /// <summary>Runs the program through the README's start script with these variables set.</summary>
        internal static Ran Run(IDictionary<string, string> env, params string[] args)
        {
            ProcessStartInfo si = new ProcessStartInfo("/bin/sh", "\"" + Path.Combine(Bin, "../../../stubs/cyvevo.sh") + "\" " + Paths.JoinArgs(args))
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            // The test host's own stand-in settings are left to the script.
            si.EnvironmentVariables.Remove("LD_PRELOAD");
            si.EnvironmentVariables.Remove("MONO_IOMAP");
            if (env != null) foreach (KeyValuePair<string, string> kv in env) si.EnvironmentVariables[kv.Key] = kv.Value;
            using (Process p = Process.Start(si))
            {
                // A child it starts may hold the output open, so the output is read aside and
                // only the program itself is waited for.
                string o = null, err = null;
                Thread[] read = { new Thread(delegate () { o = p.StandardOutput.ReadToEnd(); }), new Thread(delegate () { err = p.StandardError.ReadToEnd(); }) };
                foreach (Thread t in read) { t.IsBackground = true; t.Start(); }
                Assert.True(p.WaitForExit(120000), "the program did not end");
                foreach (Thread t in read) t.Join(3000);
                return new Ran { Code = p.ExitCode, Out = o, Err = err };
            }
        }

        /// <summary>
        /// Runs a role as Program builds it, behind the window as Program.RunWindowed does: on an STA
        /// worker once the window is shown, the window closed when it ends. Each answer is a
        /// question's opening words and the button to click when it is asked; the questions seen go
        /// into asked.
        /// </summary>
        internal static int Windowed(Options o, KeyPair key, Func<RoleRun, Func<LauncherWindow, int>> role, List<string> asked, params string[] answers)
        {
            using (Http http = new Http())
            using (ProgressFile progress = new ProgressFile(o.Progress, true))
                return Windowed(role(new RoleRun { O = o, Key = key, Http = http, Progress = progress }), asked, answers);
        }

        private static int Windowed(Func<LauncherWindow, int> work, List<string> asked, string[] answers)
        {
            int code = -1, next = 0;
            Exception fault = null;
            Thread worker = null;
            using (LauncherWindow w = new LauncherWindow())
            using (System.Windows.Forms.Timer look = new System.Windows.Forms.Timer { Interval = 100 })
            {
                look.Tick += delegate
                {
                    string status = w.Controls[1].Text;
                    foreach (Control c in w.Controls)
                        if (c is Button && c.Visible && next < answers.Length && c.Text == answers[next + 1] && status.StartsWith(answers[next], StringComparison.Ordinal))
                        {
                            if (asked != null) asked.Add(status + " | " + w.Controls[3].Text);
                            next += 2;
                            ((Button)c).PerformClick();
                            return;
                        }
                };
                w.Shown += delegate
                {
                    if (worker != null) return;
                    look.Start();
                    worker = new Thread(delegate ()
                    {
                        try { code = work(w); }
                        catch (Exception x) { fault = x; }
                        finally { w.CloseFromWorker(); }
                    });
                    worker.SetApartmentState(ApartmentState.STA);
                    worker.Start();
                };
                Application.Run(w);
                worker.Join();
            }
            Assert.True(fault == null, fault == null ? "" : fault.ToString());
            return code;
        }

        /// <summary>Waits up to the seconds given for the test to hold.</summary>
        internal static bool Within(int seconds, Func<bool> test)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!test()) { if (sw.Elapsed.TotalSeconds > seconds) return false; Thread.Sleep(200); }
            return true;
        }
    }
}
