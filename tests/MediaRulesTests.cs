/*
 * Checks that image type detection and the format chosen for an extension ignore case and a
 * leading dot, and that tiff falls back to JPEG.
 */
using System.Drawing.Imaging;
using MelraDex.Core.Helpers;
using MelraDex.Core.Services;
using Xunit;

namespace MelraDex.Media.Tests
{
    public class MediaRulesTests
    {
        [Fact]
        public void ImageTypeAndFormatFollowTheExtensionInAnyCase()
        {
            var service = new MediaService();

            // Only the extension counts, whatever folder precedes it.
            Assert.True(MediaHelper.IsValidImageType("folder/Photo.JPEG"));
            Assert.False(MediaHelper.IsValidImageType("notes.txt"));
            Assert.Equal(ImageFormat.Png, service.GetImageFormatFromExtension(".PNG"));
            Assert.Equal(ImageFormat.Jpeg, service.GetImageFormatFromExtension("tiff"));
        }
    }
}
