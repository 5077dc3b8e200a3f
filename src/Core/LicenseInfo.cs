using System.Reflection;

namespace Brironix.ERPAnalyser.Core
{
    public static class LicenseInfo
    {
        /// <summary>
        /// The text of the About box, read from the program's assembly attributes.
        /// </summary>
        public static string Value
        {
            get
            {
                var assembly = typeof(LicenseInfo).Assembly;
                var product = assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product;
                var copyright = assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright;
                return $"{product}\r\nVersion {assembly.GetName().Version}\r\n{copyright}";
            }
        }
    }
}
