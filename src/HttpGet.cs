/*
 * Declares the outcome kinds for an HTTP get and the launcher's version text, file version and
 * user agent.
 */
namespace CyveVo.Launcher
{
	internal enum GetKind
	{
		Ok = 0,
		Status = 1,
		Transport = 2,
		TooBig = 3,
		Cancelled = 4,
	}

	internal static class LauncherVersion
	{
		internal const string Text = "1.0.0";
		internal const string File = "1.0.0.0";
		internal const string UserAgent = "CyveVoLauncher/1.0.0";
	}
}
