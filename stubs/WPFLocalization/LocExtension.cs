// Stand-in for the WPFLocalization library, which can't be had here: only the member that the
// code calls, reading the English strings that the UI library (VDownloader.UI) ships as a resource.
using System.Reflection;
using System.Resources;

namespace WPFLocalization
{
    public static class LocExtension
    {
        private static ResourceManager strings;

        /// <summary>
        /// The UI library's string for key, or the key itself when there is none.
        /// </summary>
        public static string GetString(string key)
        {
            if (strings == null)
                strings = new ResourceManager("VDownloader.UI.Strings", Assembly.Load("VDownloader.UI"));
            return strings.GetString(key) ?? key;
        }
    }
}
