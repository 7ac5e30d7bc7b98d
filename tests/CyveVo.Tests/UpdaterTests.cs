/*
 * End-to-end checks of the background updater against a local publisher and server: a fresh
 * install, an update that must reuse chunks and hard-link unchanged files, rebuilding a lost
 * state.json, and the exit code and progress error for each failure. Each run goes through
 * Helpers.Updater with options pointing at a progress file under root/update, then reads that file
 * back through Progress. The server's Fleet property sets which stamp counts as current, and the
 * tests change it between runs.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using CyveVo.GameServers;
using CyveVo.Launcher;
using Xunit;

namespace CyveVo.Tests
{
    // The background update against the stand-in servers, as Program runs it for --update with
    // --progress.
    public class UpdaterTests
    {
        private static Dictionary<string, object> Progress(Options o)
        {
            return (Dictionary<string, object>)MiniJson.Parse(File.ReadAllText(o.Progress));
        }

        /// <summary>
        /// Every published file must match byte for byte at the same relative path, and the build
        /// folder must hold the completion marker named by Paths.CompleteName.
        /// </summary>
        private static void AssertSameFiles(string published, string installed)
        {
            foreach (string f in Directory.GetFiles(published, "*", SearchOption.AllDirectories))
                Assert.Equal(File.ReadAllBytes(f), File.ReadAllBytes(Path.Combine(installed, f.Substring(published.Length + 1))));
            Assert.True(File.Exists(Path.Combine(installed, Paths.CompleteName)));
        }

        [Fact]
        public void InstallsThenUpdatesReusingChunksAndLinkingKeptFiles()
        {
            // 5 × 512 KiB + 77 = 2621517 bytes, which is three 1 MiB chunks with the last one
            // partial.
            byte[] big = Helpers.Bytes(5 * (1 << 19) + 77, 1);
            string one = Helpers.GameDir("data/big.bin", big, "data/keep.bin", Helpers.Bytes(1000, 2));
            Publisher p = Helpers.NewPublisher();
            p.Publish(one, "2024.1", "Game.exe", null);
            string root = Helpers.NewRoot();
            int port;
            using (Server s = Helpers.Serve(p, "2024.1", out port))
            {
                Options o = Helpers.Opts(port, "--update", "2024.1", "--progress", Path.Combine(root, "update", "progress-1.json"));
                Assert.Equal(0, Helpers.Updater(o, Helpers.Key(p)));
                AssertSameFiles(one, Path.Combine(root, "app-2024.1"));
                Assert.Equal("2024.1", StateStore.TryRead(root).Current);
                Assert.Equal("done", Json.Text(Progress(o), "state"));

                // The second build keeps keep.bin and Game.exe, changes the middle chunk of big.bin
                // and adds a file. Every chunk of the first build leaves the CDN, so they can only
                // come from the installed build.
                string two = Helpers.GameDir("data/big.bin", big, "data/keep.bin", Helpers.Bytes(1000, 2), "data/new.bin", Helpers.Bytes(3000, 3));
                byte[] changed = (byte[])big.Clone();
                // Offset 1048581 falls inside the second 1 MiB chunk, so only that chunk's hash
                // changes.
                changed[(1 << 20) + 5] ^= 0xFF;
                File.WriteAllBytes(Path.Combine(two, "data", "big.bin"), changed);
                // The first build's chunk files are recorded before the second publish, so
                // deleting them also removes every chunk the two builds share.
                HashSet<string> before = new HashSet<string>(Directory.GetFiles(Path.Combine(p.Out, "client", "win", "chunks")));
                p.Publish(two, "2024.2", "Game.exe", null);
                foreach (string c in before) File.Delete(c);
                s.Fleet = "2024.2";
                o = Helpers.Opts(port, "--update", "2024.2", "--progress", Path.Combine(root, "update", "progress-2.json"));
                Assert.Equal(0, Helpers.Updater(o, Helpers.Key(p)));

                AssertSameFiles(two, Path.Combine(root, "app-2024.2"));
                StateData state = StateStore.TryRead(root);
                Assert.Equal("2024.2", state.Current);
                Assert.Equal("2024.1", state.Previous);
                Native.FileId kept = Native.GetFileId(Path.Combine(root, "app-2024.2", "data", "keep.bin"));
                // Same file index and a link count of 2 show keep.bin was hard-linked from the old
                // build rather than copied.
                Assert.Equal(Native.GetFileId(Path.Combine(root, "app-2024.1", "data", "keep.bin")).Index, kept.Index);
                Assert.Equal(2u, kept.Links);
                Assert.Equal(0L, Json.Int(Progress(o), "exitCode"));
                Assert.Equal("done", Json.Text(Progress(o), "state"));
            }

            // A lost state.json is rebuilt from the builds whose manifests verify, the fleet's first.
            File.Delete(Path.Combine(root, "state.json"));
            bool repaired;
            // Both build folders verify with the publisher's key. The fleet stamp 2024.1 becomes
            // Current even though 2024.2 is newer, and the other build becomes Previous.
            StateData rebuilt = StateStore.Load(root, Helpers.Key(p), "2024.1", out repaired);
            Assert.True(repaired);
            Assert.Equal("2024.1", rebuilt.Current);
            Assert.Equal("2024.2", rebuilt.Previous);
            // With the embedded key neither manifest verifies, so nothing is taken as current.
            Assert.Equal("", StateStore.Load(root, KeyPair.Embedded(), "2024.1", out repaired).Current);
        }

        [Fact]
        public void UpdaterErrorPathsEndWithTheirCodes()
        {
            byte[] big = Helpers.Bytes((1 << 20) + 10, 4);
            Publisher p = Helpers.NewPublisher();
            p.Publish(Helpers.GameDir("data/big.bin", big), "2024.1", "Game.exe", null);
            string root = Helpers.NewRoot();
            string progress = Path.Combine(root, "update", "progress-3.json");
            int port;
            using (Server s = Helpers.Serve(p, "2024.2", out port))
            {
                // The fleet has moved on from the stamp asked for.
                Options stale = Helpers.Opts(port, "--update", "2024.1", "--progress", progress);
                // The fleet is at 2024.2, so asking for 2024.1 ends with code 9 and progress error
                // stale.
                Assert.Equal(9, Helpers.Updater(stale, Helpers.Key(p)));
                Assert.Equal("stale", Json.Text(Progress(stale), "error"));
                // Another launcher holds the root.
                using (ManualResetEventSlim held = new ManualResetEventSlim(), done = new ManualResetEventSlim())
                {
                    // The other thread signals held only after taking the root mutex, and keeps it
                    // until done is set, so the updater below runs while the root is locked.
                    Thread other = new Thread(delegate () { using (RootMutex m = new RootMutex(root)) { m.TryAcquire(0); held.Set(); done.Wait(); } });
                    other.Start();
                    held.Wait();
                    // A locked root gives code 8.
                    Assert.Equal(8, Helpers.Updater(Helpers.Opts(port, "--update", "2024.2", "--progress", progress), Helpers.Key(p)));
                    done.Set();
                    other.Join();
                }
                // The CDN has no such build.
                Assert.Equal(4, Helpers.Updater(Helpers.Opts(port, "--update", "2024.2", "--progress", progress), Helpers.Key(p)));

                s.Fleet = "2024.1";
                Options small = Helpers.Opts(port, "--update", "2024.1", "--progress", progress);
                // The reported free space is set to 1 MiB, below the single 1 MiB + 10 byte file,
                // which gives code 6.
                small.FakeFree = 1 << 20;
                Assert.Equal(6, Helpers.Updater(small, Helpers.Key(p)));

                // The CDN answers a chunk with other bytes.
                File.WriteAllBytes(Path.Combine(p.Out, "client", "win", "chunks", Sha.Hex(big, 1 << 20)), new byte[1 << 20]);
                Assert.Equal(5, Helpers.Updater(Helpers.Opts(port, "--update", "2024.1", "--progress", progress), Helpers.Key(p)));
                // After the corrupt-chunk failure (code 5), no build folder may remain.
                Assert.False(Directory.Exists(Path.Combine(root, "app-2024.1")));
            }
            // Nothing answers.
            Assert.Equal(3, Helpers.Updater(Helpers.Opts(Helpers.FreePort(), "--update", "2024.1", "--progress", progress), Helpers.Key(p)));
        }
    }
}
