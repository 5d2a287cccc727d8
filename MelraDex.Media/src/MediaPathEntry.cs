/*
 * Describes one file or folder entry: name, path and creation time.
 */
using System;

namespace MelraDex.Media
{
    public class MediaPathEntry
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public DateTime DateCreated { get; set; }
    }
}
