/*
 * Keeps the list of GPX flight files in one folder and rebuilds it whenever the folder changes.
 * The folder comes from Settings.LogFilesPath, defaulting to the app's folder under Documents, and
 * it follows later changes to that setting. Setting FilesPath creates the folder, points the
 * FileSystemWatcher at it and lists it. Each watcher event rereads every file into a new list of
 * LogFile objects and raises PropertyChanged for Files. Merge is separate and joins several files
 * into one GPX, KML or KMZ.
 */
using SimFlightPath.Formats;
using SimFlightPath.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace SimFlightPath.Model
{
    /// <summary>
    /// The flights folder: its GPX files, kept up to date by a FileSystemWatcher.
    /// </summary>
    public class LogFiles : INotifyPropertyChanged
    {
        public static LogFiles Instance { get; } = new LogFiles();

        public event PropertyChangedEventHandler PropertyChanged;

        public FileSystemWatcher Watcher { get; } = new FileSystemWatcher { Filter = "*.gpx" };

        public List<LogFile> Files { get; private set; }

        private string filesPath;
        /// <summary>
        /// The folder listed; Settings.LogFilesPath unless a subfolder has been selected.
        /// </summary>
        public string FilesPath
        {
            get { return filesPath; }
            set
            {
                filesPath = value;
                // The folder is created before the watcher is pointed at it, because
                // FileSystemWatcher rejects a path that doesn't exist.
                Directory.CreateDirectory(filesPath);
                Watcher.Path = filesPath;
                Watcher.EnableRaisingEvents = true;
                RefreshFileList();
            }
        }

        private LogFiles()
        {
            if (string.IsNullOrEmpty(Settings.Default.LogFilesPath))
            {
                Settings.Default.LogFilesPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), App.Name);
            }

            // Any change rereads the whole folder; these events come on thread-pool threads, so
            // RefreshFileList and PropertyChanged can run off the UI thread.
            Watcher.Created += (s, e) => RefreshFileList();
            Watcher.Changed += (s, e) => RefreshFileList();
            Watcher.Deleted += (s, e) => RefreshFileList();
            Watcher.Renamed += (s, e) => RefreshFileList();

            FilesPath = Settings.Default.LogFilesPath;

            // A folder chosen on the settings page
            Settings.Default.PropertyChanged += (s, e) =>
            {
                // Skips the reload when the setting names the folder already listed.
                if (e.PropertyName == nameof(Settings.LogFilesPath) && Settings.Default.LogFilesPath != FilesPath)
                {
                    FilesPath = Settings.Default.LogFilesPath;
                }
            };
        }

        public void RefreshFileList()
        {
            // A new list each time, so code holding the old list never sees it change; each
            // LogFile reads its own file here.
            Files = new DirectoryInfo(FilesPath).GetFiles("*.gpx").Select(f => new LogFile(f)).ToList();
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Files)));
        }

        /// <summary>
        /// Writes the tracks and waypoints of all the files into one file, as GPX or, for any
        /// other extension, as KML/KMZ.
        /// </summary>
        public static void Merge(FileInfo[] files, string destFileName)
        {
            // Tracks and waypoints keep the order of the files; a file without tracks or waypoints
            // adds none.
            var gpxs = files.Select(f => Gpx.LoadFromFile(f.FullName)).ToList();
            var merged = new gpxType
            {
                creator = $"{App.Name} {App.VersionString}",
                trk = gpxs.Where(g => g.trk != null).SelectMany(g => g.trk).ToArray(),
                wpt = gpxs.Where(g => g.wpt != null).SelectMany(g => g.wpt).ToArray(),
            };

            // The merged GPX goes to a temporary file named after the destination and is exported
            // from there; the finally block deletes it even when the export throws.
            var tempFileName = Path.Combine(Globals.TempDir, Path.GetFileNameWithoutExtension(destFileName) + ".gpx");
            Gpx.SaveToFile(tempFileName, merged);
            try
            {
                // ToLower makes ".GPX" count as GPX; any other extension is converted to KML.
                if (Path.GetExtension(destFileName).ToLower() == ".gpx")
                    Gpx.ExportGpx(tempFileName, destFileName);
                else
                    Kml.GpxToKml(tempFileName, destFileName, false);
            }
            finally
            {
                File.Delete(tempFileName);
            }
        }
    }
}
