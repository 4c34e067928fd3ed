/*
 * Chooses which driver files to copy, copies them into a fixed temporary work folder with progress
 * and retry, and launches the copied setup. Download runs SelectFilesToCopy and then CopyFiles,
 * and throws OperationCanceledException between stages once the shared token is cancelled.
 * SetComponentsToInstall must have been called first, because the component list drives the queue.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace NVCleanstall
{
    public partial class Driver : IDisposable
    {
        protected CopyQueue SelectFilesToCopy()
        {
            CopyQueue queue = new CopyQueue(source);

            // A remote source keeps each part in a single .nvc bundle. Other sources are matched
            // against folder contents with globs.
            if (source is FileSourceRemote) {
                AddFiles(queue, ".nvc/NVI2.nvc", "安装");
            }
            else {
                AddFiles(queue, "NVI2/*", "安装");
            }
            AddFiles(queue, "EULA.txt", "安装");
            AddFiles(queue, "license.txt", "安装");
            AddFiles(queue, "ListDevices.txt", "安装");
            AddFiles(queue, "setup.cfg", "安装");
            AddFiles(queue, "setup.exe", "安装");
            AddFiles(queue, "GFExperience/EULA.txt", "安装");
            AddFiles(queue, "GFExperience/EULA.html", "安装");
            AddFiles(queue, "GFExperience/locales/*", "安装");
            AddFiles(queue, "GFExperience/PrivacyPolicy/*", "安装");
            AddFiles(queue, "GFExperience/FunctionalConsent_*", "安装");

            foreach (InstallableComponent component in componentsToInstall) {
                if (source is FileSourceRemote) {
                    AddFiles(queue, ".nvc/" + component.Info.Name + ".nvc", component.Info.Title);
                }
                else {
                    AddFiles(queue, component.Info.Name + "/**/*", component.Info.Title);
                }
            }

            return queue;
        }

        protected void CopyFiles(CopyQueue queue)
        {
            var vm = ViewModel.GetInstance();
            // Deleting and recreating the work folder means each run starts from an empty folder.
            RemoveWorkDir();
            string workDir = GetWorkDir();
            
            long bytesToCopy = queue.TotalBytesInQueue();
            long bytesCopied = 0;
            Stopwatch timer = Stopwatch.StartNew();
            
            // Archive sources are unpacked to a cache first. That stage has its own 0 to 100
            // progress before copying starts.
            if (source is FileSourceArchive) {
                vm.InstallationProgressTitle = "解包安装程序";
                vm.InstallationProgress = 0;
                (source as FileSourceArchive).CreateUnpackedCache(progress => {
                    vm.InstallationProgress = progress;
                });
                vm.InstallationProgress = 100;
            }

            // Each call adds the reported count to the running total. Returning false once the
            // token is cancelled tells the source to stop.
            Func<string, long, bool> progressFunc = (title, copied) => {
                bytesCopied += copied;
                // For example, 2,048,000 bytes after 1000 ms gives 2,048,000 / 1000 × 1000 / 1024
                // = 2000 KB/s.
                double kbs = (bytesCopied / (double)timer.ElapsedMilliseconds * 1000 / 1024);
                // For example, 50 bytes copied out of 200 queued gives 100 / 200 × 50 = 25
                // percent.
                vm.InstallationProgress = (int)(100.0 / bytesToCopy * bytesCopied);
                vm.InstallationProgressTitle = String.Format("正在复制安装程序文件 {0:n0} KB/s", kbs);
                vm.InstallationProgressSubTitle = title;
                if (cancel.IsCancellationRequested) {
                    return false;
                }
                return true;
            };

            while (true) {
                if (queue.IsEmpty || cancel.IsCancellationRequested) {
                    break;
                }
                CopyQueue.QueueEntry currentEntry;
                // The entry is only peeked here, so a failed copy leaves it at the head of the
                // queue and Retry copies it again.
                queue.TryPeek(out currentEntry);
                long bytesCopiedBefore = bytesCopied;
                try {
                    // Wait wraps a failure in an AggregateException, which is why the handler
                    // reads InnerException for the message.
                    queue.Copy(currentEntry, workDir, cancel, progressFunc).Wait();
                    queue.TryDequeue(out currentEntry);
                }
                catch (Exception e) {
                    Exception ex = e.InnerException;
                    // The failed attempt's bytes are not counted, so Retry counts the file once.
                    bytesCopied = bytesCopiedBefore;
                    var result = MessageBox.Show("Copy failed for " + currentEntry.Name + "\n" + ex.Message, "Error", MessageBoxButtons.RetryCancel, MessageBoxIcon.Error);
                    if (result == DialogResult.Cancel) {
                        // Cancel ends the loop. The check after the loop throws only if the token
                        // is cancelled by then.
                        vm.Cancel();
                        break;
                    }
                    continue;
                }
            }

            // The .nvc files staged in the work folder are deleted once copying ends.
            if (Directory.Exists(workDir + "\\.nvc")) {
                Directory.Delete(workDir + "\\.nvc", true);
            }

            if (cancel.IsCancellationRequested) {
                throw new OperationCanceledException();
            }

            vm.InstallationProgressTitle = "完成";
            vm.InstallationProgress = 100;
        }

        public void Download()
        {
            var vm = ViewModel.GetInstance();
            if (cancel.IsCancellationRequested) {
                throw new OperationCanceledException();
            }
            vm.InstallationProgressTitle = "Preparing install sources";
            vm.InstallationProgress = -1;
            CopyQueue queue = SelectFilesToCopy();
            if (cancel.IsCancellationRequested) {
                throw new OperationCanceledException();
            }
            vm.InstallationProgressTitle = "正在复制安装程序文件";
            vm.InstallationProgress = 0;
            CopyFiles(queue);
            if (cancel.IsCancellationRequested) {
                throw new OperationCanceledException();
            }
        }

        /// <summary>
        /// Runs the setup.exe copied into the work folder through the shell, so Download must have
        /// completed first.
        /// </summary>
        public void Install()
        {
            Process.Start(new ProcessStartInfo {
                FileName = GetWorkDir() + "\\setup.exe",
                UseShellExecute = true,
                Verb = "open",
            });
        }
    }
}
