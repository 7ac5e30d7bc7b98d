namespace CyveVo.Launcher
{
    // A place on disk a chunk's bytes can be read from.
    internal sealed class ChunkSrc
    {
        internal string Path;
        internal long Offset;
    }
}
