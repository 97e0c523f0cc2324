/*
 * Defines process-wide paths under the user's local application data folder and a fixed en-US
 * culture.
 */
namespace SimFlightPath
{
    using System;
    using System.Globalization;
    using System.IO;

    public static class Globals
    {
        public static readonly String LocalDataPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    App.Name);

        /// <summary>
        /// Relies on LocalDataPath being set first; static field initializers run in textual order.
        /// </summary>
        public static readonly String TempDir = Path.Combine(LocalDataPath, "Temp");

        public static readonly CultureInfo USCulture = new("en-US");
    }
}
