/*
 * Stores, resizes, copies, deletes and lists media files on the server's disk, mapping
 * app-relative folders to physical paths through the current HTTP request. Content image methods
 * get folder paths, file names, size lists and resized bytes from the shared media service, then
 * write the results with File.Create. The media-browser methods (delete, create, rename, list) act
 * only on paths that IsMediaItem places under the site's media root. Most physical paths and file
 * names are lower-cased before use, so stored names and later lookups agree. Any call that maps a
 * path needs a live HttpContext.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web;
using MelraDex.Core;
using MelraDex.Core.Data.Entities;
using MelraDex.Core.Helpers;
using MelraDex.Core.Services;

namespace MelraDex.Media.FileSystem
{
    /// <summary>
    /// Implements IMediaManager on the local file system. It has no state of its own beyond the
    /// media service instance, so calls share no per-request data except what the service and
    /// HttpContext provide.
    /// </summary>
    public class FileSystemMediaManager : IMediaManager
    {
        /// <summary>
        /// Created once for each manager instance and used by every method for folder paths, file
        /// names, size lists, image formats and resizing.
        /// </summary>
        private readonly MediaService _mediaService = ServiceFactory.CreateService<MediaService>();
 
         #region Interface methods implementation
 
         #region ContentType other files
 
         public void SaveContentTypeMediaFile(string siteCode, ContentType contentType, byte[] fileContents, string fileName)
         {
             // The app-relative path is lower-cased here and the physical path is lower-cased
             // again in EnsurePhysicalPath, so the folder name on disk is lower case.
             string appRelativePath = _mediaService.GetAppRelativeContentTypeOtherMediaPath(siteCode, contentType).ToLower();
             string physicalPath = EnsurePhysicalPath(appRelativePath);
 
             // File.Create overwrites any existing file with the same lower-cased name.
             using (FileStream fs = File.Create(Path.Combine(physicalPath, fileName).ToLower()))
             {
                 fs.Write(fileContents, 0, fileContents.Length);
             }
         }
 
         #endregion
 
         #region ContentType Image Methods
 
         public void SaveContentImage(
             string siteCode,
             ContentType contentType,
             int contentId,
             byte[] fileContents)
         {
             // Uses the service's default extension and saves only the content type's default
             // size.
             SaveContentImage(siteCode, contentType, contentId, fileContents, _mediaService.DefaultImageExtension, false);
         }
 
         public void SaveContentImage(
             string siteCode,
             ContentType contentType,
             int contentId,
             byte[] fileContents,
             bool createStandardSizes)
         {
             // Same as the four-argument overload, but with createStandardSizes set to true it
             // writes every size listed for the content type.
             SaveContentImage(siteCode, contentType, contentId, fileContents, _mediaService.DefaultImageExtension, createStandardSizes);
         }
 
         public void SaveContentImage(
             string siteCode,
             ContentType contentType,
             int contentId,
             byte[] fileContents,
             string fileExtension,
             bool createStandardSizes)
         {
             string appRelativePath = _mediaService.GetAppRelativeContentTypeMediaPath(siteCode, contentType);
             // Creates the content type's folder if it is missing, so a first upload for a site
             // does not fail on a missing directory.
             string physicalPath = EnsurePhysicalPath(appRelativePath);
                                                
             // The content id becomes the base file name. The size suffix and extension are added
             // later by GetContentImageFileName.
             SaveContentImage(physicalPath, contentId.ToString(), fileExtension, fileContents, createStandardSizes, contentType);
         }
 
         public void SaveContentImage(
             string siteCode,
             ContentType contentType,
             byte[] fileContents,
             string fileNameWithoutExtension,
             string fileExtension,
             bool createStandardSizes)
         {
             string appRelativePath = _mediaService.GetAppRelativeContentTypeMediaPath(siteCode, contentType);
             string physicalPath = EnsurePhysicalPath(appRelativePath);
 
             // Same as the id-based overload, but the caller picks the base file name.
             SaveContentImage(physicalPath, fileNameWithoutExtension, fileExtension, fileContents, createStandardSizes, contentType);
         }
 
         public void SaveContentImage(
             string siteCode,
             ContentType contentType,
             byte[] fileContents,
             string fileNameWithoutExtension,
             string fileExtension,
             int[] imageSizes)
         {
             string appRelativePath = _mediaService.GetAppRelativeContentTypeMediaPath(siteCode, contentType);
             string physicalPath = EnsurePhysicalPath(appRelativePath);
 
             // Each int is cast straight to ThumbImagesSize. C# allows values that have no named
             // member, and they are passed on unchanged.
             ThumbImagesSize[] thumbSizes = new ThumbImagesSize[imageSizes.Length];
             for (int i = 0; i < imageSizes.Length; i++)
             {
                 thumbSizes[i] = (ThumbImagesSize)imageSizes[i];
             }
 
             // Unlike the bool overload, this always goes through the resizing path, even when
             // every requested size is Original.
             SaveContentImage(physicalPath, fileNameWithoutExtension, fileExtension, fileContents, thumbSizes);
         }
 
         /// <summary>
         /// Saves the content image.
         /// </summary>
         /// <param name="contentFolderPath">The content folder path.</param>
         /// <param name="fileNameWithoutExtension">The file name without extension.</param>
         /// <param name="fileExtension">The file extension.</param>
         /// <param name="fileContents">The file contents.</param>
         /// <param name="createStandardSizes">if set to <c>true</c> [create standard sizes].</param>
         /// <param name="contentType">Type of the content.</param>
         public void SaveContentImage(
             string contentFolderPath,
             string fileNameWithoutExtension,
             string fileExtension,
             byte[] fileContents,
             bool createStandardSizes,
             ContentType contentType)
         {
             // With createStandardSizes, every size listed for the content type is written.
             // Otherwise a single-element array holds the content type's default size.
             ThumbImagesSize[] thumbSizes = createStandardSizes ? _mediaService.GetImageSizesForContentType(contentType) : new[] { _mediaService.GetDefaultImagesSizeForContentType(contentType) };
             // When the only size (or every size) is Original, the uploaded bytes are written as
             // they are and no resize or re-encode happens.
             if (thumbSizes.All(imageSize => imageSize == ThumbImagesSize.Original))
             {
                 string imageFileName = _mediaService.GetContentImageFileName
                     (fileNameWithoutExtension, ThumbImagesSize.Original, fileExtension);
                 using (FileStream fs = File.Create(Path.Combine(contentFolderPath, imageFileName)))
                 {
                     fs.Write(fileContents, 0, fileContents.Length);
                 }
             }
             else
             {
                 // Any list with at least one non-Original size is resized and written once per
                 // size by the private overload.
                 SaveContentImage(contentFolderPath, fileNameWithoutExtension, fileExtension, fileContents, thumbSizes);
             }
         }
 
         public void DeleteContentImages(
             string siteCode,
             ContentType contentType,
             int contentId,
             string fileExtension)
         {
             string contentImagesAppRelativePath = _mediaService.GetAppRelativeContentTypeMediaPath(siteCode, contentType);
             // Uses MapPath rather than EnsurePhysicalPath, so deleting never creates the content
             // type folder.
             string contentImagesPhysicalPath = MapPath(contentImagesAppRelativePath);
 
             // The service supplies the names of every size variant for this id and extension. The
             // loop skips names with no file on disk.
             string [] fileNames = _mediaService.GetAllContentImageFileNames(contentId, fileExtension, contentType);
             foreach (var fileName in fileNames)
             {
                 // Lower-cased to match the names that the save methods write.
                 string filePath = Path.Combine(contentImagesPhysicalPath, fileName).ToLower();
                 if (File.Exists(filePath))
                 {
                     // A failed delete is logged and the loop moves on to the next size, so one
                     // locked file does not stop the others from being removed. Other exception
                     // types still propagate.
                     try
                     {
                         File.Delete(filePath);
                     }
                     catch (IOException ex) // sharing violation or others
                     {
                         Log.Error(ex.Message);
                     }
                     catch (UnauthorizedAccessException ex) // no permission
                     {
                         Log.Error(ex.Message);
                     }
                 }
             }
         }
          public void DeleteContentImages(
             string siteCode,
             ContentType contentType,
             int contentId)
         {
             // Deletes the size variants that use the service's default extension.
             DeleteContentImages(siteCode, contentType, contentId, _mediaService.DefaultImageExtension);
         }
 
         /// <summary>
         /// Maps the app-relative path, lower-cases it and creates the directory if needed. It
         /// returns the lower-cased physical path that callers combine with file names.
         /// </summary>
         private string EnsurePhysicalPath(string appRelativePath)
         {
             string physicalPath = MapPath(appRelativePath).ToLower();
             if (!Directory.Exists(physicalPath))
             {
                 Directory.CreateDirectory(physicalPath);
             }
 
             return physicalPath;
         }
 
         private string MapPath(string virtualPath)
         {
             // Needs HttpContext.Current, so any method that reaches this line fails outside an
             // ASP.NET request.
             return System.Web.HttpContext.Current.Server.MapPath(virtualPath);
         }
 
         public void CopyContentImages(
             string siteCode,
             ContentType sourceContentType,
             int sourceContentId,
             ContentType destinationContentType,
             int destinationContentId)
         {
             // Copies the variants that use the default image extension.
             CopyContentImages(siteCode, sourceContentType, sourceContentId, destinationContentType, destinationContentId, _mediaService.DefaultImageExtension);
         }
 
         public void CopyContentImages(
             string siteCode, 
             ContentType sourceContentType,
             int sourceContentId,
             ContentType destinationContentType,
             int destinationContentId,
             string fileExtension)
         {
             string sourceImagesAppRelativePath = _mediaService.GetAppRelativeContentTypeMediaPath(siteCode, sourceContentType);
             string destinationImagesAppRelativePath = _mediaService.GetAppRelativeContentTypeMediaPath(siteCode, destinationContentType);
 
             string sourcePhysicalPath = MapPath(sourceImagesAppRelativePath).ToLower();
             string destinationPhysicalPath = MapPath(destinationImagesAppRelativePath).ToLower();
 
             // The destination folder is created here. The source folder is not checked; only
             // individual source files are.
             if (!Directory.Exists(destinationPhysicalPath))
             {
                 Directory.CreateDirectory(destinationPhysicalPath);
             }
 
             ThumbImagesSize [] imageSizes = _mediaService.GetImageSizesForContentType(sourceContentType); // since it's a copy, sizes don't change
 
             // For each size, the source file name is built from the source id and the destination
             // name from the destination id with the same size and extension. For example, ids 5
             // and 9 give the two names that GetContentImageFileName returns for (5, size, ext)
             // and (9, size, ext).
             foreach (ThumbImagesSize imageSize in imageSizes)
             {
                 string sourceImageFilePath = _mediaService.GetContentImageFileName(sourceContentId, imageSize, fileExtension);
 
                 FileInfo sourceImageFile = new FileInfo(Path.Combine(sourcePhysicalPath, sourceImageFilePath).ToLower());
                 // Sizes with no source file are skipped, so a partial set of images copies only
                 // what exists.
                 if (sourceImageFile.Exists)
                 {
                     string destinationImageFilePath = _mediaService.GetContentImageFileName(destinationContentId, imageSize, fileExtension);
                     string destinationFile = Path.Combine(destinationPhysicalPath, destinationImageFilePath).ToLower();
                     // Passing true overwrites any destination file already there.
                     sourceImageFile.CopyTo(destinationFile, true);
                 }
             }
         }
 
         public void CreateStandardContentImageSizes(
             string siteCode,
             ContentType contentType,
             int contentId)
         {
             // Regenerates every size from the image stored at the default size, using the default
             // extension.
             CreateStandardContentImageSizes(siteCode, contentType, contentId, _mediaService.DefaultImageExtension);
         }
 
         public void CreateStandardContentImage(
             string siteCode,
             ContentType contentType,
             int contentId,
             string fileExtension,
             ThumbImagesSize thumbnailImageSize,
             byte[] fileContents)
         {
             string appRelativePath = _mediaService.GetAppRelativeContentTypeMediaPath(siteCode, contentType);
             string physicalPath = EnsurePhysicalPath(appRelativePath);
 
             // Resolution and quality come from configuration and are passed to ResizeImage along
             // with the format chosen from the extension.
             int resolution = Configuration.GetImageResizeResolution();
             long quality = Configuration.GetImageResizeQuality();
             System.Drawing.Imaging.ImageFormat imageFormat =
                 _mediaService.GetImageFormatFromExtension(fileExtension);
 
             // The id is formatted with the invariant culture, so the file name is the plain digit
             // string whatever the thread culture is.
             string standardImageFileName = _mediaService.GetContentImageFileName(contentId.ToString(CultureInfo.InvariantCulture), thumbnailImageSize, fileExtension);
             string filePath = Path.Combine(physicalPath, standardImageFileName).ToLower();
 
             // Writes only the single requested size, resized from the bytes passed in, not from a
             // file on disk.
             byte[] imageData = _mediaService.ResizeImage(fileContents, thumbnailImageSize, imageFormat, resolution,
                 quality, true);
             using (FileStream fs = File.Create(filePath))
             {
                 fs.Write(imageData, 0, imageData.Length);
             }
         }
        
         public void CreateStandardContentImageSizes(
             string siteCode,
             ContentType contentType,
             int contentId,
             string fileExtension)
         {
             System.Drawing.Imaging.ImageFormat imageFormat =
                 _mediaService.GetImageFormatFromExtension(fileExtension);
             int resolution = Configuration.GetImageResizeResolution();
             long quality = Configuration.GetImageResizeQuality();
 
             // The source image is the file stored at the content type's default size, not
             // necessarily the Original size.
             string originalImageFileName = _mediaService.GetContentImageFileName(contentId,
                 _mediaService.GetDefaultImagesSizeForContentType(contentType), fileExtension);
             string appRelativePath = _mediaService.GetAppRelativeContentTypeMediaPath(siteCode, contentType);
             // The variable keeps its name but holds the physical path from here on.
             appRelativePath = MapPath(appRelativePath);
             string originalImageFilePath = Path.Combine(appRelativePath, originalImageFileName).ToLower();
 
             // When the default-size file does not exist, the method returns without writing
             // anything.
             if (File.Exists(originalImageFilePath))
             {
                 // The whole source is read into memory before the loop. If the default size is
                 // also in the list, File.Create can then overwrite that same file without
                 // conflict.
                 byte[] originalFileContents = File.ReadAllBytes(originalImageFilePath);
                 ThumbImagesSize[] thumbSizes = _mediaService.GetImageSizesForContentType(contentType);
                 // Every size listed for the content type is resized from the same source bytes
                 // and written to its own lower-cased file name.
                 foreach (ThumbImagesSize imageSize in thumbSizes)
                 {
                     string destinationImageFileName = _mediaService.GetContentImageFileName
                         (contentId, imageSize, fileExtension);
                     string destinationImageFilePath = Path.Combine(appRelativePath, destinationImageFileName)
                         .ToLower();
                     byte[] imageData = _mediaService.ResizeImage(originalFileContents, imageSize, imageFormat, resolution,
                         quality, true);
                     using (FileStream fs = File.Create(destinationImageFilePath))
                     {
                         fs.Write(imageData, 0, imageData.Length);
                     }
                 }
             }
         }
 
         #endregion
 
         #region Media 
 
         /// <summary>
         /// Unlike the content image methods, the caller passes the physical folder, resolution and
         /// quality directly instead of reading them from configuration.
         /// </summary>
         public void SaveImageWithStandardSizes(byte[] fileContent, string fileName, string fileExtension, string path, int resolution, long resizeImageQuality, ContentType contentType)
         {
             System.Drawing.Imaging.ImageFormat imageFormat = _mediaService.GetImageFormatFromExtension(fileExtension);
 
             foreach (ThumbImagesSize imageSize in _mediaService.GetImageSizesForContentType(contentType))
             {
                 byte[] modifiedFileContent = _mediaService.ResizeImage(fileContent, imageSize, imageFormat, resolution,
                         resizeImageQuality, true);
                 // Names come from GetImageFileName (not GetContentImageFileName), based on the
                 // caller's file name plus the size and extension.
                 string resizedFileName = _mediaService.GetImageFileName(fileName, imageSize, fileExtension);
                 SaveFile(modifiedFileContent, resizedFileName, path);
             }
         }
        
        public void SaveFile(byte[] fileContents, string fileName, string physicalPath)
         {
             // Folder and name are lower-cased separately, and any existing file is replaced.
             using (FileStream fs = File.Create(Path.Combine(physicalPath.ToLower(), fileName.ToLower())))
             {
                 fs.Write(fileContents, 0, fileContents.Length);
             }
         }
 
         public void DeleteDirectory(string path)
         {
             // The path must resolve inside the media root. Otherwise the call does nothing.
             if (IsMediaItem(path.ToLower()))
             {
                 // no need to check, as I'm removing all Site's files and folders
                 Directory.Delete(path.ToLower(), true);
             }
         }
 
         public string GetDirectoryInfo(string path)
         {
             var files = string.Empty;
 
             if (IsMediaItem(path.ToLower()))
             {
                 // Both counts are recursive. For example, 3 nested folders and 1 file give "This
                 // folder contains 3 folders and 1 file."
                 int directoriesCount = Directory.GetDirectories(path.ToLower(), "*", SearchOption.AllDirectories).Length;
                 int filesCount = Directory.GetFiles(path.ToLower(), "*.*", SearchOption.AllDirectories).Length;
 
                 files =
                     string.Format("This folder contains {0} folder{1}", directoriesCount, directoriesCount != 1 ? "s " : " ") +
                     string.Format("and {0} file{1}", filesCount, filesCount != 1 ? "s." : ".");
             }
 
             // Returns an empty string when the path is outside the media root.
             return files;
         }
 
         public void DeleteFile(string path)
         {
             if (IsMediaItem(path.ToLower()))
             {
                 // Passes silently when the path is outside the media root.
                 File.Delete(path.ToLower());
             }
         }
 
         public void CreateDirectory(string path)
         {
             if (IsMediaItem(path.ToLower()))
             {
                 // Creates any missing parent folders as well, as Directory.CreateDirectory does.
                 Directory.CreateDirectory(path.ToLower());
             }
         }
 
         public void RenameFile(string sourcePath, string destinationPath)
         {
             // Both ends must lie under the media root. These paths are not lower-cased, so the
             // new name keeps the caller's casing.
             if (IsMediaItem(sourcePath) && IsMediaItem(destinationPath))
             {
                 FileInfo fi = new FileInfo(sourcePath);
                 // FileInfo.MoveTo throws if the destination file already exists.
                 fi.MoveTo(destinationPath);
             }
         }
 
         public MediaPathEntry[] GetDirectories(string path)
         {
             List<MediaPathEntry> result = new List<MediaPathEntry>();
             
             // An empty path stands for the media root itself, so browsing can start at the top
             // without knowing the physical path.
             if (IsMediaItem(path) || string.IsNullOrEmpty(path))
             {
                 if (string.IsNullOrEmpty(path))
                 {
                     path = MapPath(_mediaService.GetAppRelativeMediaFolderPath());
                 }
 
                 // Lists only the immediate subfolders, not the whole tree.
                 string[] directories = Directory.GetDirectories(path);
                 foreach (string directory in directories)
                 {
                     DirectoryInfo di = new DirectoryInfo(directory);
                     result.Add(new MediaPathEntry
                     {
                         Name = di.Name,
                         Path = di.FullName,
                         DateCreated = di.CreationTime
                     });
                 }
             }
             
             // Returns an empty array, not null, when the path is rejected.
             return result.ToArray();
         }
 
         public MediaPathEntry[] GetFiles(string path)
         {
             List<MediaPathEntry> result = new List<MediaPathEntry>();
 
             if (IsMediaItem(path))
             {
                 // Lists only files directly in this folder.
                 string[] fileNames = Directory.GetFiles(path);
                 foreach (string fileName in fileNames)
                 {
                     FileInfo fi = new FileInfo(fileName);
                     result.Add(new MediaPathEntry
                     {
                         Name = fi.Name,
                         Path = fi.FullName,
                         DateCreated = fi.CreationTime
                     });
                 }
             }
 
             return result.ToArray();
         }
 
         /// <summary>
         /// Returns null when the path is outside the media root. Otherwise it returns one page of
         /// files plus the total match count.
         /// </summary>
         public MediaPathInfo GetFiles(string path, int pageSize, int pageIndex, string searchText)
         {
             MediaPathInfo mediaPathInfo = null;
 
             if (IsMediaItem(path))
             {
                 int pageOffset = 0;
                 // pageIndex is treated as one-based. Both 0 and 1 give offset 0, and with
                 // pageSize 20 a pageIndex of 3 gives offset 40.
                 if (pageIndex > 0)
                 {
                     pageOffset = pageSize * (pageIndex - 1);
                 }
 
                 mediaPathInfo = new MediaPathInfo();
 
                 string searchPattern = "*.*";
                 if (!string.IsNullOrEmpty(searchText))
                 {
                     // The search text is wrapped in wildcards, so "cat" matches any file name
                     // that contains it, such as "my-cat.png".
                     searchPattern = "*" + searchText + "*";
                 }
 
                 DirectoryInfo di = new DirectoryInfo(path);
                 
                 FileInfo[] fileInfos = di.GetFiles(searchPattern);
                 // TotalCount counts every match before paging, so callers can work out the number
                 // of pages.
                 mediaPathInfo.TotalCount = fileInfos.Length;
 
                 // Sorting by name before Skip/Take keeps page contents stable between calls.
                 var filtered = fileInfos.OrderBy(f=>f.Name).Skip(pageOffset).Take(pageSize);
 
                 List<MediaPathEntry> result = new List<MediaPathEntry>();
 
                 foreach (FileInfo fi in filtered)
                 {
                     MediaPathEntry entry = new MediaPathEntry
                                 {
                                     Name = fi.Name,
                                     Path = fi.FullName,
                                     DateCreated = fi.CreationTime
                                 };
                     result.Add(entry);
                 }
                 mediaPathInfo.MediaItems = result.ToArray();
             }
 
             return mediaPathInfo;
         }
 
         /// <summary>
         /// Same paging rules as the file overload, but an empty path means the media root, and the
         /// search covers only top-level subfolders.
         /// </summary>
         public MediaPathInfo GetDirectories(string path, int pageSize, int pageIndex, string searchText)
         {
             MediaPathInfo mediaPathInfo = null;
             List<MediaPathEntry> result = new List<MediaPathEntry>();
 
             if (IsMediaItem(path) || string.IsNullOrEmpty(path))
             {
                 int pageOffset = 0;
                 if (pageIndex > 0)
                 {
                     pageOffset = pageSize * (pageIndex - 1);
                 }
                 if (string.IsNullOrEmpty(path))
                 {
                     path = MapPath(_mediaService.GetAppRelativeMediaFolderPath());
                 }
                 DirectoryInfo di = new DirectoryInfo(path);
 
                 DirectoryInfo[] directoryInfos =
                     (string.IsNullOrEmpty(searchText))
                         ? di.GetDirectories()
                         : di.GetDirectories("*" + searchText + "*", SearchOption.TopDirectoryOnly);
                 var filtered = directoryInfos.OrderBy(f=>f.Name).Skip(pageOffset).Take(pageSize);
 
                 // The total is taken before paging, and the items are filled in after the loop.
                 mediaPathInfo = new MediaPathInfo {TotalCount = directoryInfos.Length};
               
                 foreach (DirectoryInfo subdi in filtered)
                 {
                     result.Add(new MediaPathEntry
                     {
                         Name = subdi.Name,
                         Path = subdi.FullName,
                         DateCreated = subdi.CreationTime
                     });
                 }
             }
             // mediaPathInfo is still null here when the path was rejected, so callers get null
             // rather than an empty page.
             if (mediaPathInfo != null)
             {
                 mediaPathInfo.MediaItems = result.ToArray();
             }
             return mediaPathInfo;
         }
 
         public void SaveContentImage(
             string siteCode,
             int contentTypeId,
             int contentId,
             string fileNameWithExtension,
             byte[] content)
         {
             // Saves under a folder specific to this content item, built by the static
             // MediaService method. The int is cast to ContentType.
             string appRelativePath = MediaService.GetAppRelativeContentTypeContentMediaPath(siteCode,(ContentType)contentTypeId, contentId);
             string physicalPath = EnsurePhysicalPath(appRelativePath);
 
             string filePath = Path.Combine(physicalPath, fileNameWithExtension).ToLower();
 
             // Saved as given, with no resizing and no size variants.
             SaveContent(filePath, content);
         }
 
         public string[] GetContentImageList(string siteCode, int contentType, int contentId, string siteMediaUrl)
         {
             // The URL prefix comes from siteMediaUrl. The folder that is listed comes from the
             // app-relative per-content path, so the two are built separately.
             string appRelativeContentPath =
                 _mediaService.GetContentTypeMediaPath(siteCode, (ContentType)contentType, contentId.ToString(), siteMediaUrl);
             string physicalPath = MapPath(MediaService.GetAppRelativeContentTypeContentMediaPath(siteCode,(ContentType)contentType, contentId));
 
             // The result stays empty when the content item's folder does not exist.
             string[] imagesPath = new string[0];
             if (Directory.Exists(physicalPath))
             {
                 // Only file names are kept, and null or empty names are filtered out.
                 imagesPath = Directory.GetFiles(physicalPath).Select(Path.GetFileName).ToList().FindAll(x => !String.IsNullOrEmpty(x)).ToArray();
                 for (int i = 0; i < imagesPath.Length; i++)
                 {
                     ThumbImagesSize thumbImageSize = _mediaService.GetDefaultImagesSizeForContentType((ContentType)contentType);
                     // Each disk name is turned by the service into a name based on the default
                     // size and joined to the URL prefix.
                     imagesPath[i] = appRelativeContentPath + _mediaService.GetContentImageFileNameWithoutDefaultExtension(imagesPath[i], thumbImageSize);
                 }
             }
 
             return imagesPath;
         }
 
         public bool DeleteContentImage(
             string siteCode,
             int contentTypeId,
             int contentId,
             string fileNameWithExtension)
         {
             bool result = false;
             
             string appRelativePath = MediaService.GetAppRelativeContentTypeContentMediaPath(siteCode ,(ContentType)contentTypeId, contentId);
             // EnsurePhysicalPath creates the content folder if it is missing, even on delete. The
             // file name is appended to the returned path string as is.
             string filePath = (EnsurePhysicalPath(appRelativePath) + fileNameWithExtension).ToLower();
 
             if (File.Exists(filePath))
             {
                 File.Delete(filePath);
                 // Returns true only when a file existed and was deleted.
                 result = true;
             }
             return result;
         }
 
         public void SaveZipFileMedia(string physicalPath, byte[] fileContent, bool createStandardImageSizes, ContentType contentType)
         {
             try
             {
                 MemoryStream ms = new MemoryStream(fileContent);
                 using (Ionic.Zip.ZipFile zipFile = Ionic.Zip.ZipFile.Read(ms))
                 {
                     // Every entry is written into the target folder, and existing files with the
                     // same names are replaced without prompting.
                     zipFile.ExtractAll(physicalPath.ToLower(), Ionic.Zip.ExtractExistingFileAction.OverwriteSilently);
                     zipFile.ZipErrorAction = Ionic.Zip.ZipErrorAction.Throw;
 
                     if (createStandardImageSizes)
                     {
                         // Only entries whose path stays inside the target folder get sizes.
                         string targetPath = Path.GetFullPath(physicalPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                         // Only entries that MediaHelper accepts as image types are given size
                         // variants.
                         var extractedImageFileNames = zipFile.EntryFileNames.Where(MediaHelper.IsValidImageType)
                             .Where(name => Path.GetFullPath(Path.Combine(physicalPath, name)).StartsWith(targetPath));
                         foreach (string extractedImageFileName in extractedImageFileNames)
                         {
                             string filePath = Path.Combine(physicalPath, extractedImageFileName);
                             FileInfo fi = new FileInfo(filePath);
                             // The entry's own folder is used, so variants of an image inside a
                             // zip subfolder are written beside it.
                             string directory = fi.DirectoryName;
                             if (directory != null)
                                 SaveContentImage(directory.ToLower(),
                                                  Path.GetFileNameWithoutExtension(extractedImageFileName).ToLower(),
                                                  Path.GetExtension(extractedImageFileName).ToLower(),
                                                  File.ReadAllBytes(filePath),
                                                  true,
                                                  contentType);
                         }
 
                     }
                 }
             }
             catch (Exception exp)
             {
                 // Any failure, from reading the archive to resizing, is logged and then rethrown
                 // to the caller.
                 Log.Error(exp, "Error saving zip file");
                 throw;
             }
         }
 
         /// <summary>
         /// Resizes the same source bytes once per size in the list and writes each result under
         /// the name the service builds from base name, size and extension.
         /// </summary>
         private void SaveContentImage(
             string contentFolderPath,
             string fileNameWithoutExtension,
             string fileExtension,
             byte[] fileContents,
             ThumbImagesSize[] thumbSizes)
         {
             int resolution = Configuration.GetImageResizeResolution();
             long quality = Configuration.GetImageResizeQuality();
             // The format is chosen once from the extension and used for every size.
             System.Drawing.Imaging.ImageFormat imageFormat = _mediaService.GetImageFormatFromExtension(fileExtension);
             foreach (ThumbImagesSize thumbSize in thumbSizes)
             {
                 string imageFileName = _mediaService.GetContentImageFileName(fileNameWithoutExtension, thumbSize, fileExtension);
                 string filePath = Path.Combine(contentFolderPath, imageFileName).ToLower();
                 byte[] imageData = _mediaService.ResizeImage(fileContents, thumbSize, imageFormat, resolution,
                                                              quality, true);
                 using (FileStream fs = File.Create(filePath.ToLower()))
                 {
                     fs.Write(imageData, 0, imageData.Length);
                 }
             }
         }
 
         /// <summary>
         /// Writes the bytes to the exact path given. Callers handle lower-casing and folder
         /// creation.
         /// </summary>
         private void SaveContent(string path, byte[] content)
         {
             using (FileStream fs = File.Create(path))
             {
                 fs.Write(content, 0, content.Length);
             }
         }
         #endregion
 
         /// <summary>
         /// Decides whether a path lies inside the site's media root. Every browse, delete, create
         /// and rename call goes through it.
         /// </summary>
         private bool IsMediaItem(string path)
         {
             bool result = false;
             // Both paths are made full and end in a separator, so ".." segments and a sibling
             // folder whose name starts with the media folder's do not count as media.
             string mediaRootPath = Path.GetFullPath(MapPath(_mediaService.GetAppRelativeMediaFolderPath())).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
 	        // An empty path is rejected before GetFullPath runs. Appending a separator lets the
 	        // root folder itself match: "c:\site\media" becomes "c:\site\media\", which starts
 	        // with the root. By contrast, "c:\site\media-old\" does not.
 	        if (path.Length > 0 && (Path.GetFullPath(path) + Path.DirectorySeparatorChar).ToLowerInvariant().StartsWith(mediaRootPath.ToLowerInvariant()))
             {
                 result = true;
             }
             return result;
         }
 
         #endregion
     }
}
