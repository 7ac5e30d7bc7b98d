using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace CyveVo.Launcher
{
	// What's running out of this install.
	//
	// Installed games are recognised by their main EXE, run from one of the
	// root's app-* folders.

	// A run of the scan, and everything it saw on the way. It is IDisposable
	// because each game found is held open.
	internal sealed class GameScan : IDisposable
	{
		/// <summary>
		/// Each kept process stays open and is disposed by Dispose; callers must dispose the scan
		/// or these handles leak.
		/// </summary>
		internal readonly List<Process> Games = new List<Process>();

		// Set when a process's image could not be read but its name and
		// session matched the game's, so it was counted anyway.
		internal bool Unknown;

		internal bool Running
		{
			get { return Games.Count > 0; }
		}

		// Folder names (relative, under app-*) that running processes came from.
		internal readonly HashSet<string> Folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		public void Dispose()
		{
			foreach (Process g in Games) { g.Dispose(); }
			Games.Clear();
		}
	}

	// The root's own path and the ones its deployment folders really live at.
	// An app-* folder may be a reparse point; a running game's image path is
	// then under the target, so both the root and each linked folder's final
	// path are matched.
	internal sealed class RootPaths
	{
		// Base = root with a trailing separator, the host's own ('\\' on Windows), as the image
		// and final paths come back with it.
		private readonly List<string> Bases = new List<string>();

		// Where a deployment folder's contents really are, with a trailing
		// separator, and the name it hangs off the root as.
		private readonly List<KeyValuePair<string, string>> Linked = new List<KeyValuePair<string, string>>();

		internal RootPaths(string root)
		{
			// Trailing separator keeps "C:\\Game" from matching "C:\\GameOther"; extra trailing
			// backslashes are trimmed first so exactly one remains.
			string trimmed = root.TrimEnd('\\') + Path.DirectorySeparatorChar;
			Bases.Add(trimmed);
			string canon = Native.FinalPath(root);
			// The final path is added only when it differs, so a root that is not itself linked is
			// matched once.
			if (canon != null && !string.Equals(canon + Path.DirectorySeparatorChar, trimmed, StringComparison.OrdinalIgnoreCase))
			{
				Bases.Add(canon + Path.DirectorySeparatorChar);
			}

			try
			{
				if (!Directory.Exists(root))
				{
					return;
				}
				foreach (DirectoryInfo d in new DirectoryInfo(root).EnumerateDirectories())
				{
					// Only linked app-* folders need their target recorded; plain ones are already
					// under a base.
					if (Paths.NameStarts(d.Name, "app-") && FileUtil.IsReparse(d))
					{
						string target = Native.FinalPath(d.FullName);
						if (target != null)
						{
							Linked.Add(new KeyValuePair<string, string>(target + Path.DirectorySeparatorChar, d.Name));
						}
					}
				}
			}
			catch (Exception) { }
		}

		// The relative name of any root folder an image path lives in,
		// through the root path or through one of its links. Returns
		// whether any did.
		internal bool AddFolders(string path, ICollection<string> into)
		{
			bool any = false;
			foreach (KeyValuePair<string, string> l in Linked)
			{
				// Length must exceed the key so the folder itself, with nothing under it, is not
				// taken as an image inside it.
				if (path.Length > l.Key.Length && path.StartsWith(l.Key, StringComparison.OrdinalIgnoreCase))
				{
					into.Add(l.Value);
					any = true;
				}
			}
			foreach (string b in Bases)
			{
				// A path under a base counts only inside an app-* child; files directly in the
				// root never match.
				if (path.StartsWith(b + "app-", StringComparison.OrdinalIgnoreCase))
				{
					string rest = path.Substring(b.Length);
					int sep = rest.IndexOf(Path.DirectorySeparatorChar);
					// The first segment below the base is the folder name; with no separator the
					// whole rest is used.
					into.Add(sep > 0 ? rest.Substring(0, sep) : rest);
					any = true;
				}
			}
			return any;
		}
	}

	internal static class Games
	{
		// Running processes whose image is a game run out of one of the
		// root's app-* folders. A process whose image can't be read still
		// counts when its name and session match the game's, and marks the
		// scan Unknown.
		internal static GameScan Scan(string root, string exeBaseName)
		{
			GameScan result = new GameScan();
			RootPaths roots = new RootPaths(root);
			Dictionary<string, string> exeOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			int self, session;
			// Own id and session are read once so every process is compared against the same
			// values.
			using (Process me = Process.GetCurrentProcess()) { self = me.Id; session = me.SessionId; }
			foreach (Process p in Process.GetProcesses())
			{
				bool keep = false;
				try
				{
					// The launcher itself and system ids 0 and 4 are skipped without reading their
					// images.
					if (p.Id == self || p.Id == 0 || p.Id == 4) { continue; }
					string image = Native.ImagePath(p.Id);
					if (image != null)
					{
						List<string> under = new List<string>(1);
						if (roots.AddFolders(image, under))
						{
							result.Folders.UnionWith(under);
							keep = IsGameImage(root, image, under, exeBaseName, exeOf);
						}
					}
					else if (exeBaseName != null && p.SessionId == session
						&& string.Equals(p.ProcessName, exeBaseName, StringComparison.OrdinalIgnoreCase))
					{
						keep = true;
						result.Unknown = true;
					}
				}
				catch (Exception) { }
				finally
				{
					// Each process is either handed to the scan or disposed here, even when an
					// exception or continue ends the body.
					if (keep) { result.Games.Add(p); }
					else { p.Dispose(); }
				}
			}
			return result;
		}

		// Whether an image is the main EXE of one of the folders it lives in.
		// Each folder's EXE name is read from its manifest once per call set.
		internal static bool IsGameImage(string root, string path, List<string> folders,
			string exeBaseName, Dictionary<string, string> exeOf)
		{
			string leaf = Path.GetFileNameWithoutExtension(path);
			foreach (string folder in folders)
			{
				string exe;
				if (!exeOf.TryGetValue(folder, out exe))
				{
					// .partial folders are not read; the default name is used.
					exe = folder.EndsWith(".partial", StringComparison.OrdinalIgnoreCase)
						? null
						: LocalManifest.PeekExeName(Path.Combine(root, folder));
					// Null is cached too, so a folder whose manifest gives no name is not read
					// again.
					exeOf[folder] = exe;
				}
				// A folder with no EXE name of its own falls back to exeBaseName; if both are null
				// it never matches.
				string e = exe ?? exeBaseName;
				if (e != null && string.Equals(leaf, e, StringComparison.OrdinalIgnoreCase)) { return true; }
			}
			return false;
		}

		// The process with this id if it is a game of this install, else null.
		internal static Process OpenGame(string root, int pid, string exeBaseName)
		{
			Process p;
			try
			{
				p = Process.GetProcessById(pid);
			}
			catch (ArgumentException) { return null; }
			catch (InvalidOperationException) { return null; }
			try
			{
				string image = Native.ImagePath(pid);
				if (image != null)
				{
					List<string> under = new List<string>(1);
					// Links are resolved afresh per call, so a change to app-* links since the
					// last scan is seen.
					if (new RootPaths(root).AddFolders(image, under)
						&& IsGameImage(root, image, under, exeBaseName, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)))
					{
						return p;
					}
				}
				else if (exeBaseName != null && string.Equals(p.ProcessName, exeBaseName, StringComparison.OrdinalIgnoreCase))
				{
					int session;
					using (Process me = Process.GetCurrentProcess()) { session = me.SessionId; }
					if (p.SessionId == session) { return p; }
				}
			}
			catch (Exception) { }
			// Reached on every non-match or failure, so the caller never owns a process it did not
			// receive.
			p.Dispose();
			return null;
		}
	}

}
