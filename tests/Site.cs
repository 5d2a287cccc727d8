/*
 * Hosts one ASP.NET application per provider name for the tests and runs jobs in it across the
 * application-domain boundary. Get builds each application on first use in a new temporary folder,
 * with the test assemblies in bin, a Web.config naming the provider and the S3 section, and for S3
 * the bucket; folder and proxy are then cached for the rest of the run. Run hands a job to RunJob
 * in that domain, and Stored reads the provider's files back from the folder or the bucket.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using Amazon.S3;
using Amazon.S3.Model;

namespace MelraDex.Media.Tests
{
    /// <summary>
    /// An ASP.NET application over a site folder whose Web.config names the provider; jobs run in
    /// it through MediaManagerFactory, as a web application's code would.
    /// </summary>
    public class Site : MarshalByRefObject
    {
        public const string BucketName = "melradex-media";

        /// <summary>
        /// Keyed by provider name, null as ""; each value pairs the site folder with the proxy. All
        /// tests share it, and Get locks it.
        /// </summary>
        private static readonly Dictionary<string, Tuple<string, Site>> Sites = new Dictionary<string, Tuple<string, Site>>();

        /// <summary>
        /// Runs job(manager, siteCode, folder) in the application of the provider; folder is the
        /// site's media folder as the provider's folder methods take it.
        /// </summary>
        public static object Run(string provider, string siteCode, Func<IMediaManager, string, string, object> job)
        {
            // The job's result crosses back from the site's domain, so it must be serializable, as
            // the strings, arrays and bools the tests return are.
            return Get(provider).Item2.RunJob(siteCode, job);
        }

        /// <summary>
        /// Every file the provider holds under media/{siteCode}/: its relative path, and for a
        /// picture its pixel size ("product/12_100.jpg 100x50").
        /// </summary>
        public static string[] Stored(string provider, string siteCode)
        {
            var files = new Dictionary<string, byte[]>();
            // The same prefix serves as the S3 key prefix and as the path below the site folder.
            string prefix = "media/" + siteCode + "/";
            if (provider == "S3")
            {
                using (var client = NewS3Client())
                {
                    var request = new ListObjectsV2Request { BucketName = BucketName, Prefix = prefix };
                    // Keys ending in "/" are folder markers and are skipped, so both providers
                    // list files only.
                    foreach (var s3Object in client.ListObjectsV2(request).S3Objects.Where(o => !o.Key.EndsWith("/")))
                    {
                        using (var response = client.GetObject(BucketName, s3Object.Key))
                        using (var contents = new MemoryStream())
                        {
                            response.ResponseStream.CopyTo(contents);
                            // "media/j4/product/12.jpg" gives "product/12.jpg".
                            files[s3Object.Key.Substring(prefix.Length)] = contents.ToArray();
                        }
                    }
                }
            }
            else
            {
                string folder = Path.Combine(Get(provider).Item1, prefix);
                if (Directory.Exists(folder))
                {
                    foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                    {
                        files[file.Substring(folder.Length)] = File.ReadAllBytes(file);
                    }
                }
            }

            // Ordinal order puts 12.jpg before 12_100.jpg because '.' sorts before '_'.
            return files.OrderBy(file => file.Key, StringComparer.Ordinal).Select(file => file.Key + PixelSize(file.Value)).ToArray();
        }

        /// <summary>
        /// A solid-colour JPEG of the given size; only its dimensions matter to the tests.
        /// </summary>
        public static byte[] Jpeg(int width, int height)
        {
            using (var bitmap = new Bitmap(width, height))
            using (var stream = new MemoryStream())
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.SteelBlue);
                }

                bitmap.Save(stream, ImageFormat.Jpeg);
                return stream.ToArray();
            }
        }

        private static AmazonS3Client NewS3Client()
        {
            // Same region as the generated Web.config.
            return new AmazonS3Client("test", "test", Amazon.RegionEndpoint.USEast1);
        }

        private static string PixelSize(byte[] contents)
        {
            // Files that are not pictures, such as txt or pdf, give "" so only pictures carry a
            // size.
            try
            {
                using (var image = Image.FromStream(new MemoryStream(contents)))
                {
                    return " " + image.Width + "x" + image.Height;
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        private static Tuple<string, Site> Get(string provider)
        {
            lock (Sites)
            {
                Tuple<string, Site> site;
                // A null provider is keyed as "" and gets a Web.config without a MediaProvider
                // entry.
                if (!Sites.TryGetValue(provider ?? "", out site))
                {
                    // A unique folder per provider keeps runs and providers apart.
                    string siteDir = Path.Combine(Path.GetTempPath(), "melradex-" + Guid.NewGuid().ToString("n"));
                    string bin = Directory.CreateDirectory(Path.Combine(siteDir, "bin")).FullName;
                    // The application loads Site from bin, so the test assemblies are copied
                    // there.
                    foreach (string assembly in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
                    {
                        File.Copy(assembly, Path.Combine(bin, Path.GetFileName(assembly)));
                    }

                    File.WriteAllText(Path.Combine(siteDir, "Web.config"), string.Format(
                        "<configuration><configSections><section name=\"s3MediaConfiguration\" type=\"MelraDex.Media.S3.S3MediaConfiguration, MelraDex.Media.S3\" /></configSections>" +
                        "<s3MediaConfiguration bucketName=\"{0}\" region=\"us-east-1\" accessKey=\"test\" secretKey=\"test\" />" +
                        "<appSettings>{1}</appSettings></configuration>",
                        BucketName, provider == null ? "" : "<add key=\"MediaProvider\" value=\"" + provider + "\" />"));
                    if (provider == "S3")
                    {
                        using (var client = NewS3Client())
                        {
                            // The bucket is created once per run, before the application starts.
                            client.PutBucket(BucketName);
                        }
                    }

                    // A proxy to a Site in the new application domain; RunJob calls through it run
                    // there.
                    site = Tuple.Create(siteDir, (Site)ApplicationHost.CreateApplicationHost(typeof(Site), "/", siteDir));
                    Sites[provider ?? ""] = site;
                }

                return site;
            }
        }

        public object RunJob(string siteCode, Func<IMediaManager, string, string, object> job)
        {
            // A new dummy context per job gives HttpContext.Current and Server.MapPath something
            // to work on this thread.
            HttpContext.Current = new HttpContext(new SimpleWorkerRequest("", "", new StringWriter()));
            IMediaManager manager = MediaManagerFactory.GetMediaManager();
            // S3 takes "media" as its key root, the file system provider the mapped folder;
            // trimming '/' keeps a single separator before the site code.
            string root = manager.GetType().Name == "S3MediaManager" ? "media" : HttpContext.Current.Server.MapPath("~/media").TrimEnd('/');
            return job(manager, siteCode, root + "/" + siteCode);
        }

        /// <summary>
        /// A null lease keeps the proxy alive for the whole test run instead of expiring between
        /// jobs.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
