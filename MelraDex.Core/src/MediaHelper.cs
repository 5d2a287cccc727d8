/*
 * Decides whether a file name ends in one of five picture extensions, ignoring case; a name with
 * no extension gives false.
 */
using System;
using System.IO;
using System.Linq;

namespace MelraDex.Core.Helpers
{
    public static class MediaHelper
    {
        private static readonly string[] ImageExtensions = { ".jpg", ".jpeg", ".png", ".gif", ".bmp" };

        public static bool IsValidImageType(string fileName)
        {
            return ImageExtensions.Contains(Path.GetExtension(fileName), StringComparer.OrdinalIgnoreCase);
        }
    }
}
