using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SharpCompress.Archives;
using SharpCompress.Common;

namespace NVCleanstall
{
    /// <summary>
    /// A driver version on the download server, named by its key.
    /// </summary>
    public class FileSourceRemote : FileSourceBase
    {
        public FileSourceRemote(string key) : base(key)
        {
        }

        public override DriverFiles ListFiles()
        {
            return DriverFile.FromJson(RemoteFiles.Get(source + ".json"));
        }

        /// <summary>
        /// A ".nvc" file is a zip of one top-level folder; it is unpacked into the folder above
        /// its ".nvc" folder.
        /// </summary>
        public override async Task CopyFileAsync(string filename, string dest, string title, CancellationToken cancel, Func<string, long, bool> progress)
        {
            await RemoteFiles.DownloadAndSaveAsync(source + "/" + filename, dest);
            progress(title, new FileInfo(dest).Length);
            if (Path.GetExtension(filename) == ".nvc") {
                string packageRoot = Path.GetDirectoryName(Path.GetDirectoryName(dest));
                using (IArchive archive = ArchiveFactory.Open(dest)) {
                    archive.WriteToDirectory(packageRoot, new ExtractionOptions { ExtractFullPath = true, Overwrite = true });
                }
            }
        }

        public override void Dispose()
        {
        }
    }
}
