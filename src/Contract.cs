using System;
using System.Collections.Generic;

namespace CyveVo.Launcher
{
    /// <summary>Self-update constants and path rules.</summary>
    internal static class Paths
    {
        internal const string DefaultApi = "https://api.cyvevo.example/sf_main";
        internal const string DefaultCdn = "https://cdn.launcher.example";
        internal const string CdnHost = "cdn.launcher.example";
        internal const string LauncherExe = "CyveVo.exe";
        internal const string LauncherNew = "CyveVo.exe.new";
        internal const string LauncherOld = "CyveVo.exe.old";
        internal const string StateFile = "state.json";
        internal const string StateTmp = "state.json.tmp";
        internal const string UpdateDir = "update";
        internal const string LogsDir = "logs";
        internal const string AppPrefix = "app-";
        internal const string PartialSuffix = ".partial";

        internal const string CompleteName = ".complete";
        internal const string ManifestCopy = ".manifest.json";
        internal const string SigCopy = ".manifest.sig";
        internal const string DefaultGameName = "SurvivalFable5"; // the app folder's exe name when state.json names none
        internal const string UninstallFolderPrefix = "CyveVo-Uninstall-"; // plus a random token
        internal const string UninstallExe = "CyveVo-Uninstall.exe";
        internal const string UninstallLog = "CyveVo-Uninstall.log";

        /// <summary>
        /// 1 &lt;&lt; 20 is 1,048,576 bytes, one MiB per chunk.
        /// </summary>
        internal const int ChunkSize = 1 << 20;
        internal const int SigLength = 384;
        internal const long ManifestCap = 32L * 1024 * 1024;
        internal const long SigCap = 4096;
        internal const long WorldConfigCap = 262144;
        /// <summary>
        /// 64 × 1024³ is 68,719,476,736 bytes per file.
        /// </summary>
        internal const long MaxFileSize = 64L * 1024 * 1024 * 1024;
        internal const int MaxFiles = 100000;
        internal const long DiskReserve = 256L * 1024 * 1024;
        internal const long LauncherCap = 256L * 1024 * 1024;

