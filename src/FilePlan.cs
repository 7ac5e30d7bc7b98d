namespace CyveVo.Launcher
{
    // One manifest file on its way into the new folder: hard-linked from an old twin, or filled
    // chunk by chunk where Have is false.
    internal sealed class FilePlan
    {
        internal int Index;
        internal ManifestFile F;
        internal string Target;
        internal bool[] Have;
        internal bool Link;
        internal string LinkFrom;
        internal long ExistingLen;
        internal bool Remove;
    }
}
