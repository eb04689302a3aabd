/*
 * Runs each job the shell offers (create, inspect, extract, test, undo and cancel) against real
 * archives built in a fresh temporary folder, which the constructor makes and Dispose deletes
 * around every test, since xUnit builds a new instance per test. The native tests find 7zz or
 * 7z.exe on PATH through Engine; the ZIP test uses ZipEngine alone. Many builds the shared 7z set
 * used by the extraction, undo and cancel tests. One test needs no archive: it matches the
 * Shell.xaml resource against the Find lookups in WpfShell's source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace OmniZip.Tests
{
    /// <summary>
    /// One test a job, through the engine calls that WpfShell makes, on archives made in a
    /// temporary folder. The engine is the 7zz command of Debian's 7zip package.
    /// </summary>
    public sealed class JobTests : IDisposable
    {
        /// <summary>
        /// The hyphen-free Guid gives every instance its own folder, so no two tests share files.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "omnizip-test-" + Guid.NewGuid().ToString("N"));
        readonly CancellationToken none = CancellationToken.None;

        public JobTests()
        {
            Directory.CreateDirectory(root);
        }

        public void Dispose()
        {
            // The recursive delete also removes extracted output and any work folders a test left
            // behind.
            Directory.Delete(root, true);
        }

        string Write(string relative, string text)
        {
            // Parent folders are created first, so nested names such as "set/sub/g.txt" can be
            // written in one call; the full path is returned for use as a source.
            string path = Path.Combine(root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        static NativeEngine Engine()
        {
            // PATH folders are searched in order, and within one folder 7zz is tried before
            // 7z.exe; the first hit wins.
            foreach (var folder in Environment.GetEnvironmentVariable("PATH").Split(Path.PathSeparator))
                foreach (var name in new[] { "7zz", "7z.exe" })
                    if (File.Exists(Path.Combine(folder, name))) return new NativeEngine(Path.Combine(folder, name));
            throw new InvalidOperationException("7zz is not on PATH; install Debian's 7zip package.");
        }

        /// <summary>
        /// A .7z of 16 top-level files and one nested file: enough files for the one-pass path
        /// through EntryStream, which is also the only path on Linux that reaches nested names.
        /// </summary>
        string Many(NativeEngine engine)
        {
            // The folder "set" is packed as one source, so names in the archive start with "set/";
            // opened with tidy on, that prefix is trimmed and f0.txt lands at out/set/f0.txt.
            for (int i = 0; i < 16; i++) Write("set/f" + i + ".txt", "file " + i);
            Write("set/sub/g.txt", "nested");
            string target = Path.Combine(root, "set.7z");
            // No password, a volume size of 0 for a single archive, and no progress reporting.
            engine.Create(new[] { Path.Combine(root, "set") }, target, "7z", null, 0, none, null);
            return target;
        }

        /// <summary>
        /// Cancels its own token at the engine's first progress report, so the cancellation arrives
        /// while the job is running rather than before it starts.
        /// </summary>
        sealed class CancelOnReport : IProgress<Update>
        {
            public readonly CancellationTokenSource Source = new CancellationTokenSource();
            public void Report(Update value) { Source.Cancel(); }
        }

        [Fact]
        public void ShellResourceHoldsEveryControlThatWpfShellLooksUp()
        {
            using var stream = typeof(ZipEngine).Assembly.GetManifestResourceStream("OmniZip.Shell.xaml");
            var shell = XDocument.Load(stream);
            Assert.Equal("Window", shell.Root.Name.LocalName);
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            // Maps each x:Name to its element type; ToDictionary throws on a repeated name, so
            // duplicates also fail the test.
            var named = shell.Descendants().Where(e => e.Attribute(x + "Name") != null).ToDictionary(e => e.Attribute(x + "Name").Value, e => e.Name.LocalName);
            // The lookups are read from WpfShell's own source, so a control renamed on either side
            // fails here rather than as a null control when the window starts.
            var folder = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(folder.FullName, "src", "WpfShell.cs"))) folder = folder.Parent;
            var lookups = Regex.Matches(File.ReadAllText(Path.Combine(folder.FullName, "src", "WpfShell.cs")), @"Find<(\w+)>\(""(\w+)""\)");
            Assert.NotEmpty(lookups);
            // GetValueOrDefault gives null for a name missing from the XAML, so a missing control
            // fails just as a type mismatch does.
            foreach (Match lookup in lookups) Assert.Equal(lookup.Groups[1].Value, named.GetValueOrDefault(lookup.Groups[2].Value));
        }

        [Fact]
        public void ZipEngineCreatesListsAndExtractsWithoutTheEngine()
        {
            Write("pack/docs/a.txt", "alpha");
            string single = Write("b.txt", "beta");
            string target = Path.Combine(root, "set.zip");
            ZipEngine.Create(new[] { Path.Combine(root, "pack"), single }, target, none, null);
            IArchiveEngine engine = new ZipEngine();
            var plan = engine.Inspect(target, Path.Combine(root, "out"), null, true);
            // Tidy is on, but "b.txt" and "pack/docs/a.txt" share no first folder, so nothing is
            // trimmed; the ordinal sort makes the check independent of archive order.
            Assert.Equal(new[] { "b.txt", "pack/docs/a.txt" }, plan.Items.Select(plan.Relative).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal(2, engine.Extract(plan, null, none, null).Written);
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(plan.Destination, "pack", "docs", "a.txt")));
            Assert.Equal("beta", File.ReadAllText(Path.Combine(plan.Destination, "b.txt")));
            var again = engine.Extract(plan, null, none, null);
            // ZipEngine.Extract takes no conflict policy, and a second run into the same
            // destination writes nothing and skips both existing files.
            Assert.Equal((0, 2), (again.Written, again.Skipped));
        }

        [Fact]
        public void NativeEngineExtractsA7zWholeInOnePass()
        {
            var engine = Engine();
            var plan = engine.Inspect(Many(engine), Path.Combine(root, "out"), null, true, null, none);
            var result = engine.Extract(plan, null, null, ConflictPolicy.Skip, new ExtractionJournal(), none, null);
            // 17 is the 16 top-level files plus sub/g.txt.
            Assert.Equal(17, result.Written);
            for (int i = 0; i < 16; i++) Assert.Equal("file " + i, File.ReadAllText(Path.Combine(plan.Destination, "f" + i + ".txt")));
            Assert.Equal("nested", File.ReadAllText(Path.Combine(plan.Destination, "sub", "g.txt")));
        }

        [Fact]
        public void SelectedEntryFollowsTheConflictPolicy()
        {
            var engine = Engine();
            string target = Path.Combine(root, "pair.7z");
            engine.Create(new[] { Write("in/a.txt", "new"), Write("in/b.txt", "other") }, target, "7z", null, 0, none, null);
            var plan = engine.Inspect(target, root, null, false, null, none);
            string existing = Write("pair/a.txt", "old");
            var selected = new HashSet<int>(plan.Items.Where(i => i.Name == "a.txt").Select(i => i.Index));
            // Only a.txt is selected, so b.txt is never written, and Skip leaves the old file as
            // the only one present.
            Assert.Equal(1, engine.Extract(plan, selected, null, ConflictPolicy.Skip, new ExtractionJournal(), none, null).Skipped);
            Assert.Equal(new[] { existing }, Directory.GetFiles(plan.Destination));
            // Rename keeps the old file and writes the new one as "a (2).txt", giving two files in
            // all.
            Assert.Equal(1, engine.Extract(plan, selected, null, ConflictPolicy.Rename, new ExtractionJournal(), none, null).Written);
            Assert.Equal("old", File.ReadAllText(existing));
            Assert.Equal("new", File.ReadAllText(Path.Combine(plan.Destination, "a (2).txt")));
            Assert.Equal(2, Directory.GetFiles(plan.Destination).Length);
        }

        [Fact]
        public void TestPassesOnlyWithTheRightPassword()
        {
            var engine = Engine();
            string target = Path.Combine(root, "locked.zip");
            engine.Create(new[] { Write("a.txt", "secret") }, target, "zip", "right", 0, none, null);
            var plan = engine.Inspect(target, root, null, false, null, none);
            // The right password passes; a wrong or missing one must raise an IOException whose
            // message contains the engine's password wording.
            engine.Test(plan, "right", none);
            foreach (var password in new[] { "wrong", null })
                Assert.Contains("암호", Assert.Throws<IOException>(() => engine.Test(plan, password, none)).Message);
        }

        [Fact]
        public void UndoRestoresReplacedFilesAndRemovesWhatItWrote()
        {
            var engine = Engine();
            var plan = engine.Inspect(Many(engine), Path.Combine(root, "out"), null, true, null, none);
            // The file exists before extraction, so Replace overwrites it and the journal keeps a
            // backup to restore.
            string replaced = Write("out/set/f0.txt", "original");
            var journal = new ExtractionJournal();
            engine.Extract(plan, null, null, ConflictPolicy.Replace, journal, none, null);
            Assert.Equal("file 0", File.ReadAllText(replaced));
            // Changed after extraction, so undo must leave it alone.
            string edited = Write("out/set/f1.txt", "edited");
            var result = journal.Undo(none);
            // 17 files were written; f1.txt was edited and is left, and the other 16 count as
            // restored, f0.txt from its backup and the rest by removal.
            Assert.Equal((16, 1), (result.Restored, result.Changed));
            Assert.Equal("original", File.ReadAllText(replaced));
            Assert.Equal("edited", File.ReadAllText(edited));
            // The folder it made and the backup folder are gone with the files.
            Assert.Equal(new[] { replaced, edited }, Directory.GetFileSystemEntries(plan.Destination).OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public void NativeEngineCreatesEncrypted7zAndSplitZip()
        {
            var engine = Engine();
            string folder = Path.Combine(root, "data");
            Directory.CreateDirectory(folder);
            // 2,500,000 random bytes barely compress, so a 1 MB volume size must yield several
            // parts.
            var bytes = new byte[2500000];
            new Random(1).NextBytes(bytes);
            File.WriteAllBytes(Path.Combine(folder, "blob.bin"), bytes);
            // Header encryption hides even the listing without the password.
            string locked = Path.Combine(root, "locked.7z");
            engine.Create(new[] { folder }, locked, "7z", "비밀", 0, none, null);
            Assert.Contains("암호", Assert.Throws<IOException>(() => engine.Inspect(locked, root, null, false, null, none)).Message);
            Assert.Contains(engine.Inspect(locked, root, null, false, "비밀", none).Items, i => i.Name == "data/blob.bin" && i.Size == bytes.Length);
            // A volume size of 1 is in MB, as in the shell's volume box.
            var parts = engine.Create(new[] { folder }, Path.Combine(root, "split.zip"), "zip", null, 1, none, null);
            Assert.True(parts.Count > 1);
            Assert.All(parts, part => Assert.True(File.Exists(part) && Path.GetDirectoryName(part) == root));
            // No ".omnizip-" work folder may remain beside the parts.
            Assert.Empty(Directory.GetDirectories(root, ".omnizip-*"));
            // Creating a ZIP with this non-ASCII password must fail with an IOException.
            Assert.Throws<IOException>(() => engine.Create(new[] { folder }, Path.Combine(root, "korean.zip"), "zip", "암호", 0, none, null));
        }

        [Fact]
        public void CancelStopsExtractionAndLeavesNothingBehind()
        {
            var engine = Engine();
            var plan = engine.Inspect(Many(engine), Path.Combine(root, "out"), null, true, null, none);
            var cancel = new CancelOnReport();
            // ThrowsAny also accepts subclasses such as TaskCanceledException.
            Assert.ThrowsAny<OperationCanceledException>(() => engine.Extract(plan, null, null, ConflictPolicy.Skip, new ExtractionJournal(), cancel.Source.Token, cancel));
            // GetFileSystemEntries throws on a missing folder, so "out" itself must remain but be
            // empty.
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(root, "out")));
        }
    }
}
