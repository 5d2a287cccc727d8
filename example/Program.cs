/*
 * Command-line example that turns a folder into an ASP.NET application and stores a picture from
 * inside it. It copies this program's assemblies into the folder's bin and its Web.config beside
 * them, starts the application, and then, in the application's domain, saves the picture for
 * product 1 through both SaveContentImage overloads and prints the URLs GetContentImageList
 * returns.
 */
using System;
using System.IO;
using System.Web;
using System.Web.Hosting;
using MelraDex.Core.Data.Entities;

namespace MelraDex.Media.Example
{
    /// <summary>
    /// Stores a picture as a web application would: in an ASP.NET application over the site
    /// folder, with the provider its Web.config names.
    /// </summary>
    public class Program : MarshalByRefObject
    {
        private const string SiteCode = "demo";

        public static int Main(string[] args)
        {
            // Wrong argument count exits with 2 after printing usage.
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: MelraDex.Media.Example.exe SITE_FOLDER (lowercase path) IMAGE_FILE");
                return 2;
            }

            string siteDir = Path.GetFullPath(args[0]);
            // The application loads Program from the site's bin, so every assembly beside this
            // executable is copied there, replacing older copies.
            string bin = Directory.CreateDirectory(Path.Combine(siteDir, "bin")).FullName;
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.*"))
            {
                if (file.EndsWith(".dll") || file.EndsWith(".exe"))
                {
                    File.Copy(file, Path.Combine(bin, Path.GetFileName(file)), true);
                }
            }

            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Web.config"), Path.Combine(siteDir, "Web.config"), true);

            // The result is a proxy to a Program in the new application domain; being
            // MarshalByRefObject, SaveAndList runs there and only the strings come back.
            var site = (Program)ApplicationHost.CreateApplicationHost(typeof(Program), "/", siteDir);
            foreach (string url in site.SaveAndList(Path.GetFileName(args[1]), File.ReadAllBytes(args[1])))
            {
                Console.WriteLine(url);
            }

            return 0;
        }

        public string[] SaveAndList(string fileName, byte[] picture)
        {
            // A dummy request gives code that reads HttpContext.Current a context on this thread.
            HttpContext.Current = new HttpContext(new SimpleWorkerRequest("", "", new StringWriter()));
            IMediaManager manager = MediaManagerFactory.GetMediaManager();

            manager.SaveContentImage(SiteCode, ContentType.Product, 1, picture, true);
            manager.SaveContentImage(SiteCode, (int)ContentType.Product, 1, fileName, picture);
            return manager.GetContentImageList(SiteCode, (int)ContentType.Product, 1, "/media/");
        }
    }
}
