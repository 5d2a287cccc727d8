/*
 * Sort fields by file name or creation date; None is the default.
 */
namespace MelraDex.Media
{
    public enum MediaSiteSortBy
    {
        None,
        FileName,
        DateCreated
    }
}
