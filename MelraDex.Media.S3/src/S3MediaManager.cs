/*
 * Stores, resizes, lists, copies and deletes media in one Amazon S3 bucket behind the
 * IMediaManager interface, using the bucket, region and optional keys from S3MediaConfiguration.
 * Paths arrive from MediaService as app-relative strings and become object keys by stripping "~/"
 * and turning backslashes into slashes, so folders exist only as key prefixes. Every upload of
 * byte content passes through SaveFileToS3, and the SaveContentImage overloads narrow down to
 * either one untouched original or a private loop that resizes once per ThumbImagesSize. Folder
 * and file operations that take a caller's path first check IsMediaItem, and each operation opens
 * and disposes its own client. Listings ask S3 for keys with a "/" delimiter, treating common
 * prefixes as folders and the remaining keys as files.
 */
namespace MelraDex.Media.S3
{
    using Amazon.S3;
    using Amazon.S3.IO;
    using Amazon.S3.Model;
    using Amazon.S3.Transfer;
    using Amazon.S3.Util;
    using Core;
    using Core.Data.Entities;
    using Core.Helpers;
    using Core.Services;
    using Ionic.Zip;
    using System;
    using System.Collections.Generic;
    using System.Drawing.Imaging;
    using System.Globalization;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// Keeps no S3 client between calls; its only state is the configuration captured at
    /// construction and a MediaService from ServiceFactory, which supplies folder paths, file-name
    /// rules, the size lists per content type and the resizing itself.
    /// </summary>
    public class S3MediaManager : IMediaManager
    {
        /// <summary>
        /// Amazon s3 configurations
        /// </summary>
        private readonly S3MediaConfiguration _s3Configurations;

        /// <summary>
        /// The default request size
        /// </summary>
        private readonly int _defaultRequestSize = 1000;

        /// <summary>
        /// The media service
        /// </summary>
        private readonly MediaService _mediaService = ServiceFactory.CreateService<MediaService>();

        /// <summary>
        /// Initializes a new instance of the <see cref="S3MediaManager" /> class.
        /// </summary>
        public S3MediaManager()
        {
            // Settings comes from a static field filled once per process; if no section named
            // "s3MediaConfiguration" exists it is null, and the first S3 call then fails when it
            // reads a property from it.
            _s3Configurations = S3MediaConfiguration.Settings;
        }

        /// <summary>
        /// Initialize AWS S3 client
        /// </summary>
        /// <returns></returns>
        private AmazonS3Client GetAmazonS3Client()
        {
            // A fresh client is built on every call, and each caller wraps it in a using block, so
            // no connection state is shared between operations.
            AmazonS3Client s3Client;
            // Both keys must be non-empty to be used; with only one of them set, the client falls
            // back to the SDK's default credential lookup exactly as if neither were set.
            if (!string.IsNullOrEmpty(_s3Configurations.AccessKey) && !string.IsNullOrEmpty(_s3Configurations.SecretKey))
            {
                // The endpoint is resolved from the configured region name through
                // RegionEndpoint.GetBySystemName on every client creation.
                s3Client = new AmazonS3Client(_s3Configurations.AccessKey, _s3Configurations.SecretKey, _s3Configurations.RegionEndpoint);
            }
            else // Use default credentials from profile
            {
                s3Client = new AmazonS3Client(_s3Configurations.RegionEndpoint);
            }
            
            return s3Client;
        }

        /// <summary>
        /// Saves the type media file.
        /// </summary>
        /// <param name="siteCode"></param>
        /// <param name="contentType"></param>
        /// <param name="fileContents">The file contents.</param>
        /// <param name="fileName">Name of the file.</param>
        public void SaveContentTypeMediaFile(string siteCode, ContentType contentType, byte[] fileContents, string fileName)
        {
            // The file name is lowercased and joined to the content type's other-media folder;
            // SaveFileToS3 converts the joined path again, so any backslash that Path.Combine
            // inserts also becomes "/".
            string filePath = Path.Combine(ConvertToS3Path(_mediaService.GetAppRelativeContentTypeOtherMediaPath(siteCode, contentType)), fileName.ToLower());

            SaveFileToS3(fileContents, filePath);
        }

        /// <summary>
        /// Saves the content image.
        /// </summary>
        /// <param name="siteCode"></param>
        /// <param name="contentType">Type of the content.</param>
        /// <param name="contentId">The content id.</param>
        /// <param name="fileContents">The file contents.</param>
        public void SaveContentImage(string siteCode, ContentType contentType, int contentId, byte[] fileContents)
        {
            // Uses the service's default image extension and createStandardSizes false, so only
            // the content type's default size is stored.
            this.SaveContentImage(siteCode, contentType, contentId, fileContents, _mediaService.DefaultImageExtension, false);
        }

        /// <summary>
        /// Saves the content image.
        /// </summary>
        /// <param name="siteCode"></param>
        /// <param name="contentType">Type of the content.</param>
        /// <param name="contentId">The content id.</param>
        /// <param name="fileContents">The file contents.</param>
        /// <param name="createStandardSizes">If set to true, standard thumb image sizes are created.</param>
        public void SaveContentImage(string siteCode, ContentType contentType, int contentId, byte[] fileContents, bool createStandardSizes)
        {
            // Same as the previous overload, but the caller chooses between every standard size
            // and the single default size.
            this.SaveContentImage(siteCode, contentType, contentId, fileContents, _mediaService.DefaultImageExtension, createStandardSizes);
        }

