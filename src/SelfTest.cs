using System;
using System.Text;

namespace CyveVo.Launcher
{
    // --selftest: a short known-answer run of what every run depends on. It prints one result line
    // and writes nothing.
    internal static class SelfTest
    {
        internal static int Run()
        {
            string why = Check();
            Console.Out.WriteLine(why == null ? "SELFTEST: OK" : "SELFTEST: FAILED - " + why);
            return why == null ? 0 : 1;
        }

        private static string Check()
        {
            KeyPair key = KeyPair.Embedded();
            if (key.Modulus == null || key.Modulus.Length != Paths.SigLength || Hex.Lower(key.Exponent) != "010001") return "the embedded key does not load";
            byte[] abc = Encoding.ASCII.GetBytes("abc");
            if (Sha.Hex(abc, abc.Length) != "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad") return "SHA-256 gives a wrong answer";
            // A signature of the right length that is not one must not verify.
            if (Manifest.Verify(abc, new byte[Paths.SigLength], key)) return "a zero signature verifies";
            if (!Paths.IsStamp("2024.05.01-1") || Paths.IsStamp("../1") || Paths.IsStamp("")) return "the stamp rule";
            if (Paths.CheckManifestPath("bin/Game.exe") != null || Paths.CheckManifestPath("../x") == null
                || Paths.CheckManifestPath("a\\b") == null || Paths.CheckManifestPath("con.txt") == null) return "the manifest path rule";
            return null;
        }
    }
}
