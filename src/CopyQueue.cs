/*
 * Queues files to copy from one file source, and copies each entry into a destination folder
 * through that source. CopyFiles peeks at an entry, calls Copy, and dequeues the entry only after
 * success. Because the class is itself a ConcurrentQueue, the remaining entries and their sizes
 * can be read at any time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.IO;

namespace NVCleanstall
{
    ///<summary>
    ///Queue of files to copy from a file source.
    ///</summary>
    public class CopyQueue : ConcurrentQueue<CopyQueue.QueueEntry>
    {
        private readonly FileSourceBase source;

        public class QueueEntry
        {
            public string Name;
            public long Size;
            public string Label;

            public override string ToString()
            {
                return Name;
            }
        }

        public CopyQueue(FileSourceBase _source)
        {
            source = _source;
        }

        public void AddFile(string name, long size, string label)
        {
            QueueEntry entry = new QueueEntry();
            entry.Name = name;
            entry.Size = size;
            entry.Label = label;
            Enqueue(entry);
        }

        public long TotalBytesInQueue()
        {
            long b = 0;
            // Enumerating a ConcurrentQueue walks a snapshot, so the total counts only entries
            // queued at the moment of the call.
            foreach (QueueEntry entry in this) {
                b += entry.Size;
            }
            return b;
        }

        public async Task Copy(QueueEntry entry, string dst, CancellationToken cancel, Func<string, long, bool> progress)
        {
            // A null or empty destination means the current directory. The entry's name is
            // resolved against it.
            string baseDir = Path.GetFullPath(string.IsNullOrEmpty(dst) ? "." : dst);
            string target = Path.GetFullPath(Path.Combine(baseDir, entry.Name));
            // The trailing separator keeps a sibling folder that shares the prefix from matching.
            // For example, C:\t\NV2\x does not start with C:\t\NV\. A name like ..\x resolves to a
            // path outside the destination and throws.
            string prefix = baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()) ? baseDir : baseDir + Path.DirectorySeparatorChar;
            if (!target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) {
                throw new IOException("File name points outside the destination folder: " + entry.Name);
            }
            dst = target;
            string dir = Path.GetDirectoryName(dst);
            // The target's parent folder is created first, so the source can write nested paths.
            if (!Directory.Exists(dir)) {
                Directory.CreateDirectory(dir);
            }
            await source.CopyFileAsync(entry.Name, dst, entry.Label, cancel, progress);
        }
    }
}