        /// <summary>
        /// Saves the content image.
        /// </summary>
        /// <param name="siteCode"></param>
        /// <param name="contentType">Type of the content.</param>
        /// <param name="contentId">The content id.</param>
        /// <param name="fileContents">The file contents.</param>
        /// <param name="createStandardSizes">If set to true, standard thumb image sizes are created.</param>
        /// <param name="fileExtension">The file extension.</param>
        public void SaveContentImage(string siteCode, ContentType contentType, int contentId, byte[] fileContents, string fileExtension, bool createStandardSizes)
        {
            // The id becomes the file-name stem, e.g. contentId 42 gives "42", which
            // GetContentImageFileName later combines with the size and extension.
            string contentFolderPath = ConvertToS3Path(_mediaService.GetAppRelativeContentTypeMediaPath(siteCode, contentType));

            this.SaveContentImage(contentFolderPath, contentId.ToString(), fileExtension, fileContents, createStandardSizes, contentType);
        }

        /// <summary>
        /// Saves the content image.
        /// </summary>
        /// <param name="contentType">Type of the content.</param>
        /// <param name="fileNameWithoutExtension">Name of the file without extension.</param>
        /// <param name="fileContents">The file contents.</param>
        /// <param name="fileExtension">The file extension.</param>
        /// <param name="createStandardSizes">if set to <c>true</c> [create standard sizes].</param>

        public void SaveContentImage(string siteCode, ContentType contentType, byte[] fileContents, string fileNameWithoutExtension, string fileExtension, bool createStandardSizes)
        {
            // Like the id-based overload, except the caller supplies the stem directly instead of
            // a content id.
            string contentFolderPath = ConvertToS3Path(_mediaService.GetAppRelativeContentTypeMediaPath(siteCode, contentType));

            this.SaveContentImage(contentFolderPath, fileNameWithoutExtension, fileExtension, fileContents, createStandardSizes, contentType);
        }

        /// <summary>
        /// Saves the content image.
        /// </summary>
        /// <param name="contentType">Type of the content.</param>
        /// <param name="fileContents">The file contents.</param>
        /// <param name="fileNameWithoutExtension">Name of the file without extension.</param>
        /// <param name="fileExtension">The file extension.</param>
        /// <param name="imageSizes">The image sizes.</param>
        public void SaveContentImage(string siteCode, ContentType contentType, byte[] fileContents, string fileNameWithoutExtension, string fileExtension, int[] imageSizes)
        {
            string contentFolderPath = ConvertToS3Path(_mediaService.GetAppRelativeContentTypeMediaPath(siteCode, contentType));

            // Each int is cast to ThumbImagesSize without validation, as enum casts always are in
            // C#, so a number matching no member still reaches ResizeImage as an enum value.
            var sizes = new ThumbImagesSize[imageSizes.Length];
            for (var i = 0; i < imageSizes.Length; i++)
            {
                sizes[i] = (ThumbImagesSize)imageSizes[i];
            }

            // Goes straight to the resize loop, so even an Original entry in the list is passed
            // through ResizeImage rather than uploaded as received.
            this.SaveContentImage(contentFolderPath, fileNameWithoutExtension, fileExtension, fileContents, sizes);
        }

        /// <summary>
        /// Core of the public image-saving overloads; it chooses the sizes, then either uploads the
        /// bytes once as the original or hands them to the resize loop.
        /// </summary>
        public void SaveContentImage(string contentFolderPath, string fileNameWithoutExtension, string fileExtension, byte[] fileContents, bool createStandardSizes, ContentType contentType)
        {
            // True takes every size registered for the content type; false gives a one-element
            // array holding only the type's default size.
            ThumbImagesSize[] thumbSizes = createStandardSizes ? _mediaService.GetImageSizesForContentType(contentType) : new[] { _mediaService.GetDefaultImagesSizeForContentType(contentType) };

            // A content type whose sizes are all Original is saved as a single untouched original rather
            // than resized.
            if (thumbSizes.All(imageSize => imageSize == ThumbImagesSize.Original))
            {
                // Unlike the resize loop, this name is not lowercased before it is joined to the
                // folder.
                var fileName = _mediaService.GetContentImageFileName(fileNameWithoutExtension, ThumbImagesSize.Original, fileExtension);
                var filePath = Path.Combine(contentFolderPath, fileName);

                SaveFileToS3(fileContents, filePath);

                return;
            }

            // A mixed list, e.g. Original plus a thumbnail size, goes to the resize loop, where
            // the Original entry is also passed through ResizeImage.
            SaveContentImage(contentFolderPath, fileNameWithoutExtension, fileExtension, fileContents, thumbSizes);
        }

