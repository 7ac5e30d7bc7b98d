using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace CyveVo.Launcher
{
    // state.json in the root: read, written whole through state.json.tmp, and rebuilt from the
    // complete app-* folders when it is missing or unreadable.
    internal static class StateStore
    {
        private const long StateCap = 1024 * 1024;

        /// <summary>
        /// The state of the root. A missing or unreadable state.json is rebuilt from the complete
        /// app-* folders whose manifest copies verify with the key: the fleet's stamp is current when
        /// it is among them, else the newest; the next newest is previous. <paramref name="repaired"/>
        /// says the caller holds a rebuilt state that is not on disk yet.
        /// </summary>
        internal static StateData Load(string root, KeyPair key, string fleet, out bool repaired)
        {
            StateData s = TryRead(root);
            repaired = s == null && Directory.Exists(root);
            if (s != null) return s;
            s = new StateData { InstalledUtc = NowUtc() };
            if (!repaired) return s;
            List<LocalManifest> builds = new List<LocalManifest>();
            foreach (DirectoryInfo d in new DirectoryInfo(root).EnumerateDirectories(Paths.AppPrefix + "*"))
            {
                string stamp = d.Name.Substring(Paths.AppPrefix.Length);
                if (!Paths.IsStamp(stamp) || !IsComplete(root, stamp)) continue;
                LocalManifest m = LocalManifest.Load(d.FullName, key, stamp);
                if (m != null) builds.Add(m);
            }
            // The fleet's build first, then the newest by the time each was published.
            builds.Sort(delegate(LocalManifest a, LocalManifest b)
            {
                if ((a.Doc.stamp == fleet) != (b.Doc.stamp == fleet)) return a.Doc.stamp == fleet ? -1 : 1;
                return string.CompareOrdinal(b.Doc.publishedUtc, a.Doc.publishedUtc);
            });
            foreach (LocalManifest m in builds) s.Installed.Add(m.Doc.stamp);
            if (builds.Count > 0) s.Current = s.LastGood = builds[0].Doc.stamp;
            if (builds.Count > 1) s.Previous = builds[1].Doc.stamp;
            Log.Warn("state.json missing or unreadable: rebuilt from " + builds.Count + " complete build(s), current " + Log.Ascii(s.Current));
            return s;
        }

        /// <summary>The state on disk, or null when state.json is missing, unreadable or not format 1.</summary>
        internal static StateData TryRead(string root)
        {
            if (root == null) return null;
            byte[] b = FileUtil.ReadCapped(Path.Combine(root, Paths.StateFile), StateCap);
            if (b == null) return null;
            try
            {
                Dictionary<string, object> d = MiniJson.Parse(Encoding.UTF8.GetString(b)) as Dictionary<string, object>;
                if (d == null || Json.Int(d, "format") != 1) return null;
                StateData s = new StateData
                {
                    Current = Json.Text(d, "current") ?? "",
                    Previous = Json.Text(d, "previous") ?? "",
                    LastGood = Json.Text(d, "lastGood") ?? "",
                    LastFullVerifyUtc = Json.Text(d, "lastFullVerifyUtc") ?? "",
                    InstalledUtc = Json.Text(d, "installedUtc") ?? "",
                };
                // The stamps name folders under the root, so one that breaks the stamp rule makes
                // the file unreadable.
                if ((s.Current != "" && !Paths.IsStamp(s.Current)) || (s.Previous != "" && !Paths.IsStamp(s.Previous))) return null;
                object installed;
                if (d.TryGetValue("installed", out installed) && installed is List<object>)
                    foreach (object o in (List<object>)installed)
                        if (o is string) s.Installed.Add((string)o);
                return s;
            }
            catch (FormatException) { return null; }
        }

        internal static void Save(string root, StateData s)
        {
            AtomicFile.Write(Path.Combine(root, Paths.StateFile), Encoding.ASCII.GetBytes(s.ToJson()), 5);
        }

        /// <summary>The finisher's test: a state.json of format 1 stands in the root.</summary>
        internal static bool IsValidStateFile(string root)
        {
            return TryRead(root) != null;
        }

        internal static bool IsComplete(string root, string stamp)
        {
            return File.Exists(Path.Combine(Paths.AppDir(root, stamp), Paths.CompleteName));
        }

        /// <summary>Marks a verified folder complete; the marker holds its stamp.</summary>
        internal static void WriteComplete(string appDir, string stamp)
        {
            FileUtil.WriteThrough(Path.Combine(appDir, Paths.CompleteName), Encoding.ASCII.GetBytes(stamp + "\n"));
        }

        internal static string NowUtc()
        {
            return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }
    }
}
