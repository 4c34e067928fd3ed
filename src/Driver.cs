/*
 * Holds one driver package: its file source, the full file listing, the components found in it,
 * and the components picked for install. The constructor lists the source's files once, and every
 * later glob match runs against that listing. All driver instances share one work folder under the
 * user's temp path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DotNet.Globbing;
using Newtonsoft.Json;
using System.Threading;
using System.Windows.Forms;
using System.Linq;


namespace NVCleanstall
{
    ///<summary>
    ///Driver Base.
    ///</summary>
    public partial class Driver : IDisposable
    {
        CancellationToken cancel;
        FileSourceBase source;
        DriverFiles AllFiles;
        public InstallableComponent[] components;
        InstallableComponent[] componentsToInstall;

        public Driver(FileSourceBase _source, CancellationToken _cancel)
        {
            source = _source;
            cancel = _cancel;
            // AllFiles is read once here. Later changes in the source are not seen.
            AllFiles = source.ListFiles();
            LoadComponents();
        }

        /// <summary>
        /// Disposes the source and then deletes the work folder along with the copied installer.
        /// </summary>
        public void Dispose()
        {
            if (source != null) {
                source.Dispose();
            }
            RemoveWorkDir();
        }

        public void SetComponentsToInstall(InstallableComponent[] components)
        {
            componentsToInstall = components;
        }

        protected void LoadComponents()
        {
            // The dictionary works as a set, so each top-level folder is kept only once.
            Dictionary<string, bool> dirNames = new Dictionary<string, bool>();
            foreach (var file in AllFiles) {
                string[] path = file.name.Split("\\/".ToCharArray());
                // For example, Display.Driver/a.inf gives Display.Driver. Root files such as
                // setup.exe and anything under .nvc are skipped.
                if (path.Length == 1 || path[0] == ".nvc") {
                    continue;
                }
                dirNames[path[0]] = true;
            }
            components = InstallableComponent.ParseComponents(dirNames.Keys.ToArray());
        }

        protected string GetWorkDir()
        {
            string path = Path.Combine(Path.GetTempPath(), "NVCleanstall");
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            return path;
        }

        /// <summary>
        /// GetWorkDir creates the folder before it is deleted. An IOException from a locked file is
        /// ignored, which leaves the folder in place.
        /// </summary>
        protected void RemoveWorkDir()
        {
            // Setup seems to have a lock on the setup.exe at the end of the process, so need to handle it :)
            try {
                Directory.Delete(GetWorkDir(), true);
            }
            catch (IOException) { }
        }

        private void AddFiles(CopyQueue queue, string pattern, string label)
        {
            GlobOptions globOpts = new GlobOptions();
            // Matching is case-sensitive. A file that matches two patterns is queued twice.
            globOpts.Evaluation.CaseInsensitive = false;
            Glob glob = Glob.Parse(pattern, globOpts);

            // Iterate through files in the source directory and add each matching entry to the copy queue
            foreach (DriverFile entry in AllFiles) {
                if (glob.IsMatch(entry.name)) {
                    queue.AddFile(entry.name, entry.size, label);
                }
            }
        }
    }
}
