using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace NVCleanstall
{
    /// <summary>
    /// A driver package unpacked into a folder on disk.
    /// </summary>
    public class FileSourceFolder : FileSourceBase
    {
        public FileSourceFolder(string folder) : base(folder)
        {
        }

        public override DriverFiles ListFiles()
        {
            return DriverFile.FromDisk(source);
        }

        /// <summary>
        /// Reports each block written; stops without an exception when progress returns false.
        /// </summary>
        public override async Task CopyFileAsync(string filename, string dest, string title, CancellationToken cancel, Func<string, long, bool> progress)
        {
            byte[] buffer = new byte[81920];
            using (Stream input = File.OpenRead(Path.Combine(source, filename)))
            using (Stream output = File.Create(dest)) {
                int read;
                while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0) {
                    await output.WriteAsync(buffer, 0, read);
                    if (!progress(title, read)) {
                        return;
                    }
                }
            }
        }

        public override void Dispose()
        {
        }
    }
}
