namespace CyveVo.Launcher
{
    internal static class ExitCodes
    {
        // The progress file's "error" word for each exit code, 0 to 13; empty while all is well.
        private static readonly string[] Words =
        {
            "", "internal", "usage", "unreachable", "no_build", "integrity", "disk_full",
            "cancelled", "busy", "stale", "game_running", "filesystem", "game_closing", "format_newer",
        };

        internal static string Code(int exitCode)
        {
            return exitCode >= 0 && exitCode < Words.Length ? Words[exitCode] : "internal";
        }
    }
}
