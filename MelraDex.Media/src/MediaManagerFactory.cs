/*
 * Builds the IMediaManager named by the MediaProvider setting. It loads the matching provider
 * assembly at run time and invokes the public parameterless constructor of its manager type, so no
 * compile-time reference to either provider is needed.
 */
using System;
using System.Reflection;

namespace MelraDex.Media
{
    public static class MediaManagerFactory
    {
        public static IMediaManager GetMediaManager()
        {
            ConstructorInfo mediaManagerConstructor = null;

            var mediaProvider = Configuration.GetMediaProvider();

            // An enum value outside both cases leaves the constructor null and ends in the
            // exception below.
            switch (mediaProvider)
            {
                case MediaProvider.FileSystem:
                    mediaManagerConstructor = Assembly.Load("MelraDex.Media.FileSystem")
                        .GetType("MelraDex.Media.FileSystem.FileSystemMediaManager")
                        .GetConstructor(Type.EmptyTypes);
                    break;

                case MediaProvider.S3:
                    mediaManagerConstructor = Assembly.Load("MelraDex.Media.S3")
                        .GetType("MelraDex.Media.S3.S3MediaManager")
                        .GetConstructor(Type.EmptyTypes);
                    break;
            }

            if (mediaManagerConstructor == null)
            {
                throw new Exception(
                    string.Format("Couldn't find '{0}' assembly'",
                    mediaProvider));
            }

            // The as cast yields null, not an exception, if the created type does not implement
            // IMediaManager.
            return mediaManagerConstructor.Invoke(new object[] { }) as IMediaManager;
        }
    }
}
