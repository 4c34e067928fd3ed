/*
 * Tests the driver version list: loading it from the server newest first, with device, OS and bit
 * checks, and the order that sorting DriverVersion gives.
 */
using System.Linq;
using NVCleanstall;
using Xunit;

namespace DriverSetupWizard.Tests
{
    public class VersionTests
    {
        [Fact]
        public void LoadsVersionsFromServerNewestFirst()
        {
            var versions = RemoteFiles.LoadDriverVersions();
            Assert.Equal(new[] { "572.16-desktop-dch", "566.36-desktop-dch" }, versions.Select(v => v.key));
            Assert.True(versions[0].SupportsDevice("2704"));
            Assert.False(versions[1].SupportsDevice("2704"));
            Assert.True(versions[1].SupportsOs("11") && versions[1].SupportsBit("64"));
        }

        [Fact]
        public void SortsByVersionNumberNewestFirstThenByKey()
        {
            var versions = new[] { "99.0/a", "572.16/b", "100.0/d", "100.0/c", "572.9/e" }
                .Select(v => new DriverVersion { version = v.Split('/')[0], key = v.Split('/')[1] }).ToList();
            versions.Sort();
            // Versions compare as numbers, not as text, so 572.16 comes before 572.9 and 100.0
            // before 99.0. The two 100.0 entries fall back to their keys, c before d.
            Assert.Equal(new[] { "b", "e", "c", "d", "a" }, versions.Select(v => v.key));
        }
    }
}
