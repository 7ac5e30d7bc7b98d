using System;
using System.Security.Cryptography;

namespace CyveVo.Launcher
{
    // Stand-in for the framework's RSACng, which Mono does not implement: the members
    // Manifest.Verify uses, handing the work on to Mono's own RSA. The build compiles it in only
    // where it does not run on Windows (see the README).
    internal sealed class RSACng : IDisposable
    {
        private readonly RSA _rsa = RSA.Create();

        internal void ImportParameters(RSAParameters p)
        {
            _rsa.ImportParameters(p);
        }

        internal bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hash, RSASignaturePadding padding)
        {
            return _rsa.VerifyData(data, signature, hash, padding);
        }

        public void Dispose()
        {
            _rsa.Dispose();
        }
    }
}
