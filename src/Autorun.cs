/*
 * Turns launch at Windows sign-in on or off through a value under the current user's Run key. The
 * value is named after the app and holds the running executable's path. IsSet reads true only when
 * the stored text equals the current path exactly, so a moved executable reads false. If the key
 * is missing, the setter does nothing.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace SimFlightPath
{
    public class Autorun
    {
        private static readonly string _keyName = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";
        private static readonly string _valueName = App.Name;
        /// <summary>
        /// Empty when the main module is unavailable.
        /// </summary>
        private static readonly string _value = Process.GetCurrentProcess().MainModule?.FileName ?? "";

        public static bool IsSet
        {
            get
            {
                using var key = Registry.CurrentUser.OpenSubKey(_keyName);
                return _value.Equals(key?.GetValue(_valueName, null));
            }
            set
            {
                using var key = Registry.CurrentUser.OpenSubKey(_keyName, true);
                if (value)
                {
                    key?.SetValue(_valueName, _value);
                }
                else
                {
                    // Passing false means a missing value raises no exception.
                    key?.DeleteValue(_valueName, false);
                }
            }
        }
    }
}
