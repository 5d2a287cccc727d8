/*
 * Runs each media job against both providers, each test under a site code of its own so the files
 * it reads back are only its own. A job runs through Site.Run inside the provider's application
 * and receives the manager, the site code and the site's media folder. Site.Stored then lists what
 * ended up under media/{site}/, with pixel sizes, in ordinal order, which is the order of the
 * expected lists. The sizes follow ResizeImage: a sized copy scales the longest side to 100, 300
 * or 600 pixels.
 */
using System;
using System.IO;
using System.Linq;
using MelraDex.Core.Data.Entities;
using Xunit;

namespace MelraDex.Media.Tests
{
    /// <summary>
    /// Each job once with each provider, in a site of its own; what the provider stored is read
    /// back from disk or through the S3 API.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// The names must match the keys Site uses; "S3" makes Stored read the bucket, any other
        /// name the site folder.
        /// </summary>
        public static readonly TheoryData<string> Providers = new TheoryData<string> { "FileSystem", "S3" };

        [Theory, MemberData(nameof(Providers))]
        public void ContentTypeFilesAreSaved(string provider)
        {
            Site.Run(provider, "j3", (m, s, f) =>
            {
                // Expected lowercased in storage, under the type's files/ folder: Terms.PDF
                // becomes product/files/terms.pdf.
                m.SaveContentTypeMediaFile(s, ContentType.Product, new byte[] { 1, 2 }, "Terms.PDF");
                m.SaveContentTypeMediaFile(s, ContentType.Product, new byte[] { 3 }, "notes.txt");
                return null;
            });

            Assert.Equal(new[] { "product/files/notes.txt", "product/files/terms.pdf" }, Site.Stored(provider, "j3"));
        }

        [Theory, MemberData(nameof(Providers))]
        public void ContentImagesAreSavedInTheirSizes(string provider)
        {
            Site.Run(provider, "j4", (m, s, f) =>
            {
                // No flag: only the original is stored, 12.jpg at 400x200.
                m.SaveContentImage(s, ContentType.Product, 12, Site.Jpeg(400, 200));
                // With the flag Category stores Small and Medium, 100x50 and 300x150, and no
                // original, since its default size is Medium too.
                m.SaveContentImage(s, ContentType.Category, 5, Site.Jpeg(400, 200), true);
                // The named product image keeps shoe.jpg and adds 100, 300 and 600 versions of
                // 200x400: 50x100, 150x300 and the enlarged 300x600.
                m.SaveContentImage(s, ContentType.Product, Site.Jpeg(200, 400), "shoe", "jpg", true);
                // Explicit sizes replace the standard ones and no original is kept: 400x200 at 50
                // gives 50x25, at 200 gives 200x100.
                m.SaveContentImage(s, ContentType.Banner, Site.Jpeg(400, 200), "hero", "jpg", new[] { 50, 200 });
                // The folder overload with false stores the picture unchanged, logo.jpg at
                // 300x100.
                m.SaveContentImage(f + "/banner", "logo", "jpg", Site.Jpeg(300, 100), false, ContentType.Banner);
                return null;
            });

            Assert.Equal(new[]
            {
                "banner/hero_200.jpg 200x100", "banner/hero_50.jpg 50x25", "banner/logo.jpg 300x100",
                "category/5_100.jpg 100x50", "category/5_300.jpg 300x150", "product/12.jpg 400x200",
                "product/shoe.jpg 200x400", "product/shoe_100.jpg 50x100", "product/shoe_300.jpg 150x300", "product/shoe_600.jpg 300x600"
            }, Site.Stored(provider, "j4"));
        }

        [Theory, MemberData(nameof(Providers))]
        public void StandardSizesAreMadeLater(string provider)
        {
            Site.Run(provider, "j5", (m, s, f) =>
            {
                m.SaveContentImage(s, ContentType.Product, 12, Site.Jpeg(400, 200));
                // Derives the 100, 300 and 600 versions from the stored 12.jpg; 400x200 gives
                // 100x50, 300x150 and 600x300.
                m.CreateStandardContentImageSizes(s, ContentType.Product, 12);
                // Writes one given size from the supplied picture: 200x400 at Small gives
                // 7_100.jpg at 50x100, and no original.
                m.CreateStandardContentImage(s, ContentType.Category, 7, "jpg", ThumbImagesSize.Small, Site.Jpeg(200, 400));
                m.CreateStandardContentImage(s, ContentType.Category, 7, "jpg", ThumbImagesSize.Medium, Site.Jpeg(200, 400));
                return null;
            });

            Assert.Equal(new[]
            {
                "category/7_100.jpg 50x100", "category/7_300.jpg 150x300",
                "product/12.jpg 400x200", "product/12_100.jpg 100x50", "product/12_300.jpg 300x150", "product/12_600.jpg 600x300"
            }, Site.Stored(provider, "j5"));
        }

