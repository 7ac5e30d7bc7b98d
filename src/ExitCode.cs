namespace CyveVo.Launcher
{
    // The exit codes the code names; the others are written as numbers where they are used.
    internal enum ExitCode
    {
        Internal = 1,
        // The finisher refuses a root that is not an install, as it would a wrong command line.
        Refusal = 2,
        LauncherRunning = 8,
        GameRunning = 10,
    }
}
