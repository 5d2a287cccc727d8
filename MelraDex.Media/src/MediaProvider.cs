/*
 * Storage backends chosen by the MediaProvider setting; the factory loads each one's assembly.
 */
namespace MelraDex.Media
{
    public enum MediaProvider
    {
        FileSystem = 1,
        S3 = 2
    }
}
