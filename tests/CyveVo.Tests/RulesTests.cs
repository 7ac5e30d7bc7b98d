/*
 * Unit checks for rules that need no server or game: command-line parsing, manifest validation and
 * path resolution, stamp, path, base-address and argument-quoting rules, PEM public-key parsing,
 * and the progress file. Most checks build one valid input, confirm it passes, then break a single
 * rule and assert the returned error text starts with the expected reason. The PEM check assembles
 * its DER bytes by hand with the private Der, Join and Pem helpers at the bottom. The progress
 * check reads the file back after each write through Snapshot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using CyveVo.Launcher;
using Xunit;

namespace CyveVo.Tests
{
    // The rules every job rests on and that need no host: the command line, the manifest, the
    // path rules, the test key and the progress file.
    public class RulesTests
    {
        /// <summary>
        /// Each row gives the expected start of the error text, then the arguments. Arguments are
        /// valid alone but broken by a duplicate, by a flag in the wrong role, by a missing
        /// companion flag, or by a bad value: a relative stamp, a signed process id, or a progress
        /// file outside the default root's update folder.
        /// </summary>
        [Theory]
        [InlineData("unknown argument", "--verbose")]
        [InlineData("duplicate", "--repair", "--repair")]
        [InlineData("more than one role", "--repair", "--uninstall")]
        [InlineData("--quiet only with --uninstall", "--quiet")]
        [InlineData("--update stamp breaks", "--update", "../x", "--progress", "p")]
        [InlineData("--update needs --progress", "--update", "2024.1")]
        [InlineData("--update needs a stamp", "--update", "--progress", "p")]
        [InlineData("--relaunch needs --pid", "--relaunch")]
        [InlineData("--pid needs a process id", "--relaunch", "--pid", "+12")]
        [InlineData("--pid only with", "--pid", "12")]
        [InlineData("--root is only for the uninstall finisher", "--repair", "--root", "/tmp")]
        [InlineData("--test-key is a lab hook", "--test-key", "k.pem")]
        [InlineData("--selftest takes nothing else", "--selftest", "--after-setup")]
        [InlineData("--verify-manifest takes only --test-key", "--verify-manifest", "a", "b", "--quiet")]
        [InlineData("--after-setup only in the Launcher role", "--repair", "--after-setup")]
        [InlineData("--self-updated only in the Launcher and Relauncher roles", "--uninstall", "--self-updated")]
        [InlineData("--uninstall-finish needs --root and --pid", "--uninstall-finish", "--pid", "5")]
        [InlineData("-- is a lab hook", "--")]
        [InlineData("--progress must be", "--update", "2024.1", "--progress", "/tmp/update/progress-1.json")]
        public void ParseRefusesAWrongLine(string why, params string[] args)
        {
            // Parse does not throw on a bad line; the test expects the refusal in Error and checks
            // only its opening words.
            Options o = Options.Parse(args);
            Assert.NotNull(o.Error);
            Assert.StartsWith(why, o.Error);
        }

        [Fact]
        public void ParseTakesTheUpdaterLineAndNormalizesItsProgressPath()
        {
            // The progress file must sit under the default root, so the test builds its path from
            // Paths.DefaultRoot.
            string root = Paths.DefaultRoot();
            // The "x/.." detour must be collapsed, leaving root/update/progress-42.json.
            Options o = Options.Parse(new[] { "--update", "2024.1", "--progress", Path.Combine(root, "update", "x", "..", "progress-42.json") });
            Assert.Null(o.Error);
            Assert.Equal(Role.Updater, o.GetRole());
            Assert.Equal(Path.Combine(Path.GetFullPath(Path.Combine(root, "update")), "progress-42.json"), o.Progress);
            // Restart arguments repeat the relaunch line and append --self-updated.
            Assert.Equal(new[] { "--relaunch", "--pid", "7", "--self-updated" }, Options.Parse(new[] { "--relaunch", "--pid", "7" }).RestartArgs());
        }

        /// <summary>
        /// The valid baseline manifest has three files sorted by path, with 1 MiB chunks. Game.exe
        /// has 3 bytes and one chunk, data/a.bin has 1 MiB + 1 bytes and two chunks, and data/b.bin
        /// is empty with none, so totalBytes is 3 + 1048577 + 0 = 1048580.
        /// </summary>
        internal static ManifestDoc Doc()
        {
            // Sixty-four lowercase hex characters form a well-formed SHA-256 string; BadManifests
            // shows uppercase is refused.
            string h = new string('a', 64);
            return new ManifestDoc
            {
                format = 1, product = "CyveVo", stamp = "2024.1", builtUtc = "t", publishedUtc = "t", exe = "Game.exe",
                chunkSize = 1 << 20, totalBytes = 3 + (1 << 20) + 1, fileCount = 3,
                files = new[]
                {
                    new ManifestFile { path = "Game.exe", size = 3, sha256 = h, chunks = new[] { h } },
                    new ManifestFile { path = "data/a.bin", size = (1 << 20) + 1, sha256 = h, chunks = new[] { h, h } },
                    new ManifestFile { path = "data/b.bin", size = 0, sha256 = h, chunks = new string[0] },
                },
            };
        }

        /// <summary>
        /// Each case pairs the expected error prefix with one mutation of Doc. Examples: giving the
        /// 1 MiB + 1 file one chunk breaks the chunk count, renaming data/b.bin to data/B.bin
        /// collides with data/a.bin's neighbour case-insensitively, and the exe name must match an
        /// entry's case exactly.
        /// </summary>
        public static IEnumerable<object[]> BadManifests()
        {
            yield return new object[] { "format", (Action<ManifestDoc>)(m => m.format = 2) };
            yield return new object[] { "product", (Action<ManifestDoc>)(m => m.product = "Other") };
            yield return new object[] { "chunkSize", (Action<ManifestDoc>)(m => m.chunkSize = 4096) };
            yield return new object[] { "fileCount", (Action<ManifestDoc>)(m => m.fileCount = 2) };
            yield return new object[] { "files not sorted", (Action<ManifestDoc>)(m => Array.Reverse(m.files)) };
            yield return new object[] { "duplicate path (case)", (Action<ManifestDoc>)(m => m.files[1].path = "data/B.bin") };
            yield return new object[] { "path dot segment", (Action<ManifestDoc>)(m => m.files[1].path = "data/../a.bin") };
            yield return new object[] { "sha256", (Action<ManifestDoc>)(m => m.files[0].sha256 = new string('A', 64)) };
            yield return new object[] { "chunk count", (Action<ManifestDoc>)(m => m.files[1].chunks = new[] { m.files[0].sha256 }) };
            yield return new object[] { "link true", (Action<ManifestDoc>)(m => m.files[0].link = true) };
            yield return new object[] { "totalBytes", (Action<ManifestDoc>)(m => m.totalBytes++) };
            // Game.exe renamed to data clashes with the data/ prefix of the other two entries, so
            // one name is both file and folder.
            yield return new object[] { "file is also a folder", (Action<ManifestDoc>)(m => { m.files[0].path = "data"; m.exe = "data"; }) };
            // Both data files are moved so the order stays sorted and only the reserved-looking
            // folder name is at fault.
            yield return new object[] { "reserved name", (Action<ManifestDoc>)(m => { m.files[1].path = "x.partial/a.bin"; m.files[2].path = "x.partial/b.bin"; }) };
            yield return new object[] { "exe", (Action<ManifestDoc>)(m => m.exe = "game.exe") };
            yield return new object[] { "launcher entry", (Action<ManifestDoc>)(m => m.launcher = new LauncherEntry { size = 0, sha256 = m.files[0].sha256 }) };
        }

        [Theory]
        [MemberData(nameof(BadManifests))]
        public void ValidateRefusesABrokenRule(string why, Action<ManifestDoc> breakIt)
        {
            ManifestDoc m = Doc();
            // Checking the baseline first proves the error comes from the mutation alone.
            Assert.Null(Manifest.Validate(m));
            breakIt(m);
            Assert.StartsWith(why, Manifest.Validate(m));
        }

        [Fact]
        public void CheckResolveRefusesAPathOutOfItsFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "app-2024.1.partial");
            ManifestDoc m = Doc();
            // CheckResolve judges paths against the target folder on disk, separately from
            // Validate's syntax rules.
            Assert.Null(Manifest.CheckResolve(m, folder));
            // Two ".." segments climb from data through the build folder to its parent.
            m.files[1].path = "data/../../escape.bin";
            Assert.StartsWith("path leaves its folder", Manifest.CheckResolve(m, folder));
        }

        [Fact]
        public void PathRules()
        {
            Assert.True(Paths.IsStamp("2024.05.01-rc_1"));
            // A 33-character stamp is refused, as are empty, dot-led and separator- or
            // space-bearing ones.
            foreach (string s in new[] { "", ".hidden", "a/b", "a b", new string('a', 33) }) Assert.False(Paths.IsStamp(s), s);
            // Refused are empty segments, rooted or trailing slashes, backslashes, colons, device
            // names with or without extension or in a subfolder, tilde short names, trailing dots
            // or spaces, a non-ASCII letter, "..", and a 101-character path.
            foreach (string p in new[] { "a//b", "/a", "a/", "a\\b", "a:b", "nul.txt", "lpt1", "x/CON", "GAME~1.EXE", "a.", "a ", "\u00e9", "..", new string('a', 101) })
                Assert.NotNull(Paths.CheckManifestPath(p));
            // A device name only as a prefix of a longer name is allowed.
            Assert.Null(Paths.CheckManifestPath("data/console.bin"));

            // A trailing slash is trimmed from an allowed base.
            Assert.Equal("https://cdn.cyvevo.example/x", Paths.AllowedBase("https://cdn.cyvevo.example/x/"));
            Assert.Equal("https://cdn.launcher.example", Paths.AllowedBase("https://cdn.launcher.example"));
            // Plain http, an explicit port, user info, a query, and hosts that only resemble an
            // allowed host by suffix, leading dot or prefix all yield null.
            foreach (string b in new[] { "http://cdn.cyvevo.example", "https://cdn.cyvevo.example:8443", "https://u@cdn.cyvevo.example", "https://cdn.cyvevo.example/?a=1", "https://cyvevo.example.evil", "https://.cyvevo.example", "https://evilcyvevo.example" })
                Assert.Null(Paths.AllowedBase(b));

            // Quoting follows the usual argv rules: unquoted when no space or quote, and the empty
            // string becomes a pair of quotes.
            Assert.Equal("plain", Paths.QuoteArg("plain"));
            Assert.Equal("\"\"", Paths.QuoteArg(""));
            // The trailing backslash is doubled because it would otherwise escape the closing
            // quote.
            Assert.Equal("\"a b\\\\\"", Paths.QuoteArg("a b\\"));
            // The backslash before the embedded quote is doubled, and the quote is escaped, giving
            // a\\\"b inside quotes.
            Assert.Equal("\"a\\\\\\\"b\"", Paths.QuoteArg("a\\\"b"));
            // Backslashes not followed by a quote stay single.
            Assert.Equal("\"c:\\x y\\z\"", Paths.QuoteArg("c:\\x y\\z"));

            string root = Path.Combine(Path.GetTempPath(), "root");
            Assert.Equal(Path.Combine(root, "update", "progress-7.json"), Paths.CheckProgressPath(root, Path.Combine(root, "update", "progress-7.json")));
            // Only root/update/progress-<digits>.json is accepted; the root itself, a subfolder,
            // non-digits and an 11-digit number are refused.
            foreach (string p in new[] { Path.Combine(root, "progress-7.json"), Path.Combine(root, "update", "sub", "progress-7.json"), Path.Combine(root, "update", "progress-x.json"), Path.Combine(root, "update", "progress-12345678901.json") })
                Assert.Null(Paths.CheckProgressPath(root, p));
        }

        [Fact]
        public void FromPemTakesOnlyAnRsaPublicKey()
        {
            KeyPair k = KeyPair.Embedded();
            // A PKCS#1 RSAPublicKey is a SEQUENCE of two INTEGERs. The zero byte before the
            // modulus keeps the DER integer positive when its top bit is set.
            byte[] rsa = Der(0x30, Join(Der(0x02, Join(new byte[] { 0 }, k.Modulus)), Der(0x02, k.Exponent)));
            // Wraps the key in SubjectPublicKeyInfo: an algorithm SEQUENCE holding the given OID
            // and a NULL, then a BIT STRING whose leading 0 is the unused-bit count.
            Func<byte[], byte[]> spki = oid => Der(0x30, Join(Der(0x30, Join(Der(0x06, oid), new byte[] { 5, 0 })), Der(0x03, Join(new byte[] { 0 }, rsa))));
            byte[] rsaOid = { 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01 };

            KeyPair fromPkcs1 = KeyPair.FromPem(Pem("RSA PUBLIC KEY", rsa));
            KeyPair fromSpki = KeyPair.FromPem(Pem("PUBLIC KEY", spki(rsaOid)));
            Assert.Equal(k.Modulus, fromPkcs1.Modulus);
            Assert.Equal(k.Modulus, fromSpki.Modulus);
            Assert.Equal(k.Exponent, fromSpki.Exponent);

            // The same layout with a different algorithm identifier must be refused.
            Assert.Null(KeyPair.FromPem(Pem("PUBLIC KEY", spki(new byte[] { 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x02, 0x01 }))));
            Assert.Null(KeyPair.FromPem(Pem("RSA PRIVATE KEY", rsa)));
            // A bare PKCS#1 body under the SubjectPublicKeyInfo label is refused, so label and
            // body have to agree.
            Assert.Null(KeyPair.FromPem(Pem("PUBLIC KEY", rsa)));
            Assert.Null(KeyPair.FromPem("-----BEGIN PUBLIC KEY-----\n!!\n-----END PUBLIC KEY-----"));
            // This assumes the exponent keeps the outer length in one byte. Then bytes 0 to 3 are
            // the SEQUENCE tag and length followed by the INTEGER tag and length 64, so index 4 is
            // the first byte of a 64-byte modulus.
            byte[] small = Der(0x30, Join(Der(0x02, new byte[64]), Der(0x02, k.Exponent)));
            small[4] = 0x80;
            Assert.Null(KeyPair.FromPem(Pem("RSA PUBLIC KEY", small)));
        }

        private static string Pem(string label, byte[] der)
        {
            return "-----BEGIN " + label + "-----\n" + Convert.ToBase64String(der, Base64FormattingOptions.InsertLineBreaks) + "\n-----END " + label + "-----\n";
        }

        /// <summary>
        /// Lengths under 128 take one byte; under 256 they take 0x81 and one byte; otherwise 0x82
        /// and two big-endian bytes. For example, 300 becomes 0x82 0x01 0x2C.
        /// </summary>
        private static byte[] Der(byte tag, byte[] content)
        {
            int n = content.Length;
            byte[] len = n < 0x80 ? new[] { (byte)n } : n < 0x100 ? new byte[] { 0x81, (byte)n } : new byte[] { 0x82, (byte)(n >> 8), (byte)n };
            return Join(Join(new[] { tag }, len), content);
        }

        private static byte[] Join(byte[] a, byte[] b)
        {
            byte[] r = new byte[a.Length + b.Length];
            a.CopyTo(r, 0);
            b.CopyTo(r, a.Length);
            return r;
        }

        private static Dictionary<string, object> Snapshot(string path)
        {
            // The file is read as ASCII, so the writer's snapshot must be plain JSON that MiniJson
            // parses into a dictionary.
            return (Dictionary<string, object>)MiniJson.Parse(File.ReadAllText(path, Encoding.ASCII));
        }

        [Fact]
        public void ProgressFileInterimAndFinalSnapshots()
        {
            string path = Path.Combine(Helpers.NewDir(), "update", "progress-1.json");
            using (ProgressFile pf = new ProgressFile(path, true, "2024.1"))
            {
                pf.SetState(ProgressFile.Downloading);
                // Interim(6) writes a failed snapshot with error disk_full and exit code 6 but
                // does not freeze the file.
                pf.Interim(6);
                Dictionary<string, object> s = Snapshot(path);
                Assert.Equal("failed", Json.Text(s, "state"));
                Assert.Equal("disk_full", Json.Text(s, "error"));
                Assert.Equal(6L, Json.Int(s, "exitCode"));
                // A retry after the question reads as in progress again.
                pf.SetState(ProgressFile.Verifying);
                s = Snapshot(path);
                Assert.Equal("", Json.Text(s, "error"));
                Assert.Equal(-1L, Json.Int(s, "exitCode"));
                long seq = Json.Int(s, "seq");

                // Final(7) yields state cancelled with exitCode 7; the stamp passed to the
                // constructor is kept and etaSeconds is reset to -1.
                pf.Final(7);
                s = Snapshot(path);
                Assert.Equal("cancelled", Json.Text(s, "state"));
                Assert.Equal(7L, Json.Int(s, "exitCode"));
                Assert.Equal("2024.1", Json.Text(s, "stamp"));
                Assert.Equal(-1L, Json.Int(s, "etaSeconds"));
                // seq must grow with each write so a reader can tell a fresh snapshot from a stale
                // one.
                Assert.True(Json.Int(s, "seq") > seq);
                // Final freezes the file.
                pf.SetState(ProgressFile.Downloading);
                pf.Final(0);
                Assert.Equal("cancelled", Json.Text(Snapshot(path), "state"));
            }
            // A new writer of the same file carries the sequence on.
            long before = Json.Int(Snapshot(path), "seq");
            // The second writer is opened without a stamp. Opening it and calling Final(0)
            // together add exactly two to seq, and exit code 0 reads as done.
            using (ProgressFile again = new ProgressFile(path, true)) again.Final(0);
            Assert.Equal(before + 2, Json.Int(Snapshot(path), "seq"));
            Assert.Equal("done", Json.Text(Snapshot(path), "state"));
        }
    }
}
