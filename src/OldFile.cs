namespace CyveVo.Launcher
{
    // A whole file of a verified local build, a hard-link candidate.
    internal sealed class OldFile
    {
        internal string Path;
        internal long Size;
    }
}
