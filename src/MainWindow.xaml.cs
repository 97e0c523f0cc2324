/*
 * Main window code-behind. It applies saved window settings at construction, picks the first page
 * once the window has loaded, records the maximized state while closing, and shuts the application
 * down after close unless the tray setting keeps it running.
 */
namespace SimFlightPath
{
    using System;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows;
    using SimFlightPath.Model;

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

            // A negative saved left or top counts as no saved position, so the window is centered
            // instead.
            if (Properties.Settings.Default.MainWindowLeft < 0
                || Properties.Settings.Default.MainWindowTop < 0)
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            if (Properties.Settings.Default.MainWindowMaximized)
            {
                this.WindowState = WindowState.Maximized;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Files may be null, and comparing with true treats that as empty. The page's radio
            // button is checked and its command is also executed, choosing flights when any log
            // file exists and home otherwise.
            if (LogFiles.Instance.Files?.Any() == true)
            {
                rbFlights.IsChecked = true;
                rbFlights.Command.Execute(null);
            }
            else
            {
                rbHome.IsChecked = true;
                rbHome.Command.Execute(null);
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Written during Closing, while the window state can still be read.
            Properties.Settings.Default.MainWindowMaximized = (this.WindowState == WindowState.Maximized);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // With CloseToTray set, closing the window leaves the application running.
            if (!Properties.Settings.Default.CloseToTray)
            {
                App.Current.Shutdown();
            }
        }
    }
}