        private static readonly System.Text.RegularExpressions.Regex StampRe
            = new System.Text.RegularExpressions.Regex(@"\A[A-Za-z0-9][A-Za-z0-9._-]{0,31}\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        private static readonly System.Text.RegularExpressions.Regex ProgressNameRe
            = new System.Text.RegularExpressions.Regex(@"\Aprogress-[0-9]{1,10}\.json\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        private static readonly System.Text.RegularExpressions.Regex LabKeyRe
            = new System.Text.RegularExpressions.Regex(@"\A[A-Za-z0-9._-]{1,64}\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        internal static bool IsStamp(string s) { return s != null && StampRe.IsMatch(s); }
        internal static bool IsLabKeyName(string s) { return s != null && LabKeyRe.IsMatch(s); }

        /// <summary>%LOCALAPPDATA%\CyveVo, the root a plain run uses.</summary>
        internal static string DefaultRoot()
        {
            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyveVo");
        }

        /// <summary>The root the launcher actually works in and gives its children. Strips a trailing separator that GetFullPath keeps, and
        /// for an existing folder takes the long form when one is given back.</summary>
        internal static string NormalizeDir(string dir)
        {
            string r = System.IO.Path.GetFullPath(dir);
            while (r.Length > 3 && (r.EndsWith("\\", StringComparison.Ordinal) || r.EndsWith("/", StringComparison.Ordinal))) r = r.Substring(0, r.Length - 1);
            if (System.IO.Directory.Exists(r))
            {
                string onDisk = Native.LongPath(r);
                // An empty answer keeps the full path as it was.
                if (!string.IsNullOrEmpty(onDisk)) r = onDisk; // the long form for an existing folder; everything else untouched
            }
            return r;
        }

        internal static string AppDir(string root, string stamp) { return System.IO.Path.Combine(root, AppPrefix + stamp); }
        internal static string PartialDir(string root, string stamp) { return System.IO.Path.Combine(root, AppPrefix + stamp + PartialSuffix); }

        /// <summary>The per-root mutex name: 16 lower hex of the SHA-256 of the lower-invariant full root.</summary>
        internal static string MutexName(string root)
        {
            byte[] h;
            using (var sha = new System.Security.Cryptography.SHA256Cng())
                h = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(root.ToLowerInvariant()));
            // The "Local\" prefix puts the mutex in this session's namespace; 16 hex characters
            // are the first 8 hash bytes.
            return "Local\\CyveVo.Launcher." + Hex.Lower(h).Substring(0, 16);
        }

        /// <summary>--progress argument validity: exactly (root)\update\progress-(digits).json, one level under the update folder
        /// (string compare, no IO). The root folder may be named anything. Returns the normalized path on success.</summary>
        internal static string CheckProgressPath(string root, string candidate)
        {
            if (string.IsNullOrEmpty(candidate) || string.IsNullOrEmpty(root)) return null;
            string full;
            // GetFullPath resolves ".." and relative parts first, so "update\x\..\progress-1.json"
            // still passes.
            try { full = System.IO.Path.GetFullPath(candidate); } catch { return null; }
            string name = System.IO.Path.GetFileName(full);
            string dir = System.IO.Path.GetDirectoryName(full);
            if (name == null || dir == null || !ProgressNameRe.IsMatch(name)) return null;
            string want;
            try { want = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, UpdateDir)); } catch { return null; }
            // Trailing separators are trimmed on both sides so a root ending in a backslash still
            // matches.
            if (!string.Equals(dir.TrimEnd('\\'), want.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return null;
            return System.IO.Path.Combine(want, name);
        }

        /// <summary>Structural relative path rule. Null if OK, else why.</summary>
        internal static string CheckManifestPath(string p)
        {
            if (p == null) return "missing";
            if (p.Length < 1 || p.Length > 200) return "length";
            for (int i = 0; i < p.Length; i++)
            {
                char c = p[i];
                // Anything outside 0x20–0x7E fails, so no Unicode look-alikes or control
                // characters get through.
                if (c < 0x20 || c > 0x7E) return "not printable ASCII";
                switch (c)
                {
                    case '<': case '>': case ':': case '"': case '\\': case '|': case '?': case '*':
                        return "forbidden character";
                }
                // A tilde followed by a digit looks like a short 8.3 name that could alias another
                // file.
                if (c == '~' && i + 1 < p.Length && p[i + 1] >= '0' && p[i + 1] <= '9') return "8.3 alias";
            }
            if (p[0] == '/') return "absolute";
            // Splitting on '/' turns a leading, doubled or trailing slash into an empty segment,
            // which fails the length check.
            foreach (string seg in p.Split('/'))
            {
                if (seg.Length < 1 || seg.Length > 100) return "segment length";
                if (seg == "." || seg == "..") return "dot segment";
                char last = seg[seg.Length - 1];
                // Windows drops a trailing dot or space, so "a." and "a" would name one file.
                if (last == ' ' || last == '.') return "trailing space or dot";
                string bare = seg;
                int dot = bare.IndexOf('.');
                // The name before the first dot counts, so "con.txt" and "nul.tar.gz" are still
                // device names.
                if (dot >= 0) bare = bare.Substring(0, dot);
                bare = bare.TrimEnd(' ');
                if (IsDevice(bare)) return "device name";
            }
            return null;
        }

        private static readonly string[] Devices = { "CON", "PRN", "AUX", "NUL", "CONIN$", "CONOUT$" };

        private static bool IsDevice(string bare)
        {
            foreach (string d in Devices) if (string.Equals(bare, d, StringComparison.OrdinalIgnoreCase)) return true;
            // Covers COM0–COM9 and LPT0–LPT9; a superscript digit never gets here, since it is
            // refused above as not ASCII.
            if (bare.Length == 4)
            {
                string pre = bare.Substring(0, 3);
                char d = bare[3];
                if ((string.Equals(pre, "COM", StringComparison.OrdinalIgnoreCase) || string.Equals(pre, "LPT", StringComparison.OrdinalIgnoreCase))
                    && d >= '0' && d <= '9') return true;
            }
            return false;
        }

        /// <summary>Prefix containment ONLY, no file-system canonicalization: folder + "\\" as a prefix, case-insensitively, plus the
        /// pure path-math check that the combined string resolves to something under the folder.</summary>
        internal static bool ResolvesInside(string folder, string relPath)
        {
            try
            {
                // Taken through GetFullPath like the combined path, so both use the host's
                // separator; on Windows a full folder comes back as it was.
                string pre = System.IO.Path.GetFullPath(folder.TrimEnd('\\') + "\\");
                // "a/../../x" resolves out of the folder and fails the StartsWith test.
                string full = System.IO.Path.GetFullPath(pre + relPath.Replace('/', '\\'));
                // The length test refuses a path that resolves to the folder itself.
                return full.StartsWith(pre, StringComparison.OrdinalIgnoreCase) && full.Length > pre.Length;
            }
            catch { return false; }
        }

        /// <summary>The allowed-base rule: https, no user info, default port, no query or fragment, the CDN host or a
        /// subdomain of the product's domain. Null if rejected.</summary>
        internal static string AllowedBase(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length > 512) return null;
            foreach (char ch in value)
                if (ch <= 0x20 || ch > 0x7E || ch == '?' || ch == '#' || ch == '\\') return null;
            Uri u;
            if (!Uri.TryCreate(value, UriKind.Absolute, out u)) return null;
            if (!string.Equals(u.Scheme, "https", StringComparison.Ordinal)) return null;
            if (!string.IsNullOrEmpty(u.UserInfo)) return null;
            if (!u.IsDefaultPort) return null;
            if (!string.IsNullOrEmpty(u.Query) || !string.IsNullOrEmpty(u.Fragment)) return null;
            string host = (u.IdnHost ?? "").ToLowerInvariant();
            // The length test refuses the bare ".cyvevo.example"; IdnHost compares the ASCII
            // form of an international host.
            if (host != CdnHost && !(host.EndsWith(".cyvevo.example", StringComparison.Ordinal) && host.Length > ".cyvevo.example".Length)) return null;
            // The trailing slash is cut so callers can append "/path" without doubling it.
            return value.TrimEnd('/');
        }

        /// <summary>The exact CRT quoting, MSDN's Parsing C++ Command-Line Arguments rule spelled out:
        /// backslashes double only when followed by a quote or the end.</summary>
        internal static string QuoteArg(string s)
        {
            // An empty string still gets quoted, as "", so it stays one argument.
            if (s.Length > 0 && s.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0) return s;
            var sb = new System.Text.StringBuilder();
            sb.Append('"');
            for (int i = 0; i < s.Length; i++)
            {
                int bs = 0;
                while (i < s.Length && s[i] == '\\') { bs++; i++; }
                // Trailing backslashes are doubled so the closing quote is not escaped: a\ becomes
                // "a\\".
                if (i == s.Length) { sb.Append('\\', bs * 2); break; }
                // Backslashes before a quote double, plus one that escapes the quote: a\"b becomes
                // "a\\\"b".
                if (s[i] == '"') { sb.Append('\\', bs * 2 + 1); sb.Append('"'); }
                else { sb.Append('\\', bs); sb.Append(s[i]); }
            }
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>Child re-invocation: same image, finished args.</summary>
        internal static string JoinArgs(IList<string> args)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < args.Count; i++) { if (i > 0) sb.Append(' '); sb.Append(QuoteArg(args[i])); }
            return sb.ToString();
        }

