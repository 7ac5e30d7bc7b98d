namespace CyveVo.Launcher
{
    // The build the engine left complete and current.
    internal sealed class EngineResult
    {
        internal string Stamp;
        internal ManifestDoc Doc;
        internal string AppDir;
    }
}
