/*
 * Splits one continuous decompressed byte stream, holding entries back to back in list order, into
 * items by each item's Size. Bytes of selected items go to per-item temporary files under the
 * workspace root, and every item's CRC-32 is checked as it ends. The constructor opens the first
 * entry, and Write moves through the following ones. Complete must be called after the last Write
 * to confirm that every entry arrived.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace OmniZip
{
    sealed class EntryStream : Stream
    {
        readonly List<Item> items;
        readonly HashSet<int> selected;
        readonly BulkWorkspace workspace;
        readonly CancellationToken token;
        /// <summary>
        /// Position in items of the entry now receiving bytes; it equals items.Count once all
        /// entries are consumed.
        /// </summary>
        int index;
        /// <summary>
        /// Bytes received so far for the current entry, reset by OpenNext.
        /// </summary>
        long bytes;
        /// <summary>
        /// Open only while the current entry is selected, null otherwise.
        /// </summary>
        FileStream file;
        /// <summary>
        /// Running CRC-32 register, started at all ones and inverted in CloseEntry.
        /// </summary>
        uint crc = uint.MaxValue;

        static uint[] CreateTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint value = n;
                for (int bit = 0; bit < 8; bit++)
                    value = (value & 1) == 0 ? value >> 1 : (value >> 1) ^ 0xEDB88320u;
                table[n] = value;
            }
            return table;
        }

        public EntryStream(List<Item> items, HashSet<int> selected, BulkWorkspace workspace, CancellationToken token)
        {
            this.items = items;
            this.selected = selected;
            this.workspace = workspace;
            this.token = token;
            OpenNext();
        }

        void OpenNext()
        {
            // Zero-size entries are closed and checked at once, so index only rests on an entry
            // still expecting bytes or on items.Count.
            while (index < items.Count)
            {
                token.ThrowIfCancellationRequested();
                var item = items[index];
                bytes = 0;
                crc = uint.MaxValue;
                if (selected.Contains(item.Index))
                {
                    string path = System.IO.Path.Combine(workspace.Root, item.Index + ".tmp");
                    workspace.Files.Add(item.Index, path);
                    // CreateNew throws if the file already exists.
                    file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                }
                if (item.Size > 0) return;
                CloseEntry();
                index++;
            }
        }

        void CloseEntry()
        {
            if (file != null) { file.Dispose(); file = null; }
            // An empty entry leaves crc at all ones, so its final value is 0 and must match a
            // stored CRC of 0.
            if ((crc ^ uint.MaxValue) != items[index].Crc.Value)
                throw new IOException("스트리밍 항목 순서 또는 CRC가 일치하지 않습니다. 파일은 반영되지 않았습니다.");
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                token.ThrowIfCancellationRequested();
                if (index >= items.Count) throw new IOException("예상보다 많은 압축 데이터입니다.");
                // Takes at most the rest of the current entry, e.g. with sizes 3 and 5 a 6-byte
                // write takes 3, finishes entry 0, then takes 3 of entry 1, leaving bytes at 3.
                int take = (int)Math.Min(count, items[index].Size - bytes);
                for (int i = offset; i < offset + take; i++)
                    crc = Table[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
                if (file != null) file.Write(buffer, offset, take);
                bytes += take;
                offset += take;
                count -= take;
                if (bytes == items[index].Size)
                {
                    CloseEntry();
                    index++;
                    OpenNext();
                }
            }
        }

        public void Complete()
        {
            // Trailing zero-size entries were already closed by OpenNext, so index reaches
            // items.Count exactly when every sized entry got all its bytes.
            if (index != items.Count) throw new IOException("압축 스트림이 예상보다 일찍 끝났습니다.");
        }

        protected override void Dispose(bool disposing)
        {
            // Closes a partly written file when the stream is disposed before its entry ends.
            if (disposing && file != null) { file.Dispose(); file = null; }
            base.Dispose(disposing);
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { if (file != null) file.Flush(); }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long length) => throw new NotSupportedException();

        static readonly uint[] Table = CreateTable();
    }
}
