/*
 * Holds an RSA public key as big-endian modulus and exponent bytes, built either from hex
 * constants or from PEM text. FromPem strips the armour, decodes the Base64 body and walks the DER
 * with Der.Expect, which checks a tag, returns the content length and moves a shared position.
 * Der.Unsigned then copies each INTEGER. Malformed input gives a null key, not an exception.
 */
namespace CyveVo.Launcher {

    // The public key the launcher checks manifests against.
    internal sealed class KeyPair {
        internal byte[] Modulus;
        internal byte[] Exponent;

        /// <summary>
        /// Builds the key from the ManifestKey hex strings; no PEM parsing is involved.
        /// </summary>
        internal static KeyPair Embedded() {
            return new KeyPair {
                Modulus = Hex.Parse(ManifestKey.ModulusHex),
                Exponent = Hex.Parse(ManifestKey.ExponentHex)
            };
        }

        // Reads an SPKI "PUBLIC" PEM, or a PKCS#1 one if the header says
        // so. Anything else (private keys, junk, null) means no key.
        internal static KeyPair FromPem(string pem) {
            if (pem == null || pem.IndexOf("PRIVATE", System.StringComparison.Ordinal) >= 0) {
                return null;
            }
            // The header text alone picks the layout: a PKCS#1 header means the body is the bare
            // key sequence, otherwise the SPKI wrapper comes first.
            bool pkcs1 = pem.IndexOf("BEGIN RSA PUBLIC KEY", System.StringComparison.Ordinal) >= 0;
            string begin = pkcs1 ? "-----BEGIN RSA PUBLIC KEY-----" : "-----BEGIN PUBLIC KEY-----";
            string end = pkcs1 ? "-----END RSA PUBLIC KEY-----" : "-----END PUBLIC KEY-----";
            int b = pem.IndexOf(begin, System.StringComparison.Ordinal);
            int e = pem.IndexOf(end, System.StringComparison.Ordinal);
            if (b < 0 || e < b) {
                return null;
            }
            string body = pem.Substring(b + begin.Length, e - b - begin.Length)
                .Replace("\r", "").Replace("\n", "").Replace(" ", "");
            byte[] der;
            try { der = System.Convert.FromBase64String(body); }
            catch (System.FormatException) { return null; }
            try {
                int p = 0;
                if (!pkcs1) {
                    // SubjectPublicKeyInfo: SEQUENCE { AlgorithmIdentifier,
                    // BIT STRING }. Check the algorithm, then step inside.
                    Der.Expect(der, ref p, 0x30);
                    // The outer SEQUENCE length is not kept; the AlgorithmIdentifier length fixes
                    // where it ends, so any parameters after the OID are skipped by jumping to
                    // after.
                    int spkiLen = Der.Expect(der, ref p, 0x30);
                    int after = p + spkiLen;
                    int oidLen = Der.Expect(der, ref p, 0x06);
                    byte[] rsaOid = { 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01 };
                    if (oidLen != rsaOid.Length) { return null; }
                    for (int i = 0; i < rsaOid.Length; i++) {
                        if (der[p + i] != rsaOid[i]) { return null; }
                    }
                    p = after;
                    Der.Expect(der, ref p, 0x03);
                    // The BIT STRING's first content byte counts unused bits and must be 0.
                    if (der[p] != 0) { return null; }
                    p += 1;
                }
                Der.Expect(der, ref p, 0x30);
                int nLen = Der.Expect(der, ref p, 0x02);
                byte[] n = Der.Unsigned(der, p, nLen);
                p += nLen;
                int eLen = Der.Expect(der, ref p, 0x02);
                byte[] ex = Der.Unsigned(der, p, eLen);
                // Refuses a modulus under 128 bytes (1024 bits) or an exponent outside 1 to 8
                // bytes.
                if (n.Length < 128 || ex.Length < 1 || ex.Length > 8) {
                    return null;
                }
                return new KeyPair { Modulus = n, Exponent = ex };
            } catch (System.IndexOutOfRangeException) {
                return null;
            } catch (System.FormatException) {
                return null;
            }
        }
    }

    // Just enough DER to take two integers out of a public key.
    internal static class Der {
        /// <summary>
        /// Example: bytes 02 82 01 01 give 257 and move p four bytes. Long forms take 1 to 3 length
        /// bytes, and a length running past the array throws.
        /// </summary>
        internal static int Expect(byte[] d, ref int p, byte tag) {
            if (d[p] != tag) { throw new System.FormatException("tag"); }
            p += 1;
            int len = d[p++];
            if ((len & 0x80) != 0) {
                int bytes = len & 0x7F;
                if (bytes < 1 || bytes > 3) { throw new System.FormatException("length"); }
                len = 0;
                for (int i = 0; i < bytes; i++) {
                    len = (len << 8) | d[p++];
                }
            }
            if (len < 0 || p + len > d.Length) { throw new System.FormatException("length"); }
            return len;
        }
        internal static byte[] Unsigned(byte[] d, int p, int len) {
            // Drops leading zero bytes, such as a sign byte, but keeps at least one.
            while (len > 1 && d[p] == 0) { p++; len--; }
            byte[] o = new byte[len];
            System.Buffer.BlockCopy(d, p, o, 0, len);
            return o;
        }
    }
}