        /// <summary>The root's drive key, "C:" (upper case), for the free-space query.</summary>
        internal static string DriveOf(string root)
        {
            try
            {
                string pr = System.IO.Path.GetPathRoot(root) ?? "";
                if (pr.Length >= 2 && pr[1] == ':') return pr.Substring(0, 2).ToUpperInvariant();
                return pr.TrimEnd('\\');
            }
            catch { return "C:"; }
        }

        internal static bool NameStarts(string name, string prefix) // ORDINAL, never CurrentCulture
        { return name != null && name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase); }
    }

    /// <summary>Shared hex helpers.</summary>
    internal static class Hex
    {
        private static readonly char[] Digits = "0123456789abcdef".ToCharArray();
        internal static string Lower(byte[] b)
        {
            var c = new char[b.Length * 2];
            // Each byte gives two lower-case characters, high nibble first: 0xA5 gives "a5".
            for (int i = 0; i < b.Length; i++) { c[i * 2] = Digits[b[i] >> 4]; c[i * 2 + 1] = Digits[b[i] & 15]; }
            return new string(c);
        }
        /// <summary>Parse hex; null for odd length or a non-hex character. Accepts upper and lower case.</summary>
        internal static byte[] Parse(string hex)
        {
            if (hex == null || (hex.Length & 1) != 0) return null;
            var r = new byte[hex.Length / 2];
            for (int i = 0; i < r.Length; i++)
            {
                int hi = Val(hex[i * 2]), lo = Val(hex[i * 2 + 1]);
                if (hi < 0 || lo < 0) return null;
                r[i] = (byte)((hi << 4) | lo);
            }
            return r;
        }
        private static int Val(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }
        /// <summary>Exactly 64 characters, all lower hex (not upper: the wire form is lower).</summary>
        internal static bool Is64(string s)
        {
            if (s == null || s.Length != 64) return false;
            // Upper case is refused here, while Parse accepts it.
            foreach (char c in s) if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false;
            return true;
        }
    }
}
