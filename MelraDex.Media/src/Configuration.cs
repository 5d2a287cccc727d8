/*
 * Reads media settings from appSettings and falls back to a fixed default when a key is missing or
 * not a number. The provider setting has no default and throws instead.
 */
using System;
using System.Configuration;

namespace MelraDex.Media
{
    public static class Configuration
    {
        public static int GetImageResizeResolution()
        {
            int resolution=72;

            // A failed TryParse sets the out value to 0, so 72 has to be assigned again here; the
            // initial value alone would be lost.
            if (!int.TryParse(ConfigurationManager.AppSettings["ResizedImageResolution"], out resolution))
            {
                resolution = 72;
            }

            return resolution;
        }

        public static long GetImageResizeQuality()
        {
            long quality = 95;

            if (!long.TryParse(ConfigurationManager.AppSettings["ResizedImageQuality"], out quality))
            {
                quality = 95;
            }

            return quality;
        }

        public static int GetMediaSitePagerSize()
        {
            int pagerSize;

            if (!int.TryParse(ConfigurationManager.AppSettings["MediaSitePagerSize"], out pagerSize))
            {
                pagerSize = 10;
            }

            return pagerSize;
        }

        public static MediaProvider GetMediaProvider()
        {
            string providerName = ConfigurationManager.AppSettings["MediaProvider"];
            MediaProvider result;

            // Names match case-sensitively, and a numeric string such as "2" also parses, giving
            // S3. A missing key passes null, which fails and reaches the exception.
            if (!Enum.TryParse<MediaProvider>(providerName, out result))
            {
                throw new Exception("Invalid MediaProvider '" + providerName + "' defined in configurations.");
            }

            return result;
        }
    }
}
