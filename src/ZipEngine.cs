/*
 * Turns a ZIP into a Plan and extracts it, or builds a ZIP from files and folders. Inspect reads
 * entry names, rejects unsafe names and symbolic-link entries, then MakePlan can strip a common
 * leading folder, picks a destination folder named after the archive, and rejects duplicate or
 * file-versus-folder collisions. Extract must receive a Plan from Inspect on the same archive. It
 * refuses if the archive's length or write time has changed, and writes each file through a
 * temporary file that is then moved into place. ValidateName, SafePath and RejectLinks are the
 * shared path checks used by both directions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;

namespace OmniZip
{
    /// <summary>
    /// Index is the entry's position in ZipArchive.Entries; Extract uses it to reopen the same
    /// entry.
    /// </summary>
    public sealed class Item { public int Index; public string Name; public long Size; public long Packed; public bool Directory; public uint? Crc; }
    public sealed class Plan
    {
        public string Archive;
        public Encoding Encoding;
        public List<Item> Items;
        public string TrimPrefix;
        public string Destination;
        public long ArchiveLength;
        public DateTime ArchiveTime;
        /// <summary>
        /// Every kept item starts with TrimPrefix, because MakePlan only trims a prefix shared by
        /// all items and drops the directory entries that make up the prefix.
        /// </summary>
        public string Relative(Item item) { return item.Name.Substring(TrimPrefix.Length); }
    }
    public sealed class Update { public long Done, Total; public string Name; }
    public sealed class ExtractionResult { public int Written, Skipped; }

    public sealed class ZipEngine : IArchiveEngine
    {
        public Plan Inspect(string path, string parent, Encoding encoding, bool tidy)
        {
            var items = new List<Item>();
            using (var input = File.OpenRead(path))
            using (var zip = new ZipArchive(input, ZipArchiveMode.Read, false, encoding))
            {
                for (int i = 0; i < zip.Entries.Count; i++)
                {
                    var entry = zip.Entries[i];
                    string name = entry.FullName.Replace('\\', '/');
                    ValidateName(name);
                    // The upper 16 bits of ExternalAttributes hold a Unix file mode, and file type
                    // 0xA000 is a symbolic link, so one link entry rejects the whole archive.
                    if (((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000) throw new IOException("심볼릭 링크가 포함된 ZIP은 지원하지 않습니다.");
                    items.Add(new Item { Index = i, Name = name, Size = entry.Length, Packed = entry.CompressedLength, Directory = name.EndsWith("/") });
                }
            }
            return MakePlan(path, parent, encoding, tidy, items);
        }

        public static Plan MakePlan(string path, string parent, Encoding encoding, bool tidy, List<Item> items)
        {
            var file = new FileInfo(path);
            string trim = "";
            // Example: entries "pkg/", "pkg/a.txt" and "pkg/lib/b.txt" give next = "pkg/", which
            // every item starts with or, for "pkg/", contains, so trim = "pkg/". The next pass
            // sees "a.txt" with no slash and stops. An archive with no files is never trimmed.
            if (tidy)
                while (items.Any(x => !x.Directory))
                {
                    var files = items.Where(x => !x.Directory).Select(x => x.Name.Substring(trim.Length)).ToList();
                    int i = files[0].IndexOf('/');
                    if (i < 0) break;
                    var next = trim + files[0].Substring(0, i + 1);
                    if (!items.All(x => x.Name.StartsWith(next, StringComparison.Ordinal) || (x.Directory && next.StartsWith(x.Name, StringComparison.Ordinal)))) break;
                    trim = next;
                }
            // The archive's own name, without extension, becomes a single destination folder under
            // parent, so it is validated like an entry name.
            string name = Path.GetFileNameWithoutExtension(path);
            ValidateName(name);
            var plan = new Plan
            {
                Archive = Path.GetFullPath(path),
                Items = items.Where(x => !x.Directory || !trim.StartsWith(x.Name, StringComparison.Ordinal)).ToList(),
                Encoding = encoding,
                TrimPrefix = trim,
                Destination = Path.GetFullPath(Path.Combine(parent, name)),
                ArchiveLength = file.Length,
                ArchiveTime = file.LastWriteTimeUtc
            };
            var names = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in plan.Items)
            {
                // Trailing separators are removed so that a directory "x/" and a file "x" resolve
                // to the same key. Keys ignore case, as Windows paths do.
                string resolved = SafePath(plan.Destination, plan.Relative(item)).TrimEnd(Path.DirectorySeparatorChar);
                if (names.ContainsKey(resolved)) throw new IOException("동일한 경로의 항목이 중복되어 있습니다: " + item.Name);
                names.Add(resolved, item.Directory);
            }
            // Each path's ancestors are checked up to the destination. For example, a file "a"
            // together with "a/b.txt" would need "a" to be both a file and a folder.
            foreach (var resolved in names.Keys)
                for (var ancestor = Path.GetDirectoryName(resolved); ancestor.Length > plan.Destination.Length; ancestor = Path.GetDirectoryName(ancestor))
                    if (names.ContainsKey(ancestor) && !names[ancestor]) throw new IOException("파일과 폴더 경로가 충돌합니다.");
            return plan;
        }

        public static void ValidateName(string name)
        {
            // Rejects empty, rooted, drive-qualified and leading-slash names, then checks each
            // segment for ".", "..", a trailing dot or space, or characters not allowed in file
            // names.
            if (string.IsNullOrWhiteSpace(name) || name.StartsWith("/") || name.StartsWith("\\") || Path.IsPathRooted(name))
                throw new IOException("안전하지 않은 파일 경로입니다: " + name);
            foreach (var part in name.Replace('\\', '/').TrimEnd('/').Split('/'))
            {
                if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ") || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                    throw new IOException("안전하지 않은 파일 경로입니다: " + name);
                // Only the text before the first dot is tested, so "nul.txt" and "com1.log" are
                // rejected. COM and LPT also count with superscript digits.
                string reserved = part.Split('.')[0].ToUpperInvariant();
                if (new[]{"CON","PRN","AUX","NUL","CONIN$","CONOUT$"}.Contains(reserved) ||
                    (reserved.Length == 4 && (reserved.StartsWith("COM") || reserved.StartsWith("LPT")) && "123456789¹²³".Contains(reserved[3])))
                    throw new IOException("Windows 예약 파일명입니다: " + name);
            }
        }

        public static string SafePath(string root, string relative)
        {
            ValidateName(relative);
            // The trailing separator makes the prefix test exact, so for root "C:\out" a result
            // such as "C:\out2\x" fails.
            string full = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string result = Path.GetFullPath(Path.Combine(full, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!result.StartsWith(full, StringComparison.OrdinalIgnoreCase)) throw new IOException("대상 폴더 밖으로 나가는 경로입니다.");
            RejectLinks(result);
            return result;
        }

        public static void RejectLinks(string path)
        {
            // Walks from the path up to the drive root. Components that do not exist yet are
            // skipped, and any existing one that is a reparse point (junction or symbolic link)
            // aborts.
            for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
                if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("연결된 폴더나 파일에는 작업할 수 없습니다: " + current);
        }

        public ExtractionResult Extract(Plan plan, HashSet<int> selected, CancellationToken token, IProgress<Update> progress)
        {
            var result = new ExtractionResult();
            // A null selection extracts every item in the plan.
            var chosen = plan.Items.Where(x => selected == null || selected.Contains(x.Index)).ToList();
            long total = chosen.Sum(x => x.Size), done = 0;
            using (var input = new FileStream(plan.Archive, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (input.Length != plan.ArchiveLength || File.GetLastWriteTimeUtc(plan.Archive) != plan.ArchiveTime)
                    throw new IOException("ZIP이 변경되었습니다. 다시 열어 주세요.");
                using (var zip = new ZipArchive(input, ZipArchiveMode.Read, false, plan.Encoding))
                foreach (var item in chosen)
                {
                    token.ThrowIfCancellationRequested();
                    string target = SafePath(plan.Destination, plan.Relative(item));
                    if (item.Directory) { Directory.CreateDirectory(target); result.Written++; continue; }
                    // Existing files are never overwritten. Their size is still added to done, so
                    // progress reaches the total.
                    if (File.Exists(target)) { result.Skipped++; done += item.Size; continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // The temporary file sits beside the target with a random suffix, so the final
                    // move stays in the same folder and never clashes.
                    string partial = target + ".omnizip-" + Guid.NewGuid().ToString("N") + ".tmp";
                    try
                    {
                        using (var source = zip.Entries[item.Index].Open())
                        using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                            if (Copy(source, output, item.Size, token, bytes =>
                            {
                                if (progress != null) progress.Report(new Update { Done = done + bytes, Total = total, Name = item.Name });
                            }) != item.Size)
                                throw new IOException("파일 크기가 ZIP 정보와 일치하지 않습니다.");
                        token.ThrowIfCancellationRequested();
                        // The link check is repeated because folders could have been replaced
                        // while the copy ran.
                        RejectLinks(target);
                        // File.Move throws if the target appeared in the meantime, and the finally
                        // block then removes the partial file.
                        File.Move(partial, target);
                        done += item.Size;
                        result.Written++;
                    }
                    finally { if (File.Exists(partial)) File.Delete(partial); }
                }
            }
            if (progress != null) progress.Report(new Update { Done = total, Total = total, Name = "완료" });
            return result;
        }

        /// <summary>
        /// Returns the number of bytes copied. Progress is reported at most once every 80 ms plus
        /// once at the end. The checked addition and the limit stop a source that produces more
        /// than expected.
        /// </summary>
        static long Copy(Stream source, Stream target, long limit, CancellationToken token, Action<long> report)
        {
            var buffer = new byte[128 * 1024];
            long total = 0;
            int read;
            var timer = Stopwatch.StartNew();
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                token.ThrowIfCancellationRequested();
                total = checked(total + read);
                if (total > limit) throw new IOException("파일이 선언된 크기를 초과했습니다.");
                target.Write(buffer, 0, read);
                if (timer.ElapsedMilliseconds >= 80) { report(total); timer.Restart(); }
            }
            report(total);
            return total;
        }

        public static void Create(string[] sources, string destination, CancellationToken token, IProgress<Update> progress)
        {
            // Keys are entry names and values are source file paths, or null for an empty folder.
            // Add throws on a name repeated in any letter case, so colliding sources fail before
            // anything is written.
            var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var source in sources)
            {
                token.ThrowIfCancellationRequested();
                RejectLinks(source);
                // A folder's own name becomes the prefix of everything inside it; trailing
                // backslashes are trimmed so Path.GetFileName does not return an empty string.
                if (Directory.Exists(source)) Collect(source, Path.GetFileName(source.TrimEnd('\\')), files, token);
                else files.Add(Path.GetFileName(source), source);
            }
            foreach (var name in files.Keys) ValidateName(name);
            string full = Path.GetFullPath(destination);
            RejectLinks(full);
            // Writing the ZIP over one of its own inputs is refused.
            if (files.Values.Any(x => x != null && string.Equals(Path.GetFullPath(x), full, StringComparison.OrdinalIgnoreCase)))
                throw new IOException("원본 파일을 압축 결과로 사용할 수 없습니다.");
            long total = files.Values.Where(x => x != null).Sum(x => new FileInfo(x).Length), done = 0;
            string temp = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var zip = new ZipArchive(output, ZipArchiveMode.Create, false, Encoding.UTF8))
                foreach (var file in files)
                {
                    token.ThrowIfCancellationRequested();
                    // Empty folders become entries whose names end in "/" and have no data.
                    if (file.Value == null) zip.CreateEntry(file.Key.Replace('\\', '/'));
                    else
                    {
                        RejectLinks(file.Value);
                        var entry = zip.CreateEntry(file.Key.Replace('\\', '/'), CompressionLevel.Optimal);
                        using (var source = File.OpenRead(file.Value))
                        using (var target = entry.Open())
                        {
                            // The length is read when the file is opened, so a file that grows
                            // during compression makes Copy throw.
                            long expected = source.Length;
                            Copy(source, target, expected, token, bytes =>
                            {
                                if (progress != null) progress.Report(new Update { Done = done + bytes, Total = total, Name = file.Key });
                            });
                            done += expected;
                        }
                    }
                }
                token.ThrowIfCancellationRequested();
                RejectLinks(full);
                // The finished archive only replaces the temporary name once every entry is
                // written; File.Move does not overwrite an existing destination.
                File.Move(temp, full);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        static void Collect(string dir, string prefix, Dictionary<string, string> files, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            RejectLinks(dir);
            // Only folders with no entries at all get their own entry; other folders appear
            // through the paths of their files.
            if (Directory.GetFileSystemEntries(dir).Length == 0) files.Add(prefix + "/", null);
            foreach (var file in Directory.GetFiles(dir))
            {
                token.ThrowIfCancellationRequested();
                RejectLinks(file);
                files.Add(prefix + "/" + Path.GetFileName(file), file);
            }
            foreach (var child in Directory.GetDirectories(dir)) Collect(child, prefix + "/" + Path.GetFileName(child), files, token);
        }
    }
}
