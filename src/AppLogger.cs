/*
 * Appends text to AppLog.txt inside Globals.LocalDataPath, creating the folder first on every
 * write. App clears the file on the first unhandled exception and then appends details.
 */
using System;
using System.IO;

namespace SimFlightPath
{
    public static class AppLogger
    {
        static AppLogger()
        {
            LogFileName = Path.Combine(Globals.LocalDataPath, "AppLog.txt");
        }

        public static string LogFileName { get; private set; }

        public static void Write(string s)
        {
            // A null directory makes the write silently do nothing.
            string? directory = Path.GetDirectoryName(LogFileName);
            
            if (directory == null)
            {
                return;
            }

            _ = Directory.CreateDirectory(directory);
            File.AppendAllText(LogFileName, s);
        }

        public static void WriteLine(string s)
        {
            Write(s + Environment.NewLine);
        }

        public static void DeleteLogFile()
        {
            File.Delete(LogFileName);
        }
    }
}
