/*
 * Exposes the assembly's embedded resources, a script text and icon bytes, always looked up with
 * the invariant culture.
 */
using System.Globalization;
using System.Resources;

namespace ZeroHook.Properties
{
    internal static class Resources
    {
        private static readonly ResourceManager _resourceManager = new ResourceManager("ZeroHook.Properties.Resources", typeof(Resources).Assembly);

        internal static ResourceManager ResourceManager
        {
            get { return _resourceManager; }
        }

        internal static string MainScript
        {
            get { return ResourceManager.GetString("MainScript", CultureInfo.InvariantCulture); }
        }

        internal static byte[] AppIcon
        {
            // Returns null when the resource is missing or not stored as a byte array.
            get { return ResourceManager.GetObject("AppIcon", CultureInfo.InvariantCulture) as byte[]; }
        }
    }
}
