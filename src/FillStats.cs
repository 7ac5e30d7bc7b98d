namespace CyveVo.Launcher
{
    // What one install did: files linked, bytes downloaded and bytes copied from local sources.
    internal sealed class FillStats
    {
        internal int Linked;
        internal long Downloaded;
        internal long Copied;
    }
}
