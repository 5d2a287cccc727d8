/*
 * Sort directions, ascending or descending; None, value 0, is the default.
 */
namespace MelraDex.Media
{
    public enum MediaSiteSortOrder
    {
        None,
        Ascending,
        Descending
    }
}
