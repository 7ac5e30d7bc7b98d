/*
 * Each test sets its own HOME, data and temp folders through Home, runs the program as a process
 * with Helpers.Run, and then checks what is left on disk, in Mono's file-backed registry under
 * HOME, in launcher.log and in the uninstall log in TMPDIR. The Setup question test works
 * differently: it publishes a build, serves it on a free port and runs Setup inside this process
 * through Helpers.Windowed.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml;
using CyveVo.GameServers;
using CyveVo.Launcher;
using Xunit;

namespace CyveVo.Tests
{
    // Setup, uninstall and the finisher from the program's start, each with a HOME, data and temp
    // folder of the test's own; and Setup's question behind the window.
    public class InstallTests
    {
        /// <summary>
        /// root is the data/CyveVo folder under the XDG_DATA_HOME given here, and the assertions
        /// expect the program to use it. The tmp folder is created up front because the tests look
        /// in TMPDIR for the uninstall hand-off folder and its log.
        /// </summary>
        private static Dictionary<string, string> Home(out string root)
        {
            string home = Helpers.NewDir();
            Directory.CreateDirectory(Path.Combine(home, "tmp"));
            root = Path.Combine(home, "data", "CyveVo");
            return new Dictionary<string, string> { { "HOME", home }, { "XDG_DATA_HOME", Path.Combine(home, "data") }, { "TMPDIR", Path.Combine(home, "tmp") } };
        }

        // The values of the Apps entry as Mono keeps them under HOME, or null without the entry.
        private static Dictionary<string, string> AppsEntry(string home)
        {
            // Each child element of values.xml is one value: its name attribute becomes the
            // dictionary key and its text the value.
            string file = Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "uninstall", "cyvevo", "values.xml");
            if (!File.Exists(file)) return null;
            Dictionary<string, string> values = new Dictionary<string, string>();
            XmlDocument x = new XmlDocument();
            x.Load(file);
            foreach (XmlElement v in x.DocumentElement.ChildNodes) values[v.GetAttribute("name")] = v.InnerText;
            return values;
        }

        // Stops the installed copy that Setup started, once it has logged its start.
        private static void StopInstalledCopy(string root)
        {
            string log = Path.Combine(root, "logs", "launcher.log");
            // The search through /proc waits until the installed copy has logged its --after-setup
            // start, so it is already running and has a command line to match. It gives up after
            // 30 seconds, and the test then fails.
            Assert.True(Helpers.Within(30, () => File.Exists(log) && File.ReadAllText(log).Contains("role Launcher args: --after-setup")));
            // Entries under /proc whose cmdline can't be read, or has vanished, are skipped. Any
            // process whose command line contains root's CyveVo.exe is killed and waited for, so
            // it is gone before the uninstall runs.
            foreach (string proc in Directory.GetDirectories("/proc"))
            {
                string cmd;
                try { cmd = File.ReadAllText(Path.Combine(proc, "cmdline")); } catch (IOException) { continue; } catch (System.UnauthorizedAccessException) { continue; }
                if (cmd.Contains(Path.Combine(root, "CyveVo.exe")))
                    using (Process p = Process.GetProcessById(int.Parse(Path.GetFileName(proc)))) { p.Kill(); p.WaitForExit(); }
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SetupThenQuietUninstallRemovesOnlyTheLaunchersOwnNames(bool userFile)
        {
            string root;
            Dictionary<string, string> env = Home(out root);
            Directory.CreateDirectory(root);
            StateStore.Save(root, new StateData { InstalledUtc = "2026-01-02T03:04:05Z" });

            // With no arguments the program runs Setup from its build folder. The checks below
            // expect a byte-identical copy in root, a desktop link pointing at it, and an Apps
            // entry whose uninstall string is the copy with --uninstall.
            Assert.Equal(0, Helpers.Run(env, new string[0]).Code);
            string exe = Path.Combine(root, "CyveVo.exe"), link = Path.Combine(env["HOME"], "Desktop", "CyveVo.lnk");
            Assert.Equal(File.ReadAllBytes(Helpers.Exe), File.ReadAllBytes(exe));
            Assert.Equal(exe, ShellLinks.ReadTarget(link));
            Dictionary<string, string> apps = AppsEntry(env["HOME"]);
            Assert.Equal("CyveVo", apps["DisplayName"]);
            Assert.Equal(root, apps["InstallLocation"]);
            Assert.Equal("\"" + exe + "\" --uninstall", apps["UninstallString"]);
            Assert.Equal("0", apps["EstimatedSize"]);
            StopInstalledCopy(root);

            string mine = Path.Combine(root, "notes.txt");
            // With userFile set, root holds a file the launcher did not write, and root must then
            // survive the uninstall with that file unchanged.
            if (userFile) File.WriteAllText(mine, "mine");
            Assert.Equal(0, Helpers.Run(env, "--uninstall", "--quiet").Code);
            Assert.False(File.Exists(link));
            Assert.Null(AppsEntry(env["HOME"]));
            string tmp = env["TMPDIR"];
            // The quiet uninstall leaves exactly one hand-off folder in TMPDIR, named
            // CyveVo-Uninstall- plus 16 lowercase hex digits, with CyveVo-Uninstall.exe inside it.
            string[] handOff = Directory.GetDirectories(tmp, "CyveVo-Uninstall-*");
            Assert.Single(handOff);
            Assert.Matches("^CyveVo-Uninstall-[0-9a-f]{16}$", Path.GetFileName(handOff[0]));
            Assert.True(File.Exists(Path.Combine(handOff[0], "CyveVo-Uninstall.exe")));

            string log = Path.Combine(tmp, "CyveVo-Uninstall.log");
            // The root is only checked after the log appears, waiting up to 60 seconds, because
            // the hand-off copy removes the files after the uninstall process itself has returned
            // 0.
            Assert.True(Helpers.Within(60, () => File.Exists(log)));
            Assert.False(File.Exists(exe));
            Assert.False(File.Exists(Path.Combine(root, "state.json")));
            Assert.False(Directory.Exists(Path.Combine(root, "logs")));
            Assert.Equal(userFile, Directory.Exists(root));
            if (userFile) Assert.Equal("mine", File.ReadAllText(mine));
            Assert.Contains(userFile ? "the folder stays" : "removed " + root, File.ReadAllText(log));
        }

        [Fact]
        public void TheFinisherRefusesARootWithoutStateJson()
        {
            string root;
            Dictionary<string, string> env = Home(out root);
            Directory.CreateDirectory(Path.Combine(root, "app-2024.1"));
            File.WriteAllText(Path.Combine(root, "CyveVo.exe"), "x");
            int pid;
            // /bin/true is run and waited for, so pid names a process that has already ended and
            // there is nothing left for the finisher to wait on.
            using (Process gone = Process.Start("/bin/true")) { gone.WaitForExit(); pid = gone.Id; }

            // The root holds an app folder and CyveVo.exe but no state.json, so the finisher exits
            // with ExitCode.Refusal and must not delete either of them.
            Assert.Equal((int)ExitCode.Refusal, Helpers.Run(env, "--uninstall-finish", "--root", root, "--pid", pid.ToString(), "--quiet").Code);
            Assert.True(File.Exists(Path.Combine(root, "CyveVo.exe")));
            Assert.True(Directory.Exists(Path.Combine(root, "app-2024.1")));
            Assert.Contains("refused: " + root + " has no state.json", File.ReadAllText(Path.Combine(env["TMPDIR"], "CyveVo-Uninstall.log")));
        }

        [Fact]
        public void SetupAsksWithTheBuildsSizeAndCancelWritesNothing()
        {
            Publisher p = Helpers.NewPublisher();
            // The build holds 3 << 20 = 3,145,728 bytes of data plus the small Game.exe. Size
            // divides that total twice by 1024 to about 3.00, which prints as 3.0 MB, so the
            // detail below holds while Game.exe stays under about 52 KB.
            p.Publish(Helpers.GameDir("data/a.bin", Helpers.Bytes(3 << 20, 9)), "2024.1", "Game.exe", null);
            // NewRoot points XDG_DATA_HOME for this process at a fresh folder, so the default root
            // does not exist yet.
            string root = Helpers.NewRoot();
            List<string> asked = new List<string>();
            int port;
            using (Helpers.Serve(p, "2024.1", out port))
                Assert.Equal(7, Helpers.Windowed(Helpers.Opts(port), Helpers.Key(p), r => r.Setup, asked, "Install CyveVo on this PC?", "Cancel"));
            // Each recorded question is the status text, a bar, then the detail label, which is
            // InstallDetail's sentence for the manifest's total.
            Assert.Equal(new[] { "Install CyveVo on this PC? | The game needs 3.0 MB of disk space." }, asked);
            // After the Cancel, the root folder must still not exist.
            Assert.False(Directory.Exists(root));
        }
    }
}
