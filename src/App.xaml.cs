/*
 * Runs the WPF application as a single instance, then points the working directory at the
 * executable's folder, creates the data and temp folders, installs error handlers, creates the
 * tray icon and starts FlightLogger. On exit it disposes the icon, sets the logger's Connected
 * flag to false, saves user settings and deletes the temp folder. Each unhandled exception from
 * the dispatcher, the AppDomain or unobserved tasks goes to LogUnhandledException. That method
 * pauses FlightLogger, writes to the app log and offers a bug report. The first error clears the
 * old log and offers Yes/No; later errors add Cancel, which shuts the app down.
 */
using SimFlightPath.Model;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace SimFlightPath
{
    using H.NotifyIcon;
    using System.Windows;
    using Microsoft.Win32;

    public partial class App : Application
    {
        public static string Name { get; } = Assembly.GetExecutingAssembly().GetName().Name ?? "SimFlightPath";

        public static Version Version { get; } = Assembly.GetExecutingAssembly().GetName().Version ?? new Version();
        
        public static string VersionString { get; private set; } = string.Empty;
        
        /// <summary>
        /// Created owned and held in a static field for the process lifetime; a second process
        /// cannot acquire it, so its zero-timeout WaitOne returns false.
        /// </summary>
        private static readonly System.Threading.Mutex _mutex = new System.Threading.Mutex(true, "{D83D6FDA-467F-4AA0-9A98-3AF6E4C6D220}");
        /// <summary>
        /// Stays true until the first exception is logged; it decides both whether the old log is
        /// deleted and which buttons the dialog shows.
        /// </summary>
        private static bool _firstException = true;
        private static TaskbarIcon? _notifyIcon;

        public App()
        {
            // Resource lookups that follow the UI culture use en-US whatever the system language;
            // CurrentCulture, used for number formatting, is not changed here.
            CultureInfo.CurrentUICulture = new CultureInfo("en-US");

            VersionString = $"{Version.Major}.{Version.Minor}";
            if (Version.Build != 0)
            {
                VersionString += $".{Version.Build}";
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // ensure that the app is not already running
            if (!_mutex.WaitOne(0, true))
            {
                // Returning right after Shutdown keeps the second instance from creating folders,
                // handlers or starting the logger.
                Shutdown();
                return;
            }

            // ensure that the directory is set to the exe directory:
            // https://blog.jetbrains.com/dotnet/2016/09/16/wpf-startup-working-directory/
            Environment.CurrentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? Environment.CurrentDirectory;

            // create directories
            _ = Directory.CreateDirectory(Globals.LocalDataPath);
            _ = Directory.CreateDirectory(Globals.TempDir);

            // Handlers go in before the tray icon and logger start, so errors from those are
            // logged too.
            SetupExceptionHandling();

            _notifyIcon = (TaskbarIcon)FindResource("NotifyIcon");
            // An icon kept in resources is only created on this call; Efficiency Mode stays off
            // while flights are recorded.
            _notifyIcon.ForceCreate(enablesEfficiencyMode: false);
            FlightLogger.Instance.Start();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _notifyIcon?.Dispose();

            // Settings are saved and the temp folder removed only after the logger's Connected
            // flag is cleared.
            FlightLogger.Instance.Connected = false;

            SimFlightPath.Properties.Settings.Default.Save();

            try
            {
                // Any failure, such as a file still in use, is ignored so that base.OnExit still
                // runs.
                Directory.Delete(Globals.TempDir, true);
            }
            catch (Exception)
            {
            }

            base.OnExit(e);
        }

        private void SetupExceptionHandling()
        {
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                // This event cannot be marked handled; the runtime ends the process once the
                // handlers return.
                LogUnhandledException((Exception)e.ExceptionObject, "AppDomain.CurrentDomain.UnhandledException");
            };

            DispatcherUnhandledException += (s, e) =>
            {
                LogUnhandledException(e.Exception, "Application.Current.DispatcherUnhandledException");
                // Marking it handled keeps the app running unless LogUnhandledException asks for
                // shutdown.
                e.Handled = true;
            };

            TaskScheduler.UnobservedTaskException += (s, e) =>
            {
                LogUnhandledException(e.Exception, "TaskScheduler.UnobservedTaskException");
                // Marking it observed stops the runtime from escalating the task exception.
                e.SetObserved();
            };
        }

        private static void LogUnhandledException(Exception exception, string source)
        {
            try
            {
                // The finally block restarts the logger, even when a shutdown has been requested
                // below.
                FlightLogger.Instance.Stop();

                if (_firstException)
                {
                    AppLogger.DeleteLogFile();
                }

                // The dialog defaults to No, so pressing Enter neither files a report nor quits.
                MessageBoxButton button = _firstException ? MessageBoxButton.YesNo : MessageBoxButton.YesNoCancel;
                _firstException = false;

                AppLogger.WriteLine(source);
                AppLogger.WriteLine(exception.ToString());

                string message = $"An unexpected error has occurred: {exception.Message}\nDetails have been written to {AppLogger.LogFileName}.\n\nWould you like to submit a bug report?\n(A GitHub account is required)";
                MessageBoxResult result = MessageBox.Show(message, Name + " Error", button, MessageBoxImage.Error, MessageBoxResult.No);
                if (result == MessageBoxResult.Yes)
                {
                    string GetEncodedIssueBody(string str)
                    {
                        return Uri.EscapeDataString(str);
                    }

                    // EscapeDataString percent-encodes newlines, spaces and '&' so the title and
                    // body stay intact inside the query string.
                    string issueTitle = GetEncodedIssueBody($"{exception.GetType().Name}: {exception.Message}");
                    string issueBodyWithLogs = GetEncodedIssueBody($"Steps to reproduce the bug:\n- \n\nError details:\n{exception}");
                    string url = $"https://github.com/Jalnodex/SimFlightPath-Issues/issues/new?title={issueTitle}&body={issueBodyWithLogs}";
                    // UseShellExecute lets the shell open the URL in the default browser.
                    _ = Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
                }

                // The app also quits when no main window has been initialized. The window is read
                // on the UI thread, as the error may come from another thread.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (result == MessageBoxResult.Cancel || Application.Current.MainWindow?.IsInitialized != true)
                    {
                        Application.Current.Shutdown();
                    }
                });
            }
            catch (Exception)
            {
            }
            finally
            {
                FlightLogger.Instance.Start();
            }
        }
    }
}
