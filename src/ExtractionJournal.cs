/*
 * Records what an extraction wrote so it can be undone: each written file with its content hash
 * and an optional backup of the original, each directory it created, and the folder holding
 * backups. Undo goes through these records newest first. A file is restored from its backup or
 * deleted only if its SHA-256 still matches the recorded hash. Empty created directories are then
 * removed, deepest first. Finally the restore map in the backup folder is rewritten, and the map
 * and folder are deleted once no backups are left.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace OmniZip
{
    public sealed class WriteRecord { public string Path, Backup, Hash; }
    public sealed class UndoResult { public int Restored, Changed; }

    public sealed class ExtractionJournal
    {
        public readonly List<WriteRecord> Records = new List<WriteRecord>();
        public readonly List<string> Directories = new List<string>();
        public string BackupRoot;

        public void PersistBackups()
        {
            if (BackupRoot == null || !Directory.Exists(BackupRoot)) return;
            string map = Path.Combine(BackupRoot, "restore-map.txt");
            var lines = new StringBuilder("OmniZip original-file backups. Keep this folder until you no longer need the originals.\r\n");
            // Each map line is the backup path, a tab, then the path that backup restores to.
            foreach (var record in Records.Where(r => r.Backup != null)) lines.AppendLine(record.Backup + "\t" + record.Path);
            File.WriteAllText(map, lines.ToString(), Encoding.UTF8);
        }

        public void EnsureDirectory(string path)
        {
            // A directory that already exists is never added to Directories, so Undo never removes
            // a folder it did not create.
            if (Directory.Exists(path)) { ZipEngine.RejectLinks(path); return; }
            var parent = Path.GetDirectoryName(path);
            // Missing ancestors are created first, so Directories lists parents before children
            // and Undo's reverse pass can empty children before their parents.
            if (!string.IsNullOrEmpty(parent)) EnsureDirectory(parent);
            Directory.CreateDirectory(path);
            Directories.Add(path);
        }

        public static string Hash(Stream stream)
        {
            return Hash(stream, CancellationToken.None);
        }

        public static string Hash(Stream stream, CancellationToken token)
        {
            using (var sha = SHA256.Create())
            {
                var buffer = new byte[128 * 1024];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    token.ThrowIfCancellationRequested();
                    sha.TransformBlock(buffer, 0, read, buffer, 0);
                }
                token.ThrowIfCancellationRequested();
                // The empty final block completes the digest; sha.Hash is only valid after this
                // call.
                sha.TransformFinalBlock(new byte[0], 0, 0);
                return Convert.ToBase64String(sha.Hash);
            }
        }

        public static string Hash(string path)
        {
            return Hash(path, CancellationToken.None);
        }

        public static string Hash(string path, CancellationToken token)
        {
            using (var stream = File.OpenRead(path)) return Hash(stream, token);
        }

        public UndoResult Undo(CancellationToken token)
        {
            var result = new UndoResult();
            // The array is a snapshot because Records.Remove runs inside the loop. Going newest
            // first means that when one path was written twice, the later record, whose hash
            // matches the current content, is handled first.
            foreach (var record in Records.ToArray().Reverse())
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    ZipEngine.RejectLinks(record.Path);
                    // FileShare.Delete lets the File.Replace or File.Delete below act on the file
                    // while this read handle is still open.
                    using (var current = new FileStream(record.Path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
                    {
                        // A file edited since extraction is left as it is, and its record stays.
                        if (Hash(current, token) != record.Hash) { result.Changed++; continue; }
                        if (record.Backup != null)
                        {
                            ZipEngine.RejectLinks(record.Backup);
                            // With no third argument, the backup is moved over the extracted file
                            // and no extra copy is kept.
                            File.Replace(record.Backup, record.Path, null);
                        }
                        else File.Delete(record.Path);
                    }
                    // Only records handled successfully are removed, so a later Undo retries the
                    // changed or failed ones.
                    Records.Remove(record);
                    result.Restored++;
                }
                catch (IOException) { result.Changed++; }
                catch (UnauthorizedAccessException) { result.Changed++; }
            }
            foreach (var directory in Directories.AsEnumerable().Reverse())
            {
                try
                {
                    ZipEngine.RejectLinks(directory);
                    // Directories that still hold anything, such as files the user added, are
                    // kept. The list itself is not cleared.
                    if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory);
                }
                catch (IOException) {}
                catch (UnauthorizedAccessException) {}
            }
            if (BackupRoot != null && Directory.Exists(BackupRoot))
            {
                // Rewriting the map leaves only backups whose records are still unresolved.
                PersistBackups();
                if (!Records.Any(r => r.Backup != null))
                {
                    File.Delete(Path.Combine(BackupRoot, "restore-map.txt"));
                    if (!Directory.EnumerateFileSystemEntries(BackupRoot).Any()) Directory.Delete(BackupRoot);
                }
            }
            return result;
        }
    }
}
