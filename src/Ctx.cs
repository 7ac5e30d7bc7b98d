using System;
using System.Threading;

namespace CyveVo.Launcher
{
    // What one run of the engine works with: the options, the root, the reporter, the HTTP client,
    // the key, the cancel token and the endpoints. RoleRun builds it for each attempt.
    internal sealed class Ctx
    {
        internal Options Opt;
        internal string Root;
        internal Reporter Rep;
        internal Http Http;
        internal KeyPair Key;
        internal CancellationToken Cancel;
        /// <summary>
        /// Minus one means the real free space of the root is asked for.
        /// </summary>
        internal long FakeFree = -1;
        internal string Api;
        internal string Cdn;
        /// <summary>
        /// Offered the signed manifest bytes; true when a new launcher has taken over.
        /// </summary>
        internal Func<byte[], bool> SelfUpdate;
    }
}
