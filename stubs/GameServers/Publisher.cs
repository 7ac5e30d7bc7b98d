using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CyveVo.GameServers
{
    // Stand-in for the game's build publishing: turns a folder of game files into the tree the CDN
    // serves, client/win/<stamp>/manifest.json and manifest.sig, client/win/chunks/<hash> and
    // client/win/launcher/<sha256>/CyveVo.exe. It signs with an RSA-3072 key of its own, made on
    // first use and kept in the tree's signing-key.xml; key.pem holds the public half.
    internal sealed class Publisher
    {
        private const int ChunkSize = 1 << 20;

        internal readonly string Out;
        private readonly RSACryptoServiceProvider _key = new RSACryptoServiceProvider(3072);

        internal Publisher(string outDir)
        {
            Out = Path.GetFullPath(outDir);
            Directory.CreateDirectory(Out);
            string keyFile = Path.Combine(Out, "signing-key.xml");
            // The key pair is made when it is first used, so a tree that has one never makes another.
            if (File.Exists(keyFile)) _key.FromXmlString(File.ReadAllText(keyFile));
            else File.WriteAllText(keyFile, _key.ToXmlString(true));
            File.WriteAllText(KeyPem, PublicPem());
        }

        /// <summary>The public key as a PKCS#1 PEM file.</summary>
        internal string KeyPem { get { return Path.Combine(Out, "key.pem"); } }

        internal string BuildDir(string stamp) { return Path.Combine(Out, "client", "win", stamp); }

        /// <summary>Publishes every file under gameDir as build stamp, and the launcher file when one is given.</summary>
        internal void Publish(string gameDir, string stamp, string exe, string launcher)
        {
            string root = Path.GetFullPath(gameDir);
            List<string> paths = new List<string>();
            foreach (string f in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                paths.Add(f.Substring(root.Length + 1).Replace('\\', '/'));
            paths.Sort(string.CompareOrdinal);
            string chunks = Path.Combine(Out, "client", "win", "chunks");
            Directory.CreateDirectory(chunks);
            string now = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
            StringBuilder files = new StringBuilder();
            long total = 0;
            foreach (string p in paths)
            {
                byte[] data = File.ReadAllBytes(Path.Combine(root, p));
                total += data.Length;
                List<string> hashes = new List<string>();
                for (int off = 0; off < data.Length; off += ChunkSize)
                {
                    int len = Math.Min(ChunkSize, data.Length - off);
                    string h = Sha(data, off, len);
                    hashes.Add(Str(h));
                    string chunk = Path.Combine(chunks, h);
                    if (!File.Exists(chunk)) using (FileStream fs = File.Create(chunk)) fs.Write(data, off, len);
                }
                if (files.Length > 0) files.Append(',');
                files.Append("{\"path\":").Append(Str(p)).Append(",\"size\":").Append(data.Length)
                    .Append(",\"sha256\":").Append(Str(Sha(data, 0, data.Length)))
                    .Append(",\"chunks\":[").Append(string.Join(",", hashes)).Append("]}");
            }
            StringBuilder m = new StringBuilder();
            m.Append("{\"format\":1,\"product\":\"CyveVo\",\"stamp\":").Append(Str(stamp))
                .Append(",\"builtUtc\":").Append(Str(now)).Append(",\"exe\":").Append(Str(exe))
                .Append(",\"chunkSize\":").Append(ChunkSize).Append(",\"totalBytes\":").Append(total)
                .Append(",\"fileCount\":").Append(paths.Count).Append(",\"files\":[").Append(files).Append(']');
            if (launcher != null)
            {
                byte[] l = File.ReadAllBytes(launcher);
                string sha = Sha(l, 0, l.Length);
                string dir = Path.Combine(Out, "client", "win", "launcher", sha);
                Directory.CreateDirectory(dir);
                File.WriteAllBytes(Path.Combine(dir, "CyveVo.exe"), l);
                m.Append(",\"launcher\":{\"size\":").Append(l.Length).Append(",\"sha256\":").Append(Str(sha)).Append('}');
            }
            m.Append(",\"publishedUtc\":").Append(Str(now)).Append("}\n");
            byte[] json = Encoding.UTF8.GetBytes(m.ToString());
            Directory.CreateDirectory(BuildDir(stamp));
            File.WriteAllBytes(Path.Combine(BuildDir(stamp), "manifest.json"), json);
            File.WriteAllBytes(Path.Combine(BuildDir(stamp), "manifest.sig"), _key.SignData(json, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        private static string Sha(byte[] data, int offset, int length)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data, offset, length)).Replace("-", "").ToLowerInvariant();
        }

        private static string Str(string s)
        {
            StringBuilder sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < 0x20 || c > 0x7E) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        // SEQUENCE { INTEGER modulus, INTEGER exponent } in base64 between the PEM lines.
        private string PublicPem()
        {
            RSAParameters p = _key.ExportParameters(false);
            byte[] body = Der(0x30, Concat(Der(0x02, Unsigned(p.Modulus)), Der(0x02, Unsigned(p.Exponent))));
            return "-----BEGIN RSA PUBLIC KEY-----\n" + Convert.ToBase64String(body, Base64FormattingOptions.InsertLineBreaks)
                + "\n-----END RSA PUBLIC KEY-----\n";
        }

        // A leading zero keeps a number with its top bit set positive.
        private static byte[] Unsigned(byte[] n)
        {
            return n[0] >= 0x80 ? Concat(new byte[] { 0 }, n) : n;
        }

        private static byte[] Der(byte tag, byte[] content)
        {
            int n = content.Length;
            byte[] len = n < 0x80 ? new byte[] { (byte)n } : n < 0x100 ? new byte[] { 0x81, (byte)n } : new byte[] { 0x82, (byte)(n >> 8), (byte)n };
            return Concat(Concat(new byte[] { tag }, len), content);
        }

        private static byte[] Concat(byte[] a, byte[] b)
        {
            byte[] r = new byte[a.Length + b.Length];
            Buffer.BlockCopy(a, 0, r, 0, a.Length);
            Buffer.BlockCopy(b, 0, r, a.Length, b.Length);
            return r;
        }
    }
}
