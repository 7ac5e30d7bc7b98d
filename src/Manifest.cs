/*
 * Models a signed JSON manifest of a downloaded folder and decides whether it can be trusted.
 * LocalManifest.Load runs the order that matters: capped reads, a signature check over the exact
 * bytes, a lenient format probe, the full parse, Validate's rules, an optional stamp match, and
 * last CheckResolve against the folder. Parsing stays forgiving and returns null on any error, so
 * every refusal comes from Verify, Validate or CheckResolve. PeekExeName is the one reader that
 * skips the signature.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace CyveVo.Launcher {

    /// <summary>
    /// Every member but launcher is required, so a document missing one makes the serializer throw
    /// and Read return null.
    /// </summary>
    [DataContract]
    public sealed class ManifestDoc {
        [DataMember(Name = "format", IsRequired = true)]
        public int format;
        [DataMember(Name = "product", IsRequired = true)]
        public string product;
        [DataMember(Name = "stamp", IsRequired = true)]
        public string stamp;
        [DataMember(Name = "builtUtc", IsRequired = true)]
        public string builtUtc;
        [DataMember(Name = "exe", IsRequired = true)]
        public string exe;
        [DataMember(Name = "chunkSize", IsRequired = true)]
        public int chunkSize;
        [DataMember(Name = "totalBytes", IsRequired = true)]
        public long totalBytes;
        [DataMember(Name = "fileCount", IsRequired = true)]
        public int fileCount;
        [DataMember(Name = "files", IsRequired = true)]
        public ManifestFile[] files;
        [DataMember(Name = "launcher", IsRequired = false)]
        public LauncherEntry launcher;
        [DataMember(Name = "publishedUtc", IsRequired = true)]
        public string publishedUtc;
    }

    [DataContract]
    public sealed class ManifestFile {
        [DataMember(Name = "path", IsRequired = true)]
        public string path;
        [DataMember(Name = "size", IsRequired = true)]
        public long size;
        [DataMember(Name = "sha256", IsRequired = true)]
        public string sha256;
        [DataMember(Name = "chunks", IsRequired = true)]
        public string[] chunks;
        // null and false are the same.
        [DataMember(Name = "link", IsRequired = false, EmitDefaultValue = false)]
        public bool? link;
    }

    /// <summary>
    /// Optional; when present Validate needs size from 1 to Paths.LauncherCap and a 64-digit hex
    /// sha256.
    /// </summary>
    [DataContract]
    public sealed class LauncherEntry {
        [DataMember(Name = "size", IsRequired = true)]
        public long size;
        [DataMember(Name = "sha256", IsRequired = true)]
        public string sha256;
    }

    // A probe read of the format field before the full document is
    // judged. Nothing here is required.
    [DataContract]
    public sealed class ManifestHead {
        /// <summary>
        /// Nullable so a missing format reads as null, not 0; Load accepts only 1.
        /// </summary>
        [DataMember(Name = "format", IsRequired = false)]
        public int? format;
        [DataMember(Name = "launcher", IsRequired = false)]
        public LauncherEntry launcher;
    }

    internal static class Manifest {
        // Signature check over the raw manifest bytes. Never throws.
        internal static bool Verify(byte[] data, byte[] sig, KeyPair key) {
            if (data == null || sig == null || key == null
                || key.Modulus == null || key.Exponent == null) {
                return false;
            }
            // The signature must be exactly as long as the modulus.
            if (sig.Length != key.Modulus.Length) {
                return false;
            }
            // A CryptographicException from import or verification becomes false.
            try {
                using (RSACng rsa = new RSACng()) {
                    rsa.ImportParameters(new RSAParameters {
                        Modulus = key.Modulus,
                        Exponent = key.Exponent
                    });
                    // SHA-256 PKCS#1 v1.5.
                    return rsa.VerifyData(data, sig, HashAlgorithmName.SHA256,
                        RSASignaturePadding.Pkcs1);
                }
            } catch (CryptographicException) {
                return false;
            }
        }

        // Forgiving reads, because a manifest can grow fields and the
        // read must still work. Strictness lives in Validate, not in the
        // parser.
        static T Read<T>(byte[] bytes) where T : class {
            try {
                // The object-graph and reader quotas are lifted, so input size is bounded by the
                // callers' capped reads.
                DataContractJsonSerializer s = new DataContractJsonSerializer(typeof(T),
                    new DataContractJsonSerializerSettings { MaxItemsInObjectGraph = int.MaxValue });
                using (XmlDictionaryReader r = JsonReaderWriterFactory.CreateJsonReader(
                    bytes, XmlDictionaryReaderQuotas.Max)) {
                    // Any exception, including a missing required member or a wrong JSON type,
                    // ends in the null below.
                    return s.ReadObject(r) as T;
                }
            } catch (Exception) {
                return null;
            }
        }

        // The format probe. Returns null when the bytes are not even JSON.
        internal static ManifestHead PeekHead(byte[] bytes) {
            return Read<ManifestHead>(bytes);
        }

        // The caller decides what "bad manifest" means.
        internal static ManifestDoc Parse(byte[] bytes) {
            return Read<ManifestDoc>(bytes);
        }

        internal static long ChunkCount(long size) {
            // Rounds up: exactly 2 chunks of data gives 2, one byte more gives 3, and size 0 gives
            // 0.
            return size <= 0 ? 0 : (size + Paths.ChunkSize - 1) / Paths.ChunkSize;
        }

        /// <summary>
        /// index should be below ChunkCount(size); the last chunk is the remainder, e.g. 2.5 chunks
        /// of data gives half a chunk at index 2.
        /// </summary>
        internal static int ChunkLength(long size, long index) {
            long start = index * Paths.ChunkSize;
            long rest = size - start;
            return (int)Math.Min(Paths.ChunkSize, rest);
        }

        /// <summary>
        /// Null or longer than max fails; an empty string passes.
        /// </summary>
        static bool Printable(string s, int max) {
            if (s == null || s.Length > max) { return false; }
            foreach (char c in s) {
                // Printable ASCII only.
                if (c < 0x20 || c > 0x7E) { return false; }
            }
            return true;
        }

        // Null when sound, otherwise the miss for the log line.
        internal static string Validate(ManifestDoc m) {
            // Checks run in order and the first miss is returned, so one log line names one cause.
            if (m == null) { return "unparsable"; }
            if (m.format != 1) { return "format"; }
            if (m.product != "CyveVo") { return "product"; }
            if (!Paths.IsStamp(m.stamp)) { return "stamp rule"; }
            if (!Printable(m.builtUtc, 64)) { return "builtUtc"; }
            if (!Printable(m.publishedUtc, 64)) { return "publishedUtc"; }
            if (m.chunkSize != Paths.ChunkSize) { return "chunkSize"; }
            if (m.files == null || m.files.Length < 1 || m.files.Length > Paths.MaxFiles) {
                return "file count";
            }
            if (m.fileCount != m.files.Length) { return "fileCount"; }

            // seen catches paths differing only in case, which ordinal sorting lets through:
            // "A.txt" sorts before "a.txt" but both land in seen as one name.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // exact keeps ordinal spellings for the exe check below.
            HashSet<string> exact = new HashSet<string>(StringComparer.Ordinal);
            string prev = null;
            long total = 0;
            foreach (ManifestFile f in m.files) {
                if (f == null) { return "null file"; }
                string bad = Paths.CheckManifestPath(f.path);
                if (bad != null) { return "path " + bad + ": " + Log.Ascii(f.path); }
                // Paths must be in strictly ascending ordinal order, so a
                // path repeated byte for byte fails too.
                if (prev != null && string.CompareOrdinal(prev, f.path) >= 0) {
                    return "files not sorted: " + f.path;
                }
                prev = f.path;
                if (!seen.Add(f.path)) { return "duplicate path (case): " + f.path; }
                exact.Add(f.path);
                if (f.size < 0 || f.size > Paths.MaxFileSize) { return "size: " + f.path; }
                if (!Hex.Is64(f.sha256)) { return "sha256: " + f.path; }
                // A zero-byte file needs an empty chunks array.
                if (f.chunks == null || f.chunks.Length != ChunkCount(f.size)) {
                    return "chunk count: " + f.path;
                }
                foreach (string c in f.chunks) {
                    if (!Hex.Is64(c)) { return "chunk hash: " + f.path; }
                }
                if (f.link == true) { return "link true: " + f.path; }
                total += f.size;
            }
            if (total != m.totalBytes) { return "totalBytes"; }
            // A file on one path and a folder beneath it would both
            // write the same place. A reserved first segment is refused.
            foreach (ManifestFile f in m.files) {
                // Each prefix ending before a '/' is matched case-insensitively against file
                // paths, so a file "bin" and a file "bin/x.dll" fail.
                int cut = f.path.IndexOf('/');
                while (cut >= 0) {
                    if (seen.Contains(f.path.Substring(0, cut))) {
                        return "file is also a folder: " + f.path.Substring(0, cut);
                    }
                    cut = f.path.IndexOf('/', cut + 1);
                }
                // The first segment may not be a name this folder keeps for itself: Load reads
                // .manifest.json and .manifest.sig from the folder root.
                string head = f.path;
                int slash = head.IndexOf('/');
                if (slash >= 0) { head = head.Substring(0, slash); }
                if (string.Equals(head, ".complete", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(head, ".manifest.json", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(head, ".manifest.sig", StringComparison.OrdinalIgnoreCase)
                    || head.EndsWith(".partial", StringComparison.OrdinalIgnoreCase)) {
                    return "reserved name: " + head;
                }
            }

            // exe must be a top-level name ending in .exe that matches a listed path in exact
            // case.
            if (m.exe == null || m.exe.IndexOf('/') >= 0
                || !m.exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                || !exact.Contains(m.exe)) {
                return "exe";
            }
            if (m.launcher != null) {
                if (m.launcher.size < 1 || m.launcher.size > Paths.LauncherCap
                    || !Hex.Is64(m.launcher.sha256)) {
                    return "launcher entry";
                }
            }
            return null;
        }

        // The manifest's only path-to-folder trust step, after Validate.
        internal static string CheckResolve(ManifestDoc m, string folder) {
            // Expects a manifest that passed Validate, since files and paths are dereferenced
            // unchecked; returns the first path Paths.ResolvesInside rejects for folder.
            foreach (ManifestFile f in m.files) {
                if (!Paths.ResolvesInside(folder, f.path)) {
                    return "path leaves its folder: " + Log.Ascii(f.path);
                }
            }
            return null;
        }

        // Length of the longest path in the manifest.
        internal static int LongestPath(ManifestDoc m) {
            // Also relies on Validate having run; with at least one file the result is that file's
            // longest path length.
            int n = 0;
            foreach (ManifestFile f in m.files) { if (f.path.Length > n) { n = f.path.Length; } }
            return n;
        }
    }

    // The signed manifest of a downloaded folder. What is on disk is
    // untrusted until Load has checked it.
    internal sealed class LocalManifest {
        /// <summary>
        /// Bytes and Sig keep the raw data exactly as verified.
        /// </summary>
        internal string Dir;
        internal byte[] Bytes;
        internal byte[] Sig;
        internal ManifestDoc Doc;

        // Null unless json + sig + key + every rule + a resolve are all
        // true. A null stamp accepts any build.
        internal static LocalManifest Load(string dir, KeyPair key, string stamp) {
            // A null from either capped read ends the load.
            byte[] bytes = FileUtil.ReadCapped(Path.Combine(dir, ".manifest.json"),
                Paths.ManifestCap);
            byte[] sig = FileUtil.ReadCapped(Path.Combine(dir, ".manifest.sig"), Paths.SigCap);
            if (bytes == null || sig == null) { return null; }
            // The signature is checked before any JSON parsing, so the parsers only see bytes
            // signed by key.
            if (sig.Length != Paths.SigLength || !Manifest.Verify(bytes, sig, key)) { return null; }
            ManifestHead head = Manifest.PeekHead(bytes);
            // The lenient probe refuses another format before the strict parse, whose required
            // members belong to format 1.
            if (head == null || head.format != 1) { return null; }
            ManifestDoc doc = Manifest.Parse(bytes);
            if (Manifest.Validate(doc) != null) { return null; }
            // Ordinal match; with stamp null this check is skipped.
            if (stamp != null && doc.stamp != stamp) { return null; }
            if (Manifest.CheckResolve(doc, dir) != null) { return null; }
            return new LocalManifest { Dir = dir, Bytes = bytes, Sig = sig, Doc = doc };
        }

        // The exe name without ".exe", read from an unverified manifest.
        // Null when it cannot be read or does not look like an exe name.
        internal static string PeekExeName(string dir) {
            // MiniJson parses the ASCII-decoded bytes; nothing here is signed, and any exception
            // gives null. Example: "Run.exe" gives "Run".
            try {
                byte[] bytes = FileUtil.ReadCapped(Path.Combine(dir, ".manifest.json"),
                    Paths.ManifestCap);
                if (bytes == null) { return null; }
                Dictionary<string, object> top
                    = MiniJson.Parse(Encoding.ASCII.GetString(bytes))
                        as Dictionary<string, object>;
                string exe = top == null ? null : Json.Text(top, "exe");
                if (exe == null || !exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                    || exe.IndexOf('/') >= 0) {
                    return null;
                }
                return exe.Substring(0, exe.Length - 4);
            } catch (Exception) {
                return null;
            }
        }
    }
}
