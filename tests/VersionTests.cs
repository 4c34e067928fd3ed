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
    }
}
