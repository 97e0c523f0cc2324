/*
 * FlightsViewModel is a live list of flight entries that rebuilds itself from
 * LogFiles.Instance.Files whenever the LogFiles singleton raises PropertyChanged. It also offers
 * commands to the view: export one flight to KML, KMZ or GPX, merge a selection in the background,
 * delete selected log files, open the log directory, and share a flight through a Dropbox upload
 * plus a GPS Visualizer link. Export and merge share the saved ExportAsFilterIndex, so both
 * dialogs open on the last format chosen. The two Descending properties are inverted views over
 * Ascending settings, and a settings handler keeps their change notifications in step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

using Microsoft.Win32;
using SimFlightPath.Model;
using SimFlightPath.Hosting;
using System.Diagnostics;
using SimFlightPath.Formats;
using System.IO;

namespace SimFlightPath.ViewModel
{
    public class FlightsViewModel : ObservableCollection<FlightViewModel>
    {
        /// <summary>
        /// Static, so every instance shares one lock. WPF takes the same lock when it reads the
        /// collection while RefreshData holds it.
        /// </summary>
        private static readonly object collectionLock = new();

        /// <summary>
        /// Synchronization is enabled before RefreshData first fills the list. The LogFiles
        /// subscription comes after the initial load.
        /// </summary>
        public FlightsViewModel()
        {
            // Allow modifications from GUI thread
            BindingOperations.EnableCollectionSynchronization(this, collectionLock);

            // Load the initial data
            RefreshData();

            // Any property change on LogFiles triggers a full rebuild, whatever the property name.
            LogFiles.Instance.PropertyChanged += LogFiles_PropertyChanged;

            // The Descending menu items follow the Ascending settings they invert
            Properties.Settings.Default.PropertyChanged += (s, e) =>
            {
                // Changes made directly to the Ascending settings, such as by an Ascending menu
                // item, still reach bindings on the Descending properties through these
                // notifications.
                if (e.PropertyName == nameof(Properties.Settings.FlightViewSortByAscending))
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(FlightViewSortByDescending)));
                else if (e.PropertyName == nameof(Properties.Settings.FlightViewGroupByAscending))
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(FlightViewGroupByDescending)));
            };

            ExportFlightCommand = new RelayCommand(ExecuteExportFlight);
            DeleteFlightsCommand = new RelayCommand(ExecuteDeleteFlights);

            // The Task won't raise unhandled exceptions unless you call .Wait() - use explicit "async void" or an AsyncCommand<T>
            ShareGpsVisualizerCommand = new AsyncCommand<object>(ExecuteShareGpsVisualizer);

            MergeFlightsCommand = new AsyncCommand<object>(ExecuteMergeFlights);

            // With UseShellExecute the folder path is handed to the shell, which opens it in the
            // OS default handler.
            OpenFlightsDirCommand = new RelayCommand((p) =>
            {
                var psi = new ProcessStartInfo
                {
                    FileName = Properties.Settings.Default.LogFilesPath,
                    UseShellExecute = true
                };

                Process.Start(psi);
            });
        }

        public RelayCommand DeleteFlightsCommand { get; set; }
        public RelayCommand OpenFlightsDirCommand { get; set; }
        public RelayCommand ExportFlightCommand { get; set; }
        public AsyncCommand<object> ShareGpsVisualizerCommand { get; set; }
        public AsyncCommand<object> MergeFlightsCommand { get; set; }

        /// <summary>
        /// Setting this to true stores FlightViewGroupByAscending = false; reading it returns the
        /// negation of the stored value.
        /// </summary>
        public bool FlightViewGroupByDescending
        {
            get => !Properties.Settings.Default.FlightViewGroupByAscending;
            set
            {
                Properties.Settings.Default.FlightViewGroupByAscending = !value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(FlightViewGroupByDescending)));
            }
        }

        public bool FlightViewSortByDescending
        {
            // Stored inverted like FlightViewGroupByDescending.
            get => !Properties.Settings.Default.FlightViewSortByAscending;
            set
            {
                Properties.Settings.Default.FlightViewSortByAscending = !value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(FlightViewSortByDescending)));
            }
        }

        public FolderViewModel Folders { get; set; } = new FolderViewModel(null);

        private void LogFiles_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RefreshData();
        }

        /// <summary>
        /// Clear and refill happen inside one lock, so a reader on another thread never sees a
        /// half-built list. Each call wraps every log file in a new FlightViewModel. If Files is
        /// null, the list stays empty.
        /// </summary>
        public void RefreshData()
        {
            lock (collectionLock)
            {
                this.Clear();

                if (LogFiles.Instance.Files != null)
                {
                    foreach (var flightViewModel in LogFiles.Instance.Files.Select((lf) => new FlightViewModel(lf)))
                    {
                        this.Add(flightViewModel);
                    }
                }
            }
        }

        /// <summary>
        /// Acts only when the parameter is a single FlightViewModel; any other parameter is
        /// ignored. A cancelled dialog changes neither the file nor the saved filter index.
        /// </summary>
        private void ExecuteExportFlight(object parameter)
        {
            if (parameter is FlightViewModel flight)
            {
                var sfd = new SaveFileDialog
                {
                    FileName = Path.GetFileNameWithoutExtension(flight.FileInfo?.Name),
                    Filter = "KML files (*.kml)|*.kml|KMZ files (*.kmz)|*.kmz|GPX files (*.gpx)|*.gpx",
                    FilterIndex = Properties.Settings.Default.ExportAsFilterIndex,
                    Title = "Export flight",
                    CheckPathExists = true,
                    AddExtension = true
                };

                if (sfd.ShowDialog() == true)
                {
                    Properties.Settings.Default.ExportAsFilterIndex = sfd.FilterIndex;

                    ExportFlight(flight.FileInfo?.FullName, sfd.FileName);
                }
            }
        }

        /// <summary>
        /// The extension is lower-cased, so "Trip.GPX" also takes the GPX path. Every other
        /// extension, including .kml and .kmz, goes to Kml.GpxToKml.
        /// </summary>
        private static void ExportFlight(string source, string dest)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));
            if (dest == null)
                throw new ArgumentNullException(nameof(dest));

            var ext = Path.GetExtension(dest).ToLower();
            if (ext == ".gpx")
            {
                // Full paths are compared with ordinary string equality, so "C:\a\..\b\x.gpx"
                // matches "C:\b\x.gpx", but paths that differ only in letter case do not.
                if (Path.GetFullPath(source) != Path.GetFullPath(dest)) // No need to just copy the file onto itself
                    Gpx.ExportGpx(source, dest);
            }
            else
                Kml.GpxToKml(source, dest, false);
        }

        /// <summary>
        /// The parameter is the view's selection list; entries that are not FlightViewModel are
        /// skipped. Nothing happens when none remain or the dialog is cancelled.
        /// </summary>
        private async Task ExecuteMergeFlights(object parameter)
        {
            if (parameter is IList selectedFlights)
            {
                // This query is lazy, so it is re-read from the selection each time it is
                // enumerated; the files are taken from it before the background task.
                var flights = selectedFlights.OfType<FlightViewModel>();
                if (flights.Any())
                {
                    var sfd = new SaveFileDialog
                    {
                        FileName = "Merged flights",
                        Filter = "KML files (*.kml)|*.kml|KMZ files (*.kmz)|*.kmz|GPX files (*.gpx)|*.gpx",
                        FilterIndex = Properties.Settings.Default.ExportAsFilterIndex,
                        Title = "Merge flights",
                        CheckPathExists = true,
                        AddExtension = true
                    };

                    if (sfd.ShowDialog() == true)
                    {
                        // The wait cursor is set only after the dialog closes, and the finally
                        // block always clears it again.
                        Mouse.OverrideCursor = Cursors.Wait;

                        Properties.Settings.Default.ExportAsFilterIndex = sfd.FilterIndex;
                        // ToArray takes a snapshot on the UI thread, so the background task never
                        // touches the selection list.
                        var files = flights.Select(f => f.FileInfo).ToArray();

                        try
                        {
                            // The await resumes on the calling context, so the message box and
                            // cursor reset below run back on the UI thread. Only
                            // InvalidOperationException is caught here; any other exception passes
                            // to the AsyncCommand.
                            await Task.Run(() =>
                            {
                                LogFiles.Merge(files, sfd.FileName);
                            });
                        }
                        catch (InvalidOperationException x)
                        {
                            MessageBox.Show(x.Message, "XML error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        finally
                        {
                            Mouse.OverrideCursor = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The confirmation lists each selected name on its own line and defaults to No. Deletion
        /// runs only on an explicit Yes.
        /// </summary>
        private void ExecuteDeleteFlights(object parameter)
        {
            if (parameter is IList selectedFlights)
            {
                var flights = selectedFlights.OfType<FlightViewModel>();
                if (flights.Any())
                {
                    if (MessageBox.Show("About to delete\n" + string.Join("\n", flights.Select(f => f.Name)) + ".\n\nProceed?", "Delete flights", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
                    {
                        // MSFS writes to log files continuously - temporarily disable file watcher, or its EnableRaisingEvents property will be set to false unexpectedly
                        if (LogFiles.Instance.Watcher != null)
                            LogFiles.Instance.Watcher.EnableRaisingEvents = false;

                        // Delete the selected flight files from disk
                        try
                        {
                            foreach (var flight in flights)
                            {
                                // Entries without a file path are skipped rather than passed to
                                // File.Delete.
                                if (!string.IsNullOrEmpty(flight.FileInfo?.FullName))
                                    File.Delete(flight.FileInfo.FullName);
                            }
                        }
                        finally
                        {
                            // Watching is switched back on after every delete, also when one throws.
                            if (LogFiles.Instance.Watcher != null)
                                LogFiles.Instance.Watcher.EnableRaisingEvents = true;
                        }

                        // This will invoke viewModel.RefreshData() and view.OnDataContextChanged(), updating the UI
                        LogFiles.Instance.RefreshFileList();
                    }
                }
            }
        }

        /// <summary>
        /// Runs only for a flight with a FileInfo. The consent prompt appears only while no Dropbox
        /// token is stored; once a token exists, sharing starts immediately.
        /// </summary>
        private async Task ExecuteShareGpsVisualizer(object parameter)
        {
            if (parameter is FlightViewModel flight && flight.FileInfo != null)
            {
                // Need to get OAuth2 access token for Dropbox via browser?
                if (string.IsNullOrEmpty(Properties.Settings.Default.DropBoxAccessToken))
                {
                    var s = "SimFlightPath will upload your flight path to your Dropbox account and create a share link to view it with the GPS Visualizer Atlas.\r\n\r\nFirst we need to grant SimFlightPath access to your Dropbox account. It will use a dedicated folder and won't have access to the rest of your files.\r\n\r\nProceed?";
                    if (MessageBox.Show(s, "Flight share", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                        return;
                }

                // ChangeExtension adds the dot, so a log named "flight.gpx" becomes "flight.kmz"
                // inside Globals.TempDir.
                var tempFilename = Path.Combine(Globals.TempDir, Path.ChangeExtension(flight.FileInfo.Name, "kmz"));

                try
                {
                    Mouse.OverrideCursor = Cursors.Wait;

                    // Create temporary KMZ file
                    Kml.GpxToKml(flight.FileInfo.FullName, tempFilename, true);

                    // The browser is opened only when ShareFlight returns a non-empty string; a
                    // null or empty result ends the share silently.
                    var dropBox = new DropBox();

                    // Upload to DropBox, generate direct-link and GPS Visualizer URIs
                    if (await dropBox.ShareFlight(tempFilename) is string url && !string.IsNullOrEmpty(url))
                    {
                        // GPS Visualizer track color settings use RRGGBB format
                        // Our color is in AARRGGBB format so just chop off the alpha
                        var len = Properties.Settings.Default.LineColor.Length;
                        // Takes the last six characters. For example, "FF3366CC" has length 8,
                        // giving Substring(2, 6) = "3366CC". The setting must hold at least six
                        // characters.
                        string lineColor = Properties.Settings.Default.LineColor.Substring(len - 6, 6);

                        // The title and the Dropbox link are escaped because both may contain
                        // spaces, ampersands or slashes that would break the query string.
                        var gpsVisualizerUrl = "https://gpsvisualizer.com/atlas/map?" +
                            "ep=1" + // Expand panel by default
                            "&wlb=1" + // Show logo
                            "&wl=0" + // No waypoint labels
                            "&ti=" + Uri.EscapeDataString(flight.Name) + // Title
                            "&tc=" + lineColor + // Path color
                            "&wc=" + lineColor + // Path outline color ("width color"), same as the path color
                            "&url=" + Uri.EscapeDataString(url);

                        // Open the URI in the OS browser
                        var psi = new ProcessStartInfo
                        {
                            FileName = gpsVisualizerUrl,
                            UseShellExecute = true
                        };

                        Process.Start(psi);
                    }
                }
                catch (DropBoxException x)
                {
                    // Only DropBoxException is reported here. Other exceptions, such as those from
                    // the KMZ conversion, still pass through the finally block and on to the
                    // command.
                    MessageBox.Show(x.Message, "DropBox error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    Mouse.OverrideCursor = null;
                    // The temporary KMZ file is removed on success and on failure alike.
                    // File.Delete does not throw when the file was never created.
                    File.Delete(tempFilename);
                }
            }
        }
    }
}
