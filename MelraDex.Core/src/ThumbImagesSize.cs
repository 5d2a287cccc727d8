namespace MelraDex.Core.Data.Entities
{
    /// <summary>
    /// The pixel length of a resized image's longest side; Original keeps the picture's own size.
    /// </summary>
    public enum ThumbImagesSize
    {
        Original = 0,
        Small = 100,
        Medium = 300,
        Large = 600
    }
}
