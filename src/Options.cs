using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace CyveVo.Launcher
{
    /// <summary>Parsed command line. Unknown arguments exit 2 before
    /// anything else is touched.</summary>
    internal sealed class Options
    {
        /// <summary>
        /// Holds the stamp exactly as given; Validate refuses it unless it passes Paths.IsStamp,
        /// and an --update without --progress.
        /// </summary>
        internal string Update;          // --update stamp (the updater start)
        internal string Progress;        // --progress path
        internal bool Relaunch;          // --relaunch
        internal int Pid;                // --pid
        /// <summary>
        /// Kept apart from Pid because a zero Pid cannot say whether --pid was given; Validate
        /// reads only this flag.
        /// </summary>
        internal bool PidGiven;          // --pid
        internal bool Repair;            // --repair
        internal bool Uninstall;         // --uninstall
        internal bool Quiet;             // --quiet
        internal bool AfterSetup;        // --after-setup (only the setup→launcher handoff)
        internal bool SelfUpdated;       // --self-updated (set only by the restart)
        internal bool UninstallFinish;   // --uninstall-finish
        internal string VerifyJson, VerifySig; // --verify-manifest
        internal bool SelfTest;          // --selftest
        internal string Root;            // --root (only the uninstall finisher)
        /// <summary>
        /// Root is always filled by Validate, so only this flag tells whether --root came from the
        /// command line.
        /// </summary>
        internal bool RootGiven;         // --root
        internal string TestKey;         // --test-key

        // Lab hooks: no switch of this build sets them.
        internal string Api;
        internal string Cdn;
        internal bool CdnLoopback;
        internal bool NoStart;
        /// <summary>
        /// Minus one means unset; AnyLabHook counts zero and above as a hook.
        /// </summary>
        internal long FakeFree = -1;
        internal string ShellDir;
        internal string UninstallKey;
        internal List<string> PassThrough;

        internal string Error;           // parse error, else null

        internal Role GetRole()
        {
            // Checks wins over every other switch, though Validate already refuses them beside it.
            if (SelfTest || VerifyJson != null) return Role.Checks; // decisions, not roles
            if (UninstallFinish) return Role.Finisher;
            if (Update != null) return Role.Updater;
            if (Relaunch) return Role.Relauncher;
            if (Repair) return Role.Repair;
            if (Uninstall) return Role.Uninstall;
            if (AfterSetup || SelfUpdated) return Role.Launcher; // both only come from a completed step
            string me;
            // If the own path cannot be read, the compare below fails and a plain run falls
            // through to Setup.
            try { me = Shell.SelfPath(); } catch { me = ""; }
            // A plain click is the Launcher only when this image is the launcher exe under the
            // root; any other location runs Setup.
            return string.Equals(me, Path.Combine(Root, Paths.LauncherExe), StringComparison.OrdinalIgnoreCase) ? Role.Launcher : Role.Setup;
        }

        private bool AnyLabHook { get { return Api != null || Cdn != null || NoStart || FakeFree >= 0 || ShellDir != null || UninstallKey != null || PassThrough != null; } }

        /// <summary>Forwards what the parent was given: --root (when given and includeRoot) and --progress (when given and includeProgress).
        /// Role switches are NOT forwarded. <paramref name="includePassThrough"/> is not used in this build.</summary>
        internal List<string> ForwardArgs(bool includeRoot, bool includeProgress, bool includePassThrough)
        {
            var a = new List<string>();
            // Only a root from the command line is forwarded, never the default one, so a child
            // picks its own default.
            if (includeRoot && RootGiven) { a.Add("--root"); a.Add(Root); }
            if (includeProgress && Progress != null) { a.Add("--progress"); a.Add(Progress); }
            return a;
        }

        /// <summary>Current launcher → setup: --after-setup goes FIRST, then the forwarding set.</summary>
        internal List<string> SetupChildArgs()
        {
            var a = new List<string> { "--after-setup" };
            a.AddRange(ForwardArgs(true, true, true));
            return a;
        }

        /// <summary>The restart tail: --relaunch and --pid when relaunching, --after-setup when given,
        /// then --self-updated, then the forwarding set.</summary>
        internal List<string> RestartArgs()
        {
            var a = new List<string>();
            // The pid is written in invariant digits so Parse, which takes NumberStyles.None,
            // reads it back.
            if (Relaunch) { a.Add("--relaunch"); a.Add("--pid"); a.Add(Pid.ToString(CultureInfo.InvariantCulture)); }
            if (AfterSetup) a.Add("--after-setup");
            a.Add("--self-updated");
            a.AddRange(ForwardArgs(true, true, true));
            return a;
        }

        /// <summary>The finisher's argv: --uninstall-finish, --root, --pid, --quiet, --progress when the caller had one.
        /// Nothing here executes anything.</summary>
        internal List<string> FinisherArgs(int pid, bool quiet)
        {
            // Root here is the normalized root, whether given or default, so the finisher always
            // gets an explicit --root.
            var a = new List<string> { "--uninstall-finish", "--root", Root, "--pid", pid.ToString(CultureInfo.InvariantCulture) };
            if (quiet) a.Add("--quiet");
            // The root is already above, so only --progress is forwarded.
            a.AddRange(ForwardArgs(false, true, false));
            return a;
        }

        private static Options Fail(Options o, string why) { o.Error = why; return o; }

        internal static Options Parse(string[] args)
        {
            var o = new Options();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            int i = 0;
            Func<string> value = delegate
            {
                // A following argument that starts with "--" is taken as a switch, never as a
                // value, so "--update --quiet" fails as a missing stamp.
                if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal)) return args[++i];
                return null;
            };
            for (; i < args.Length; i++)
            {
                string a = args[i];
                if (a == "--") return Fail(o, "-- is a lab hook");
                // Any repeat of a switch fails, even one that only sets a flag.
                if (!seen.Add(a)) return Fail(o, "duplicate " + a);
                switch (a)
                {
                    case "--update": if ((o.Update = value()) == null) return Fail(o, "--update needs a stamp"); break;
                    case "--progress": if ((o.Progress = value()) == null) return Fail(o, "--progress needs a file"); break;
                    case "--relaunch": o.Relaunch = true; break;
                    case "--pid":
                        string p = value(); int n;
                        // NumberStyles.None refuses sign, spaces and separators; zero, negatives
                        // and values past int range fail too.
                        if (p == null || !int.TryParse(p, NumberStyles.None, CultureInfo.InvariantCulture, out n) || n <= 0) return Fail(o, "--pid needs a process id");
                        o.Pid = n; o.PidGiven = true; break;
                    case "--repair": o.Repair = true; break;
                    case "--uninstall": o.Uninstall = true; break;
                    case "--quiet": o.Quiet = true; break;
                    case "--after-setup": o.AfterSetup = true; break;
                    case "--self-updated": o.SelfUpdated = true; break;
                    case "--uninstall-finish": o.UninstallFinish = true; break;
                    case "--selftest": o.SelfTest = true; break;
                    // Both values must be present; the first missing one ends the parse.
                    case "--verify-manifest": if ((o.VerifyJson = value()) == null || (o.VerifySig = value()) == null) return Fail(o, "--verify-manifest needs a json and a sig"); break;
                    case "--root":
                        if ((p = value()) == null) return Fail(o, "--root needs a folder");
                        o.Root = p; o.RootGiven = true; break;
                    case "--test-key": if ((o.TestKey = value()) == null) return Fail(o, "--test-key needs a file"); break;
                    default: return Fail(o, "unknown argument " + a);
                }
            }
            // The loop returns on the first error, so Validate sees only a fully parsed line.
            return Validate(o);
        }

        private static Options Validate(Options o)
        {
            // At most one role (Checks counts). Zero is a plain click.
            int n = 0;
            // Uninstall-finish counts as a role here, but AfterSetup and SelfUpdated do not.
            if (o.Update != null) n++;
            if (o.Relaunch) n++;
            if (o.Repair) n++;
            if (o.Uninstall) n++;
            if (o.UninstallFinish) n++;
            if (o.VerifyJson != null) n++;
            if (o.SelfTest) n++;
            if (n > 1) return Fail(o, "more than one role");

            bool checks = o.SelfTest || o.VerifyJson != null;
            // The decisions refuse everything they do not use.
            if (o.SelfTest && (o.TestKey != null || o.RootGiven || o.Progress != null || o.AnyLabHook || o.Quiet || o.PidGiven || o.AfterSetup || o.SelfUpdated))
                return Fail(o, "--selftest takes nothing else");
            if (o.VerifyJson != null && (o.RootGiven || o.Progress != null || o.AnyLabHook || o.Quiet || o.PidGiven || o.AfterSetup || o.SelfUpdated))
                return Fail(o, "--verify-manifest takes only --test-key");
            if (o.TestKey != null && o.VerifyJson == null) return Fail(o, "--test-key is a lab hook except beside --verify-manifest");

            // Every role but the finisher works in the default root.
            if (o.RootGiven && !o.UninstallFinish) return Fail(o, "--root is only for the uninstall finisher in this build");

            if (o.Update != null)
            {
                if (!Paths.IsStamp(o.Update)) return Fail(o, "--update stamp breaks the stamp rule");
                if (o.Progress == null) return Fail(o, "--update needs --progress");
            }
            if (o.Relaunch && !o.PidGiven) return Fail(o, "--relaunch needs --pid");
            if (o.PidGiven && !o.Relaunch && !o.UninstallFinish) return Fail(o, "--pid only with --relaunch or --uninstall-finish");
            if (o.Quiet && !o.Uninstall && !o.UninstallFinish) return Fail(o, "--quiet only with --uninstall");
            // n counts only role switches, so the handoff switch is allowed on a plain run.
            if (o.AfterSetup && n != 0) return Fail(o, "--after-setup only in the Launcher role");
            // The relauncher may carry it; no other role may.
            if (o.SelfUpdated && n != 0 && !o.Relaunch) return Fail(o, "--self-updated only in the Launcher and Relauncher roles");
            if (o.UninstallFinish && (!o.RootGiven || !o.PidGiven)) return Fail(o, "--uninstall-finish needs --root and --pid");
            // Checks skip this, since their own rules above already refuse every lab hook.
            if (!checks && o.AnyLabHook && !o.RootGiven) return Fail(o, "lab hooks need --root");

            // Done after all switch checks so a bad root never hides a usage error; a root that
            // cannot be resolved is cleared and fails.
            try { o.Root = o.RootGiven ? Paths.NormalizeDir(o.Root) : Paths.NormalizeDir(Paths.DefaultRoot()); }
            catch { o.Root = null; return Fail(o, "--root path"); }

            // --progress must be progress-<digits>.json one level under <root>\update,
            // checked BEFORE anything is created or written there.
            if (o.Progress != null && !checks)
            {
                string content = Paths.CheckProgressPath(o.Root, o.Progress);
                if (content == null) return Fail(o, "--progress must be (root)\\update\\progress-(digits).json");
                // Stored normalized, so later writes use the path the check approved.
                o.Progress = content;
            }
            return o;
        }
    }
}
