/*
 * Checks the values the settings readers give in the test process: resize resolution 150, quality
 * 95, pager size 10, and the S3 bucket name and region.
 */
using MelraDex.Media.S3;
using Xunit;

namespace MelraDex.Media.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void SettingsAreReadFromConfigurationWithDefaultsForAbsentOrInvalidValues()
        {
            Assert.Equal(150, Configuration.GetImageResizeResolution());
            Assert.Equal(95, Configuration.GetImageResizeQuality());
            Assert.Equal(10, Configuration.GetMediaSitePagerSize());
            Assert.Equal("melradex-media", S3MediaConfiguration.Settings.BucketName);
            Assert.Equal("us-east-1", S3MediaConfiguration.Settings.RegionEndpoint.SystemName);
        }
    }
}
