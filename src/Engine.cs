/*
 * Installs one build, named by its stamp, of an app under a root folder, or repairs an installed
 * build, by checking every file against a signed manifest. Run fetches and verifies the manifest.
 * It then builds into "app-<stamp>.partial" in three ways: it hard-links identical files from an
 * older build, copies chunks whose sha256 matches from local files, and downloads the rest. It
 * verifies every file and renames the folder into place. RepairInPlace re-hashes an installed
 * folder and fetches again only the files that fail, and Cleanup deletes app folders that are no
 * longer kept. StateData (Current, Previous, LastGood, LastFullVerifyUtc) is shared across these
 * calls and saved through SaveState.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace CyveVo.Launcher
{
    /// <summary>
    /// Holds no state of its own: everything comes in through Ctx and StateData, and working lists
    /// are built per call.
    /// </summary>
    internal static class Engine
    {
        internal static EngineResult Run(Ctx c, string stamp, StateData state)
        {
            // Only filesystem exceptions are turned into LauncherFail code 11, after logging their
            // type and message; LauncherFail, cancellation and SelfUpdatedRestart pass through
            // unchanged.
            try { return RunCore(c, stamp, state); }
            catch (IOException e) { Log.Error("filesystem: " + e.GetType().Name + ": " + e.Message); throw new LauncherFail(11, "filesystem"); }
            catch (UnauthorizedAccessException e) { Log.Error("filesystem: " + e.GetType().Name + ": " + e.Message); throw new LauncherFail(11, "filesystem"); }
        }

        private static EngineResult RunCore(Ctx c, string stamp, StateData state)
        {
            string root = c.Root;
            c.Rep.SetStamp(stamp);
            // appDir is the final folder; partial is where every write goes until the single
            // rename near the end.
            string appDir = Paths.AppDir(root, stamp);
            string partial = Paths.PartialDir(root, stamp);

            c.Rep.State("checking");
            byte[] fleetJsonBytes, fleetSig;
            // doc comes back null only when the fetch failed with code 3 or 4 and appDir already
            // holds ".complete". In that case both out arrays stay null and the local signed copy
            // is used instead.
            ManifestDoc doc = FetchManifest(c, stamp, out fleetJsonBytes, out fleetSig);
            if (doc == null)
            {
                LocalManifest lc = LocalManifest.Load(appDir, c.Key, stamp);
                // A complete folder whose manifest copy fails to verify is not trusted; the run
                // stops with code 5 and nothing is written.
                if (lc == null) { Log.Error("app-" + stamp + " is complete but its manifest copy does not verify"); throw new LauncherFail(5, "local manifest copy"); }
                doc = lc.Doc;
            }
            bool complete = File.Exists(Path.Combine(appDir, ".complete"));
            if (complete)
            {
                byte[] localJson = FileUtil.ReadCapped(Path.Combine(appDir, ".manifest.json"), Paths.ManifestCap);
                // A complete build is kept in two cases: offline (no fleet bytes), or a stored
                // ".manifest.json" that is byte-for-byte the fleet's. Then only the state pointer
                // moves. Any other complete folder falls through and is rebuilt.
                if (fleetJsonBytes == null || FileUtil.BytesEqual(localJson, fleetJsonBytes)) { PointCurrent(root, state, stamp); Log.Info("app-" + stamp + " is already complete: nothing to download"); return new EngineResult { Stamp = stamp, Doc = doc, AppDir = appDir }; }
                Log.Warn("app-" + stamp + " is complete but its manifest differs from the fleet's: rebuilding it");
            }

            c.Rep.State("preparing");
            // OldIndex gathers whole files by sha256 and chunks by hash from verified local
            // builds; Plan links against its files and Fill copies from its chunks.
            OldIndex old = new OldIndex();
            // The current build joins the reuse sources only if it differs from the stamp, is
            // complete, and its manifest copy verifies.
            if (state.Current != "" && state.Current != stamp && StateStore.IsComplete(root, state.Current))
            {
                LocalManifest oc = LocalManifest.Load(Paths.AppDir(root, state.Current), c.Key, state.Current);
                if (oc != null) old.Add(oc); else Log.Warn("current app-" + state.Current + " has no verifying manifest copy; not used as a source");
            }
            // A complete folder being rebuilt serves as its own source. It stays in place until
            // the new copy has verified, so its unchanged files can be linked or copied.
            if (complete)
            {
                LocalManifest mine = LocalManifest.Load(appDir, c.Key, stamp);
                if (mine != null) old.Add(mine);
            }
            if (Directory.Exists(appDir) && !complete)
            {
                // Directory.Delete with recursive false removes only the link entry, so nothing in
                // the link's target is deleted.
                if (FileUtil.IsReparse(new DirectoryInfo(appDir))) { Log.Warn("the incomplete app-" + stamp + " is a junction or link: removing the link, not its target"); Directory.Delete(appDir, false); }
            }
            if (Directory.Exists(appDir) && !complete)
            {
                // An existing .partial takes precedence: the incomplete folder is deleted rather
                // than merged. Without a .partial, the folder is renamed so that Plan can resume
                // from its chunks.
                if (Directory.Exists(partial)) { Log.Info("deleting the incomplete app-" + stamp + " (a .partial exists)"); if (!FileUtil.TryDeleteTree(appDir, "incomplete app-" + stamp)) throw new LauncherFail(11, "delete incomplete app folder"); }
                else { Log.Info("renaming the incomplete app-" + stamp + " to .partial"); MoveDir(appDir, partial); }
            }
            if (Directory.Exists(partial) && FileUtil.IsReparse(new DirectoryInfo(partial))) { Log.Warn("app-" + stamp + ".partial is a junction or link: removing the link, not its target"); Directory.Delete(partial, false); }

            // Plan runs before the length and disk checks because DiskCheck needs each file's link
            // decision and its existing length.
            List<FilePlan> plans = Plan(c, doc, partial, old);
            // The longest absolute path is root, a separator, "app-<stamp>.partial", a separator,
            // then the manifest's longest relative path. For example, with a 30-character root and an
            // 8-character stamp that is 30 + 1 + 20 + 1 + longest, so the relative paths get 195
            // characters before 248 is reached. The check runs before anything is written, so an
            // install that could never finish fails early.
            int longest = root.Length + 1 + ("app-" + stamp + ".partial").Length + 1 + Manifest.LongestPath(doc);
            if (longest >= 248) { Log.Error("path length " + longest + " would reach 248"); throw new LauncherFail(11, "path length"); }

            // Runs before the .partial folder is created. If space is short it may delete other
            // app folders, so the check must come first.
            DiskCheck(c, plans, state, stamp);
            Directory.CreateDirectory(partial);
            Log.TryAttach(root);
            // Clears everything the manifest does not name, so only expected files and folders
            // remain in .partial.
            CleanExtras(partial, doc);

            FillStats stats = new FillStats();
            bool restart = false;
            // Links go first. A target that is already the same file, matched by volume and file
            // index, is only counted. Any other target is deleted before the link is made.
            foreach (FilePlan f in plans)
            {
                if (!f.Link) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(f.Target));
                if (File.Exists(f.Target))
                {
                    if (SameFile(f.Target, f.LinkFrom)) { stats.Linked++; continue; }
                    FileUtil.DeleteFile(f.Target);
                }
                int err;
                if (Native.HardLink(f.Target, f.LinkFrom, out err)) { stats.Linked++; continue; }
                Log.Warn("hard link refused (error " + err + ") for " + f.F.path + ": copying its chunks instead");
                // A refused link reverts to a plain chunk fill with no chunks held. The file now
                // needs its full size on disk, which is why DiskCheck runs again below.
                f.Link = false; f.LinkFrom = null; f.ExistingLen = 0;
                f.Have = new bool[f.F.chunks.Length];
                restart = true;
            }
            if (restart) DiskCheck(c, plans, state, stamp);

            // targets is indexed by manifest position and includes linked files, so chunk writers
            // can address any file by its index.
            List<FilePlan> placed = plans.FindAll(delegate(FilePlan p) { return !p.Link; });
            string[] targets = new string[doc.files.Length];
            foreach (FilePlan f in plans) targets[f.Index] = f.Target;
            // Chunks already verified in place in .partial can feed other files that contain the
            // same hash. The offset of chunk i is i times the chunk size.
            Dictionary<string, List<ChunkSrc>> sources = new Dictionary<string, List<ChunkSrc>>(StringComparer.Ordinal);
            foreach (FilePlan f in placed)
                for (int i = 0; i < f.Have.Length; i++)
                    if (f.Have[i]) AddSrc(sources, f.F.chunks[i], f.Target, (long)i * Paths.ChunkSize);
            Fill(c, placed, targets, old, sources, stats, true);

            c.Rep.State("verifying");
            // Linked files are verified too, because a hard link shares its data with the old file
            // it came from.
            List<FilePlan> bad = VerifyFiles(c, plans);
            if (bad.Count > 0)
            {
                List<FilePlan> linked = bad.FindAll(delegate(FilePlan p) { return p.Link; });
                // A failing file that was written here is fatal, with code 5. Only when every
                // failure is a linked file does the run recover by fetching those files chunk by
                // chunk.
                if (linked.Count != bad.Count)
                {
                    foreach (FilePlan f in bad) if (!f.Link) Log.Error("file failed its sha256: " + f.F.path);
                    throw new LauncherFail(5, "file sha256");
                }
                HashSet<int> reFetch = new HashSet<int>();
                foreach (FilePlan f in linked)
                {
                    Log.Warn("linked file failed its sha256 (its old twin changed): " + f.F.path + "; fetching it by chunks");
                    reFetch.Add(f.Index);
                    FileUtil.DeleteFile(f.Target);
                    // The target was deleted just above, so Remove is cleared; Have is reset so
                    // every chunk is pending again.
                    f.Link = false; f.LinkFrom = null; f.ExistingLen = 0; f.Remove = false;
                    f.Have = new bool[f.F.chunks.Length];
                    stats.Linked--;
                }
                // Every file not being refetched has just passed its sha256, so all of its chunks
                // are usable sources, not only the ones that were already held.
                Dictionary<string, List<ChunkSrc>> sources2 = new Dictionary<string, List<ChunkSrc>>(StringComparer.Ordinal);
                foreach (FilePlan f in plans)
                    if (!reFetch.Contains(f.Index))
                        for (int i = 0; i < f.F.chunks.Length; i++) AddSrc(sources2, f.F.chunks[i], f.Target, (long)i * Paths.ChunkSize);
                // announce is false, so the reporter's state is not switched to "downloading" for
                // this second pass.
                Fill(c, linked, targets, old, sources2, stats, false);
                // Only the refetched files are verified again; a second failure is fatal.
                List<FilePlan> bad2 = VerifyFiles(c, linked);
                if (bad2.Count > 0)
                {
                    foreach (FilePlan f in bad2) Log.Error("file failed its sha256 twice: " + f.F.path);
                    throw new LauncherFail(5, "file sha256 after refetch");
                }
            }

            c.Rep.State("finishing");
            // fleetJsonBytes is never null here, because a null only happens with a complete
            // folder, and that case returned early. The manifest and its signature are written
            // into the folder before the rename.
            FileUtil.WriteThrough(Path.Combine(partial, ".manifest.json"), fleetJsonBytes);
            FileUtil.WriteThrough(Path.Combine(partial, ".manifest.sig"), fleetSig);
            // The old complete folder is deleted only now, after its replacement has passed
            // verification and it is no longer needed as a source.
            if (complete && !FileUtil.TryDeleteTree(appDir, "the differing complete app-" + stamp)) throw new LauncherFail(11, "delete differing app folder");
            MoveDir(partial, appDir);
            // The completion mark is written only after the folder carries its final name.
            StateStore.WriteComplete(appDir, stamp);
            // Previous takes the old Current only when that was a different stamp; SaveState then
            // drops it if that build is not complete.
            if (state.Current != "" && state.Current != stamp) state.Previous = state.Current;
            state.Current = stamp;
            state.LastFullVerifyUtc = StateStore.NowUtc();
            SaveState(root, state);
            Shell.UpdateEstimatedSize(c.Opt, doc.totalBytes);
            Log.Info("installed app-" + stamp + ": downloaded " + stats.Downloaded + " bytes, copied " + stats.Copied + " bytes, linked " + stats.Linked + " files");
            return new EngineResult { Stamp = stamp, Doc = doc, AppDir = appDir };
        }

        /// <summary>
        /// Checks run in a fixed order: fetch result, then signature length and verification, then
        /// the self-update hook, the format (up to 1), the parse, validation, the stamp match, and
        /// path resolution under .partial. The out arrays are set only when every check passes.
        /// </summary>
        internal static ManifestDoc FetchManifest(Ctx c, string stamp, out byte[] fleetJson, out byte[] fleetSig)
        {
            fleetJson = null; fleetSig = null;
            ManifestPair mp = Fetch.Manifest(c.Http, c.Cdn, stamp, c.Cancel);
            if (mp.FailCode != 0)
            {
                Log.Warn("no manifest for " + stamp + ": " + mp.Why);
                // Failure codes 3 and 4 are tolerated only when a complete local folder exists.
                // Any other code, or no complete folder, is thrown as the fetch reported it.
                if ((mp.FailCode == 3 || mp.FailCode == 4) && File.Exists(Path.Combine(Paths.AppDir(c.Root, stamp), ".complete"))) return null;
                throw new LauncherFail(mp.FailCode, mp.Why);
            }
            if (mp.Sig.Length != Paths.SigLength || !Manifest.Verify(mp.Json, mp.Sig, c.Key)) { Log.Error("manifest signature refused for " + stamp); throw new LauncherFail(5, "signature"); }
            // The hook sees the JSON only after its signature has verified. A true result ends the
            // run with SelfUpdatedRestart before the manifest is parsed.
            if (c.SelfUpdate != null && c.SelfUpdate(mp.Json)) throw new SelfUpdatedRestart();
            ManifestHead head = Manifest.PeekHead(mp.Json);
            if (head == null || head.format == null) { Log.Error("manifest has no readable format"); throw new LauncherFail(5, "format unreadable"); }
            // Format 1 and below are read; a newer format fails with code 13 instead of the code 5
            // used for the other refusals.
            if (head.format.Value > 1) { Log.Error("manifest format " + head.format.Value + " is newer than this launcher reads"); throw new LauncherFail(13, "format newer"); }
            ManifestDoc doc = Manifest.Parse(mp.Json);
            string reason = Manifest.Validate(doc);
            if (reason == null && doc.stamp != stamp) reason = "stamp " + Log.Ascii(doc.stamp) + " is not the stamp asked for";
            // Path resolution is checked against the .partial folder, the place where files will
            // actually be written.
            if (reason == null) reason = Manifest.CheckResolve(doc, Paths.PartialDir(c.Root, stamp));
            if (reason != null) { Log.Error("manifest refused: " + reason); throw new LauncherFail(5, reason); }
            fleetJson = mp.Json; fleetSig = mp.Sig;
            return doc;
        }

        /// <summary>
        /// Does nothing if stamp is already Current; otherwise the old Current moves to Previous
        /// and the state is saved.
        /// </summary>
        private static void PointCurrent(string root, StateData state, string stamp)
        {
            if (state.Current == stamp) return;
            if (state.Current != "") state.Previous = state.Current;
            state.Current = stamp;
            SaveState(root, state);
            Log.Info("state.json now points at " + stamp + " (previous " + state.Previous + ")");
        }

        /// <summary>
        /// Keeps one rule on every save: Previous is either empty or a different, complete build.
        /// For example, Previous equal to Current becomes "".
        /// </summary>
        internal static void SaveState(string root, StateData s)
        {
            if (s.Previous != "" && (s.Previous == s.Current || !StateStore.IsComplete(root, s.Previous))) s.Previous = "";
            StateStore.Save(root, s);
        }

        /// <summary>
        /// Keeps at most 4 locations per chunk hash, the first 4 added. A chunk found in 6 places
        /// keeps the first 4 in the order of the calls.
        /// </summary>
        private static void AddSrc(Dictionary<string, List<ChunkSrc>> d, string hash, string path, long offset)
        {
            List<ChunkSrc> list;
            if (!d.TryGetValue(hash, out list)) d[hash] = list = new List<ChunkSrc>();
            if (list.Count < 4) list.Add(new ChunkSrc { Path = path, Offset = offset });
        }

        /// <summary>
        /// Retries up to 10 times, 2 seconds apart, so there are 18 seconds of waiting before the
        /// last failure becomes LauncherFail code 11.
        /// </summary>
        private static void MoveDir(string from, string to)
        {
            for (int attempt = 1; ; attempt++)
            {
                try { Directory.Move(from, to); return; }
                catch (IOException e) { if (attempt >= 10) { Log.Error("rename failed 10 times: " + e.Message); throw new LauncherFail(11, "rename"); } Log.Warn("rename attempt " + attempt + " failed (" + e.GetType().Name + "); retry in 2 s"); System.Threading.Thread.Sleep(2000); }
                catch (UnauthorizedAccessException e) { if (attempt >= 10) { Log.Error("rename failed 10 times: " + e.Message); throw new LauncherFail(11, "rename"); } Log.Warn("rename attempt " + attempt + " refused; retry in 2 s"); System.Threading.Thread.Sleep(2000); }
            }
        }

        /// <summary>
        /// Two paths are the same file when volume and file index match. If either id cannot be
        /// read, they count as different.
        /// </summary>
        private static bool SameFile(string a, string b)
        {
            Native.FileId ia = Native.GetFileId(a), ib = Native.GetFileId(b);
            return ia != null && ib != null && ia.Volume == ib.Volume && ia.Index == ib.Index;
        }

        /// <summary>
        /// Checks each folder above the file, but not the file itself: each must be a non-link
        /// folder or absent, and never a file. For "bin/x/a.dll" it checks partial\bin and
        /// partial\bin\x, caching each answer case-insensitively.
        /// </summary>
        private static bool PlainPath(string partial, string rel, Dictionary<string, bool> cache)
        {
            string[] parts = rel.Split('/');
            string cur = partial;
            for (int i = 0; i < parts.Length - 1; i++)
            {
                cur = Path.Combine(cur, parts[i]);
                bool plain;
                if (!cache.TryGetValue(cur, out plain))
                {
                    DirectoryInfo di = new DirectoryInfo(cur);
                    plain = di.Exists ? !FileUtil.IsReparse(di) : !File.Exists(cur);
                    cache[cur] = plain;
                }
                if (!plain) return false;
            }
            return true;
        }

        /// <summary>
        /// Builds one plan per manifest file. A file is linked when the manifest allows it (link
        /// null or true) and an old file with the same sha256 and size still exists at that length
        /// and is not a link; the first such file wins. Every other file is filled by chunks.
        /// Existing content in .partial is resumed only when it is safe to write into.
        /// </summary>
        private static List<FilePlan> Plan(Ctx c, ManifestDoc m, string partial, OldIndex old)
        {
            List<FilePlan> plans = new List<FilePlan>(m.files.Length);
            bool partialOk = Directory.Exists(partial) && !FileUtil.IsReparse(new DirectoryInfo(partial));
            Dictionary<string, bool> plainCache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            long scanTotal = 0, scanned = 0;
            List<FilePlan> existing = new List<FilePlan>();
            for (int i = 0; i < m.files.Length; i++)
            {
                ManifestFile f = m.files[i];
                FilePlan p = new FilePlan { Index = i, F = f, Target = Path.Combine(partial, f.path.Replace('/', '\\')) };
                plans.Add(p);
                if (f.link == null || f.link.Value)
                {
                    List<OldFile> cands;
                    if (old.Files.TryGetValue(f.sha256, out cands))
                        foreach (OldFile o in cands)
                            if (o.Size == f.size)
                            {
                                FileInfo st = new FileInfo(o.Path);
                                if (st.Exists && st.Length == f.size && !FileUtil.IsReparse(st)) { p.Link = true; p.LinkFrom = o.Path; break; }
                            }
                }
                if (p.Link) continue;
                p.Have = new bool[f.chunks.Length];
                // With no usable .partial folder, which is absent or a link, nothing can be
                // resumed, so every chunk stays pending.
                if (!partialOk) continue;
                if (!PlainPath(partial, f.path, plainCache)) { p.Remove = true; continue; }
                FileInfo fi = new FileInfo(p.Target);
                if (fi.Exists)
                {
                    Native.FileId id = FileUtil.IsReparse(fi) ? null : Native.GetFileId(p.Target);
                    // A file that is a link, has an unreadable id, or has more than one link name
                    // is deleted and rewritten rather than written in place. A second name would
                    // share the bytes being written.
                    if (id == null || id.Links != 1) { p.Remove = true; continue; }
                    p.ExistingLen = fi.Length;
                    // Progress counts only bytes up to the manifest size; for example, an existing
                    // file of 12 MB for a 10 MB entry adds 10 MB.
                    scanTotal += Math.Min(fi.Length, f.size);
                    existing.Add(p);
                }
                else if (Directory.Exists(p.Target)) p.Remove = true;
            }
            if (existing.Count > 0)
            {
                c.Rep.Phase(0, scanTotal);
                using (SourceReader reader = new SourceReader())
                    foreach (FilePlan p in existing)
                        for (long i = 0; i < p.F.chunks.Length; i++)
                        {
                            c.Cancel.ThrowIfCancellationRequested();
                            int len = Manifest.ChunkLength(p.F.size, i);
                            long off = i * Paths.ChunkSize;
                            // Only whole chunks inside the existing length are checked. With 2.5
                            // chunks present, chunks 0 and 1 are hashed and the scan stops at
                            // chunk 2.
                            if (off + len > p.ExistingLen) break;
                            byte[] data = reader.Read(p.Target, off, len);
                            // An unreadable chunk (null) or a hash mismatch leaves Have false, so
                            // that chunk is refilled later.
                            if (data != null && Sha.Hex(data, len) == p.F.chunks[i]) p.Have[i] = true;
                            scanned += len;
                            c.Rep.Phase(scanned, scanTotal);
                        }
                Log.Info("resume: scanned " + scanned + " bytes of the .partial folder");
            }
            return plans;
        }

        /// <summary>
        /// need is the reserve plus, for each non-linked file, its size minus what is already
        /// present (zero if it will be removed). A 100 MB file with 40 MB present adds 60 MB. When
        /// space is short, app folders are deleted except Current, the target stamp, its .partial,
        /// and any folder a game process uses.
        /// </summary>
        private static void DiskCheck(Ctx c, List<FilePlan> plans, StateData state, string stamp)
        {
            long need = Paths.DiskReserve;
            foreach (FilePlan p in plans)
            {
                if (p.Link) continue;
                long have = p.Remove ? 0 : p.ExistingLen;
                need += Math.Max(0, p.F.size - have);
            }
            long free = FreeSpace(c);
            if (free >= need) return;
            Log.Warn("disk short: need " + need + " bytes, free " + free + "; deleting folders that will not survive this install");
            GameScan games = Games.Scan(c.Root, GameName(c.Root, state));
            // If any game process path could not be read, no folder is deleted at all; the recheck
            // below then decides.
            if (games.Unknown) Log.Warn("a game process path could not be read; no folder deleted");
            else if (Directory.Exists(c.Root))
                foreach (DirectoryInfo d in new DirectoryInfo(c.Root).EnumerateDirectories())
                {
                    string n = d.Name;
                    if (!Paths.NameStarts(n, "app-")) continue;
                    if (state.Current != "" && StringComparer.OrdinalIgnoreCase.Equals(n, "app-" + state.Current)) continue;
                    if (StringComparer.OrdinalIgnoreCase.Equals(n, "app-" + stamp) || StringComparer.OrdinalIgnoreCase.Equals(n, "app-" + stamp + ".partial") || games.Folders.Contains(n)) continue;
                    if (FileUtil.TryDeleteTree(d.FullName, n)) Log.Info("deleted " + n + " for disk space");
                }
            games.Dispose();
            free = FreeSpace(c);
            if (free >= need) return;
            Log.Error("disk short: need " + need + " bytes, free " + free);
            // The thrown failure carries the missing byte count and the drive, so the caller can
            // report how much space to free.
            throw new LauncherFail(6, "disk") { DiskMissing = need - free, Drive = Paths.DriveOf(c.Root) };
        }

        private static long FreeSpace(Ctx c)
        {
            // A FakeFree value of 0 or more replaces the real query.
            if (c.FakeFree >= 0) return c.FakeFree;
            int err;
            long free = Native.FreeBytes(c.Root, out err);
            if (free >= 0) return free;
            Log.Warn("free space of the root unreadable (error " + err + "); asking its drive root");
            string device = null;
            try { device = Path.GetPathRoot(c.Root); } catch (Exception) { }
            // Falls back to the path root of the root folder when the folder itself cannot be
            // queried.
            if (!string.IsNullOrEmpty(device)) free = Native.FreeBytes(device, out err);
            if (free >= 0) return free;
            Log.Error("free space unreadable (error " + err + "): nothing written");
            throw new LauncherFail(11, "free space unreadable");
        }

        internal static string GameName(string root, StateData state)
        {
            string n = null;
            // Takes the exe name from the current build's local manifest and falls back to a fixed
            // name when there is no Current or no name is found.
            if (state != null && state.Current != "") n = LocalManifest.PeekExeName(Paths.AppDir(root, state.Current));
            return n ?? "SurvivalFable5";
        }

        /// <summary>
        /// Builds case-insensitive sets of manifest file paths and all their parent folders, using
        /// Windows separators. For example, "a/b/c.dll" adds the file "a\b\c.dll" and the folders
        /// "a" and "a\b".
        /// </summary>
        private static void CleanExtras(string partial, ManifestDoc m)
        {
            if (FileUtil.IsReparse(new DirectoryInfo(partial))) { Log.Error("app-*.partial became a junction or link; nothing deleted through it"); throw new LauncherFail(11, "partial is a link"); }
            HashSet<string> files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ManifestFile f in m.files)
            {
                string w = f.path.Replace('/', '\\');
                files.Add(w);
                for (int i = w.IndexOf('\\'); i >= 0; i = w.IndexOf('\\', i + 1)) dirs.Add(w.Substring(0, i));
            }
            CleanDir(partial, "", files, dirs);
        }

        /// <summary>
        /// Walks .partial using rel as the path prefix. Link entries are removed without descending
        /// into them. Listed folders are recursed into, other folders are deleted whole, and
        /// unlisted files are deleted.
        /// </summary>
        private static void CleanDir(string dir, string rel, HashSet<string> files, HashSet<string> dirs)
        {
            foreach (FileSystemInfo e in new DirectoryInfo(dir).EnumerateFileSystemInfos())
            {
                string key = rel + e.Name;
                if (FileUtil.IsReparse(e)) { FileUtil.DeleteTree(e.FullName); continue; }
                if (e is DirectoryInfo)
                {
                    if (dirs.Contains(key)) CleanDir(e.FullName, key + "\\", files, dirs);
                    else FileUtil.DeleteTree(e.FullName);
                }
                else if (!files.Contains(key)) FileUtil.DeleteFile(e.FullName);
            }
        }

        /// <summary>
        /// Works in three stages. First each missing chunk is queued either for reuse, when its
        /// hash is known locally, or as a download job, one per distinct hash. Then every target is
        /// created at its exact size. Last, reuse copies are made under a FileWriters set, and the
        /// remaining jobs are downloaded.
        /// </summary>
        internal static void Fill(Ctx c, List<FilePlan> plans, string[] targets, OldIndex old,
            Dictionary<string, List<ChunkSrc>> sources, FillStats stats, bool announce)
        {
            List<KeyValuePair<FilePlan, long>> reuse = new List<KeyValuePair<FilePlan, long>>();
            Dictionary<string, DlJob> jobs = new Dictionary<string, DlJob>(StringComparer.Ordinal);
            int[] pending = new int[targets.Length];
            // Sorts the caller's list in place so that work is queued in manifest order.
            plans.Sort(delegate(FilePlan a, FilePlan b) { return a.Index.CompareTo(b.Index); });
            foreach (FilePlan p in plans)
                for (long i = 0; i < p.F.chunks.Length; i++)
                {
                    if (p.Have[i]) continue;
                    pending[p.Index]++;
                    string h = p.F.chunks[i];
                    if (old.Chunks.ContainsKey(h) || sources.ContainsKey(h)) reuse.Add(new KeyValuePair<FilePlan, long>(p, i));
                    else AddJob(jobs, h, Manifest.ChunkLength(p.F.size, i), p.Index, i * Paths.ChunkSize);
                }
            long downloadTotal = 0;
            // Each distinct hash is counted once, however many targets it fans out to.
            foreach (DlJob j in jobs.Values) downloadTotal += j.Length;
            c.Rep.SetDownloadTotal(downloadTotal);

            foreach (FilePlan f in plans)
            {
                c.Cancel.ThrowIfCancellationRequested();
                Directory.CreateDirectory(Path.GetDirectoryName(f.Target));
                // Targets marked for removal are deleted here, just before being recreated as
                // plain files.
                if (f.Remove && (File.Exists(f.Target) || Directory.Exists(f.Target))) FileUtil.DeleteTree(f.Target);
                f.Remove = false;
                // OpenOrCreate keeps existing bytes, so resumed chunks survive; SetLength then
                // trims or extends the file to the manifest size.
                using (FileStream fs = new FileStream(f.Target, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read | FileShare.Delete, 1))
                {
                    if (fs.Length != f.F.size) fs.SetLength(f.F.size);
                    // Files with nothing pending are final already, so they are flushed to disk
                    // now.
                    if (pending[f.Index] == 0) fs.Flush(true);
                }
            }
            using (FileWriters writers = new FileWriters(targets, pending))
            {
                long reuseTotal = 0, reused = 0;
                foreach (KeyValuePair<FilePlan, long> kv in reuse) reuseTotal += Manifest.ChunkLength(kv.Key.F.size, kv.Value);
                c.Rep.Phase(0, reuseTotal);
                using (SourceReader reader = new SourceReader())
                {
                    foreach (KeyValuePair<FilePlan, long> kv in reuse)
                    {
                        c.Cancel.ThrowIfCancellationRequested();
                        FilePlan p = kv.Key;
                        long i = kv.Value;
                        string h = p.F.chunks[i];
                        int len = Manifest.ChunkLength(p.F.size, i);
                        long off = i * Paths.ChunkSize;
                        byte[] data = null;
                        List<ChunkSrc> cand;
                        // Old-build chunks are tried first, then chunks in this build; each
                        // candidate is hashed, and the first match is used.
                        if (old.Chunks.TryGetValue(h, out cand)) data = ReadVerified(reader, cand, len, h);
                        if (data == null && sources.TryGetValue(h, out cand)) data = ReadVerified(reader, cand, len, h);
                        // A reuse chunk that fails its hash is downloaded instead, by adding it as
                        // a job before the job list is built.
                        if (data == null) { Log.Warn("a reused chunk failed its sha256 on read; downloading it instead: " + h); AddJob(jobs, h, len, p.Index, off); continue; }
                        writers.Write(p.Index, off, data, len);
                        reused += len;
                        stats.Copied += len;
                        c.Rep.Phase(reused, reuseTotal);
                    }
                }
                List<DlJob> list = new List<DlJob>(jobs.Values);
                // Jobs are ordered by their earliest target file, then offset, so downloads run
                // roughly in manifest order.
                list.Sort(delegate(DlJob a, DlJob b) { return a.FirstFile != b.FirstFile ? a.FirstFile.CompareTo(b.FirstFile) : a.FirstOffset.CompareTo(b.FirstOffset); });
                long todo = 0;
                foreach (DlJob j in list) todo += j.Length;
                if (announce) c.Rep.State("downloading");
                ChunkDownloader.Run(c, list, writers, c.Rep);
                // Adds the byte count of distinct jobs, not the total written across every target.
                stats.Downloaded += todo;
            }
        }

        /// <summary>
        /// Returns the first candidate whose bytes hash to the expected value, or null if none does
        /// or none can be read.
        /// </summary>
        private static byte[] ReadVerified(SourceReader reader, List<ChunkSrc> cand, int len, string hash)
        {
            foreach (ChunkSrc z in cand)
            {
                byte[] data = reader.Read(z.Path, z.Offset, len);
                if (data != null && Sha.Hex(data, len) == hash) return data;
            }
            return null;
        }

        /// <summary>
        /// Merges targets per hash and keeps the smallest target position as the job's first
        /// position. A hash first needed at file 5 and then at file 2 ends with FirstFile 2.
        /// </summary>
        private static void AddJob(Dictionary<string, DlJob> jobs, string hash, int len, int file, long offset)
        {
            DlJob j;
            if (!jobs.TryGetValue(hash, out j)) jobs[hash] = j = new DlJob { Hash = hash, Length = len, FirstFile = file, FirstOffset = offset };
            else if (file < j.FirstFile || (file == j.FirstFile && offset < j.FirstOffset)) { j.FirstFile = file; j.FirstOffset = offset; }
            j.Targets.Add(new ChunkTarget(file, offset));
        }

        /// <summary>
        /// Two threads share the next counter, which starts at -1, so the first increment yields
        /// index 0. A file passes only if it exists, has the manifest size, and its whole-file
        /// sha256 matches. Other errors mark it bad; cancellation is raised after both threads have
        /// joined.
        /// </summary>
        internal static List<FilePlan> VerifyFiles(Ctx c, List<FilePlan> plans)
        {
            long total = 0;
            foreach (FilePlan p in plans) total += p.F.size;
            long done = 0;
            int next = -1;
            List<FilePlan> bad = new List<FilePlan>();
            Exception error = null;
            c.Rep.Phase(0, total);
            Thread[] threads = new Thread[2];
            for (int t = 0; t < 2; t++)
            {
                threads[t] = new Thread(delegate()
                {
                    int i;
                    while ((i = System.Threading.Interlocked.Increment(ref next)) < plans.Count)
                    {
                        FilePlan p = plans[i];
                        bool ok;
                        try
                        {
                            FileInfo st = new FileInfo(p.Target);
                            ok = st.Exists && st.Length == p.F.size &&
                                Sha.File(p.Target, c.Cancel, delegate(int n) { c.Rep.Phase(System.Threading.Interlocked.Add(ref done, n), total); }) == p.F.sha256;
                        }
                        catch (OperationCanceledException e) { lock (bad) { error = e; } return; }
                        catch (Exception e) { Log.Warn("could not hash " + p.F.path + ": " + e.GetType().Name + ": " + e.Message); ok = false; }
                        // bad is shared by both threads, so every add takes its lock; the order of
                        // the results follows thread timing.
                        if (!ok) lock (bad) bad.Add(p);
                    }
                });
                threads[t].IsBackground = true;
                threads[t].Start();
            }
            foreach (Thread th in threads) th.Join();
            if (error != null || c.Cancel.IsCancellationRequested) throw new OperationCanceledException();
            return bad;
        }

        internal static void RepairInPlace(Ctx c, StateData state, LocalManifest lm, string stamp)
        {
            // Same conversion as Run: only filesystem exceptions become code 11.
            try { RepairCore(c, state, lm, stamp); }
            catch (IOException e) { Log.Error("filesystem: " + e.GetType().Name + ": " + e.Message); throw new LauncherFail(11, "filesystem"); }
            catch (UnauthorizedAccessException e) { Log.Error("filesystem: " + e.GetType().Name + ": " + e.Message); throw new LauncherFail(11, "filesystem"); }
        }

        /// <summary>
        /// Works in place on an installed folder with no .partial. If every file matches, only the
        /// verify time is recorded. Otherwise the failing files are deleted and filled from chunks
        /// of the other files and the Previous build, and they must then verify again.
        /// </summary>
        private static void RepairCore(Ctx c, StateData state, LocalManifest lm, string stamp)
        {
            string appDir = lm.Dir;
            List<FilePlan> plans = new List<FilePlan>();
            for (int i = 0; i < lm.Doc.files.Length; i++)
            {
                ManifestFile f = lm.Doc.files[i];
                plans.Add(new FilePlan { Index = i, F = f, Target = Path.Combine(appDir, f.path.Replace('/', '\\')), Have = new bool[f.chunks.Length] });
            }
            c.Rep.SetStamp(stamp);
            c.Rep.State("verifying");
            List<FilePlan> bad = VerifyFiles(c, plans);
            if (bad.Count == 0) { Log.Info("repair: every file of app-" + stamp + " matches its manifest"); c.Rep.State("finishing"); state.LastFullVerifyUtc = StateStore.NowUtc(); SaveState(c.Root, state); return; }
            // The completion mark is removed before any file changes and is written again only
            // after the refetch verifies, so a failed repair leaves the folder unmarked.
            FileUtil.DeleteFile(Path.Combine(appDir, ".complete"));
            HashSet<int> reFetch = new HashSet<int>();
            foreach (FilePlan f in bad) { Log.Warn("repair: " + f.F.path + " failed its sha256; fetching it again"); reFetch.Add(f.Index); if (File.Exists(f.Target) || Directory.Exists(f.Target)) FileUtil.DeleteTree(f.Target); }
            Dictionary<string, List<ChunkSrc>> sources = new Dictionary<string, List<ChunkSrc>>(StringComparer.Ordinal);
            foreach (FilePlan p in plans)
                if (!reFetch.Contains(p.Index))
                    for (int i = 0; i < p.F.chunks.Length; i++) AddSrc(sources, p.F.chunks[i], p.Target, (long)i * Paths.ChunkSize);
            OldIndex old = new OldIndex();
            // Previous is used as a source only when it is a different, complete build whose
            // manifest copy verifies.
            if (state.Previous != "" && state.Previous != stamp && StateStore.IsComplete(c.Root, state.Previous))
            {
                LocalManifest pc = LocalManifest.Load(Paths.AppDir(c.Root, state.Previous), c.Key, state.Previous);
                if (pc != null) old.Add(pc);
            }
            string[] targets = new string[lm.Doc.files.Length];
            foreach (FilePlan p in plans) targets[p.Index] = p.Target;
            FillStats stats = new FillStats();
            c.Rep.State("preparing");
            // Only failing files are filled; their Have arrays are all false, so every chunk is
            // pending.
            Fill(c, bad, targets, old, sources, stats, true);
            c.Rep.State("verifying");
            if (VerifyFiles(c, bad).Count > 0) throw new LauncherFail(5, "repair refetch failed its sha256");
            StateStore.WriteComplete(appDir, stamp);
            Log.Info("repair: re-fetched " + bad.Count + " files (downloaded " + stats.Downloaded + " bytes, copied " + stats.Copied + " bytes)");
            c.Rep.State("finishing");
            state.LastFullVerifyUtc = StateStore.NowUtc();
            SaveState(c.Root, state);
        }

        /// <summary>
        /// Records Current as LastGood, then deletes app folders that no game process uses.
        /// .partial folders are kept only for the fleet stamp (all are kept when fleet is null),
        /// and full folders are kept only for Current and Previous. Errors during the sweep are
        /// logged and the remaining steps still run.
        /// </summary>
        internal static void Cleanup(string root, StateData state, string fleet, string keepProgress)
        {
            state.LastGood = state.Current;
            GameScan games = Games.Scan(root, GameName(root, state));
            try
            {
                if (games.Unknown) Log.Warn("cleanup: a game process path could not be read; no folder deleted");
                else
                    foreach (DirectoryInfo d in new DirectoryInfo(root).EnumerateDirectories())
                    {
                        string n = d.Name;
                        if (!Paths.NameStarts(n, "app-") || games.Folders.Contains(n)) continue;
                        bool isPartial = n.EndsWith(".partial", StringComparison.OrdinalIgnoreCase);
                        // Drops the "app-" prefix; for a .partial the last 8 characters go too, so
                        // "app-abc.partial" gives "abc".
                        string stamp = n.Substring(4);
                        if (isPartial)
                        {
                            stamp = stamp.Substring(0, stamp.Length - 8);
                            if (fleet == null || stamp == fleet) continue;
                        }
                        else if (stamp == state.Current || (state.Previous != "" && stamp == state.Previous)) continue;
                        if (FileUtil.TryDeleteTree(d.FullName, n)) Log.Info("cleanup: deleted " + n);
                    }
            }
            catch (Exception e) { Log.Warn("cleanup failed: " + e.GetType().Name + ": " + e.Message); }
            finally { games.Dispose(); }
            ProgressFile.DeleteOld(root, keepProgress);
            string backup = Path.Combine(root, "CyveVo.exe.old");
            // The backup exe is deleted only while the main exe exists beside it.
            if (File.Exists(backup) && File.Exists(Path.Combine(root, "CyveVo.exe")))
            {
                try { FileUtil.DeleteFile(backup); Log.Info("cleanup: deleted CyveVo.exe.old"); }
                catch (Exception e) { Log.Warn("cleanup: CyveVo.exe.old not deleted: " + e.GetType().Name); }
            }
            // The state save is last and only logged on failure, so a failed write does not stop
            // the cleanup.
            try { SaveState(root, state); } catch (Exception e) { Log.Warn("cleanup: state.json not written: " + e.GetType().Name); }
        }
    }
}
