/*
 * Small shared helpers. AppData keeps values as JSON strings in the application settings, and
 * StartupLock is a single process-wide lock object. The converter hides an element when its bound
 * bool is true, and WithContents exposes a SecureString's text to a callback.
 */
using System;
using System.Security;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Data;

namespace Brironix.ERPAnalyser.GUI
{
    static class AppData
    {
        /// <summary>
        /// The static constructor runs before the first Store or Load. Upgrade copies settings from
        /// a previous version. FirstRun is then cleared and saved, so this happens only once.
        /// </summary>
        static AppData()
        {
            // Ensure previously saved data is accessible after an upgrade
            if (Properties.Settings.Default.FirstRun)
            {
                Properties.Settings.Default.Upgrade();
                Properties.Settings.Default.FirstRun = false;
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// The value is serialized to JSON and saved to disk on every call.
        /// </summary>
        public static void Store<T>(string property, T value)
        {
            Properties.Settings.Default[property] = Newtonsoft.Json.JsonConvert.SerializeObject(value);

            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// The named setting must exist and hold a string, or the cast throws.
        /// </summary>
        public static T Load<T>(string property)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<T>((string)Properties.Settings.Default[property]);
        }
    }

    static class StartupLock
    {
        public static object Value { get; } = new object();
    }

    public class NegatingBooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // True gives Hidden, which keeps the element's layout space; false gives Visible. Only
            // one-way binding is supported.
            return (bool)value ? Visibility.Hidden : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    static class SecureStringExtensions
    {
        /// <summary>
        /// Copies the text to an unmanaged buffer and passes it to the action as a string. The
        /// buffer is zeroed and freed in finally, even if the action throws.
        /// </summary>
        public static void WithContents(this SecureString self, Action<string> action)
        {
            var insecurePassword = IntPtr.Zero;

            try
            {
                insecurePassword = Marshal.SecureStringToGlobalAllocUnicode(self);

                action(Marshal.PtrToStringUni(insecurePassword));
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(insecurePassword);
            }
        }
    }
}
