/*
 * Loads a driver package's file list, either from a local drive path or from a JSON listing
 * fetched through RemoteFiles, and turns its top-level folders into installable components.
 * Install copies a fixed set of setup files plus every file under each chosen component into a
 * temp work directory, then runs setup.exe there and waits for it to exit. SetComponentsToInstall
 * must be called before Install, because SelectFilesToCopy enumerates componentsToInstall. One
 * CancellationTokenSource is shared by the copy tasks, the progress callback and Install's
 * checkpoints, so a cancel from the UI or from the retry dialog ends the run with a "Cancelled"
 * report.
 */
using DotNet.Globbing;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace NVCleanstall
{
    /// <summary>
    /// Represents a driver installation archive which has been extracted to the disk or is available on the download server.
    /// </summary>
    public class InstallableDriver
    {
        // which directory the driver source files are in (may be on disk or on the download server)
        string source;
        /// <summary>
        /// Set by LoadComponents and also picks the copy concurrency in CopyFiles: 1 task at a time
        /// for local sources, 15 for remote ones.
        /// </summary>
        bool sourceIsLocal;
        /// <summary>
        /// Every file in the package, with its relative name and size; filled once by
        /// LoadComponents and later matched against glob patterns to choose what to copy.
        /// </summary>
        DriverFile[] allFiles;

        public InstallableComponent[] components;
        /// <summary>
        /// Null until SetComponentsToInstall is called; SelectFilesToCopy enumerates it.
        /// </summary>
        InstallableComponent[] componentsToInstall;

        /// <summary>
        /// Once cancelled it is never reset, so any later Install call on the same instance reports
        /// Cancelled at its first check.
        /// </summary>
        CancellationTokenSource cts = new CancellationTokenSource();

        public InstallableDriver(string _source)
        {
            source = _source;
            components = LoadComponents(source);
        }

        public void SetComponentsToInstall(InstallableComponent[] components)
        {
            componentsToInstall = components;
        }

        [DllImport("user32.dll", EntryPoint = "FindWindow", SetLastError = true)]
        static extern IntPtr FindWindowAPI(string lpClassName, string lpWindowName);

        protected InstallableComponent[] LoadComponents(string source)
        {
            // Only an uppercase drive letter, a colon and a backslash count as local, so
            // "C:\Drivers" is local while "c:\Drivers" or a UNC path is treated as a server path.
            if (Regex.IsMatch(source, @"^[A-Z]:\\"))
                sourceIsLocal = true;
            else
                sourceIsLocal = false;

            if (sourceIsLocal)
                allFiles = DriverFile.FromDisk(source);
            else
            {
                // The listing sits next to the package name: source "pkg" fetches "pkg.json"
                // relative to the download base URL.
                var json = RemoteFiles.Get(source + ".json");
                allFiles = DriverFile.FromJson(json);
            }

            var packages = new Dictionary<string, bool>();
            foreach (var file in allFiles)
            {
                // Either slash separates, so both path styles split alike; "Display.Driver/nv.dll"
                // yields package "Display.Driver".
                var dir_parts = file.name.Split("\\/".ToCharArray());
                if (dir_parts.Length == 1) continue; // Installer files
                // Dictionary keys deduplicate folders, so a folder holding many files becomes one
                // component.
                packages[dir_parts[0]] = true;
            }

            var sortedComponents = InstallableComponent.SortComponents(ParseComponents(packages.Keys.ToArray()).ToList());

            return sortedComponents.ToArray();
        }

        protected InstallableComponent[] ParseComponents(string[] directories)
        {
            var components = new List<InstallableComponent>();
            foreach (string dir in directories)
            {
                // NVI2 is always copied by SelectFilesToCopy, so it is never offered as a
                // selectable component.
                var compName = Path.GetFileName(dir);
                // Don't add special folders:
                if (compName == "NVI2")
                {
                    continue;
                }
                components.Add(new InstallableComponent(compName));
            }
            return components.ToArray();
        }

        protected string GetWorkDir()
        {
            // A fixed folder under the user's temp path, created on demand so every caller gets an
            // existing directory.
            string targetPath = Path.Combine(Path.GetTempPath(), "NVCleanstall");
            if (!Directory.Exists(targetPath))
            {
                Directory.CreateDirectory(targetPath);
            }
            return targetPath;
        }

        protected void RemoveWorkDir()
        {
            // GetWorkDir recreates the folder if it is missing, so the delete does not fail for
            // lack of a directory; the recursive delete removes everything copied earlier.
            Directory.Delete(GetWorkDir(), true);
        }

        private void AddFiles(CopyQueue queue, string pattern)
        {
            GlobOptions globOptions = new GlobOptions();
            // We have to use files with the correct case:
            globOptions.Evaluation.CaseInsensitive = false;
            Glob glob = Glob.Parse(pattern, globOptions);
            foreach (var file in allFiles)
            {
                // Each match is queued with its size so CopyQueue can total the bytes for progress
                // reporting.
                if (glob.IsMatch(file.name))
                    queue.AddFile(file.name, file.size);
            }
        }

        protected CopyQueue SelectFilesToCopy()
        {
            CopyQueue queue = new CopyQueue(this.source);

            // Add the stuff we always need:
            AddFiles(queue, "NVI2/*");
            AddFiles(queue, "EULA.txt");
            AddFiles(queue, "license.txt");
            AddFiles(queue, "ListDevices.txt");
            AddFiles(queue, "setup.cfg");
            AddFiles(queue, "setup.exe");
            AddFiles(queue, "GFExperience/EULA.txt");
            AddFiles(queue, "GFExperience/EULA.html");
            AddFiles(queue, "GFExperience/locales/*");
            AddFiles(queue, "GFExperience/PrivacyPolicy/*");
            AddFiles(queue, "GFExperience/FunctionalConsent_*");

            foreach (var component in componentsToInstall)
            {
                // The double star takes files at any depth under the folder named by the
                // component, matched case-sensitively.
                AddFiles(queue, component.Info.Name + "/**/*");
            }

            return queue;
        }

        protected void CopyFiles(CopyQueue queue, ProgressFunction progress)
        {
            // Starting from an emptied work dir keeps files from an earlier run out of this
            // install.
            RemoveWorkDir();
            string dst = GetWorkDir();
            long bytesToCopy = queue.TotalBytesInQueue();
            long bytesCopied = 0;

            Stopwatch timer = Stopwatch.StartNew();

            // Controls which tasks to start
            ManualResetEvent pause = new ManualResetEvent(true);

            // Controls simultaneous task execution
            BlockingCollection<Task> buffer = new BlockingCollection<Task>(sourceIsLocal ? 1 : 15);

            // After the queue drains, the loop keeps spinning until every task has taken back its
            // slot, so CopyFiles returns only after the copies have finished.
            while (!queue.IsEmpty || buffer.Count > 0)
            {
                CopyQueue.QueueEntry file;
                if (queue.TryDequeue(out file))
                {
                    Task t = new Task(() =>
                                    {
                                        while (true)
                                        {
                                            try
                                            {
                                                // Wait wraps failures in an AggregateException,
                                                // which is why the catch reads InnerException for
                                                // the message.
                                                queue.Copy(file, @dst).Wait();
                                                Interlocked.Add(ref bytesCopied, file.Size);
                                                // Average speed in KB/s over the whole copy:
                                                // 2,048,000 bytes after 1000 ms gives 2000.
                                                double speed = (double)bytesCopied / timer.ElapsedMilliseconds * 1000 / 1024;
                                                string message = $"Copying installer files {speed:n0} KB/s \n{file.Name}";
                                                // Percent is by bytes, not by file count: 50 MB
                                                // copied of 200 MB gives 25.
                                                progress(message, (100.0 / bytesToCopy) * bytesCopied, cts);
                                            }
                                            catch (Exception e)
                                            {
                                                // Reset holds the producer loop at pause.WaitOne, so
                                                // no new task starts while the dialog is open; tasks
                                                // already running continue.
                                                pause.Reset();
                                                var ex = e.InnerException;
                                                var answer = System.Windows.Forms.MessageBox.Show($"Copy failed for { file.Name }\n{ ex.Message}", "Error", System.Windows.Forms.MessageBoxButtons.RetryCancel, System.Windows.Forms.MessageBoxIcon.Error);
                                                pause.Set();
                                                // Cancel abandons this file and signals the loop and
                                                // Install; Retry copies the same file again.
                                                if (answer == System.Windows.Forms.DialogResult.Cancel)
                                                {
                                                    cts.Cancel();
                                                    break;
                                                }
                                                continue;
                                            }
                                            break;
                                        }
                                        // Runs after success or cancel and frees one slot; which
                                        // item is removed does not matter, only the count.
                                        buffer.Take();
                                    });
                    // Add blocks while the collection is at capacity, throttling how many copy
                    // tasks are created at once.
                    buffer.Add(t);
                    pause.WaitOne();
                    t.Start();
                }
                // A cancel from any task or from the progress UI stops further files being
                // dequeued.
                if (cts.IsCancellationRequested)
                    break;
            }
            if (cts.IsCancellationRequested)
               throw new OperationCanceledException();
        }

        public void Install(ProgressFunction progress)
        {
            try
            {
                if (cts.IsCancellationRequested)
                    throw new OperationCanceledException();
                progress("Preparing install sources", -1, cts);
                CopyQueue queue = SelectFilesToCopy();
                if (cts.IsCancellationRequested)
                    throw new OperationCanceledException();
                progress("Copying installer files", 0, cts);
                CopyFiles(queue, progress);
                if (cts.IsCancellationRequested)
                    throw new OperationCanceledException();
                // From here on null is passed for canCancel, so the setup run is not offered for
                // cancelling.
                progress("Starting installer", -1, null);

                Process p = Execute(GetWorkDir() + "\\setup.exe", "");

                // Polls for up to 30 seconds; the handle is not used afterwards, so this only
                // delays the next progress message until the window appears or the time runs out.
                IntPtr ptr = FindWindowWait(null, "NVIDIA Installer", 30000);

                progress("Waiting for install to finish", -1, null);

                p.WaitForExit();

                RemoveWorkDir();

                progress("Finished", 100, null);
            }
            catch (OperationCanceledException)
            {
                progress("Cancelled", 100, null);
            }

        }

        protected Process Execute(string executable, string parameters, Action<Process> extraProcessing = null)
        {
            var proc = new Process();
            proc.StartInfo.FileName = executable;
            proc.StartInfo.Arguments = parameters;
            // Without the shell the file is started directly, and its own folder becomes the
            // working directory so setup can find its files by relative path.
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.WorkingDirectory = Path.GetDirectoryName(executable);
            // Lets a caller adjust StartInfo before the process starts.
            if (extraProcessing != null)
                extraProcessing(proc);
            proc.Start();
            return proc;
        }

        public IntPtr FindWindowWait(string sClass, string sTitle, uint timeout)
        {
            IntPtr ret = IntPtr.Zero;
            // FindWindow treats an empty string as a title to match exactly, while null matches
            // any, so empty strings are rejected.
            if (sClass == "") throw new Exception("Pass null instead of empty string");
            if (sTitle == "") throw new Exception("Pass null instead of empty string");
            // Start a timer
            Stopwatch sw = new Stopwatch();
            sw.Start();
            // Loop for finding the window waiting for the timeout if was specified.
            while (true)
            {
                IntPtr ptr = FindWindowAPI(sClass, sTitle);
                if (ptr != IntPtr.Zero)
                {
                    ret = ptr;
                    break;
                }
                // A timeout of 0 waits indefinitely; otherwise it polls every 500 ms, so 30000
                // allows about 60 attempts.
                if (timeout > 0)
                {
                    if (sw.ElapsedMilliseconds >= timeout) break;
                }
                Thread.Sleep(500);
            }
            // IntPtr.Zero when the timeout passed without the window appearing.
            return ret;
        }
    }
}
