namespace MelraDex.Core.Data.Entities
{
    /// <summary>
    /// The kinds of content that own media; the folder name is the member name lowercased.
    /// </summary>
    public enum ContentType
    {
        Product = 1,
        Category = 2,
        Banner = 3
    }
}
