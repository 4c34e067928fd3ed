/*
 * Runs driver preparation over each kind of file source: an unpacked folder, a 7z archive, a
 * self-extracting exe built from that archive, and a server version. Each run checks which files
 * reach the work folder. Other tests check that the setup options edit the copied config files,
 * that a copy refuses names that leave the destination, and how component folders are ordered and
 * classified.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using NVCleanstall;
using Xunit;

// Every Driver shares one work folder, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DriverSetupWizard.Tests
{
    public class DriverTests
    {
        /// <summary>
        /// The server and data folders are read relative to the test assembly's folder.
        /// </summary>
        static readonly string testDir = AppDomain.CurrentDomain.BaseDirectory;
        // The stand-in server's data: a package folder of each version it serves.
        static readonly string packageFolder = Path.Combine(testDir, "server", "566.36-desktop-dch");
        /// <summary>
        /// Expected components of the folder and archive packages, in the order the driver lists
        /// them.
        /// </summary>
        static readonly string[] packageComponents = { "Display.Driver", "HDAudio", "PhysX", "GFExperience", "Display.Extra" };

        // Opens the protected steps that Driver.Download takes, which needs the WPF view-model.
        class TestDriver : Driver
        {
            public TestDriver(FileSourceBase source) : base(source, CancellationToken.None) { }

            public string WorkDir { get { return GetWorkDir(); } }

            // Selects HDAudio and copies what SelectFilesToCopy queues into the work folder, as
            // CopyFiles does.
            public string Prepare(FileSourceBase source)
            {
                // Only HDAudio is selected, so PhysX files must stay out of the work folder, while
                // the setup and NVI2 files must still be copied.
                SetComponentsToInstall(components.Where(c => c.Info.Name == "HDAudio").ToArray());
                CopyQueue queue = SelectFilesToCopy();
                // Clearing the folder first keeps files left by an earlier test from passing the
                // existence checks.
                RemoveWorkDir();
                // An archive source copies out of its cache, so the cache must be filled before
                // the first Copy.
                if (source is FileSourceArchive) {
                    (source as FileSourceArchive).CreateUnpackedCache(percent => { });
                }
                long copied = 0;
                foreach (CopyQueue.QueueEntry entry in queue) {
                    // Wait runs the copies one at a time. The callback adds up the reported bytes
                    // and returns true so that no copy stops early.
                    queue.Copy(entry, WorkDir, CancellationToken.None, (title, bytes) => { copied += bytes; return true; }).Wait();
                }
                // Each queued byte must be reported once: for example, a 100-byte file and a
                // 50-byte file give 150 on both sides.
                Assert.Equal(queue.TotalBytesInQueue(), copied);
                return WorkDir;
            }
        }

        static void AssertPreparesPackage(FileSourceBase source, string[] components)
        {
            using (var driver = new TestDriver(source)) {
                // Every source kind must list nested paths with '/' separators for this name to
                // match.
                Assert.Contains("NVI2/presentations.cfg", source.ListFiles().Select(f => f.name));
                Assert.Equal(components, driver.components.Select(c => c.Info.IsUnknownComponent ? c.Info.Title : c.Info.Name));

                string workDir = driver.Prepare(source);
                foreach (string file in new[] { "setup.exe", "setup.cfg", "NVI2/presentations.cfg", "GFExperience/EULA.txt", "HDAudio/HDAudio.inf" }) {
                    Assert.True(File.Exists(Path.Combine(workDir, file)), file);
                }
                // PhysX was not selected, so its driver file must not have been copied.
                Assert.False(File.Exists(Path.Combine(workDir, "PhysX", "PhysX.inf")));
            }
        }

        [Fact]
        public void PreparesPackageFolder()
        {
            AssertPreparesPackage(new FileSourceFolder(packageFolder), packageComponents);
        }

        [Fact]
        public void PreparesSevenZipArchive()
        {
            AssertPreparesPackage(new FileSourceArchive(Path.Combine(testDir, "data", "package.7z")), packageComponents);
        }

        [Fact]
        public void PreparesSelfExtractingExe()
        {
            string exe = Path.Combine(Path.GetTempPath(), "driver-package-test.exe");
            byte[] stub = System.Text.Encoding.ASCII.GetBytes("MZ program stub");
            // The stub bytes move the 7z data away from the start of the file, so the source has
            // to find it by scanning for the signature.
            File.WriteAllBytes(exe, stub.Concat(File.ReadAllBytes(Path.Combine(testDir, "data", "package.7z"))).ToArray());
            AssertPreparesPackage(new FileSourceArchive(exe), packageComponents);
        }

        [Fact]
        public void PreparesVersionFromServer()
        {
            // This version lists more components, among them NvContainer and ShadowPlay, in its
            // own order.
            AssertPreparesPackage(new FileSourceRemote("572.16-desktop-dch"),
                new[] { "Display.Driver", "HDAudio", "PhysX", "NvContainer", "GFExperience", "ShadowPlay", "Display.Extra" });
        }

        [Fact]
        public void SetupExeIsNoArchiveButItsFolderIsAPackage()
        {
            // SelectLocalDriver falls back to the folder when ListFiles throws.
            Assert.ThrowsAny<Exception>(() => new FileSourceArchive(Path.Combine(packageFolder, "setup.exe")).ListFiles());
            Assert.NotEmpty(new FileSourceFolder(packageFolder).ListFiles());
        }

        [Fact]
        public void OptionsEditSetupFilesInWorkFolder()
        {
            var source = new FileSourceFolder(packageFolder);
            using (var driver = new TestDriver(source)) {
                string workDir = driver.Prepare(source);
                // The options change files in the work folder, so they run only after Prepare has
                // copied those files there.
                driver.HideAds();
                driver.UnattendedInstall();
                driver.CleanInstall();

                var presentations = new XmlDocument();
                presentations.Load(Path.Combine(workDir, "NVI2", "presentations.cfg"));
                foreach (XmlElement url in presentations.SelectNodes("//string")) {
                    // HideAds must leave every string value in presentations.cfg empty.
                    Assert.Equal("", url.GetAttribute("value"));
                }
                var setup = new XmlDocument();
                setup.Load(Path.Combine(workDir, "setup.cfg"));
                // UnattendedInstall appears in setup.cfg as ProgressOnly set to true.
                Assert.Equal("true", setup.SelectSingleNode("//setup/properties/bool[@name='ProgressOnly']/@value").Value);
                Assert.Equal("true", setup.SelectSingleNode("//setup/properties/bool[@name='CleanInstall']/@value").Value);
            }
        }

        [Fact]
        public void CopyRejectsNamesOutsideDestination()
        {
            var queue = new CopyQueue(new FileSourceFolder(packageFolder));
            // "../" points at the parent of the destination, which lies outside it.
            var entry = new CopyQueue.QueueEntry { Name = "../setup.exe" };
            // Copy returns a task, so its IOException arrives wrapped in the AggregateException
            // that Wait throws.
            var e = Assert.Throws<AggregateException>(() => queue.Copy(entry, Path.Combine(Path.GetTempPath(), "copy-test"), CancellationToken.None, (t, b) => true).Wait());
            Assert.IsType<IOException>(e.InnerException);
        }

        [Fact]
        public void ComponentsFollowPackagesXml()
        {
            var components = InstallableComponent.ParseComponents(new[] { "Zeta", "ShadowPlay", "NVI2", "Alpha", "Display.Driver" });
            // Known packages in packages.xml order, then unknown folders by title, without NVI2.
            Assert.Equal(new[] { "Display.Driver", "ShadowPlay", "", "" }, components.Select(c => c.Info.Name));
            // Unknown folders have an empty Name, so they are compared by Title: Alpha comes
            // before Zeta even though Zeta was given first.
            Assert.Equal(new[] { "Alpha", "Zeta" }, components.Skip(2).Select(c => c.Info.Title));
            Assert.True(components[0].Info.Required);
            Assert.True(components[1].Info.IsGfeComponent);
            Assert.Equal(new[] { "GFExperience", "NvVAD" }, components[1].Info.Dependencies.Select(d => d.Name));
            Assert.True(components[2].Info.IsUnknownComponent);
        }
    }
}
