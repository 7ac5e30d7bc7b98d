using System;

namespace CyveVo.Launcher
{
    // Thrown through the engine once a newer launcher has been started; the launcher role ends
    // quietly and leaves the exit to the new one.
    internal sealed class SelfUpdatedRestart : Exception
    {
    }
}