        /// <summary>
        /// Uploads one byte array under the given path, converted to a key; it is the single write
        /// path for byte content in this class.
        /// </summary>
        private void SaveFileToS3(byte[] fileContents, string filePath)
        {
            try
            {
                using (var client = GetAmazonS3Client())
                {
                    var fileTransferUtility = new TransferUtility(client);
                    // The stream is filled from the array and then rewound, because writing leaves
                    // the position at the end and the transfer reads from the current position.
                    var filecontent = new MemoryStream();
                    filecontent.Write(fileContents, 0, fileContents.Length);
                    filecontent.Position = 0;

                    // Converted again here so callers may pass either app-relative paths or
                    // Path.Combine results containing backslashes.
                    filePath = ConvertToS3Path(filePath);
                    // Objects are stored as Standard-Infrequent Access, split into 6 MiB parts (6
                    // × 1024 × 1024 = 6291456) when sent as multipart, and given a PublicRead ACL
                    // so they can be fetched without credentials; an existing object with the same
                    // key is replaced.
                    var uploadRequest = new TransferUtilityUploadRequest
                    {
                        BucketName = _s3Configurations.BucketName,
                        InputStream = filecontent,
                        StorageClass = S3StorageClass.StandardInfrequentAccess,
                        PartSize = 6291456,
                        Key = filePath,
                        CannedACL = S3CannedACL.PublicRead
                    };

                    // Upload blocks until the whole transfer has finished or failed.
                    fileTransferUtility.Upload(uploadRequest);
                    fileTransferUtility.Dispose();
                }
            }
            catch (AmazonS3Exception amazonS3Exception)
            {
                // Both handlers log only the message and rethrow with throw, so the caller still
                // sees the original exception and stack; S3 service errors are logged separately
                // from all other failures.
                Log.Error("Error encountered on server. Message:'{0}' when saving an object", amazonS3Exception.Message);
                throw;
            }
            catch (Exception ex)
            {
                Log.Error("Unknown encountered on server. Message:'{0}' when saving an object", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Reads resize resolution and quality from Configuration once, then for each size builds a
        /// lowercased file name, resizes the same source bytes and uploads the result. Every size
        /// is produced from the original bytes, not from the previous size. An empty size array
        /// uploads nothing, and a failing upload rethrows and stops the loop, leaving sizes already
        /// uploaded in place.
        /// </summary>
        private void SaveContentImage(string contentFolderPath, string fileNameWithoutExtension, string fileExtension, byte[] fileContents, ThumbImagesSize[] thumbSizes)
        {
            int resolution = Configuration.GetImageResizeResolution();
            long resizeImageQuality = Configuration.GetImageResizeQuality();

            // The image format is chosen from the extension once and reused for every size.
            ImageFormat imageFormat = _mediaService.GetImageFormatFromExtension(fileExtension);
            
            foreach (ThumbImagesSize thumbSize in thumbSizes)
            {
                string fileName = _mediaService.GetContentImageFileName(fileNameWithoutExtension, thumbSize, fileExtension);

                // The file name is lowercased before joining, so keys written here are all
                // lowercase in their last segment.
                string filePath = Path.Combine(contentFolderPath, fileName.ToLower());
                
                var fileContent = _mediaService.ResizeImage(fileContents, thumbSize, imageFormat, resolution,
                    resizeImageQuality, true);

                SaveFileToS3(fileContent ,filePath);
            }
        }

        /// <summary>
        /// Deletes the content images.
        /// </summary>
        /// <param name="contentType">Type of the content.</param>
        /// <param name="contentId">The content id.</param>
        /// <param name="fileExtension">The file extension.</param>
        public void DeleteContentImages(string siteCode, ContentType contentType, int contentId, string fileExtension)
        {
            // Removes every size variant of one content item; an S3 or other error on one file is
            // logged and the loop moves on, so this method does not throw for a single failed
            // delete.
            string contentFolderPath = ConvertToS3Path(_mediaService.GetAppRelativeContentTypeMediaPath(siteCode, contentType));

            // GetAllContentImageFileNames supplies one name per stored size for this id, extension
            // and content type.
            var fileNames = _mediaService.GetAllContentImageFileNames(contentId, fileExtension, contentType);
            foreach (string fileName in fileNames)
            {
                // Joined by plain concatenation, so the converted folder path must already end in
                // a separator for the key to land inside the folder.
                var fileNamePath = contentFolderPath + fileName;
                try
                {
                    var deleteRequest = new DeleteObjectRequest
                    {
                        BucketName = _s3Configurations.BucketName,
                        Key = fileNamePath
                    };
                    
                    // A new client is opened for each file inside the try, so a client failure for
                    // one file is handled like any other error for that file.
                    using (var client = GetAmazonS3Client())
                    {
                        client.DeleteObject(deleteRequest);
                    }
                }
                catch (AmazonS3Exception amazonS3Exception)
                {
                    Log.Error("Error encountered on server. Message:'{0}' when deleting an object", amazonS3Exception.Message);
                }
                catch (Exception ex)
                {
                    Log.Error("Unknown encountered on server. Message:'{0}' when deleting an object", ex.Message);
                }
            }
        }

        /// <summary>
        /// Example: "~/media\site\logo.png" becomes "media/site/logo.png"; a path without "~/" only
        /// has its backslashes changed.
        /// </summary>
        private static string ConvertToS3Path(string appRelativePath)
        {
            return appRelativePath.Replace("~/", "").Replace(@"\", "/");
        }
        /// <summary>
        /// Drops one trailing "/" and then converts like ConvertToS3Path, e.g. "~/media/site/"
        /// becomes "media/site". Only a trailing forward slash is removed first, so a trailing
        /// backslash survives as a trailing "/". The input must be non-empty, as Substring is
        /// otherwise given -1 and throws.
        /// </summary>
        private static string ConvertToS3DirectoryPath(string appRelativePath)
        {
            if (appRelativePath.Substring(appRelativePath.Length - 1) == "/")
                appRelativePath = appRelativePath.Substring(0, appRelativePath.Length - 1);
           
            return appRelativePath.Replace("~/", "").Replace(@"\", "/");
        }

        /// <summary>
        /// Deletes the content images.
        /// </summary>
        public void DeleteContentImages(string siteCode, ContentType contentType, int contentId)
        {
            // Deletes the size variants stored under the service's default image extension.
            DeleteContentImages(siteCode, contentType, contentId, _mediaService.DefaultImageExtension);
        }

        /// <summary>
        /// Saves the file.
        /// </summary>
        /// <param name="fileContents">The file being uploaded.</param>
        public void SaveFile(byte[] fileContents, string fileName, string physicalPath)
        {
            // A "/" is added only when missing, e.g. "media/site" and "a.png" give
            // "media/site/a.png", while "media/site/" gets no second slash.
            physicalPath = physicalPath + (physicalPath.EndsWith("/") ? "" : "/");
            var fullPath = physicalPath + fileName;

            SaveFileToS3(fileContents, fullPath);
        }

        /// <summary>
        /// Deletes the directory.
        /// </summary>
        /// <param name="path">The path.</param>
        public void DeleteDirectory(string path)
        {
            // A path outside the media folder or containing a ".." segment is ignored without an
            // error.
            if (this.IsMediaItem(path))
            {
                using (var client = GetAmazonS3Client())
                {
                    var directory = new S3DirectoryInfo(client, _s3Configurations.BucketName, path);
                    if (directory.Exists)
                    {
                        // Delete(true) is recursive, removing every object under the prefix
                        // including nested folders.
                        directory.Delete(true);
                    }
                }
            }
        }

        /// <summary>
        /// Check whether the given Path is a Directory, and if Directory contains any file or nested folder.
        /// </summary>
        /// <param name="path">The path.</param>
        public string GetDirectoryInfo(string path)
        {
            // Returns an empty string both for a path outside the media folder and for an empty
            // folder; the warning text is set only when something is found.
            string message = string.Empty;
            if (this.IsMediaItem(path))
            {
                var s3Objects = new List<S3Object>();
                var prefixesSet = new Dictionary<string, string>();

                using (var client = GetAmazonS3Client())
                {
                    // MaxKeys is 20 and no further page is requested, because a single key or
                    // prefix is enough to decide that the folder is not empty.
                    var listObjectsRequest = new ListObjectsV2Request
                    {
                        BucketName = _s3Configurations.BucketName,
                        // Ends in "/", so the folder itself and sibling folders sharing its name
                        // are not listed as its prefixes.
                        Prefix = (path ?? "").TrimEnd('/') + "/",
                        Delimiter = "/",
                        MaxKeys = 20
                    };

                    var mediaFileResponse = client.ListObjectsV2(listObjectsRequest);

                    // Folder markers ending in "/" and a key equal to the path itself are not
                    // counted as content.
                    s3Objects = s3Objects.Concat(mediaFileResponse.S3Objects.Where(x => (!x.Key.EndsWith("/")) && (!string.Equals(x.Key, path, StringComparison.Ordinal)))).ToList();
                    // Subfolders count as content even when they hold nothing but their own
                    // marker.
                    mediaFileResponse.CommonPrefixes.ToList().ForEach(x => prefixesSet[x] = x);

                    if (s3Objects.Count() > 0 || prefixesSet.Count > 0)
                    {
                        message = "This folder may contain files or folders";
                    }
                }
            }

            return message;
        }

        /// <summary>
        /// Deletes the file.
        /// </summary>
        /// <param name="path">The path.</param>
        public void DeleteFile(string path)
        {
            // Ignores paths outside the media folder and keys that do not exist, so deleting a
            // missing file is not an error.
            if (this.IsMediaItem(path))
            {
                using (var client = GetAmazonS3Client())
                {
                    var file = new S3FileInfo(client, _s3Configurations.BucketName, path);
                    if (file.Exists)
                    {
                        file.Delete();
                    }
                }
            }
        }

        /// <summary>
        /// Creates the directory.
        /// </summary>
        /// <param name="path">The path (relative to the media folder).</param>
        public void CreateDirectory(string path)
        {
            // The folder is created only when S3DirectoryInfo reports that it does not exist yet;
            // paths outside the media folder are ignored.
            if (this.IsMediaItem(path))
            {
                using (var client = GetAmazonS3Client())
                {
                    var directory = new S3DirectoryInfo(client, _s3Configurations.BucketName, path);
                    if (!directory.Exists)
                    {
                        directory.Create();
                    }
                }
            }
        }

        /// <summary>
        /// Renames the file.
        /// </summary>
        /// <param name="sourcePath">
        /// The source path.
        /// </param>
        /// <param name="destinationPath">
        /// The destination path.
        /// </param>
        public void RenameFile(string sourcePath, string destinationPath)
        {
            // The destination is checked in lowercase but moved using the exact casing given; the
            // equality test is ordinal, so a rename that changes only letter case still goes
            // ahead.
            if (this.IsMediaItem(sourcePath) && this.IsMediaItem(destinationPath.ToLower()) && !string.Equals(sourcePath, destinationPath))
            {
                using (var client = GetAmazonS3Client())
                {
                    var sourceFile = new S3FileInfo(client, _s3Configurations.BucketName, sourcePath);
                    var destinationFile = new S3FileInfo(client, _s3Configurations.BucketName, destinationPath);

                    // A missing source ends the call silently without touching the destination.
                    if (sourceFile.Exists)
                    {
                        sourceFile.MoveTo(destinationFile);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the directories.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>
        /// </returns>
        public MediaPathEntry[] GetDirectories(string path)
        {
            // Returns the immediate subfolders of a path, following every page of the listing; an
            // empty array means none were found or the path was rejected.
            List<MediaPathEntry> directories = new List<MediaPathEntry>();

            // IsMediaItem is false for null, so the second test is what lets a null or empty path
            // fall through to the media root.
            if (this.IsMediaItem(path) || string.IsNullOrEmpty(path))
            {
                if (string.IsNullOrEmpty(path))
                {
                    path = ConvertToS3Path(_mediaService.GetAppRelativeMediaFolderPath());
                }
                using (var client = GetAmazonS3Client())
                {
                    // Prefix plus "/" as delimiter makes S3 report only the folders directly below
                    // the path as common prefixes, not deeper ones.
                    var listRequest = new ListObjectsRequest
                    {
                        BucketName = _s3Configurations.BucketName,
                        Prefix = path + "/",
                        Delimiter ="/"
                    };

                    do
                    {
                        var listResponse = client.ListObjects(listRequest);

                        foreach (var prefix in listResponse.CommonPrefixes)
                        {
                            // Example: prefix "media/site/banners/" gives Path
                            // "media/site/banners" and Name "banners".
                            var directoryAbsolutePath = prefix.Remove(prefix.Length - 1);
                            var mediaPath = directoryAbsolutePath.Split('/');
                            var name = mediaPath[mediaPath.Length - 1];
                            directories.Add(new MediaPathEntry
                            {
                                Name = name,
                                Path = directoryAbsolutePath,
                                DateCreated = DateTime.Now
                            });
                        }
                        
                        // A truncated response carries NextMarker, which becomes the start point
                        // of the next request; the loop ends once a response is not truncated.
                        if (listResponse.IsTruncated)
                        {
                            listRequest.Marker = listResponse.NextMarker;
                        }
                        else
                        {
                            listRequest = null;
                        }
                    } while (listRequest != null);
                }

            }

            return directories.ToArray();
        }

        /// <summary>
        /// A path counts as media when it is the media folder or lies under it (ignoring case) and
        /// has no ".." segment in either slash style. Null is false.
        /// </summary>
        private bool IsMediaItem(string path)
        {
            var isMediaItem = false;
            var mediaBase = ConvertToS3Path(_mediaService.GetAppRelativeMediaFolderPath());
            // Appending "/" lets the base folder itself match, since "media" becomes "media/",
            // while a sibling such as "media2/x" fails because "media2/x/" does not start with
            // "media/".
            if (path != null && (path + "/").ToLowerInvariant().StartsWith(mediaBase.ToLowerInvariant() + "/") && !HasParentSegment(path))
            {
                isMediaItem = true;
            }

            return isMediaItem;
        }

        private static bool HasParentSegment(string path)
        {
            // Both slash styles are split and each segment trimmed, so "a\..\b" and "a/ .. /b" are
            // both caught.
            return path.Split('/', '\\').Any(segment => segment.Trim() == "..");
        }

        /// <summary>
        /// Gets the files.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>
        /// </returns>
        public MediaPathEntry[] GetFiles(string path)
        {
            List<MediaPathEntry> files = new List<MediaPathEntry>();

            // Returns the files directly inside a path across all listing pages, with the media
            // root used for a null or empty path.
            if (this.IsMediaItem(path) || string.IsNullOrEmpty(path))
            {

                if (string.IsNullOrEmpty(path))
                {
                    path = ConvertToS3Path(_mediaService.GetAppRelativeMediaFolderPath());
                }

                // The trailing "/" keeps files of sibling folders whose names start the same way
                // out of the results.
                path = path + "/";
                using (var client = GetAmazonS3Client())
                {
                    var listRequest = new ListObjectsRequest
                    {
                        BucketName = _s3Configurations.BucketName,
                        Prefix = path,
                        Delimiter = "/"
                    };

                    do
                    {
                        ListObjectsResponse response = client.ListObjects(listRequest);

                        // Excludes folder markers ending in "/" and the prefix itself, so only the
                        // files directly under the folder are listed.
                        IList<S3Object> mediaFiles = response.S3Objects.Where(x => (!x.Key.EndsWith("/") && (!string.Equals(x.Key, path, StringComparison.Ordinal)))).ToList();

                        foreach (S3Object mediaFile in mediaFiles)
                        {
                            // The last key segment is the file name.
                            var file = mediaFile.Key.Split('/').Last();
                            // The name is the last key segment, e.g. "media/site/logo.png" gives
                            // "logo.png", and the date is S3's LastModified, the only timestamp it
                            // keeps.
                            files.Add(new MediaPathEntry()
                            {
                                Name = file,
                                Path = mediaFile.Key,
                                DateCreated = mediaFile.LastModified
                            });
                        }

                        // Paging follows the same NextMarker pattern as GetDirectories, so every
                        // file is returned however many there are.
                        if (response.IsTruncated)
                        {
                            listRequest.Marker = response.NextMarker;
                        }
                        else
                        {
                            listRequest = null;
                        }
                    } while (listRequest != null);
                }
            }
            
            return files.ToArray();
        }

        /// <summary>
        /// Gets the files.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="pageSize">The page size.</param>
        /// <param name="pageIndex">The page index.</param>
        /// <returns>
        /// </returns>
        public MediaPathInfo GetFiles(string path, int pageSize, int pageIndex, string searchText)
        {
            // Returns null, not an empty result, when the path is outside the media folder; unlike
            // the unpaged overload, an empty path is not mapped to the media root.
            MediaPathInfo mediaPathInfo = null;
            if (this.IsMediaItem(path))
            {
                mediaPathInfo = new MediaPathInfo();
                var searchWith = "";

                // The search text is appended to the prefix, so it matches only file names that
                // begin with it, case-sensitively as S3 keys are; e.g. prefix "media/site/log"
                // finds "logo.png".
                if (!string.IsNullOrEmpty(searchText))
                {
                    searchWith = searchText;
                }

                IEnumerable<S3Object> s3Objects = new List<S3Object>();
                using (var client = GetAmazonS3Client())
                {
                    var listObjectsRequest = new ListObjectsV2Request
                    {
                        BucketName = _s3Configurations.BucketName,
                        Prefix = path + "/" + searchWith,
                        Delimiter = "/",
                        MaxKeys = _defaultRequestSize
                    };

                    // Only one request of up to 1000 keys is made, so TotalCount counts at most
                    // 1000 files.
                    var mediaFileResponse = client.ListObjectsV2(listObjectsRequest);

                    // The Where clause is built lazily here and runs when ToList enumerates it
                    // below.
                    s3Objects = s3Objects.Concat(mediaFileResponse.S3Objects.Where(x => (!x.Key.EndsWith("/")) && (!string.Equals(x.Key, path, StringComparison.Ordinal))));
                }

                var mediaFiles = s3Objects.ToList();

                // TotalCount is taken before paging, so it reports every matching file returned by
                // the single request.
                mediaPathInfo.TotalCount = mediaFiles.Count();
                // pageIndex is 1-based: pageIndex 3 with pageSize 10 skips 20 and takes items 21
                // to 30; zero or a negative index acts as the first page.
                var pageOffset = pageIndex > 0 ? pageSize * (pageIndex - 1) : 0;
                var mediaFileList = new List<MediaPathEntry>();
                // Sorting by key with the default string comparer gives each page a fixed order
                // regardless of listing order.
                foreach (S3Object mediaFile in mediaFiles.OrderBy(x => x.Key).Skip(pageOffset).Take(pageSize))
                {
                    var fileName = mediaFile.Key.Split('/');
                    var fileFullName = fileName[fileName.Length - 1];
                    var file = new MediaPathEntry()
                    {
                        Name = fileFullName,
                        Path = mediaFile.Key,
                        DateCreated = mediaFile.LastModified
                    };
                    mediaFileList.Add(file);
                }
                mediaPathInfo.MediaItems = mediaFileList.ToArray();
            }
            return mediaPathInfo;
        }

        /// <summary>
        /// Retrieves the directories by the specified path, page size and index.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="pageSize">The page size.</param>
        /// <param name="pageIndex">Index of the page.</param>

        public MediaPathInfo GetDirectories(string path, int pageSize, int pageIndex, string searchText)
        {

            // Returns null for paths outside the media folder; otherwise one page of the immediate
            // subfolders whose names start with the search text.
            MediaPathInfo mediaPathInfo = null;
            if (this.IsMediaItem(path))
            {
                mediaPathInfo = new MediaPathInfo();
                var prefixesSet = new Dictionary<string, string>();
                var prefixes = new List<string>();
                var searchWith = "";
                if (!string.IsNullOrEmpty(searchText))
                {
                    searchWith = searchText;
                }
                
                using (var client = GetAmazonS3Client())
                {
                    var listObjectsRequest = new ListObjectsV2Request
                    {
                        BucketName = _s3Configurations.BucketName,
                        Prefix = path + "/" + searchWith,
                        Delimiter = "/",
                        MaxKeys = _defaultRequestSize
                    };

                    // Like the paged file listing, only one request of up to 1000 keys is made, so
                    // folders beyond it are not counted.
                    var mediaFileResponse = client.ListObjectsV2(listObjectsRequest);
                    // The dictionary keeps each prefix once, should S3 report the same one twice.
                    mediaFileResponse.CommonPrefixes.ToList().ForEach(x => prefixesSet[x] = x);
                }

                prefixes = prefixesSet.Keys.ToList();

                // TotalCount is the number of distinct folders before paging; the offset rule is
                // the same 1-based one as in the paged file listing.
                mediaPathInfo.TotalCount = prefixes.Count();
                var pageOffset = pageIndex > 0 ? pageSize * (pageIndex - 1) : 0;
                var folderList = new List<MediaPathEntry>();
                foreach (string folder in prefixes.OrderBy(x => x).Skip(pageOffset).Take(pageSize))
                {
                    // The trailing "/" of the prefix is removed, e.g. "media/site/news/" gives
                    // Path "media/site/news" and Name "news".
                    var directoryAbsolutePath = folder.Remove(folder.Length - 1);
                    var mediaPath = directoryAbsolutePath.Split('/');
                    var name = mediaPath[mediaPath.Length - 1];

                    var directory = new MediaPathEntry()
                    {
                        Name = name,
                        Path = directoryAbsolutePath,
                        DateCreated = DateTime.Now
                    };
                    folderList.Add(directory);
                }
                mediaPathInfo.MediaItems = folderList.ToArray();
            }

            return mediaPathInfo;
        }

        /// <summary>
        /// Saves the bytes exactly as given, without resizing, under the folder for this content
        /// id, with the file name lowercased.
        /// </summary>
        public void SaveContentImage(string siteCode, int contentTypeId, int contentId, string fileNameWithExtension, byte[] content)
        {
            string contentFolderPath = ConvertToS3Path(MediaService.GetAppRelativeContentTypeContentMediaPathToLower(siteCode, (ContentType)contentTypeId, contentId));
            this.SaveFileToS3(content, Path.Combine(contentFolderPath, fileNameWithExtension.ToLower()));
        }

        /// <summary>
        /// Returns an empty array when the content's folder does not exist; otherwise one entry per
        /// item in it, formed by prefixing contentMediaPath to the name that
        /// GetContentImageOriginalFileNameWithoutDefaultExtension derives from it.
        /// </summary>
        public string[] GetContentImageList(string siteCode, int contentType, int contentId, string siteMediaUrl)
        {
            string[] fileNames = new string[0];

            var contentMediaPath = _mediaService.GetContentTypeMediaPath(siteCode, (ContentType)contentType, contentId.ToString(), siteMediaUrl);
            var appContentMediaPath = MediaService.GetAppRelativeContentTypeContentMediaPathToLower(siteCode, (ContentType)contentType, contentId);
            // One trailing "/" is dropped before the folder lookup by ConvertToS3DirectoryPath.
            appContentMediaPath = ConvertToS3DirectoryPath(appContentMediaPath);
            using (var client = GetAmazonS3Client())
            {
                var directory = new S3DirectoryInfo(client, _s3Configurations.BucketName, appContentMediaPath);
                if (directory.Exists)
                {
                    // GetFileSystemInfos lists both files and subfolders directly inside the
                    // folder, and only their names are kept.
                    fileNames = directory.GetFileSystemInfos().Select(x => x.Name).ToArray();

                    for (var i = 0; i < fileNames.Length; i++)
                    {
                        var defaultImageSize = _mediaService.GetDefaultImagesSizeForContentType((ContentType)contentType);
                        fileNames[i] = contentMediaPath + _mediaService.GetContentImageOriginalFileNameWithoutDefaultExtension(fileNames[i], defaultImageSize);
                    }
                }
            }

            return fileNames;
        }

        public bool DeleteContentImage(string siteCode, int contentTypeId, int contentId, string fileNameWithExtension)
        {
            var isImageDeleted = false;
            // Strips the last character, expected to be the folder's trailing separator, before
            // converting the path to key form.
            string contentFolderPath = MediaService.GetAppRelativeContentTypeContentMediaPathToLower(siteCode, (ContentType)contentTypeId, contentId);
            contentFolderPath = contentFolderPath.Substring(0, contentFolderPath.Length - 1);
            contentFolderPath = ConvertToS3Path(contentFolderPath);

            // The file name is lowercased and joined with a backslash; HasParentSegment splits on
            // both slash styles, so a ".." in the name is still rejected.
            var contentFilePath = contentFolderPath + "\\" + fileNameWithExtension.ToLower();
            if (this.IsMediaItem(contentFilePath))
            {
                using (var client = GetAmazonS3Client())
                {
                    var file = new S3FileInfo(client, _s3Configurations.BucketName, contentFilePath);
                    if (file.Exists)
                    {
                        file.Delete();
                        // The result is true only when the object existed and Delete returned; a
                        // path outside the media folder or a missing object gives false.
                        isImageDeleted = true;
                    }
                }
            }

            return isImageDeleted;
        }

        /// <summary>
        /// Unpacks an uploaded zip in memory and saves each image entry through the core
        /// SaveContentImage overload, so each entry is either stored as an original or resized per
        /// size.
        /// </summary>
        public void SaveZipFileMedia(string physicalPath, byte[] fileContent, bool createStandardImageSizes, ContentType contentType)
        {
            try
            {
                // With ZipErrorAction.Throw, a damaged entry raises an exception; the outer catch
                // logs and rethrows it, so entries already processed stay saved.
                using (ZipFile zip = ZipFile.Read(new MemoryStream(fileContent)))
                {
                    zip.ZipErrorAction = ZipErrorAction.Throw;
                    foreach (var zipEntry in zip)
                    {
                        // Entries whose names do not pass IsValidImageType are skipped without an
                        // error.
                        if (MediaHelper.IsValidImageType(zipEntry.FileName))
                        {
                            // The folder is the same for every entry: the physical path with one
                            // trailing "/" removed and converted to key form.
                            string contentFolderPath = ConvertToS3DirectoryPath(physicalPath);
                            
                            using (var fileStream = new MemoryStream())
                            {
                                // Each entry is extracted into its own memory stream and passed on
                                // as a byte array.
                                zipEntry.Extract(fileStream);

                                // GetFileNameWithoutExtension drops any folder inside the archive,
                                // so nested entries land flat in one folder and same-named images
                                // from different archive folders get the same key, the later one
                                // replacing the earlier; GetExtension keeps the leading dot, e.g.
                                // ".jpg".
                                this.SaveContentImage(contentFolderPath, Path.GetFileNameWithoutExtension(zipEntry.FileName),
                                    Path.GetExtension(zipEntry.FileName), fileStream.ToArray(),
                                    createStandardImageSizes, contentType);
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Error saving zip file");
                throw;
            }
        }

        /// <summary>
        /// Takes resolution and quality from the caller instead of Configuration, and names files
        /// through GetImageFileName rather than the content-image naming rule.
        /// </summary>
        public void SaveImageWithStandardSizes(byte[] fileContent, string fileName, string fileExtension, string path, int resolution, long resizeImageQuality, ContentType contentType)
        {
            var imageFormat = _mediaService.GetImageFormatFromExtension(fileExtension);
            // The trailing "/" removed here is added back by SaveFile, giving exactly one
            // separator before each file name.
            path = ConvertToS3DirectoryPath(path);
            foreach (ThumbImagesSize thumbSize in _mediaService.GetImageSizesForContentType(contentType))
            {
                var resizedFile = _mediaService.ResizeImage(fileContent, thumbSize, imageFormat, resolution, resizeImageQuality, true);

                var resizedFileName = _mediaService.GetImageFileName(fileName, thumbSize, fileExtension);
                
                this.SaveFile(resizedFile, resizedFileName, path);
            }
        }

        /// <summary>
        /// Regenerates every standard size from the stored default-size image of one content item;
        /// if that image is not in the bucket, nothing is written.
        /// </summary>
        public void CreateStandardContentImageSizes(string siteCode, ContentType contentType, int contentId, string fileExtension)
        {
            ImageFormat imageFormat = _mediaService.GetImageFormatFromExtension(fileExtension);

            int resolution = Configuration.GetImageResizeResolution();
            long resizeImageQuality = Configuration.GetImageResizeQuality();

            // The default-size file is treated as the source image for all the other sizes.
            var originalFileName = _mediaService.GetContentImageFileName(contentId, _mediaService.GetDefaultImagesSizeForContentType(contentType), fileExtension);
            
            string contentMediaPath = _mediaService.GetAppRelativeContentTypeMediaPath(siteCode, contentType);
            
            string contentFilePath = Path.Combine(contentMediaPath, originalFileName.ToLower());
            contentFilePath = ConvertToS3Path(contentFilePath);
            using (var client = GetAmazonS3Client())
            {
                var fileStream = new MemoryStream();
                var file = new S3FileInfo(client, _s3Configurations.BucketName, contentFilePath);
                if (file.Exists)
                {
                    // The whole object is copied into memory before resizing, so each size is
                    // produced from the same byte array.
                    using (var s3Stream = file.OpenRead())
                    {
                        s3Stream.CopyTo(fileStream);
                    }
                    var fileContents = fileStream.ToArray();
                    foreach (ThumbImagesSize thumbSize in _mediaService.GetImageSizesForContentType(contentType))
                    {
                        string fileName = _mediaService.GetContentImageFileName(contentId, thumbSize, fileExtension);
                        
                        // This path is not converted here; SaveFileToS3 does the conversion when
                        // it uploads.
                        string filePath = Path.Combine(contentMediaPath, fileName.ToLower());
                        
                        var fileContent = _mediaService.ResizeImage(fileContents, thumbSize, imageFormat, resolution,
                            resizeImageQuality, true);

                        SaveFileToS3(fileContent, filePath);
                    }
                }
            }
        }

        /// <summary>
        /// Resizes caller-supplied bytes to one chosen size and uploads it under the content type's
        /// folder with a lowercased name.
        /// </summary>
        public void CreateStandardContentImage(string siteCode, ContentType contentType, int contentId, string fileExtension, ThumbImagesSize thumbnailImageSize, byte[] fileContents)
        {
            string contentMediaPath = ConvertToS3DirectoryPath(_mediaService.GetAppRelativeContentTypeMediaPath(siteCode, contentType));

            int resolution = Configuration.GetImageResizeResolution();

            long resizeImageQuality = Configuration.GetImageResizeQuality();

            ImageFormat imageFormat = _mediaService.GetImageFormatFromExtension(fileExtension);

            // The id is formatted with the invariant culture so the digits in the file name do not
            // vary with the server's culture settings.
            string fileName = _mediaService.GetContentImageFileName(contentId.ToString(CultureInfo.InvariantCulture), thumbnailImageSize, fileExtension);

            string filePath = Path.Combine(contentMediaPath, fileName.ToLower());

            var fileContent = _mediaService.ResizeImage(fileContents, thumbnailImageSize, imageFormat, resolution,
                resizeImageQuality, true);

            SaveFileToS3(fileContent, filePath);
        }

        public void CreateStandardContentImageSizes(string siteCode, ContentType contentType, int contentId)
        {
            this.CreateStandardContentImageSizes(siteCode, contentType, contentId, _mediaService.DefaultImageExtension);
        }

        /// <summary>
        /// Copies every size variant listed for the source content type to the destination id under
        /// the same size, replacing existing destination objects; sizes with no source object are
        /// skipped, and nothing happens unless both folders lie under the media folder.
        /// </summary>
        public void CopyContentImages(string siteCode, ContentType sourceContentType, int sourceContentId, ContentType destinationContentType, int destinationContentId, string fileExtension)
        {
            string sourceContentMediaPath = _mediaService.GetAppRelativeContentTypeMediaPath(siteCode, sourceContentType);
            
            string destinationContentMediaPath = _mediaService.GetAppRelativeContentTypeMediaPath(siteCode, destinationContentType);
            sourceContentMediaPath = ConvertToS3DirectoryPath(sourceContentMediaPath);
            destinationContentMediaPath = ConvertToS3DirectoryPath(destinationContentMediaPath);
            if (IsMediaItem(sourceContentMediaPath) && IsMediaItem(destinationContentMediaPath))
            {
                using (var client = GetAmazonS3Client())
                {
                    foreach (ThumbImagesSize thumbSize in _mediaService.GetImageSizesForContentType(sourceContentType))
                    {
                        // File names here are used as produced, without the lowercasing applied
                        // when images are saved.
                        string sourceFileName = _mediaService.GetContentImageFileName(sourceContentId, thumbSize, fileExtension);
                        
                        string sourceFilePath = Path.Combine(sourceContentMediaPath, sourceFileName);
                        sourceFilePath = ConvertToS3Path(sourceFilePath);
                        var sourceFile = new S3FileInfo(client, _s3Configurations.BucketName, sourceFilePath);
                        if (sourceFile.Exists)
                        {
                            string destinationFileName = _mediaService.GetContentImageFileName(destinationContentId, thumbSize, fileExtension);
                            
                            string destinationFilePath = Path.Combine(destinationContentMediaPath, destinationFileName);
                            destinationFilePath = ConvertToS3Path(destinationFilePath);
                            var destinationFile = new S3FileInfo(client, _s3Configurations.BucketName, destinationFilePath);
                            // The second argument allows the copy to replace an existing
                            // destination object.
                            sourceFile.CopyTo(destinationFile, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies the variants stored under the service's default image extension.
        /// </summary>
        public void CopyContentImages(string siteCode, ContentType sourceContentType, int sourceContentId, ContentType destinationContentType, int destinationContentId)
        {
            this.CopyContentImages(siteCode, sourceContentType, sourceContentId, destinationContentType, destinationContentId, _mediaService.DefaultImageExtension);
        }
    }
}
