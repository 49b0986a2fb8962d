/*
 * Tests StateFile, which keeps each state file in a data folder under the BepInEx root and mirrors
 * it into two copy folders, one under the save path and one in the game folder. The constructor
 * points BepInEx.Paths and Utils.SaveDataPath into a new root for each test and then calls
 * StateFile.ForgetForTests. Dispose switches the world copy hooks off again. The tests write,
 * delete or block copies on disk, then check how ReadLines merges and refills them, how Append and
 * Rewrite spread changes, and how dated backups, snapshots and the Describe report behave.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using ObriNia;
using Xunit;

namespace TrainingDummy.Tests
{
    // The data folder is <root>/BepInEx/data/Mod, the copies are <root>/saves/ObriNia-state/Mod and
    // <root>/ObriNia-state/Mod (the game folder above BepInEx).
    public class StateFileTests : IDisposable
    {
        /// <summary>
        /// Root under which every path of the test is built; xUnit makes a new instance per test,
        /// so each test gets its own folder from Folders.Fresh.
        /// </summary>
        private readonly string root = Folders.Fresh();
        private readonly string path;

        public StateFileTests()
        {
            BepInEx.Paths.BepInExRootPath = Path.Combine(root, "BepInEx");
            // ConfigPath is a static, so it is cleared here so that no value set elsewhere stays
            // in it.
            BepInEx.Paths.ConfigPath = null;
            Utils.SaveDataPath = Path.Combine(root, "saves");
            // Called after the paths are set and before PathOf, so what StateFile remembered from
            // an earlier root is dropped first.
            StateFile.ForgetForTests();
            // a.txt of mod Mod is the file most tests use; SaveCopy and GameCopy below are its two
            // mirrors.
            path = StateFile.PathOf("Mod", "a.txt");
        }

        public void Dispose()
        {
            // The world copy hooks are static, so they are switched off here to keep the lambdas
            // of the world test from reaching later tests.
            StateFile.WorldCopy.Applies = () => false;
            StateFile.WorldCopy.Ready = () => false;
        }

        private string SaveCopy { get { return Path.Combine(root, "saves", "ObriNia-state", "Mod", "a.txt"); } }
        private string GameCopy { get { return Path.Combine(root, "ObriNia-state", "Mod", "a.txt"); } }
        private string Backups { get { return Path.Combine(root, "BepInEx", "data", "Mod", "backups"); } }

        /// <summary>
        /// Creates the parent folder first, since copies are written into folders that may not
        /// exist yet.
        /// </summary>
        private void Write(string file, params string[] lines)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllLines(file, lines);
        }

        [Fact]
        public void PathOfMovesAnOldFileAndItsBakOutOfConfigOnce()
        {
            // A file and its .bak in the old config folder are moved into the data folder, and the
            // config file is left with a .moved marker.
            string config = Path.Combine(root, "BepInEx", "config");
            Write(Path.Combine(config, "b.txt"), "old");
            Write(Path.Combine(config, "b.txt.bak"), "older");
            string moved = StateFile.PathOf("Mod", "b.txt");
            Assert.Equal(Path.Combine(root, "BepInEx", "data", "Mod", "b.txt"), moved);
            Assert.Equal(new[] { "old" }, File.ReadAllLines(moved));
            Assert.Equal(new[] { "older" }, File.ReadAllLines(moved + ".bak"));
            Assert.True(File.Exists(Path.Combine(config, "b.txt.moved")));

            // A newer b.txt placed in config again is not taken by the second PathOf, so the move
            // happens only once.
            Write(Path.Combine(config, "b.txt"), "newer in config");
            StateFile.PathOf("Mod", "b.txt");
            Assert.Equal(new[] { "old" }, File.ReadAllLines(moved));
        }

        [Fact]
        public void ReadLinesMergesCopiesThatLostDifferentLinesAndWritesTheMergeBack()
        {
            // Each copy lacks one of a, b and c; ReadLines returns their union (a and b from the
            // data file, then c) and writes it back to all three.
            Write(path, "a", "b");
            Write(SaveCopy, "a", "c");
            Write(GameCopy, "b", "c");
            Assert.Equal(new[] { "a", "b", "c" }, StateFile.ReadLines(path));
            foreach (string copy in new[] { path, SaveCopy, GameCopy }) Assert.Equal(new[] { "a", "b", "c" }, File.ReadAllLines(copy));

            // a wiped data folder is filled again from a copy
            Directory.Delete(Path.GetDirectoryName(path), true);
            // With the data folder deleted, the merged lines come back from the two copies and the
            // data file is written again.
            Assert.Equal(new[] { "a", "b", "c" }, StateFile.ReadLines(path));
            Assert.Equal(new[] { "a", "b", "c" }, File.ReadAllLines(path));
        }

        [Fact]
        public void WithEveryCopyGoneItReadsTheBakThenTheRollingBackup()
        {
            // Rewrite keeps the previous content as .bak, so after the second call the bak holds x
            // while the copies hold x and y.
            StateFile.Rewrite(path, new[] { "x" });
            StateFile.Rewrite(path, new[] { "x", "y" });
            foreach (string copy in new[] { path, SaveCopy, GameCopy }) File.Delete(copy);
            Assert.Equal(new[] { "x" }, StateFile.ReadLines(path));

            StateFile.Rewrite(path, new[] { "z" });
            // With every copy and the bak deleted, z still comes back, from the rolling backup
            // left by the last Rewrite.
            foreach (string copy in new[] { path, path + ".bak", SaveCopy, GameCopy }) File.Delete(copy);
            Assert.Equal(new[] { "z" }, StateFile.ReadLines(path));
        }

        [Fact]
        public void TheWorldsCopyIsTakenOnlyWhenItIsMoreThan120SecondsNewer()
        {
            // All three copies are stamped at this time; the world copy is 90 seconds newer in the
            // first pass and 121 seconds newer in the second.
            var stamp = new DateTime(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc);
            var world = new Dictionary<string, string[]> { { "a.txt", new[] { "a", "w" } } };
            DateTime worldStamp = stamp.AddSeconds(90);
            // Applies and Ready switched on route ReadLines through these lambdas; Write records
            // what StateFile pushes back to the world.
            StateFile.WorldCopy.Applies = () => true;
            StateFile.WorldCopy.Ready = () => true;
            StateFile.WorldCopy.Read = name => world.TryGetValue(name, out string[] lines) ? lines : null;
            StateFile.WorldCopy.Stamp = name => worldStamp;
            StateFile.WorldCopy.Write = (name, lines) => { world[name] = lines; return true; };
            foreach (string copy in new[] { path, SaveCopy, GameCopy })
            {
                Write(copy, "a");
                File.SetLastWriteTimeUtc(copy, stamp);
            }
            // At 90 seconds the world copy is ignored, and the world is overwritten with the local
            // lines, so a and w become just a.
            Assert.Equal(new[] { "a" }, StateFile.ReadLines(path));
            Assert.Equal(new[] { "a" }, world["a.txt"]);

            world["a.txt"] = new[] { "a", "w" };
            worldStamp = stamp.AddSeconds(121);
            // The stamps are reset so the 121 second gap is measured from the same base, just over
            // the 120 second limit, and the world's lines win.
            foreach (string copy in new[] { path, SaveCopy, GameCopy }) File.SetLastWriteTimeUtc(copy, stamp);
            Assert.Equal(new[] { "a", "w" }, StateFile.ReadLines(path));
        }

        [Fact]
        public void ReadSourcesListsEachCopyUnmerged()
        {
            Write(path, "a");
            Write(SaveCopy, "b");
            // Each place is listed with its path as label and its own lines, null for a missing
            // copy; nothing is merged or written back, as the data file still holds only a.
            List<StateFile.Source> sources = StateFile.ReadSources(path, out bool pending);
            Assert.False(pending);
            Assert.Equal(new[] { path, SaveCopy, GameCopy }, sources.Select(s => s.Label));
            Assert.Equal(new[] { "a" }, sources[0].Lines);
            Assert.Equal(new[] { "b" }, sources[1].Lines);
            Assert.Null(sources[2].Lines);
            Assert.Equal(new[] { "a" }, File.ReadAllLines(path));
        }

        [Fact]
        public void AppendReachesEveryPlaceAndAPlaceThatCannotBeWrittenDoesNotStopTheOthers()
        {
            StateFile.Append(path, "one");
            foreach (string copy in new[] { path, SaveCopy, GameCopy }) Assert.Equal(new[] { "one" }, File.ReadAllLines(copy));

            // the game folder's copy root is a file now
            Directory.Delete(Path.Combine(root, "ObriNia-state"), true);
            File.WriteAllText(Path.Combine(root, "ObriNia-state"), "");
            StateFile.Append(path, "two");
            Assert.Equal(new[] { "one", "two" }, File.ReadAllLines(path));
            Assert.Equal(new[] { "one", "two" }, File.ReadAllLines(SaveCopy));

            // the data file cannot take the line (immutable) and the save folder's copy is gone:
            // that copy is seeded from the data file and still gets the line
            File.Delete(SaveCopy);
            // The immutable flag makes the data file refuse the line; the finally clears it even
            // if Append throws, so the file can still be removed later.
            Chattr("+i", path);
            try { StateFile.Append(path, "three"); }
            finally { Chattr("-i", path); }
            // The data file keeps one and two, while the deleted save copy is seeded from it and
            // then gets three.
            Assert.Equal(new[] { "one", "two" }, File.ReadAllLines(path));
            Assert.Equal(new[] { "one", "two", "three" }, File.ReadAllLines(SaveCopy));
        }

        /// <summary>
        /// Runs chattr and fails the test on a non-zero exit, so the immutable case cannot pass
        /// without the flag being set.
        /// </summary>
        private static void Chattr(string flag, string file)
        {
            using (var chattr = Process.Start("chattr", new[] { flag, file }))
            {
                chattr.WaitForExit();
                Assert.Equal(0, chattr.ExitCode);
            }
        }

        [Fact]
        public void RewriteReplacesEveryCopyKeepsABakAndThrowsOnlyWhenNoPlaceTookIt()
        {
            // After two Rewrites every copy holds new and its .bak holds old.
            StateFile.Rewrite(path, new[] { "old" });
            StateFile.Rewrite(path, new[] { "new" });
            foreach (string copy in new[] { path, SaveCopy, GameCopy })
            {
                Assert.Equal(new[] { "new" }, File.ReadAllLines(copy));
                Assert.Equal(new[] { "old" }, File.ReadAllLines(copy + ".bak"));
            }

            // no place is left: the data file is a folder and both copy roots are files
            string blocked = StateFile.PathOf("Mod", "c.txt");
            Directory.CreateDirectory(blocked);
            foreach (string copyRoot in new[] { Path.Combine(root, "saves", "ObriNia-state"), Path.Combine(root, "ObriNia-state") })
            {
                Directory.Delete(copyRoot, true);
                File.WriteAllText(copyRoot, "");
            }
            Assert.ThrowsAny<Exception>(() => StateFile.Rewrite(blocked, new[] { "x" }));
            Assert.ThrowsAny<IOException>(() => StateFile.Append(blocked, "x"));
        }

        [Fact]
        public void TheFirstReadOfADayBacksUpAndKeepsTheSevenNewestDays()
        {
            Write(path, "a");
            // Eight dated folders and latest exist before the first read of the day.
            for (int day = 1; day <= 8; day++) Directory.CreateDirectory(Path.Combine(Backups, "2020-01-0" + day));
            Directory.CreateDirectory(Path.Combine(Backups, "latest"));
            // The read adds today's folder with a.txt; of the nine dated folders the two oldest
            // are removed, leaving seven, and latest is kept.
            StateFile.ReadLines(path);
            // DateTime.Now gives the local day in the same yyyy-MM-dd form the backup folder uses.
            string today = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            Assert.Equal(new[] { "a" }, File.ReadAllLines(Path.Combine(Backups, today, "a.txt")));
            // The ordinal sort puts latest after all the dated names, as letters sort after
            // digits.
            string[] kept = Directory.GetDirectories(Backups).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
            Assert.Equal(new[] { "2020-01-03", "2020-01-04", "2020-01-05", "2020-01-06", "2020-01-07", "2020-01-08", today, "latest" }, kept);
        }

        [Fact]
        public void SnapshotsAreListedNewestFirstAndCanBeRestored()
        {
            string dir = Path.GetDirectoryName(path);
            StateFile.Rewrite(path, new[] { "a" });
            // Snapshot returns the new folder's name and counts the files it saved, here just
            // a.txt.
            string name = StateFile.Snapshot(dir, "before", out int count);
            Assert.Equal(1, count);
            Assert.Equal(new[] { "a" }, File.ReadAllLines(Path.Combine(Backups, name, "a.txt")));

            // Backups exist under all three places; giving the snapshot a newer write time than
            // every other folder makes it first in the list.
            foreach (string backups in new[] { Backups, Path.Combine(root, "saves", "ObriNia-state", "Mod", "backups"), Path.Combine(root, "ObriNia-state", "Mod", "backups") })
                foreach (string folder in Directory.GetDirectories(backups))
                    Directory.SetLastWriteTime(folder, Path.GetFileName(folder) == name ? new DateTime(2021, 1, 1) : new DateTime(2020, 1, 1));
            List<KeyValuePair<string, string>> listed = StateFile.Backups(dir);
            Assert.Equal(name, listed[0].Key);
            // The value shows the folder's write time as yyyy-MM-dd HH:mm and the number of state
            // files.
            Assert.Equal("2021-01-01 00:00, 1 state files", listed[0].Value);

            StateFile.Rewrite(path, new[] { "b" });
            // RestoreFrom returns the number of files restored and puts a back into all three
            // copies.
            Assert.Equal(1, StateFile.RestoreFrom(dir, name));
            foreach (string copy in new[] { path, SaveCopy, GameCopy }) Assert.Equal(new[] { "a" }, File.ReadAllLines(copy));
            // A name reaching upward with .. or a folder that does not exist gives -1.
            Assert.Equal(-1, StateFile.RestoreFrom(dir, ".." + name));
            Assert.Equal(-1, StateFile.RestoreFrom(dir, "nothing-by-that-name"));

            // LinesFromBackups reports b, the lines written just before the restore.
            Assert.Equal(new[] { "b" }, StateFile.LinesFromBackups(path));
        }

        [Fact]
        public void DescribeReportsTheCopiesTheWorldEachFileAndTheBackups()
        {
            StateFile.Rewrite(path, new[] { "a", "b" });
            File.Delete(GameCopy);
            // Report lines: the data folder, the two copy folders, the world state, one line per
            // file and the backups summary.
            List<string> report = StateFile.Describe("Mod");
            Assert.Equal("  data:   " + Path.GetDirectoryName(path), report[1]);
            Assert.Equal("  copy:   " + Path.GetDirectoryName(SaveCopy), report[2]);
            Assert.Equal("  copy:   " + Path.GetDirectoryName(GameCopy), report[3]);
            Assert.StartsWith("  world:  not on this side", report[4]);
            // Per file line: the data file and the first copy with line count and size, while the
            // deleted game copy shows as MISSING.
            Assert.Matches(@"^  a\.txt: data 2 lines, \d+ B, .* \| copy1 2 lines, .* \| copy2 MISSING$", report[5]);
            Assert.StartsWith("  backups: 1 (newest latest)", report[6]);
        }
    }
}
