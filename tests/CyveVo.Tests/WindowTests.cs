/*
 * Scenario checks of the windowed roles (launcher, relaunch after a game process, repair) through
 * Helpers.Windowed, which is given a role selector, an optional list that collects the questions
 * shown, and the strings it expects. Builds are published and served locally, and the game writes
 * its folder as a line to game-started.txt in the root, which Started reads back. A
 * game-seconds.txt file in the root sets how long the game keeps running, and the tests use it to
 * keep a game alive across a launcher run.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using CyveVo.GameServers;
using CyveVo.Launcher;
using Xunit;

namespace CyveVo.Tests
{
    // The launcher, relaunch and repair roles behind the window, against the stand-in servers.
    public class WindowTests
    {
        /// <summary>
        /// An empty string means the game has not started yet.
        /// </summary>
        private static string Started(string root)
        {
            string f = Path.Combine(root, "game-started.txt");
            return File.Exists(f) ? File.ReadAllText(f) : "";
        }

        [Fact]
        public void PlayInstallsTheFleetBuildStartsItAndCleansUp()
        {
            Publisher p = Helpers.NewPublisher();
            string root = Helpers.NewRoot();
            int port;
            using (Server s = Helpers.Serve(p, "2024.1", out port))
            {
                // Each pass publishes a new stamp, moves the fleet to it and plays. The installed
                // files and Current must follow the fleet, and the game must start from the new
                // build folder.
                for (int i = 1; i <= 3; i++)
                {
                    string stamp = "2024." + i;
                    string game = Helpers.GameDir("data/level.bin", Helpers.Bytes(1500000, i));
                    p.Publish(game, stamp, "Game.exe", null);
                    s.Fleet = stamp;
                    // The last game stays past the 15 s after which the launcher cleans up.
                    if (i == 3) File.WriteAllText(Path.Combine(root, "game-seconds.txt"), "18");
                    Assert.Equal(0, Helpers.Windowed(Helpers.Opts(port), Helpers.Key(p), r => r.Launcher, null));
                    Assert.Equal(File.ReadAllBytes(Path.Combine(game, "data", "level.bin")), File.ReadAllBytes(Path.Combine(root, "app-" + stamp, "data", "level.bin")));
                    Assert.Equal(stamp, StateStore.TryRead(root).Current);
                    Assert.EndsWith(Path.Combine(root, "app-" + stamp) + "\n", Started(root));
                }
            }
            // After the third install only the current and previous builds remain; the oldest one
            // is removed.
            Assert.False(Directory.Exists(Path.Combine(root, "app-2024.1")));
            Assert.True(Directory.Exists(Path.Combine(root, "app-2024.2")));
            Assert.Equal("2024.2", StateStore.TryRead(root).Previous);

            // Offline, once the last game has ended, the installed build starts.
            Assert.True(Helpers.Within(20, () => { using (GameScan g = Games.Scan(root, "Game")) return !g.Running; }));
            File.Delete(Path.Combine(root, "game-seconds.txt"));
            File.Delete(Path.Combine(root, "game-started.txt"));
            // Nothing listens on the port, so the launcher falls back to the installed Current,
            // 2024.3.
            Assert.Equal(0, Helpers.Windowed(Helpers.Opts(Helpers.FreePort()), Helpers.Key(p), r => r.Launcher, null));
            Assert.Equal(Path.Combine(root, "app-2024.3") + "\n", Started(root));
        }

        [Fact]
        public void OfflineWithNothingInstalledAsksAndCloseExits3()
        {
            Helpers.NewRoot();
            List<string> asked = new List<string>();
            // With no server and no build there is nothing to play. The launcher exits with 3
            // after one question.
            Assert.Equal(3, Helpers.Windowed(Helpers.Opts(Helpers.FreePort()), KeyPair.Embedded(), r => r.Launcher, asked, "CyveVo can't", "Close"));
            // Each recorded entry is the question text, " | ", and a second part that is empty
            // here.
            Assert.Equal(new[] { Texts.Sentence(3, 0, null) + " | " }, asked);
        }

        [Fact]
        public void SelfUpdateSwapsInTheNewerLauncherAndRestartsIt()
        {
            string newer = Helpers.Compile("CyveVo", "[assembly: System.Reflection.AssemblyFileVersion(\"9.0.0.0\")]"
                + " class L { static void Main(string[] a) { System.IO.File.WriteAllText(\"launcher-args.txt\", string.Join(\" \", a)); } }");
            Publisher p = Helpers.NewPublisher();
            p.Publish(Helpers.GameDir(), "2024.1", "Game.exe", newer);
            string root = Helpers.NewRoot();
            Directory.CreateDirectory(root);
            // The test assembly is copied in as the installed launcher that is due to be replaced.
            File.Copy(Helpers.Exe, Path.Combine(root, "CyveVo.exe"));
            int port;
            using (Helpers.Serve(p, "2024.1", out port))
                Assert.Equal(0, Helpers.Windowed(Helpers.Opts(port, "--after-setup"), Helpers.Key(p), r => r.Launcher, null));
            Assert.Equal(File.ReadAllBytes(newer), File.ReadAllBytes(Path.Combine(root, "CyveVo.exe")));
            // The replaced launcher is kept beside the new one with an .old suffix.
            Assert.Equal(File.ReadAllBytes(Helpers.Exe), File.ReadAllBytes(Path.Combine(root, "CyveVo.exe.old")));
            Assert.True(Helpers.Within(20, () => File.Exists(Path.Combine(root, "launcher-args.txt"))));
            // The restart passes the original --after-setup and adds --self-updated.
            Assert.Equal("--after-setup --self-updated", File.ReadAllText(Path.Combine(root, "launcher-args.txt")));
            // The swap and restart happen before any game install, so no build folder exists yet.
            Assert.False(Directory.Exists(Path.Combine(root, "app-2024.1")));
        }

        [Fact]
        public void ALauncherThatDoesNotMatchItsEntryIsLeftAndTheBuildInstalled()
        {
            string newer = Helpers.Compile("CyveVo", "[assembly: System.Reflection.AssemblyFileVersion(\"9.0.0.0\")] class L { static void Main() { } }");
            Publisher p = Helpers.NewPublisher();
            p.Publish(Helpers.GameDir(), "2024.1", "Game.exe", newer);
            foreach (string served in Directory.GetFiles(Path.Combine(p.Out, "client", "win", "launcher"), "CyveVo.exe", SearchOption.AllDirectories))
                File.WriteAllBytes(served, Helpers.Bytes((int)new FileInfo(newer).Length, 5));
            string root = Helpers.NewRoot();
            int port;
            using (Helpers.Serve(p, "2024.1", out port))
                Assert.Equal(0, Helpers.Windowed(Helpers.Opts(port), Helpers.Key(p), r => r.Launcher, null));
            // The mismatched launcher is not placed in the root, yet the game build still
            // installs, completes and starts.
            Assert.False(File.Exists(Path.Combine(root, "CyveVo.exe")));
            Assert.True(StateStore.IsComplete(root, "2024.1"));
            Assert.Equal(Path.Combine(root, "app-2024.1") + "\n", Started(root));
        }

        [Fact]
        public void RelaunchWaitsForTheGameAShellStartedThenGoesOnAsTheLauncher()
        {
            Publisher p = Helpers.NewPublisher();
            p.Publish(Helpers.GameDir(), "2024.1", "Game.exe", null);
            string root = Helpers.NewRoot();
            string app = Path.Combine(root, "app-2024.1");
            int port;
            using (Helpers.Serve(p, "2024.1", out port))
            {
                // The build is installed first with the updater so the relaunch needs no download.
                Assert.Equal(0, Helpers.Updater(Helpers.Opts(port, "--update", "2024.1", "--progress", Path.Combine(root, "update", "progress-1.json")), Helpers.Key(p)));
                File.WriteAllText(Path.Combine(root, "game-seconds.txt"), "5");
                // Started in the background by a shell, as a desktop starts it, so the test's own
                // Mono is not its parent.
                ProcessStartInfo si = new ProcessStartInfo("/bin/sh", "-c 'mono Game.exe >/dev/null 2>&1 & echo $!'")
                {
                    UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = app,
                };
                string pid;
                // The shell prints the background job's pid and exits, leaving the game with no
                // parent among the test's processes.
                using (Process sh = Process.Start(si)) { pid = sh.StandardOutput.ReadLine(); sh.WaitForExit(); }
                Assert.True(Helpers.Within(10, () => Started(root) != ""));
                // The game is started again only once the first one is no longer running.
                Assert.Equal(0, Helpers.Windowed(Helpers.Opts(port, "--relaunch", "--pid", pid), Helpers.Key(p), r => r.Launcher, null, "The game is still closing", "Close"));
            }
            // Two lines in game-started.txt prove the relaunch started the game a second time,
            // after the first instance ended.
            Assert.Equal(app + "\n" + app + "\n", Started(root));
        }

        [Fact]
        public void ARunningGameIsBroughtToTheFrontAndHoldsOffRepair()
        {
            Publisher p = Helpers.NewPublisher();
            p.Publish(Helpers.GameDir(), "2024.1", "Game.exe", null);
            string root = Helpers.NewRoot();
            string app = Path.Combine(root, "app-2024.1");
            int port;
            using (Helpers.Serve(p, "2024.1", out port))
            {
                Assert.Equal(0, Helpers.Updater(Helpers.Opts(port, "--update", "2024.1", "--progress", Path.Combine(root, "update", "progress-1.json")), Helpers.Key(p)));
                // A 30-second game outlives both windowed runs below.
                File.WriteAllText(Path.Combine(root, "game-seconds.txt"), "30");
                using (Process game = Process.Start(new ProcessStartInfo(Path.Combine(app, "Game.exe")) { UseShellExecute = false, WorkingDirectory = app }))
                {
                    Assert.True(Helpers.Within(10, () => Started(root) != ""));
                    // The launcher still returns 0 but must not start a second game; the final
                    // check expects a single line.
                    Assert.Equal(0, Helpers.Windowed(Helpers.Opts(port), Helpers.Key(p), r => r.Launcher, null));
                    List<string> asked = new List<string>();
                    // Repair refuses while the game runs, returning 10 after exactly one question.
                    Assert.Equal(10, Helpers.Windowed(Helpers.Opts(port, "--repair"), Helpers.Key(p), r => r.Repair, asked, "Close CyveVo first", "Close"));
                    Assert.Single(asked);
                    // The game is killed so it does not outlive the test.
                    game.Kill();
                }
            }
            Assert.Equal(app + "\n", Started(root));
        }

        [Fact]
        public void RepairFetchesChangedAndMissingFilesAgain()
        {
            // a.bin has 1,200,000 bytes, so it spans two 1 MiB chunks.
            string game = Helpers.GameDir("data/a.bin", Helpers.Bytes(1200000, 6), "data/b.bin", Helpers.Bytes(4000, 7), "c.bin", Helpers.Bytes(10, 8));
            Publisher p = Helpers.NewPublisher();
            p.Publish(game, "2024.1", "Game.exe", null);
            string root = Helpers.NewRoot();
            string app = Path.Combine(root, "app-2024.1");
            int port;
            using (Helpers.Serve(p, "2024.1", out port))
            {
                Assert.Equal(0, Helpers.Updater(Helpers.Opts(port, "--update", "2024.1", "--progress", Path.Combine(root, "update", "progress-1.json")), Helpers.Key(p)));
                byte[] a = File.ReadAllBytes(Path.Combine(app, "data", "a.bin"));
                // Offset 1,100,000 lies in a.bin's second chunk.
                a[1100000] ^= 1;
                File.WriteAllBytes(Path.Combine(app, "data", "a.bin"), a);
                // b.bin is removed outright, so repair must restore a missing file as well as a
                // changed one.
                File.Delete(Path.Combine(app, "data", "b.bin"));
                List<string> asked = new List<string>();
                // Repair ends with 0 after one question, the repaired message.
                Assert.Equal(0, Helpers.Windowed(Helpers.Opts(port, "--repair"), Helpers.Key(p), r => r.Repair, asked, "CyveVo is repaired.", "Close"));
                Assert.Equal(new[] { "CyveVo is repaired. | " }, asked);
            }
            foreach (string f in new[] { "data/a.bin", "data/b.bin", "c.bin" })
                Assert.Equal(File.ReadAllBytes(Path.Combine(game, f)), File.ReadAllBytes(Path.Combine(app, f)));
            Assert.True(StateStore.IsComplete(root, "2024.1"));
        }
    }
}
