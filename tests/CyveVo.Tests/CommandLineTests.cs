/*
 * Checks the program's command-line handling end to end, by running it as a process through
 * Helpers.Run and comparing its exact output and exit code. The self test and three malformed
 * command lines are covered, and manifest verification is tried with the run's test key, without
 * it, and against a changed manifest.
 */
using System.Collections.Generic;
using System.IO;
using CyveVo.GameServers;
using Xunit;

namespace CyveVo.Tests
{
    // The checks and a wrong command line, each run from the program's start as a process.
    public class CommandLineTests
    {
        [Fact]
        public void SelftestPrintsItsResultAndExits0()
        {
            // A null environment passes no variables of the test's own, so the program sees the
            // test host's environment minus the two variables that Run removes.
            Helpers.Ran r = Helpers.Run(null, "--selftest");
            // The comparison is exact, trailing newline included, so any extra output fails the
            // test.
            Assert.Equal("SELFTEST: OK\n", r.Out);
            Assert.Equal(0, r.Code);
        }

        [Theory]
        [InlineData("usage: unknown argument --bogus", "--bogus")]
        [InlineData("usage: duplicate --repair", "--repair", "--repair")]
        [InlineData("usage: --quiet only with --uninstall", "--quiet")]
        public void AWrongLineExits2BeforeAnythingIsTouched(string usage, params string[] args)
        {
            string home = Helpers.NewDir();
            // HOME and the data folder point at a fresh folder, so the last assertion can see
            // whether the program created its data folder before refusing the line.
            Helpers.Ran r = Helpers.Run(new Dictionary<string, string> { { "HOME", home }, { "XDG_DATA_HOME", Path.Combine(home, "data") } }, args);
            // Trim drops the newline after the usage message.
            Assert.Equal(usage, r.Err.Trim());
            Assert.Equal(2, r.Code);
            Assert.False(Directory.Exists(Path.Combine(home, "data", "CyveVo")));
        }

        [Fact]
        public void VerifyManifestAcceptsOnlyWhatItsKeySigned()
        {
            Publisher p = Helpers.NewPublisher();
            // The 5000-byte file is smaller than one chunk, so the manifest is small and lists a
            // single chunk for it.
            p.Publish(Helpers.GameDir("data/a.bin", Helpers.Bytes(5000, 1)), "2024.1", "Game.exe", null);
            string json = Path.Combine(p.BuildDir("2024.1"), "manifest.json"), sig = Path.Combine(p.BuildDir("2024.1"), "manifest.sig");

            Helpers.Ran ok = Helpers.Run(null, "--verify-manifest", json, sig, "--test-key", p.KeyPem);
            Assert.Equal("VERIFY: OK\n", ok.Out);
            Assert.Equal(0, ok.Code);

            // Without --test-key the signature, made with the run's shared key, is refused with
            // exit 5.
            Helpers.Ran embedded = Helpers.Run(null, "--verify-manifest", json, sig);
            Assert.Equal("VERIFY: REFUSED - the signature does not verify\n", embedded.Out);
            Assert.Equal(5, embedded.Code);

            byte[] b = File.ReadAllBytes(json);
            // This flips the lowest bit of the middle byte of manifest.json while manifest.sig
            // stays the same, so the test key no longer verifies it either.
            b[b.Length / 2] ^= 1;
            File.WriteAllBytes(json, b);
            Helpers.Ran changed = Helpers.Run(null, "--verify-manifest", json, sig, "--test-key", p.KeyPem);
            Assert.Equal("VERIFY: REFUSED - the signature does not verify\n", changed.Out);
            Assert.Equal(5, changed.Code);
        }
    }
}
