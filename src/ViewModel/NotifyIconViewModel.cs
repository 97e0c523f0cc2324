/*
 * Backs the tray icon's commands: show the main window, open the most recent flight, and quit.
 * Unless the StartHidden setting is on, the constructor shows the main window right away.
 */
using SimFlightPath.Model;
using System.Linq;
using System.Windows;

namespace SimFlightPath.ViewModel
{
    /// <summary>
    /// Exposes attributes and commands for the <see cref="TaskbarIcon"/> Notify Icon element.
    /// </summary>
    /// <remarks>
    /// This class serves as the ViewModel for the NotifyIcon object.
    /// </remarks>
    public class NotifyIconViewModel : ObservableObject
    {
        public RelayCommand ShowWindowCommand { get; set; }
        public RelayCommand QuitCommand { get; set; }
        public RelayCommand OpenLastFlightCommand { get; set; }

        public NotifyIconViewModel()
        {
            ShowWindowCommand = new RelayCommand(p =>
            {
                // Creates the main window if none exists, for example after it was closed, then
                // shows it and brings it to the front.
                if (Application.Current.MainWindow == null)
                {
                    Application.Current.MainWindow = new MainWindow();
                }
                Application.Current.MainWindow.Show();
                Application.Current.MainWindow.Activate();
            });

            OpenLastFlightCommand = new RelayCommand(p =>
            {
                var files = LogFiles.Instance.Files;
                // The latest StartDate wins; flights with no date sort first as default(DateTime).
                // A FlightViewModel is built only to reuse its open logic.
                var lastFile = files?.OrderBy(file => { return file.FlightMetadata.StartDate; }).LastOrDefault();
                if (lastFile != null)
                {
                    FlightViewModel flightViewModel = new FlightViewModel(lastFile);
                    flightViewModel.OpenFileCommand?.Execute(null);
                    return;
                }
                MessageBox.Show("No flight found.", "SimFlightPath", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            });

            QuitCommand = new RelayCommand(p =>
            {
                Application.Current.Shutdown();
            });

            if (!Properties.Settings.Default.StartHidden)
            {
                ShowWindowCommand.Execute(null);
            }
        }
    }
}
