/*
 * Creates a new instance of T on every call, through its parameterless constructor.
 */
namespace MelraDex.Core.Services
{
    public static class ServiceFactory
    {
        public static T CreateService<T>() where T : new()
        {
            return new T();
        }
    }
}
