/*
 * One page of listing entries, with an optional total count.
 */
namespace MelraDex.Media
{
    public class MediaPathInfo
    {
        public MediaPathEntry[] MediaItems { get; set; }
        public int? TotalCount { get; set; }
    }
}
