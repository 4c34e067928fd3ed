using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SharpCompress.Archives;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Common;
using SharpCompress.Readers;

namespace NVCleanstall
{
    /// <summary>
    /// A driver package archive, or a driver's self-extracting .exe, whose 7z data follows the
    /// program stub. Files are copied from a cache that CreateUnpackedCache fills.
    /// </summary>
    public class FileSourceArchive : FileSourceBase
    {
        static readonly byte[] sevenZipSignature = { 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C };

        string cacheDir;

        public FileSourceArchive(string file) : base(file)
        {
        }

        /// <summary>
        /// Throws when the file is neither an archive nor holds 7z data.
        /// </summary>
        IArchive OpenArchive()
        {
            Stream stream = File.OpenRead(source);
            try {
                try {
                    return ArchiveFactory.Open(stream);
                }
                catch (InvalidOperationException) {
                    long start = FindSevenZipData(stream);
                    if (start < 0) {
                        throw new InvalidDataException("Not a driver package archive: " + source);
                    }
                    stream.Position = start;
                    return SevenZipArchive.Open(stream);
                }
            }
            catch {
                stream.Dispose();
                throw;
            }
        }

        static long FindSevenZipData(Stream stream)
        {
            stream.Position = 0;
            int matched = 0;
            int b;
            while ((b = stream.ReadByte()) != -1) {
                // The signature's first byte does not occur again in it, so a mismatch restarts
                // the match at this byte.
                matched = b == sevenZipSignature[matched] ? matched + 1 : (b == sevenZipSignature[0] ? 1 : 0);
                if (matched == sevenZipSignature.Length) {
                    return stream.Position - sevenZipSignature.Length;
                }
            }
            return -1;
        }

        public override DriverFiles ListFiles()
        {
            DriverFiles files = new DriverFiles();
            using (IArchive archive = OpenArchive()) {
                foreach (IArchiveEntry entry in archive.Entries.Where(e => !e.IsDirectory)) {
                    files.Add(new DriverFile { name = entry.Key.Replace("\\", "/"), size = entry.Size });
                }
            }
            return files;
        }

        /// <summary>
        /// Unpacks every entry into a new cache folder, reporting 0 to 100 percent.
        /// </summary>
        public void CreateUnpackedCache(Action<int> percent)
        {
            cacheDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(cacheDir);
            using (IArchive archive = OpenArchive()) {
                long total = Math.Max(1, archive.Entries.Sum(e => e.Size));
                long done = 0;
                percent(0);
                // The reader goes through a solid archive once, in order.
                using (var reader = archive.ExtractAllEntries()) {
                    while (reader.MoveToNextEntry()) {
                        if (reader.Entry.IsDirectory) {
                            continue;
                        }
                        reader.WriteEntryToDirectory(cacheDir, new ExtractionOptions { ExtractFullPath = true, Overwrite = true });
                        done += reader.Entry.Size;
                        percent((int)(100 * done / total));
                    }
                }
            }
        }

        public override Task CopyFileAsync(string filename, string dest, string title, CancellationToken cancel, Func<string, long, bool> progress)
        {
            return new FileSourceFolder(cacheDir).CopyFileAsync(filename, dest, title, cancel, progress);
        }

        public override void Dispose()
        {
            if (cacheDir != null && Directory.Exists(cacheDir)) {
                Directory.Delete(cacheDir, true);
            }
        }
    }
}