        [Theory, MemberData(nameof(Providers))]
        public void ContentImagesAreCopied(string provider)
        {
            Site.Run(provider, "j6", (m, s, f) =>
            {
                m.SaveContentImage(s, ContentType.Product, 12, Site.Jpeg(400, 200), true);
                // Every file of product 12 is expected as a copy in category/ with 12 renamed 30,
                // including the original and the 600 version that Category does not make itself.
                m.CopyContentImages(s, ContentType.Product, 12, ContentType.Category, 30);
                return null;
            });

            Assert.Equal(new[]
            {
                "category/30.jpg 400x200", "category/30_100.jpg 100x50", "category/30_300.jpg 300x150", "category/30_600.jpg 600x300",
                "product/12.jpg 400x200", "product/12_100.jpg 100x50", "product/12_300.jpg 300x150", "product/12_600.jpg 600x300"
            }, Site.Stored(provider, "j6"));
        }

        [Theory, MemberData(nameof(Providers))]
        public void ContentImagesAreDeleted(string provider)
        {
            Site.Run(provider, "j7", (m, s, f) =>
            {
                m.SaveContentImage(s, ContentType.Product, 12, Site.Jpeg(400, 200), true);
                m.SaveContentImage(s, ContentType.Product, 13, Site.Jpeg(400, 200));
                // Removes all four files of content 12 and leaves 13.jpg.
                m.DeleteContentImages(s, ContentType.Product, 12);
                return null;
            });

            Assert.Equal(new[] { "product/13.jpg 400x200" }, Site.Stored(provider, "j7"));
        }

        [Theory, MemberData(nameof(Providers))]
        public void MediaSiteFilesAreSaved(string provider)
        {
            Site.Run(provider, "j8", (m, s, f) =>
            {
                m.CreateDirectory(f + "/gallery");
                // Category's sizes only, photo_100 and photo_300, with no original; resolution 72
                // and quality 90 don't change the pixel sizes.
                m.SaveImageWithStandardSizes(Site.Jpeg(400, 200), "photo", "jpg", f + "/gallery", 72, 90, ContentType.Category);
                // Stored as given; readme.txt is listed without a size because it is not a
                // picture.
                m.SaveFile(new byte[] { 1 }, "readme.txt", f + "/gallery");
                return null;
            });

            Assert.Equal(new[] { "gallery/photo_100.jpg 100x50", "gallery/photo_300.jpg 300x150", "gallery/readme.txt" }, Site.Stored(provider, "j8"));
        }

        [Theory, MemberData(nameof(Providers))]
        public void FoldersAreCreatedListedAndDeleted(string provider)
        {
            var result = (string[])Site.Run(provider, "j9", (m, s, f) =>
            {
                m.CreateDirectory(f + "/a");
                m.CreateDirectory(f + "/b");
                m.SaveFile(new byte[] { 1 }, "x.txt", f + "/a");
                string before = string.Join(",", m.GetDirectories(f).Select(d => d.Name).OrderBy(n => n));
                string info = m.GetDirectoryInfo(f + "/a");
                string emptyInfo = m.GetDirectoryInfo(f + "/b");
                m.DeleteDirectory(f + "/a");
                return new[] { before, info, string.Join(",", m.GetDirectories(f).Select(d => d.Name)), emptyInfo };
            });

            Assert.Equal("a,b", result[0]);
            Assert.Contains("file", result[1]);
            Assert.Equal("b", result[2]);
            // The file system provider describes an empty folder in a sentence, S3 returns an
            // empty string.
            Assert.Equal(provider == "S3" ? "" : "This folder contains 0 folders and 0 files.", result[3]);
            // Nothing is left: x.txt went with folder a, and empty folder b holds no file for
            // Stored to list.
            Assert.Empty(Site.Stored(provider, "j9"));
        }

        [Theory, MemberData(nameof(Providers))]
        public void FilesAreListedRenamedAndDeleted(string provider)
        {
            var listed = (string)Site.Run(provider, "j10", (m, s, f) =>
            {
                m.CreateDirectory(f + "/docs");
                m.SaveFile(new byte[] { 1 }, "a.txt", f + "/docs");
                m.SaveFile(new byte[] { 2 }, "b.txt", f + "/docs");
                string names = string.Join(",", m.GetFiles(f + "/docs").Select(e => e.Name).OrderBy(n => n));
                m.RenameFile(f + "/docs/a.txt", f + "/docs/c.txt");
                m.DeleteFile(f + "/docs/b.txt");
                // A sibling of the media folder whose name starts with "media" is not media.
                m.RenameFile(f + "/docs/c.txt", f.Substring(0, f.Length - s.Length - 1) + "-c.txt");
                return names;
            });

            Assert.Equal("a.txt,b.txt", listed);
            Assert.Equal(new[] { "docs/c.txt" }, Site.Stored(provider, "j10"));
        }

