/*
 * Drives the main window. Four commands switch CurrentView between views and view models that are
 * created on first use and reused afterwards; a fifth asks FlightLogger to pull data. The view
 * model listens to the shared FlightLogger's property changes to keep ConnectionText current. Only
 * while the sim data view is shown, it rebuilds SimVars as field-name to text pairs from the
 * latest position and sim data.
 */
using SimFlightPath.Model;
using SimFlightPath.View;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace SimFlightPath.ViewModel
{
    /// <summary>
    /// The view model for the application's main window.
    /// </summary>
    public class MainViewModel : ObservableObject
    {
        public HomeView HomeView { get; set; }
        public FlightsViewModel FlightsVM { get; set; }
        public SettingsViewModel SettingsVM { get; set; }
        public SimDataView SimDataView { get; set; }

        public RelayCommand HomeCommand { get; set; }
        public RelayCommand FlightsCommand { get; set; }
        public RelayCommand SettingsCommand { get; set; }
        public RelayCommand SimDataCommand { get; set; }
        public RelayCommand PullDataCommand { get; set; }

        /// <summary>
        /// Holds whichever view or view model object the last navigation command chose.
        /// </summary>
        object currentView;
        public object CurrentView
        {
            get { return currentView; }
            set
            {
                currentView = value;
                OnPropertyChanged();
            }
        }

        string connectionText = "";
        public string ConnectionText
        {
            get { return connectionText; }
            set
            {
                connectionText = value;
                OnPropertyChanged();
            }
        }

        bool recording;
        public bool Recording
        {
            get { return recording; }
            set
            {
                recording = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Replaced as a whole rather than edited in place, so the setter's notification makes
        /// bindings reread every entry.
        /// </summary>
        Dictionary<string, string> simVars = new Dictionary<string, string>();
        public Dictionary<string, string> SimVars
        {
            get { return simVars; }
            set
            {
                simVars = value;
                OnPropertyChanged();
            }
        }

        bool hasLogFiles;
        public bool HasLogFiles
        {
            get { return hasLogFiles; }
            set
            {
                hasLogFiles = value;
                OnPropertyChanged();
            }
        }

        public static string AppVersion
        {
            // E.g. "v" followed by App.VersionString.
            get { return "v" + App.VersionString; }
        }

        public MainViewModel()
        {
            // Subscribes to the singleton logger before any command exists, so connection changes
            // are tracked from construction on.
            FlightLogger.Instance.PropertyChanged += FlightLogger_PropertyChanged;

            HomeCommand = new RelayCommand(p =>
            {
                if (HomeView == null)
                {
                    HomeView = new HomeView();
                }
                CurrentView = HomeView;

            });
            FlightsCommand = new RelayCommand(p =>
            {
                if (FlightsVM == null)
                {
                    FlightsVM = new FlightsViewModel();
                }
                CurrentView = FlightsVM;

            });
            SettingsCommand = new RelayCommand(p =>
            {
                if (SettingsVM == null)
                {
                    SettingsVM = new SettingsViewModel();
                }
                CurrentView = SettingsVM;
            });
            SimDataCommand = new RelayCommand(p =>
            {
                if (SimDataView == null)
                {
                    SimDataView = new SimDataView();
                }
                CurrentView = SimDataView;
            });

            // Computed once at construction; ?.Any() == true turns a null Files list into false.
            HasLogFiles = LogFiles.Instance.Files?.Any() == true;

            PullDataCommand = new RelayCommand(p => FlightLogger.Instance.PullData());
            RefreshConnectionText();
        }

        private void RefreshConnectionText()
        {
            ConnectionText = FlightLogger.Instance.Connected ? "Connected to Flight Simulator" : "Waiting for Flight Simulator…";
        }

        private void FlightLogger_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "Connected":
                    RefreshConnectionText();
                    break;
                // The property names are matched as strings and must match FlightLogger exactly.
                case "CurrentPositionData":
                    // Reflection runs only while the sim data view is current. The keys are the
                    // public field names of PositionData and SimData.
                    if (CurrentView == SimDataView)
                    {
                        Dictionary<string, string> vars = new Dictionary<string, string>();
                        foreach (FieldInfo fi in typeof(PositionData).GetFields())
                        {

                            // ?.ToString() stores null for a field whose value is null.
                            vars[fi.Name] = fi.GetValue(FlightLogger.Instance.CurrentPositionData)?.ToString();
                        }
                        foreach (FieldInfo fi in typeof(SimData).GetFields())
                        {
                            // SimData fields keep their last shown text, or "" if they were never
                            // set.
                            vars[fi.Name] = SimVars.ContainsKey(fi.Name) ? SimVars[fi.Name] : "";
                        }
                        SimVars = vars;
                    }
                    break;
                case "CurrentSimData":
                    if (CurrentView == SimDataView)
                    {
                        Dictionary<string, string> vars = new Dictionary<string, string>();
                        foreach (FieldInfo fi in typeof(PositionData).GetFields())
                        {
                            // The mirror case: position fields keep their previous text while the
                            // SimData fields are refreshed.
                            vars[fi.Name] = SimVars.ContainsKey(fi.Name) ? SimVars[fi.Name] : "";
                        }
                        foreach (FieldInfo fi in typeof(SimData).GetFields())
                        {
                            vars[fi.Name] = fi.GetValue(FlightLogger.Instance.CurrentSimData)?.ToString();
                        }
                        SimVars = vars;
                    }
                    break;
            }
        }
    }
}
