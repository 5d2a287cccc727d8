/*
 * Builds the app-relative and public paths of a site's media, names image files by size, and
 * resizes and re-encodes pictures. Paths nest as ~/media/{site}/{type folder}/, with a content id
 * or files/ below, and the type folder is the content type's name lowercased. Each content type
 * has a list of standard sizes and one default size. GetAllContentImageFileNames merges the two
 * into the file names one content's images take. The suffix a size adds (_100, _300, _600, none
 * for Original) is the one GetContentImageFileNameWithoutDefaultExtension removes again.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using MelraDex.Core.Data.Entities;

namespace MelraDex.Core.Services
{
    /// <summary>
    /// Media paths, file names and image resizing shared by every media backend.
    /// </summary>
    public class MediaService
    {
        public string DefaultImageExtension
        {
            get { return "jpg"; }
        }

        public string GetAppRelativeMediaFolderPath()
        {
            return "~/media";
        }

        public string GetAppRelativeContentTypeMediaPath(string siteCode, ContentType contentType)
        {
            // ("demo", Product) gives ~/media/demo/product/; the trailing slash lets names be
            // appended directly, as files/ is below.
            return string.Format("~/media/{0}/{1}/", siteCode, GetContentTypeFolderName(contentType));
        }

        public string GetAppRelativeContentTypeOtherMediaPath(string siteCode, ContentType contentType)
        {
            return GetAppRelativeContentTypeMediaPath(siteCode, contentType) + "files/";
        }

        public static string GetAppRelativeContentTypeContentMediaPath(string siteCode, ContentType contentType, int contentId)
        {
            // The int id is formatted with the invariant culture, so ("demo", Banner, 7) gives
            // ~/media/demo/banner/7/ under any culture.
            return string.Format(CultureInfo.InvariantCulture, "~/media/{0}/{1}/{2}/", siteCode, GetContentTypeFolderName(contentType), contentId);
        }

        public static string GetAppRelativeContentTypeContentMediaPathToLower(string siteCode, ContentType contentType, int contentId)
        {
            // Lowercases the whole path, site code included: "Demo" gives ~/media/demo/product/1/.
            return GetAppRelativeContentTypeContentMediaPath(siteCode, contentType, contentId).ToLower();
        }

        /// <summary>
        /// The public URL of a content's folder; siteMediaUrl is the URL at which ~/media is served.
        /// </summary>
        public string GetContentTypeMediaPath(string siteCode, ContentType contentType, string contentId, string siteMediaUrl)
        {
            return string.Format("{0}/{1}/{2}/{3}/", siteMediaUrl.TrimEnd('/'), siteCode, GetContentTypeFolderName(contentType), contentId);
        }

        public ThumbImagesSize[] GetImageSizesForContentType(ContentType contentType)
        {
            // Product gets the original and all three sizes, Category only Small and Medium, and
            // Banner or any other value only the original.
            switch (contentType)
            {
                case ContentType.Product:
                    return new[] { ThumbImagesSize.Original, ThumbImagesSize.Small, ThumbImagesSize.Medium, ThumbImagesSize.Large };
                case ContentType.Category:
                    return new[] { ThumbImagesSize.Small, ThumbImagesSize.Medium };
                default:
                    return new[] { ThumbImagesSize.Original };
            }
        }

        /// <summary>
        /// The size kept when no standard sizes are asked for.
        /// </summary>
        public ThumbImagesSize GetDefaultImagesSizeForContentType(ContentType contentType)
        {
            // Category keeps Medium (300 pixels); every other type keeps the original.
            return contentType == ContentType.Category ? ThumbImagesSize.Medium : ThumbImagesSize.Original;
        }

        public string GetContentImageFileName(string name, ThumbImagesSize size, string extension)
        {
            // The enum value is the suffix: ("12", Small, ".jpg") gives 12_100.jpg and Original
            // gives 12.jpg; TrimStart lets the extension come with or without its dot.
            string suffix = size == ThumbImagesSize.Original ? "" : "_" + (int)size;
            return name + suffix + "." + extension.TrimStart('.');
        }

        public string GetContentImageFileName(int contentId, ThumbImagesSize size, string extension)
        {
            return GetContentImageFileName(contentId.ToString(CultureInfo.InvariantCulture), size, extension);
        }

        public string GetImageFileName(string fileName, ThumbImagesSize size, string extension)
        {
            return GetContentImageFileName(fileName, size, extension);
        }

        /// <summary>
        /// The names of the default-size image and of every standard size, without repeats.
        /// </summary>
        public string[] GetAllContentImageFileNames(int contentId, string extension, ContentType contentType)
        {
            // The default size goes first and Distinct drops its repeat. Product gives 12.jpg,
            // 12_100.jpg, 12_300.jpg, 12_600.jpg; Category, whose default Medium is also a
            // standard size, gives 12_300.jpg, 12_100.jpg.
            return new[] { GetDefaultImagesSizeForContentType(contentType) }
                .Concat(GetImageSizesForContentType(contentType))
                .Distinct()
                .Select(size => GetContentImageFileName(contentId, size, extension))
                .ToArray();
        }

        /// <summary>
        /// Removes the default size's suffix from a file name: 12_300.jpg gives 12.jpg.
        /// </summary>
        public string GetContentImageFileNameWithoutDefaultExtension(string fileName, ThumbImagesSize defaultSize)
        {
            string name = Path.GetFileNameWithoutExtension(fileName);
            string suffix = "_" + (int)defaultSize;
            // Ordinal, case-sensitive check; with Original as default the suffix looked for is _0.
            // On a match the result is the bare file name with any folder in the input dropped,
            // otherwise the input comes back as it was.
            if (!name.EndsWith(suffix, StringComparison.Ordinal))
            {
                return fileName;
            }

            return name.Substring(0, name.Length - suffix.Length) + Path.GetExtension(fileName);
        }

        public string GetContentImageOriginalFileNameWithoutDefaultExtension(string fileName, ThumbImagesSize defaultSize)
        {
            return GetContentImageFileNameWithoutDefaultExtension(fileName, defaultSize);
        }

        public ImageFormat GetImageFormatFromExtension(string extension)
        {
            // Leading dot and case don't matter; anything not png, gif or bmp, such as jpeg or
            // tiff, encodes as JPEG.
            switch (extension.TrimStart('.').ToLowerInvariant())
            {
                case "png":
                    return ImageFormat.Png;
                case "gif":
                    return ImageFormat.Gif;
                case "bmp":
                    return ImageFormat.Bmp;
                default:
                    return ImageFormat.Jpeg;
            }
        }

        /// <summary>
        /// Encodes the picture in the given format; any size but Original becomes the length of
        /// its longest side (both sides when the aspect ratio is not kept).
        /// </summary>
        public byte[] ResizeImage(byte[] contents, ThumbImagesSize size, ImageFormat format, int resolution, long quality, bool keepAspectRatio)
        {
            using (var source = Image.FromStream(new MemoryStream(contents)))
            {
                int width = source.Width;
                int height = source.Height;
                if (size != ThumbImagesSize.Original)
                {
                    int length = (int)size;
                    // Scales by the longest side: 400x200 to Medium gives 300/400 = 0.75 and
                    // 300x150. Smaller pictures are enlarged, 200x400 to Large giving 300x600.
                    double scale = (double)length / Math.Max(width, height);
                    // Math.Max keeps a thin side from rounding to 0 (1000x4 to Small rounds 0.4 to
                    // 0, so it becomes 1). Without aspect ratio both sides take the length,
                    // 400x200 to Small giving 100x100.
                    width = keepAspectRatio ? Math.Max(1, (int)Math.Round(width * scale)) : length;
                    height = keepAspectRatio ? Math.Max(1, (int)Math.Round(height * scale)) : length;
                }

                using (var target = new Bitmap(width, height))
                using (var output = new MemoryStream())
                {
                    // Sets the DPI stored with the picture; the pixel dimensions stay as computed.
                    target.SetResolution(resolution, resolution);
                    using (var graphics = Graphics.FromImage(target))
                    {
                        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        graphics.DrawImage(source, 0, 0, width, height);
                    }

                    // Only JPEG gets an explicit encoder carrying the quality parameter; other
                    // formats use their default encoder and ignore quality. First throws if no
                    // installed encoder matches.
                    if (format.Guid == ImageFormat.Jpeg.Guid)
                    {
                        var encoder = ImageCodecInfo.GetImageEncoders().First(codec => codec.FormatID == format.Guid);
                        var parameters = new EncoderParameters(1);
                        parameters.Param[0] = new EncoderParameter(Encoder.Quality, quality);
                        target.Save(output, encoder, parameters);
                    }
                    else
                    {
                        target.Save(output, format);
                    }

                    return output.ToArray();
                }
            }
        }

        private static string GetContentTypeFolderName(ContentType contentType)
        {
            // (ContentType)2 gives category.
            return contentType.ToString().ToLowerInvariant();
        }
    }
}