        [Theory, MemberData(nameof(Providers))]
        public void PagedListingsFilterAndPageInNameOrder(string provider)
        {
            var pages = (string[])Site.Run(provider, "j11", (m, s, f) =>
            {
                foreach (string name in new[] { "a1.txt", "a3.txt", "b1.txt", "a2.txt", "a4.txt" })
                {
                    // Each file also makes a folder: a1 becomes d1, while b1 stays b1 and misses
                    // the "d" filter.
                    m.CreateDirectory(f + "/list/" + name.Replace(".txt", "").Replace('a', 'd'));
                    m.SaveFile(new byte[] { 1 }, name, f + "/list");
                }

                Func<MediaPathInfo, string> page = info => string.Join(",", info.MediaItems.Select(e => e.Name)) + " of " + info.TotalCount;
                return new[]
                {
                    page(m.GetFiles(f + "/list", 2, 1, "a")), page(m.GetFiles(f + "/list", 2, 2, "a")),
                    page(m.GetDirectories(f + "/list", 2, 1, "d")), page(m.GetDirectories(f + "/list", 2, 2, "d"))
                };
            });

            // Page size 2: the filter leaves four names out of five, TotalCount counts those four
            // before paging, and pages follow name order though a2 was made after a3.
            Assert.Equal(new[] { "a1.txt,a2.txt of 4", "a3.txt,a4.txt of 4", "d1,d2 of 4", "d3,d4 of 4" }, pages);
        }

        [Fact]
        public void PagedDirectoriesOfAnEmptyPathListTheMediaRoot()
        {
            var names = (string)Site.Run("FileSystem", "j11root", (m, s, f) =>
            {
                m.CreateDirectory(f);
                // An empty path lists the media root, which holds the site folders of every
                // FileSystem test sharing this application; the "j11r" filter narrows them to this
                // test's folder.
                return string.Join(",", m.GetDirectories("", 100, 1, "j11r").MediaItems.Select(e => e.Name));
            });

            Assert.Equal("j11root", names);
        }

        [Theory, MemberData(nameof(Providers))]
        public void ContentGalleryImagesAreSavedListedAndDeleted(string provider)
        {
            var result = (string[])Site.Run(provider, "j12", (m, s, f) =>
            {
                m.SaveContentImage(s, (int)ContentType.Product, 1, "Front.jpg", Site.Jpeg(40, 20));
                m.SaveContentImage(s, (int)ContentType.Product, 1, "Back.jpg", Site.Jpeg(40, 20));
                // Stored under the content's own folder with its name as given; listed as side.jpg
                // because Category's default suffix _300 is removed.
                m.SaveContentImage(s, (int)ContentType.Category, 2, "side_300.jpg", Site.Jpeg(40, 20));
                // With and without the trailing slash the URLs come out with one slash before the
                // site code; names are lowercased, Front.jpg giving front.jpg.
                var list = m.GetContentImageList(s, (int)ContentType.Product, 1, "http://cdn.test/media/")
                    .Concat(m.GetContentImageList(s, (int)ContentType.Category, 2, "http://cdn.test/media"));
                bool deleted = m.DeleteContentImage(s, (int)ContentType.Product, 1, "Back.jpg");
                // The second delete finds nothing and reports false.
                bool deletedAgain = m.DeleteContentImage(s, (int)ContentType.Product, 1, "Back.jpg");
                return list.OrderBy(n => n).Concat(new[] { deleted + "," + deletedAgain }).ToArray();
            });

            Assert.Equal(new[]
            {
                "http://cdn.test/media/j12/category/2/side.jpg", "http://cdn.test/media/j12/product/1/back.jpg",
                "http://cdn.test/media/j12/product/1/front.jpg", "True,False"
            }, result);
            // Gallery images are stored at their own 40x20, without resized copies.
            Assert.Equal(new[] { "category/2/side_300.jpg 40x20", "product/1/front.jpg 40x20" }, Site.Stored(provider, "j12"));
        }

        [Theory, MemberData(nameof(Providers))]
        public void ZipUploadsAreUnpacked(string provider)
        {
            var damagedZipFailed = (bool)Site.Run(provider, "j13", (m, s, f) =>
            {
                using (var zip = new Ionic.Zip.ZipFile())
                using (var stream = new MemoryStream())
                {
                    zip.AddEntry("a.jpg", Site.Jpeg(400, 200));
                    zip.AddEntry("b.jpg", Site.Jpeg(200, 400));
                    zip.Save(stream);
                    m.SaveZipFileMedia(f + "/plain", stream.ToArray(), false, ContentType.Product);
                    // The flag adds Product's 100, 300 and 600 versions of each entry beside the
                    // unpacked originals.
                    m.SaveZipFileMedia(f + "/sized", stream.ToArray(), true, ContentType.Product);
                    try
                    {
                        // The first 100 bytes of the archive must make the job throw, and nothing
                        // under damaged/ appears in storage.
                        m.SaveZipFileMedia(f + "/damaged", stream.ToArray().Take(100).ToArray(), false, ContentType.Product);
                        return false;
                    }
                    catch (Exception)
                    {
                        return true;
                    }
                }
            });

            Assert.True(damagedZipFailed);
            Assert.Equal(new[]
            {
                "plain/a.jpg 400x200", "plain/b.jpg 200x400",
                "sized/a.jpg 400x200", "sized/a_100.jpg 100x50", "sized/a_300.jpg 300x150", "sized/a_600.jpg 600x300",
                "sized/b.jpg 200x400", "sized/b_100.jpg 50x100", "sized/b_300.jpg 150x300", "sized/b_600.jpg 300x600"
            }, Site.Stored(provider, "j13"));
        }
    }
}
