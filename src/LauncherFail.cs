using System;

namespace CyveVo.Launcher
{
    // A failure that ends a run with its exit code. A short disk also says how much is missing
    // and on which drive, for the window's sentence.
    internal sealed class LauncherFail : Exception
    {
        internal readonly int Code;
        internal long DiskMissing;
        internal string Drive;

        internal LauncherFail(int code, string why) : base(why) { Code = code; }

        internal LauncherFail(ExitCode code, string why) : this((int)code, why) { }
    }
}
