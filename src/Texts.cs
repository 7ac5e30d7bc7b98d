using System;
using System.Globalization;

namespace CyveVo.Launcher
{
    // The words the window shows for failures, downloads and the install question.
    internal static class Texts
    {
        /// <summary>The sentence for an exit code, or null where the code has none of its own.</summary>
        internal static string Sentence(int code, long diskMissing, string drive)
        {
            switch (code)
            {
                case 3: return "CyveVo can't reach its servers. Check your internet connection, then try again.";
                case 4: return "This version of CyveVo isn't available right now. Try again later.";
                case 5: return "The download was damaged on its way. Try again.";
                case 6: return "Not enough disk space. Free up " + Size(diskMissing) + " on " + (string.IsNullOrEmpty(drive) ? "the disk" : drive) + ", then try again.";
                case 8: return "CyveVo is busy with another update. Try again in a minute.";
                case 10: return "Close CyveVo first, then try again.";
                case 11: return "CyveVo can't write its files. Check the disk, then try again.";
                case 12: return "The game is still closing. Start CyveVo again in a moment.";
                case 13: return "This update needs a newer CyveVo. Download CyveVo again from the website.";
                default: return null;
            }
        }

        internal static string Downloading(long done, long total)
        {
            return "Downloading the update: " + Size(done) + " of " + Size(total);
        }

        /// <summary>The speed and the time left, or null before there is a speed.</summary>
        internal static string SpeedLine(long speed, long eta)
        {
            if (speed <= 0) return null;
            string line = Size(speed) + "/s";
            if (eta < 0) return line;
            if (eta < 60) return line + ", less than a minute left";
            long minutes = (eta + 59) / 60;
            return line + (minutes < 120 ? ", about " + minutes + " minutes left" : ", about " + (minutes + 59) / 60 + " hours left");
        }

        internal static string InstallDetail(long total)
        {
            return "The game needs " + Size(total) + " of disk space.";
        }

        // Bytes in the largest unit that keeps the number at 1 or more, one decimal past KB.
        private static string Size(long bytes)
        {
            string[] units = { "bytes", "KB", "MB", "GB", "TB" };
            double v = Math.Max(0, bytes);
            int u = 0;
            while (v >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
            return (u < 2 ? Math.Floor(v).ToString("0", CultureInfo.InvariantCulture) : v.ToString("0.0", CultureInfo.InvariantCulture)) + " " + units[u];
        }
    }
}
