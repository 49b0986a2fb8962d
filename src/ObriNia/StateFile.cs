/*
 * Keeps each plain-text state file as several identical copies: the mod's data folder, the same
 * mod folder under a copy root beside the saves and under the game folder, and optionally a copy
 * inside the world save, which the host supplies through the WorldCopy delegates. ReadLines reads
 * every copy, merges them without dropping lines, rewrites every copy that differs, and falls back
 * to a .bak file or backup folders when everything is gone. Append and Rewrite write to every
 * place and fail only when no place took the data. Daily, rolling and named backups live in a
 * backups folder inside each mod folder. Every public entry point runs under one lock, and the
 * per-process sets of reconciled paths, warnings and backup times live in static fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ObriNia
{
	// The state files of a mod: where they live and how they are kept. They all go to
	// BepInEx/data/<mod>/ (one folder per mod); old files in BepInEx/config are moved there on first touch.
	//
	// Copies:
	//   - BepInEx/data/<mod>/ (Folder), the same mod folder under the save folder and the same mod
	//     folder under the game folder. Every write/append goes to all of them; a failure on one copy
	//     does not stop the others.
	//   - a copy inside the world save (WorldCopy), used while the world is loaded on a side that keeps it.
	//   - backups: the first touch of a day copies the mod folder to backups/YYYY-MM-DD/ (the 7 newest
	//     days are kept), and a rolling copy is kept in backups/latest/.
	// Every read merges all copies and brings every copy to the merged result. The world's copy is
	// merged only when it is clearly newer than every file.
	internal static class StateFile
	{
		/// <summary>
		/// Number of yyyy-MM-dd day folders kept per backups folder. Only names that pass IsDaily
		/// are rotated, so the rolling copy and named snapshots are never deleted by this limit.
		/// </summary>
		private const int KeepBackups = 7;

		private const string MirrorFolder = "ObriNia-state";

		/// <summary>
		/// Name of the rolling backup folder. FromBackups tries it before any other backup, and it
		/// is not a date, so day rotation leaves it alone.
		/// </summary>
		private const string LatestName = "latest";

		/// <summary>
		/// Throttle for unforced rolling copies. For example, appends at 10:00:00, 10:00:45 and
		/// 10:01:00 copy at the first and third only.
		/// </summary>
		private const double LatestEverySeconds = 60;

		// The world's copy is taken over the files only when its stamp is newer than the newest file
		// stamp by more than this (or when every file is empty): a write stamps the files right away,
		// so a world copy that far ahead means the files were wiped and left behind.
		internal const double WorldNewerBySeconds = 120;

		/// <summary>
		/// Creates the folder on every call (a no-op when it exists), so callers can rely on it
		/// being present.
		/// </summary>
		internal static string Folder(string mod)
		{
			var folder = Path.Combine(BepInEx.Paths.BepInExRootPath, "data", mod);
			Directory.CreateDirectory(folder);
			return folder;
		}

		/// <summary>
		/// Log sinks start as no-ops: messages are dropped until the host assigns real handlers.
		/// </summary>
		internal static System.Action<string> Info = delegate (string text) { };

		internal static System.Action<string> Warn = delegate (string text) { };

		// Each problem is reported once for the process lifetime, so a failing copy does not print
		// a line on every write.
		private static readonly HashSet<string> warned = new HashSet<string>();

		// The folders the extra copies live under: the game's save folder and the game folder above
		// the BepInEx root.
		internal static Func<string> SaveRoot = DefaultSaveRoot;

		/// <summary>
		/// Replaceable, like SaveRoot. MirrorRoots calls both on every listing, so an assignment
		/// takes effect at the next read or write.
		/// </summary>
		internal static Func<string> GameRoot = DefaultGameRoot;

		/// <summary>
		/// Tries the game's save path first, then the persistent data path. It returns null when
		/// neither gives a non-empty path, and a failure of the second is silent.
		/// </summary>
		private static string DefaultSaveRoot()
		{
			try
			{
				string path = Utils.GetSaveDataPath(FileHelpers.FileSource.Legacy);
				if (!string.IsNullOrEmpty(path)) return path;
			}
			catch (Exception ex) { WarnOnce("saveroot", "State file copy beside the saves: the game's save path is not available (" + ex.Message + "); trying the default data path."); }
			try
			{
				string path = Utils.persistantDataPath;
				if (!string.IsNullOrEmpty(path)) return path;
			}
			catch (Exception) { }
			return null;
		}

		// The game folder is one level above the BepInEx root.
		private static string DefaultGameRoot()
		{
			try
			{
				string path = BepInEx.Paths.BepInExRootPath;
				if (string.IsNullOrEmpty(path)) return null;
				// Trailing separators are trimmed first so GetDirectoryName returns the parent;
				// for example "C:\Game\BepInEx\" becomes "C:\Game\BepInEx" and then "C:\Game".
				string game = Path.GetDirectoryName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
				return string.IsNullOrEmpty(game) ? null : game;
			}
			catch (Exception ex) { WarnOnce("gameroot", "State file copy in the game folder: the folder is not known (" + ex.Message + ")."); }
			return null;
		}

		/// <summary>
		/// Deduplicates by key, not by text: a second message under the same key is dropped even if
		/// its wording differs. ForgetForTests clears the keys.
		/// </summary>
		private static void WarnOnce(string key, string text)
		{
			if (warned.Add(key)) Warn(text);
		}

		// The copy roots: under the save folder, then under the game folder. A root that cannot be
		// resolved is skipped, and the same root is not listed twice.
		private static List<string> MirrorRoots()
		{
			var roots = new List<string>();
			foreach (Func<string> location in new Func<string>[] { SaveRoot, GameRoot })
			{
				string place = null;
				// The exception text is part of the key, so each distinct failure message is
				// reported once.
				try { place = location(); }
				catch (Exception ex) { WarnOnce("root:" + ex.Message, "State file copy: a folder could not be resolved (" + ex.Message + ")."); }
				if (string.IsNullOrEmpty(place)) continue;
				var root = Path.Combine(place, MirrorFolder);
				// Compared case-insensitively: when the save root and the game root resolve to the
				// same place, only one copy root is used. The save root always comes first.
				if (!roots.Any(r => string.Equals(r, root, StringComparison.OrdinalIgnoreCase))) roots.Add(root);
			}
			// The returned list is then empty, so callers work with the data folder alone and
			// still succeed.
			if (roots.Count == 0) WarnOnce("noroots", "State files have NO copy outside BepInEx/data (neither the save folder nor the game folder could be resolved): the state is only as safe as BepInEx/data on this server.");
			return roots;
		}

		// The same file of the same mod folder in every copy root.
		private static List<string> MirrorPaths(string path)
		{
			// The mod name is the parent folder's name, so the path must sit directly in its mod
			// folder, as PathOf gives. For example, .../data/Mod/a.txt maps to
			// <root>/ObriNia-state/Mod/a.txt.
			var mod = Path.GetFileName(Path.GetDirectoryName(path));
			var file = Path.GetFileName(path);
			return MirrorRoots().Select(r => Path.Combine(r, mod, file)).ToList();
		}

		// The path of a state file; an old file (and its .bak) still in BepInEx/config is moved to the
		// data folder when the new one does not exist yet.
		internal static string PathOf(string mod, string file)
		{
			// Folder creates the mod folder, so the returned path's directory always exists.
			var path = Path.Combine(Folder(mod), file);
			MoveOld(Path.Combine(BepInEx.Paths.ConfigPath, file), path);
			// The .bak is moved on its own, so it comes over even when only one of the pair exists
			// in the config folder.
			MoveOld(Path.Combine(BepInEx.Paths.ConfigPath, file + ".bak"), path + ".bak");
			return path;
		}

		// A failed move is only reported.
		private static void MoveOld(string old, string path)
		{
			try
			{
				// Never overwrites: nothing happens when the data-folder file already exists or
				// there is no old file.
				if (File.Exists(path) || !File.Exists(old)) return;
				// Copied before the rename, so a failed copy leaves the old file in place. If the
				// rename then fails, the next call finds the target and skips.
				File.Copy(old, path);
				// The old file is kept under another name so it is not moved again.
				var moved = old + ".moved";
				// An earlier .moved file is deleted because File.Move fails on an existing target.
				if (File.Exists(moved)) File.Delete(moved);
				File.Move(old, moved);
				Info("State file moved out of BepInEx/config: " + Path.GetFileName(old) + " -> " + path + " (the old one is kept as " + Path.GetFileName(moved) + ").");
			}
			catch (Exception ex) { Warn("State file " + Path.GetFileName(old) + " could not be moved (" + ex.Message + "); it is read where it is next time."); }
		}

		// One copy of a file: its lines, or null when the file is missing or could not be read.
		private static string[] TryRead(string file)
		{
			try
			{
				// A missing file gives null, while an existing empty file gives an empty array.
				// Callers treat null as missing and empty as present but holding nothing.
				if (File.Exists(file)) return File.ReadAllLines(file);
			}
			catch (Exception ex) { Warn("State file " + file + " could not be read (" + ex.Message + ")."); }
			return null;
		}

		// The read: all copies of the file are read and merged (the longest copy is the base, lines
		// missing from it are added from the others), and every copy is brought to the merged result.
		// The world's copy joins the merge when it is newer than the files (see WorldNewerBySeconds).
		// When every copy is missing the backups are used.
		internal static string[] ReadLines(string path)
		{
			// C# lock is reentrant, so Append can call ReadLines while already holding Gate.
			lock (Gate)
			{
				// Runs before any repair, so today's first backup holds the copies as they were
				// found.
				DailyBackup(path);
				var name = Path.GetFileName(path);
				// The data-folder file is first and the copy roots follow; later steps use this
				// order for logging and tie-breaking.
				var copies = new List<string> { path };
				copies.AddRange(MirrorPaths(path));
				var found = new Dictionary<string, string[]>();
				foreach (var c in copies) found[c] = TryRead(c);
				// Only copies that exist and hold lines; empty files take no part in the merge.
				var files = copies.Where(p => found[p] != null && found[p].Length > 0).ToList();
				string[] worldCopy = null;
				var worldStamp = DateTime.MinValue;
				bool worldApplies = false, worldReady = false;
				try
				{
					worldApplies = WorldCopy.Applies();
					// Ready is consulted only when Applies is true, and any exception from either
					// marks the world not ready.
					worldReady = worldApplies && WorldCopy.Ready();
					if (worldReady)
					{
						worldCopy = WorldCopy.Read(name);
						// The stamp is read only for an existing world copy; otherwise it stays
						// DateTime.MinValue.
						if (worldCopy != null) worldStamp = WorldCopy.Stamp(name);
					}
				}
				catch (Exception ex) { worldReady = false; WarnOnce("worldread:" + name, "State file " + name + ": the world's copy could not be read (" + ex.Message + ")."); }
				// Warned once per file name. The path is also left unreconciled below, so the next
				// Append reads again.
				if (worldApplies && !worldReady) WarnOnce("worldnotready:" + name, "State file " + name + " was read before the world was loaded: the world's copy is merged at the next read.");
				// The newest stamp of the existing file copies.
				var filesStamp = DateTime.MinValue;
				foreach (var c in copies)
				{
					// Every copy that was read counts, empty ones included, so a freshly emptied
					// file still pushes filesStamp forward.
					try { if (found[c] != null) { var stamp = File.GetLastWriteTimeUtc(c); if (stamp > filesStamp) filesStamp = stamp; } }
					catch (Exception) { }
				}
				// Three cases for a non-empty world copy. When every file is missing, it is used.
				// When files exist but all are empty, it is used if merely newer. Otherwise it
				// must beat the newest stamp by 120 s: files at 10:00:00 with the world at
				// 10:01:30 gives no, at 10:02:01 gives yes.
				var useWorld = worldCopy != null && worldCopy.Length > 0
					&& (copies.All(c => found[c] == null) || (files.Count == 0 ? worldStamp > filesStamp : worldStamp > filesStamp.AddSeconds(WorldNewerBySeconds)));
				if (useWorld)
				{
					if (files.Count == 0) Warn("State file " + name + " is gone from BepInEx/data and from its copies (wiped on this server?): " + worldCopy.Length + " lines taken from the world save.");
					else Info("State file " + name + ": the world's copy (" + worldCopy.Length + " lines, " + worldStamp.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC) is newer than every file (" + filesStamp.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC): the files were behind, merged.");
				}
				else if (worldCopy != null && worldCopy.Length > 0 && files.Count > 0) Info("State file " + name + ": the world's copy is not newer than the files, the files are used.");
				// The world copy is added last, so it is the base only when it is strictly longer
				// than every file.
				var sources = files.Select(p => found[p]).ToList();
				if (useWorld) sources.Add(worldCopy);
				// Backups are searched only when every copy is missing. Copies that exist but are
				// all empty (with the world not used) give an empty result.
				var merged = sources.Count > 0
					? Merge(sources)
					: copies.All(c => found[c] == null) ? FromBackups(path) : new List<string>();
				if (merged.Count == 0)
				{
					// Nothing to merge: a file without other copies falls back to its .bak file.
					if (copies.Count == 1)
					{
						// copies has one entry only when MirrorRoots resolved nothing; with copy
						// roots present, the .bak is reached only through FromBackups.
						var bak = path + ".bak";
						var baked = TryRead(bak);
						if (baked != null && baked.Length > 0)
						{
							Warn("State file " + name + " is empty: read from " + Path.GetFileName(bak) + ".");
							merged = baked.ToList();
						}
					}
				}
				// An empty merge is never written out, so empty copies are not spread over the
				// others.
				if (merged.Count > 0)
				{
					// Every copy that is missing or differs from the merge is rewritten with it.
					foreach (var place in copies)
					{
						var copy = found[place];
						// SequenceEqual is order-sensitive: a copy holding the same lines in
						// another order is rewritten in the merged order.
						if (copy == null || !copy.SequenceEqual(merged))
						{
							// Marks the data-folder file, the only copy whose loss is reported as
							// a wipe warning.
							var atPath = place == path;
							try
							{
								// RewriteFile keeps the copy's previous content as its .bak.
								RewriteFile(place, merged);
								if (copy == null || copy.Length == 0) { if (atPath && files.Count > 0) Warn("State file " + name + " was missing or empty in BepInEx/data (wiped on this server?): " + merged.Count + " lines put back from " + string.Join(", ", files.Where(p => p != place)) + "."); else Info("State file " + name + ": copy made in " + place + " (" + merged.Count + " lines)."); }
								else Warn("State file " + name + ": the copy in " + place + " was behind (" + copy.Length + " lines, the merge of all copies has " + merged.Count + "): updated, nothing was lost.");
							}
							catch (Exception ex) { WarnOnce("repair:" + place, "State file " + name + ": the copy in " + place + " could not be updated (" + ex.Message + ")."); }
						}
					}
				}
				// The world is written when it is loaded and differs from the merge, or when it
				// has no copy and the merge has lines. An empty world copy against an empty merge
				// is left alone.
				if (worldReady && (worldCopy != null ? !worldCopy.SequenceEqual(merged) : merged.Count > 0))
				{
					try { if (WorldCopy.Write(name, merged.ToArray())) Info("State file " + name + ": the world's copy " + (worldCopy == null ? "made" : "updated") + " (" + merged.Count + " lines)."); }
					catch (Exception ex) { WarnOnce("worldwrite:" + name, "State file " + name + ": the world's copy could not be written (" + ex.Message + ")."); }
				}
				// Reconciled only when the world did not need to be consulted or was consulted, so
				// a read made before the world loaded is repeated by the next Append.
				if (!worldApplies || worldReady) reconciled.Add(path);
				// The rolling copy is forced when any copy was missing or its line count differed
				// from the merge.
				if (merged.Count > 0) KeepLatest(path, found.Values.Any(l => l == null || l.Length != merged.Count));
				return merged.ToArray();
			}
		}

		// One source of a file: its label, its lines (null when missing or unreadable) and its last
		// write stamp (UTC).
		internal sealed class Source
		{
			/// <summary>
			/// The copy's file path, or "the world save" for the world's copy.
			/// </summary>
			internal string Label;
			internal string[] Lines;
			internal DateTime Stamp;
			/// <summary>
			/// Set only on the world source, which is always added after the file copies.
			/// </summary>
			internal bool IsWorld;
		}

		// Every source of a file listed on its own, neither merged nor repaired. worldPending tells
		// the caller the world's copy could not be read yet (the world is not loaded).
		internal static List<Source> ReadSources(string path, out bool worldPending)
		{
			// Uses the same copy order as ReadLines and still runs the daily backup, but writes no
			// copy. A copy's Stamp stays MinValue when it is missing or its time cannot be read.
			lock (Gate)
			{
				DailyBackup(path);
				var name = Path.GetFileName(path);
				var copies = new List<string> { path };
				copies.AddRange(MirrorPaths(path));
				var sources = new List<Source>();
				foreach (var c in copies)
				{
					var stamp = DateTime.MinValue;
					var lines = TryRead(c);
					if (lines != null)
					{
						try { stamp = File.GetLastWriteTimeUtc(c); }
						catch (Exception) { }
					}
					sources.Add(new Source { Label = c, Lines = lines, Stamp = stamp });
				}
				// A missing world copy still gets a source, with null Lines and a MinValue Stamp;
				// an exception leaves worldPending false.
				worldPending = false;
				try
				{
					if (WorldCopy.Applies())
					{
						if (WorldCopy.Ready())
						{
							var worldCopy = WorldCopy.Read(name);
							sources.Add(new Source { Label = "the world save", Lines = worldCopy, Stamp = worldCopy == null ? DateTime.MinValue : WorldCopy.Stamp(name), IsWorld = true });
						}
						else worldPending = true;
					}
				}
				catch (Exception ex) { worldPending = false; WarnOnce("worldread:" + name, "State file " + name + ": the world's copy could not be read (" + ex.Message + ")."); }
				return sources;
			}
		}

		// The file's lines from its .bak file or the backups only; empty when there is nothing.
		internal static List<string> LinesFromBackups(string path)
		{
			// Takes the lock because FromBackups lists backup folders and logs; the .bak beside
			// the data-folder file is tried first.
			lock (Gate) return FromBackups(path);
		}

		// The world's copy can be used now.
		internal static bool WorldReady()
		{
			// Exceptions from the host's delegates count as not ready.
			try { return WorldCopy.Applies() && WorldCopy.Ready(); }
			catch (Exception) { return false; }
		}

		// This side keeps a world copy, but the world is not loaded yet.
		internal static bool WorldNotLoadedYet()
		{
			try { return WorldCopy.Applies() && !WorldCopy.Ready(); }
			catch (Exception) { return false; }
		}

		// The file's copies are known to agree: the next append does not need a reconciling read.
		internal static void MarkReconciled(string path)
		{
			// Nothing is checked here; the caller vouches that the copies agree.
			lock (Gate) reconciled.Add(path);
		}

		// The merge of all copies: the longest copy is the base; a line of another copy is added when
		// that copy holds it more often than the merge does so far.
		private static List<string> Merge(List<string[]> sources)
		{
			// On a tie for the longest copy the earliest source wins, which is the data-folder
			// file before the copy roots and the world.
			var basePos = 0;
			for (var i = 1; i < sources.Count; i++) if (sources[i].Length > sources[basePos].Length) basePos = i;
			var merged = new List<string>(sources[basePos]);
			var inBase = new Dictionary<string, int>();
			// inBase counts how often each line occurs in the merge so far and is updated as lines
			// are added.
			foreach (var l in merged) inBase[l] = (inBase.TryGetValue(l, out var n) ? n : 0) + 1;
			for (var i = 0; i < sources.Count; i++)
			{
				if (i == basePos) continue;
				// Counts restart for each source. For example, base [a,b] and other [a,c,c]: a (1
				// not > 1) is skipped, then c is added twice, giving [a,b,c,c]. A third source [c]
				// adds nothing. Added lines go to the end, and no line is ever removed.
				var seen = new Dictionary<string, int>();
				foreach (var l in sources[i])
				{
					seen[l] = (seen.TryGetValue(l, out var n) ? n : 0) + 1;
					if (seen[l] > (inBase.TryGetValue(l, out var c) ? c : 0)) { merged.Add(l); inBase[l] = c + 1; }
				}
			}
			return merged;
		}

		// The file from its .bak file, else from the backups: the rolling "latest" copy first, then the
		// other backup folders newest first; within one backup name the longest copy among the roots wins.
		private static List<string> FromBackups(string path)
		{
			// Only the .bak beside the data-folder file is tried here, not the .bak files of the
			// copy roots.
			var name = Path.GetFileName(path);
			var latest = path + ".bak";
			var latestLines = TryRead(latest);
			if (latestLines != null && latestLines.Length > 0)
			{
				Warn("State file " + name + " is gone: read from " + Path.GetFileName(latest) + ".");
				return latestLines.ToList();
			}
			try
			{
				var dir = Path.GetDirectoryName(path);
				var backups = Backups(dir);
				// Backups lists names newest first by folder time; the rolling copy is moved to
				// the front.
				foreach (var day in backups.Where(b => b.Key == LatestName).Concat(backups.Where(b => b.Key != LatestName)).ToList())
				{
					string[] best = null;
					foreach (var folder in BackupLocations(dir, day.Key))
					{
						var lines = TryRead(Path.Combine(folder, name));
						// Among the roots, the copy of this backup name with the most lines wins.
						if (lines != null && lines.Length > 0 && (best == null || lines.Length > best.Length)) best = lines;
					}
					// The first backup name that has any non-empty copy ends the search.
					if (best != null) { Warn("State file " + name + " is gone from every place: restored from the backup copy '" + day.Key + "' (" + best.Length + " lines). Anything newer than that copy is lost."); return best.ToList(); }
				}
			}
			catch (Exception ex) { Warn("State file " + name + ": the backup copies could not be searched (" + ex.Message + ")."); }
			// An empty list also results when listing the backups throws.
			return new List<string>();
		}

		// The append: a file not reconciled yet is read first. The line goes to BepInEx/data, to every
		// copy root and to the world's copy while the world is loaded; it throws only when no place at
		// all was written.
		internal static void Append(string path, string line)
		{
			lock (Gate)
			{
				// The reconciling read lets a wiped or stale copy catch up before the line is
				// added, so the line is not appended to a partial file.
				if (!reconciled.Contains(path)) ReadLines(path);
				var name = Path.GetFileName(path);
				// Adding a newline assumes the file ends with one, as files written by
				// File.WriteAllLines do.
				var text = line + Environment.NewLine;
				var any = false;
				// AppendAllText creates the data-folder file when it is missing.
				try { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.AppendAllText(path, text); any = true; }
				catch (Exception ex) { WarnOnce("append:" + path, "State file " + name + " could not be written in BepInEx/data (" + ex.Message + "); the other copies are written."); }
				var dataHasLine = any;
				foreach (var atPath in MirrorPaths(path))
				{
					try
					{
						Directory.CreateDirectory(Path.GetDirectoryName(atPath));
						// A missing copy gets the whole data-folder file rather than the line alone,
						// and the line after it when that file could not take the line. Only when
						// that file is missing too is the line written on its own.
						if (File.Exists(atPath)) File.AppendAllText(atPath, text);
						else if (File.Exists(path)) { File.Copy(path, atPath); if (!dataHasLine) File.AppendAllText(atPath, text); }
						else File.AppendAllText(atPath, text);
						any = true;
					}
					catch (Exception ex) { WarnOnce("append:" + atPath, "State file " + name + ": the copy in " + atPath + " could not be written (" + ex.Message + ")."); }
				}
				try
				{
					if (WorldCopy.Applies() && WorldCopy.Ready())
					{
						// The world copy is read fresh and written back whole with the line at the
						// end; a missing copy becomes one line.
						var worldLines = WorldCopy.Read(name) ?? new string[0];
						var combined = new string[worldLines.Length + 1];
						Array.Copy(worldLines, combined, worldLines.Length);
						combined[worldLines.Length] = line;
						if (WorldCopy.Write(name, combined)) any = true;
					}
				}
				catch (Exception ex) { WarnOnce("worldappend:" + name, "State file " + name + ": the world's copy could not be written (" + ex.Message + ")."); }
				// One written place is enough; the per-place failures were already warned.
				if (!any) throw new IOException("State file " + name + " could not be written in any place.");
				// Runs after the write, so when the file was already reconciled, today's first
				// backup includes the new line.
				DailyBackup(path);
				// Unforced, so this is throttled to once a minute per file.
				KeepLatest(path, false);
			}
		}

		// The whole-file write: each copy is written through a temp file, then the world's copy gets
		// the same lines. It throws only when no place at all was written.
		internal static void Rewrite(string path, IEnumerable<string> lines)
		{
			lock (Gate)
			{
				// Materialized once so every copy gets the same lines and the enumerable is read a
				// single time.
				var content = lines.ToList();
				var name = Path.GetFileName(path);
				var any = false;
				// Only the data-folder file's exception is kept for rethrow; failures of the copy
				// roots and the world are only warned.
				Exception failure = null;
				try { RewriteFile(path, content); any = true; }
				catch (Exception ex) { failure = ex; WarnOnce("rewrite:" + path, "State file " + name + " could not be rewritten in BepInEx/data (" + ex.Message + "); the other copies are."); }
				foreach (var atPath in MirrorPaths(path))
				{
					try { RewriteFile(atPath, content); any = true; }
					catch (Exception ex) { WarnOnce("rewrite:" + atPath, "State file " + name + ": the copy in " + atPath + " could not be rewritten (" + ex.Message + ")."); }
				}
				try { if (WorldCopy.Applies() && WorldCopy.Ready() && WorldCopy.Write(name, content.ToArray())) any = true; }
				catch (Exception ex) { WarnOnce("worldrewrite:" + name, "State file " + name + ": the world's copy could not be rewritten (" + ex.Message + ")."); }
				// The next Append of this path skips its reconciling read.
				reconciled.Add(path);
				if (!any) throw failure ?? new IOException("State file " + name + " could not be rewritten in any place.");
				// Forced, so a whole-file change always reaches the rolling copy at once.
				KeepLatest(path, true);
			}
		}

		/// <summary>
		/// Throws on failure; Rewrite and ReadLines catch per copy.
		/// </summary>
		private static void RewriteFile(string path, IEnumerable<string> lines)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			var tmp = path + ".tmp";
			var old = path + ".bak";
			// Writing to a temp file first means a failed write leaves the existing file
			// untouched.
			File.WriteAllLines(tmp, lines);
			// The old file is kept as ".bak"; when the atomic replace fails the files are copied instead.
			try
			{
				// File.Replace puts the temp file in place and moves the previous content to .bak,
				// replacing any older .bak.
				if (File.Exists(path)) File.Replace(tmp, path, old);
				else File.Move(tmp, path);
			}
			catch (Exception ex)
			{
				Warn("State file " + Path.GetFileName(path) + ": atomic replace failed (" + ex.Message + "), copying instead.");
				// The fallback keeps the same end state: the current file goes to .bak, the temp
				// content overwrites the file, and the temp file is removed.
				if (File.Exists(path)) File.Copy(path, old, true);
				File.Copy(tmp, path, true);
				File.Delete(tmp);
			}
		}

		// The rolling copy of a state file: every existing copy is copied to backups/latest/ beside it,
		// at most once a minute per file unless forced.
		private static void KeepLatest(string path, bool force)
		{
			// latestAt is set before copying, so a failed copy also waits a minute. The check is
			// strict: exactly 60 seconds later copies again.
			try
			{
				var now = DateTime.UtcNow;
				DateTime at;
				if (!force && latestAt.TryGetValue(path, out at) && (now - at).TotalSeconds < LatestEverySeconds) return;
				latestAt[path] = now;
				var name = Path.GetFileName(path);
				var copies = new List<string> { path };
				copies.AddRange(MirrorPaths(path));
				foreach (var copy in copies)
				{
					if (!File.Exists(copy)) continue;
					// Each copy gets a backups/latest folder inside its own mod folder.
					var folder = Path.Combine(Path.GetDirectoryName(copy), "backups", LatestName);
					Directory.CreateDirectory(folder);
					// All copies share one try, so the first failure skips the remaining copies.
					File.Copy(copy, Path.Combine(folder, name), true);
				}
			}
			catch (Exception ex) { WarnOnce(LatestName, "State files: the rolling backup copy could not be written (" + ex.Message + ")."); }
		}

		// The backup roots of a mod folder: its own backups folder, then the same under every copy root.
		private static List<string> BackupRoots(string dir)
		{
			// The mod name is the final segment of the data folder, used to find the same mod
			// folder under each copy root.
			var mod = Path.GetFileName(dir);
			var roots = new List<string> { Path.Combine(dir, "backups") };
			roots.AddRange(MirrorRoots().Select(r => Path.Combine(r, mod, "backups")));
			return roots;
		}

		// The existing folders of one backup name in all backup roots.
		private static List<string> BackupLocations(string dir, string name)
		{
			// Only backup folders that exist are returned, data-folder root first.
			return BackupRoots(dir).Select(r => Path.Combine(r, name)).Where(Directory.Exists).ToList();
		}

		/// <summary>
		/// Sums the sizes of the folder's top-level files only; 0 when listing fails. RestoreFrom
		/// uses it to pick the fullest copy.
		/// </summary>
		private static long SizeOf(string folder)
		{
			try { return Directory.GetFiles(folder).Sum(f => new FileInfo(f).Length); }
			catch (Exception) { return 0; }
		}

		// The first touch of a day copies the mod folder (and the same folder under every copy root)
		// to backups/<day>/; an existing day folder is left alone, the 7 newest days are kept.
		internal static void DailyBackup(string path)
		{
			lock (Gate)
			{
				try
				{
					var dir = Path.GetDirectoryName(path);
					if (string.IsNullOrEmpty(dir)) return;
					// The day uses local time, while file stamps elsewhere use UTC.
					var today = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
					string done;
					// At most one backup per mod folder per local day in this process; a new day
					// string triggers the next one.
					if (backedUpOn.TryGetValue(dir, out done) && done == today) return;
					var name = Path.GetFileName(dir);
					var ok = BackupInto(dir, today);
					// Results under the copy roots are ignored. Only the data folder's success
					// marks the day done, so an empty data folder retries on every call.
					foreach (var root in MirrorRoots()) BackupInto(Path.Combine(root, name), today);
					if (ok) backedUpOn[dir] = today;
				}
				catch (Exception ex) { Warn("Daily backup of the state files failed (" + ex.Message + ")."); }
			}
		}

		// One mod folder's daily backup and the rotation of its day folders.
		private static bool BackupInto(string folder, string name)
		{
			// Returns false for a missing folder or one without files, and true when today's
			// folder already exists, without copying again.
			if (!Directory.Exists(folder)) return false;
			var backups = Path.Combine(folder, "backups");
			var target = Path.Combine(backups, name);
			if (Directory.Exists(target)) return true;
			// Every file except .tmp is copied, including .bak and .moved files.
			var files = Directory.GetFiles(folder).Where(f => !f.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)).ToArray();
			if (files.Length == 0) return false;
			Directory.CreateDirectory(target);
			foreach (var f in files) File.Copy(f, Path.Combine(target, Path.GetFileName(f)), true);
			// yyyy-MM-dd names sort by date under ordinal order, so descending order puts the
			// newest first and everything after the seventh is deleted. Rotation runs only when a
			// new day folder was just made.
			foreach (var dir in Directory.GetDirectories(backups).Where(d => IsDaily(Path.GetFileName(d))).OrderByDescending(d => Path.GetFileName(d), StringComparer.Ordinal).Skip(KeepBackups).ToArray())
				Directory.Delete(dir, true);
			Info("State files backed up to " + target + " (" + files.Length + " files, the " + KeepBackups + " newest days are kept).");
			return true;
		}

		/// <summary>
		/// Only names of exactly ten characters that parse as yyyy-MM-dd count, so "latest" and
		/// snapshot names fail.
		/// </summary>
		private static bool IsDaily(string name)
		{
			DateTime ignored;
			return name.Length == 10 && DateTime.TryParseExact(name, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out ignored);
		}

		/// <summary>
		/// Excludes .bak, .tmp and .moved files; used for counting state files and choosing what
		/// RestoreFrom restores.
		/// </summary>
		private static bool IsStateFile(string path)
		{
			var name = Path.GetFileName(path);
			return !name.EndsWith(".bak", StringComparison.OrdinalIgnoreCase) && !name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) && !name.EndsWith(".moved", StringComparison.OrdinalIgnoreCase);
		}

		// An unscheduled copy: the files of the mod folder and of the same folder under every copy root,
		// each to its own backups/<label>-<timestamp>/. Returns the backup name; count is the largest
		// number of files copied from one folder.
		internal static string Snapshot(string dir, string label, out int count)
		{
			lock (Gate)
			{
				count = 0;
				// Local time to the second: two snapshots with the same label in the same second
				// share a folder, and the later one overwrites its files.
				var root = label + "-" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
				var mod = Path.GetFileName(dir);
				var dirs = new List<string> { dir };
				dirs.AddRange(MirrorRoots().Select(r => Path.Combine(r, mod)));
				foreach (var folder in dirs)
				{
					if (!Directory.Exists(folder)) continue;
					var files = Directory.GetFiles(folder).Where(f => !f.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)).ToArray();
					if (files.Length == 0) continue;
					var target = Path.Combine(folder, "backups", root);
					Directory.CreateDirectory(target);
					foreach (var file in files) File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
					// The largest count from one folder, not the sum over folders.
					count = Math.Max(count, files.Length);
					Info("State files copied to " + target + " (" + files.Length + " files).");
				}
				// The name is returned even when no folder had files and count is 0.
				return root;
			}
		}

		// The existing backups of a mod folder, newest first: name and a description (last write time,
		// number of state files in the fullest copy). A name found in several roots is listed once.
		internal static List<KeyValuePair<string, string>> Backups(string dir)
		{
			// Not under Gate. Day folders, the rolling copy and snapshots are all listed, each
			// name once with its newest folder time.
			var list = new List<KeyValuePair<string, string>>();
			var best = new Dictionary<string, DateTime>();
			foreach (var root in BackupRoots(dir))
			{
				if (!Directory.Exists(root)) continue;
				foreach (var d in Directory.GetDirectories(root))
				{
					var name = Path.GetFileName(d);
					// Folder write times are local, so descriptions show local time.
					var seen = Directory.GetLastWriteTime(d);
					DateTime old;
					if (!best.TryGetValue(name, out old) || seen > old) best[name] = seen;
				}
			}
			foreach (var pair in best.OrderByDescending(p => p.Value))
			{
				// The largest state-file count among the locations of this name; DefaultIfEmpty
				// gives 0 when none are found.
				var files = BackupLocations(dir, pair.Key).Select(l => Directory.GetFiles(l).Where(IsStateFile).Count()).DefaultIfEmpty(0).Max();
				list.Add(new KeyValuePair<string, string>(pair.Key, pair.Value.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + ", " + files + " state files"));
			}
			return list;
		}

		// Puts a backup's files back (every copy gets them); -1 when the name is invalid or unknown.
		internal static int RestoreFrom(string dir, string backupName)
		{
			// Invalid file name characters include path separators, so with ".." also refused the
			// name cannot reach outside a backups folder.
			if (string.IsNullOrEmpty(backupName) || backupName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || backupName.Contains("..")) return -1;
			// The largest copy of the backup folder wins.
			var locations = BackupLocations(dir, backupName);
			if (locations.Count == 0) return -1;
			// OrderByDescending is stable, so on equal sizes the data folder's backup wins over
			// the copy roots.
			var folder = locations.OrderByDescending(SizeOf).First();
			var count = 0;
			foreach (var source in Directory.GetFiles(folder).Where(IsStateFile))
			{
				// Each file goes through Rewrite, reaching every copy and the world and keeping
				// .bak files. Files absent from the backup are left as they are, and a throw stops
				// the restore midway.
				Rewrite(Path.Combine(dir, Path.GetFileName(source)), File.ReadAllLines(source));
				count++;
			}
			Info("State files restored from " + folder + " (" + count + " files).");
			return count;
		}

		/// <summary>
		/// A one-line summary of one copy: line count, byte size and local write time, or MISSING,
		/// or the read error.
		/// </summary>
		private static string Brief(string file)
		{
			try
			{
				if (!File.Exists(file)) return "MISSING";
				var info = new FileInfo(file);
				return File.ReadAllLines(file).Length + " lines, " + info.Length + " B, " + info.LastWriteTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
			}
			catch (Exception ex) { return "unreadable (" + ex.Message + ")"; }
		}

		// A status report: where the copies live, whether the world's copy is available, each state
		// file in every copy, and the backups.
		internal static List<string> Describe(string mod)
		{
			// Reads without repairing: nothing is merged or rewritten, unlike ReadLines.
			lock (Gate)
			{
				var lines = new List<string>();
				var dir = Folder(mod);
				var roots = MirrorRoots();
				lines.Add("Copies of the state files (reading merges all of them, every write goes to all):");
				lines.Add("  data:   " + dir);
				foreach (var r in roots) lines.Add("  copy:   " + Path.Combine(r, mod));
				if (roots.Count == 0) lines.Add("  WARNING: no copy outside BepInEx/data (the save folder and the game folder could not be resolved).");
				var worldApplies = false;
				var worldReady = false;
				try
				{
					worldApplies = WorldCopy.Applies();
					worldReady = worldApplies && WorldCopy.Ready();
				}
				catch (Exception) { }
				lines.Add("  world:  " + (!worldApplies ? "not on this side (only a server or host keeps it)" : (worldReady ? "inside the world save (a persistent object far outside the map; saved with the world)" : "the world is not loaded yet")));
				var copyDirs = new List<string> { dir };
				copyDirs.AddRange(roots.Select(r => Path.Combine(r, mod)));
				// The union of state-file names over all copy folders and, when loaded, the world,
				// sorted ordinally so the report order is stable.
				var names = new SortedSet<string>(StringComparer.Ordinal);
				foreach (var c in copyDirs)
				{
					if (!Directory.Exists(c)) continue;
					foreach (var file in Directory.GetFiles(c).Where(IsStateFile)) names.Add(Path.GetFileName(file));
				}
				if (worldReady)
				{
					try { foreach (var n in WorldCopy.Names()) names.Add(n); }
					catch (Exception ex) { lines.Add("  world copy: names could not be read (" + ex.Message + ")"); }
				}
				foreach (var n in names)
				{
					var parts = new List<string>();
					parts.Add("data " + Brief(Path.Combine(dir, n)));
					// The copies are numbered in copy-root order, so copy1 is under the save
					// folder whenever that root resolved.
					for (var i = 0; i < roots.Count; i++) parts.Add("copy" + (i + 1) + " " + Brief(Path.Combine(roots[i], mod, n)));
					if (worldReady)
					{
						try
						{
							var worldCopy = WorldCopy.Read(n);
							parts.Add(worldCopy == null ? "world MISSING" : "world " + worldCopy.Length + " lines, " + WorldCopy.Stamp(n).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC");
						}
						catch (Exception ex) { parts.Add("world unreadable (" + ex.Message + ")"); }
					}
					lines.Add("  " + n + ": " + string.Join(" | ", parts));
				}
				var backups = Backups(dir);
				// Only the count and the newest name are shown.
				lines.Add("  backups: " + backups.Count + (backups.Count > 0 ? " (newest " + backups[0].Key + ")" : "") + " - 'it backup list'");
				return lines;
			}
		}

		// The next append of every file reads and reconciles its copies again.
		internal static void ForgetReconciled()
		{
			// Lets a later Append pick up copies changed outside this process.
			lock (Gate) reconciled.Clear();
		}

		// Clears all process memory: day backups done, reconciled files, warnings and rolling copy times.
		internal static void ForgetForTests()
		{
			// Resets every per-process memory so the next call behaves like the first one after
			// start.
			lock (Gate)
			{
				backedUpOn.Clear();
				reconciled.Clear();
				warned.Clear();
				latestAt.Clear();
			}
		}

		// Serializes every read and write of the state files.
		private static readonly object Gate = new object();

		/// <summary>
		/// Maps a mod folder to the local date of its last successful daily backup.
		/// </summary>
		private static readonly Dictionary<string, string> backedUpOn = new Dictionary<string, string>();

		// The paths whose copies this process already reconciled: an append does not read them again.
		private static readonly HashSet<string> reconciled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		// The world save's copy, set up by the mod: "applies" means this side keeps a world copy at all,
		// "ready" means the world is loaded now.
		internal static class WorldCopy
		{
			/// <summary>
			/// The defaults say this side keeps no world copy, so the world takes no part until the
			/// host assigns real delegates.
			/// </summary>
			internal static Func<bool> Applies = delegate ()
			{
				return false;
			};

			internal static Func<bool> Ready = delegate ()
			{
				return false;
			};

			/// <summary>
			/// Null means the world holds no copy of that file; ReadLines and Append rely on that.
			/// </summary>
			internal static Func<string, string[]> Read = delegate (string name)
			{
				return null;
			};

			internal static Func<string, DateTime> Stamp = delegate (string name)
			{
				return DateTime.MinValue;
			};

			/// <summary>
			/// True means the copy was stored; false counts as not written for the "any place"
			/// rule.
			/// </summary>
			internal static Func<string, string[], bool> Write = delegate (string name, string[] lines)
			{
				return false;
			};

			/// <summary>
			/// Used only by the status report, to list files known to the world but absent from
			/// every folder.
			/// </summary>
			internal static Func<List<string>> Names = delegate ()
			{
				return new List<string>();
			};
		}

		// When each file's rolling copy was last written.
		private static readonly Dictionary<string, DateTime> latestAt = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
	}
}
