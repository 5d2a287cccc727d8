/*
 * Declares the storage-neutral contract for saving, copying, deleting and listing content images
 * and media files. MediaManagerFactory returns an implementation chosen by the MediaProvider
 * setting. Most image members identify their target by site code, content type and content id,
 * while the file and directory members take paths directly.
 */
using MelraDex.Core.Data.Entities;

namespace MelraDex.Media
{
    public interface IMediaManager
    {
        void SaveContentTypeMediaFile(string siteCode, ContentType contentType, byte[] fileContents, string fileName);

        void SaveContentImage(string siteCode, ContentType contentType,
            int contentId, byte[] fileContents);

        void SaveContentImage(string siteCode, ContentType contentType,
            int contentId, byte[] fileContents, bool createStandardSizes);

        /// <summary>
        /// These overloads differ in how the target is named: by content id with an optional
        /// extension, or by an explicit file name without extension plus a separate extension.
        /// </summary>
        void SaveContentImage(string siteCode, ContentType contentType,
            int contentId, byte[] fileContents, string fileExtension, bool createStandardSizes);

        void SaveContentImage(string siteCode, ContentType contentType,
            byte[] fileContents, string fileNameWithoutExtension, string fileExtension, bool createStandardSizes);

        /// <summary>
        /// Takes an explicit array of sizes in place of the standard-sizes flag.
        /// </summary>
        void SaveContentImage(string siteCode, ContentType contentType,
            byte[] fileContents, string fileNameWithoutExtension, string fileExtension, int[] imageSizes);

        /// <summary>
        /// Takes a folder path directly rather than building it from site code and content id.
        /// </summary>
        void SaveContentImage(string contentFolderPath, string fileNameWithoutExtension, string fileExtension, byte[] fileContents, bool createStandardSizes, ContentType contentType);

        void DeleteContentImages(string siteCode, ContentType contentType, int contentId, string fileExtension);

        void DeleteContentImages(string siteCode, ContentType contentType, int contentId);

        void CopyContentImages(string siteCode, ContentType sourceContentType, int sourceContentId, ContentType destinationContentType, int destinationContentId);

        void CopyContentImages(string siteCode, ContentType sourceContentType, int sourceContentId, ContentType destinationContentType, int destinationContentId, string fileExtension);

        void CreateStandardContentImageSizes(string siteCode, ContentType contentType, int contentId);

        void CreateStandardContentImage(string siteCode, ContentType contentType, int contentId, string fileExtension, ThumbImagesSize thumbnailImageSize, byte[] fileContents);

        void CreateStandardContentImageSizes(string siteCode, ContentType contentType, int contentId, string fileExtension);

        /// <summary>
        /// Resolution and quality come from the caller; Configuration supplies defaults of 72 and
        /// 95 for these two settings.
        /// </summary>
        void SaveImageWithStandardSizes(byte[] fileContent, string fileName, string fileExtension, string path, int resolution, long resizeImageQuality, ContentType contentType);

        void SaveFile(byte[] fileContents, string fileName, string physicalPath);

        void DeleteDirectory(string path);

        string GetDirectoryInfo(string path);

        void DeleteFile(string path);

        void CreateDirectory(string path);

        void RenameFile(string sourcePath, string destinationPath);

        MediaPathEntry[] GetDirectories(string path);

        MediaPathEntry[] GetFiles(string path);

        #region New Media Site Methods (Vertical Marketng 4.0)

        /// <summary>
        /// Paged variant that returns MediaPathInfo, whose TotalCount is nullable and sits beside
        /// the page of items. Configuration.GetMediaSitePagerSize gives a page size of 10 when none
        /// is configured.
        /// </summary>
        MediaPathInfo GetFiles(string path, int pageSize, int pageIndex, string searchText);

        MediaPathInfo GetDirectories(string path, int pageSize, int pageIndex, string searchText);

        #endregion

        #region Methods from other assemblies

        /// <summary>
        /// Unlike the overloads above, this one takes the content type as a plain int and a file
        /// name that includes its extension.
        /// </summary>
        void SaveContentImage(string siteCode, int contentTypeId,
            int contentId, string fileNameWithExtension, byte[] content);

        /// <summary>
        /// Takes a site media URL along with the int-keyed content identity used by the
        /// neighbouring members.
        /// </summary>
        string[] GetContentImageList(string siteCode, int contentType, int contentId, string siteMediaUrl);

        /// <summary>
        /// Returns bool, unlike the void DeleteContentImages overloads, so callers can test the
        /// outcome.
        /// </summary>
        bool DeleteContentImage(string siteCode, int contentTypeId, int contentId, string fileNameWithExtension);

        /// <summary>
        /// Takes a zip archive's bytes and a physical path; the standard-sizes flag and content
        /// type mirror those on SaveContentImage.
        /// </summary>
        void SaveZipFileMedia(string physicalPath, byte[] fileContent, bool createStandardImageSizes, ContentType contentType);
        #endregion

    }
}
