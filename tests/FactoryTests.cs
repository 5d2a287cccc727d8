/*
 * Starts a site whose Web.config names each provider and checks the type of manager the factory
 * creates; a missing or unknown provider must throw.
 */
using System;
using Xunit;

namespace MelraDex.Media.Tests
{
    public class FactoryTests
    {
        [Theory]
        [InlineData("FileSystem", "FileSystemMediaManager")]
        [InlineData("S3", "S3MediaManager")]
        public void ConfiguredProviderIsCreated(string provider, string managerType)
        {
            Assert.Equal(managerType, Site.Run(provider, "j1", (manager, siteCode, folder) => manager.GetType().Name));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("Azure")]
        public void MissingOrUnknownProviderThrows(string provider)
        {
            // Assert.Throws matches the exact type, so the factory has to throw Exception itself,
            // not a subclass.
            var exception = Assert.Throws<Exception>(() => Site.Run(provider, "j1", (manager, siteCode, folder) => manager));
            Assert.Contains("Invalid MediaProvider", exception.Message);
        }
    }
}
