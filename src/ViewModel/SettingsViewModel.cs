/*
 * Exposes application settings to the settings view, reading and writing
 * Properties.Settings.Default directly, and runs the Dropbox sign-in. Folder and color pickers use
 * Windows Forms dialogs. The Dropbox command is disabled while a sign-in runs, through the
 * DropBoxAuthenticationInProgress flag that CanExecuteDropBoxAuthentication reads.
 */
using SimFlightPath.View;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Converters;
using System.Windows.Forms;
using SimFlightPath.Hosting;

namespace SimFlightPath.ViewModel
{
    public class SettingsViewModel : ObservableObject
    {
        private bool _dropBoxAuthenticationInProgress;

        public RelayCommand BrowseLogFilesPathCommand { get; set; }
        public RelayCommand ChooseLineColorCommand { get; set; }
        public AsyncCommand DropBoxAuthenticationCommand { get; set; }

        public static bool OpenAsGpx
        {
            get
            {
                // Read-only inverse of the OpenAsKml setting.
                return !Properties.Settings.Default.OpenAsKml;
            }
        }

        public bool DropBoxAuthenticationInProgress
        {
            get => _dropBoxAuthenticationInProgress;
            private set => Set(ref _dropBoxAuthenticationInProgress, value);
        }

        public bool AppAutorun
        {
            get
            {
                // Reads and writes go straight to Autorun.IsSet; no value is cached here.
                return Autorun.IsSet;
            }
            set
            {
                Autorun.IsSet = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// An unparsable LineColor setting falls back to the default value of the LineColor
        /// setting.
        /// </summary>
        public SolidColorBrush LineColorBrush
        {
            get
            {
                Color color;
                try
                {
                    color = (Color)ColorConverter.ConvertFromString(Properties.Settings.Default.LineColor);
                }
                catch (FormatException)
                {
                    color = (Color)ColorConverter.ConvertFromString((string)Properties.Settings.Default.Properties["LineColor"].DefaultValue);
                }
                return new SolidColorBrush(color);
            }
            set
            {
                // Stored as the WPF color string "#AARRGGBB", which ColorConverter parses back in
                // the getter.
                Properties.Settings.Default.LineColor = value.Color.ToString();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Radio-button pair with FlightsViewStyleCompact: only a true value writes the setting, so
        /// unchecking one button never changes the style.
        /// </summary>
        public static bool FlightsViewStyleFull
        {
            get
            {
                return Properties.Settings.Default.FlightViewStyle == FlightsViewStyle.Full;
            }
            set
            {
                if (value) Properties.Settings.Default.FlightViewStyle = FlightsViewStyle.Full;
            }
        }

        public static bool FlightsViewStyleCompact
        {
            get
            {
                return Properties.Settings.Default.FlightViewStyle == FlightsViewStyle.Compact;
            }
            set
            {
                if (value) Properties.Settings.Default.FlightViewStyle = FlightsViewStyle.Compact;
            }
        }

        public SettingsViewModel()
        {
            BrowseLogFilesPathCommand = new RelayCommand(p =>
            {
                using (var dialog = new FolderBrowserDialog())
                {
                    // Cancel or a blank selection leaves LogFilesPath unchanged.
                    if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK && !String.IsNullOrWhiteSpace(dialog.SelectedPath))
                    {
                        Properties.Settings.Default.LogFilesPath = dialog.SelectedPath;
                    }
                }
            });
            ChooseLineColorCommand = new RelayCommand(p =>
            {
                using (var dialog = new ColorDialog())
                {
                    if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        // Copies the Windows Forms color into a WPF color, alpha included, and
                        // stores it through the LineColorBrush setter.
                        LineColorBrush = new SolidColorBrush(Color.FromArgb(dialog.Color.A, dialog.Color.R, dialog.Color.G, dialog.Color.B));
                    }
                }
            });
            DropBoxAuthenticationCommand = new AsyncCommand(ExecuteDropBoxAuthenticationAsync, CanExecuteDropBoxAuthentication);
        }

        /// <summary>
        /// The flag is set before the token request and cleared in finally, so a failed sign-in
        /// still lets CanExecuteDropBoxAuthentication return true again.
        /// </summary>
        private async Task ExecuteDropBoxAuthenticationAsync()
        {
            try
            {
                DropBoxAuthenticationInProgress = true;
                var dropBox = new DropBox();
                await dropBox.GetAccessToken();
            }
            finally
            {
                // Brings the main window back to the front after the sign-in, whether it succeeded
                // or failed.
                System.Windows.Application.Current.MainWindow.Activate();
                DropBoxAuthenticationInProgress = false;
            }
        }

        private bool CanExecuteDropBoxAuthentication()
        {
            return !DropBoxAuthenticationInProgress;
        }
    }
}
