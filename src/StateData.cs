using System.Collections.Generic;

namespace CyveVo.Launcher
{
    // ------------------------------------------------------------------
    // The state file — serialized and read back by the launcher
    // alone, so only the launcher's own subset has to be read.
    // ------------------------------------------------------------------
    internal sealed class StateData
    {
        internal string Current = "";
        internal string Previous = "";
        internal List<string> Installed = new List<string>();
        internal string LastGood = "";
        internal string LastFullVerifyUtc = "";
        internal string InstalledUtc = "";

        internal string ToJson()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Finish refuses a root whose state.json is not format 1, so this number must stay 1
            // for uninstall to work.
            sb.Append("{\"format\":1");
            sb.Append(",\"current\":").Append(Json.Str(Current));
            sb.Append(",\"previous\":").Append(Json.Str(Previous));
            sb.Append(",\"installed\":[");
            for (int i = 0; i < Installed.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }
                sb.Append(Json.Str(Installed[i]));
            }
            sb.Append("]");
            sb.Append(",\"lastGood\":").Append(Json.Str(LastGood));
            sb.Append(",\"lastFullVerifyUtc\":").Append(Json.Str(LastFullVerifyUtc));
            // The version written here is the fixed LauncherVersion.Text, not read from the file.
            sb.Append(",\"launcherVersion\":").Append(Json.Str(LauncherVersion.Text));
            sb.Append(",\"installedUtc\":").Append(Json.Str(InstalledUtc));
            // The trailing newline ends the file.
            sb.Append("}\n");
            return sb.ToString();
        }
    }
}
