/*
 * Caches the executing assembly's name once, at type initialization, with an empty string when no
 * name object comes back; Logger uses it as the trace category that its listener filters on.
 */
using System.Reflection;

namespace StorageUtils
{
    internal static class Globals
    {
        public static string CurrentAssemblyName { get { return _currentAssemblyName; } }

        private static string GetCurrentAssemblyName()
        {
            var currentAssemblyName = Assembly.GetExecutingAssembly().GetName();
            if (currentAssemblyName != null)
            {
                return currentAssemblyName.Name;
            }
            return "";
        }
        private static string _currentAssemblyName = GetCurrentAssemblyName();
    }
}
