/*
 * Turns one flight's metadata into display text for the flights list. The metadata comes either
 * from a log file or is passed in directly. Both constructors store it and call SetProperties,
 * which fills Name, the route labels, dates, aircraft and Description once. The SG-prefixed
 * getters instead compute their text on every read from the same metadata, with a placeholder for
 * missing values. When a log file is present, OpenFileCommand writes a converted copy of its track
 * to the temp folder and opens it with the shell. SaveName writes the current name back into the
 * file's GPX.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using static SimFlightPath.Formats.Gpx;
using static SimFlightPath.Formats.Kml;


namespace SimFlightPath.ViewModel
{
    public class FlightViewModel : ObservableObject
    {
        /// <summary>
        /// Set once by a constructor and read by SetProperties and the SG getters; SetProperties
        /// and SGDate allow it to be null.
        /// </summary>
        private readonly Model.FlightMetadata metadata;
        /// <summary>
        /// Only the log-file constructor sets this. With the metadata-only constructor it stays
        /// null, so FileInfo is null, ExecuteOpenFile returns at once and SaveName does nothing.
        /// </summary>
        private readonly Model.LogFile _logFile;

        /// <summary>
        /// SaveName reads this field directly, so the name written to the file is whatever Name was
        /// last set to.
        /// </summary>
        private string name = "";
        public string Name
        {
            get { return name; }
            set
            {
                // Notifies on every assignment, including each += step SetProperties uses while
                // building the name.
                name = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Short label filled by SetProperties: the city, or the airport name when both airports
        /// share a city or the city is missing. Empty when that airport is unknown.
        /// </summary>
        public string Departure { get; private set; }

        /// <summary>
        /// Built as, e.g., "Departure 08:30 from Heathrow (EGLL), London, United Kingdom", with
        /// each part added only when its data exists.
        /// </summary>
        public string DepartureLong { get; private set; }

        public string Arrival { get; private set; }

        public string ArrivalLong { get; private set; }

        /// <summary>
        /// Start date in the culture's short date pattern, or a "start - end" range when the flight
        /// ends on another day. Falls back to the file's last write time.
        /// </summary>
        public string Date { get; private set; }

        /// <summary>
        /// Start date and time in the "g" pattern, or the file's last write time when there is no
        /// start date.
        /// </summary>
        public string DateTime { get; private set; }

        public string Aircraft { get; private set; }

        public string Description { get; private set; }

        public string FlightNumber { get; private set; }

        /// <summary>
        /// One of two character codes chosen by Crashed; stays null when the metadata is null.
        /// </summary>
        public string LandingIcon { get; private set; }

        /// <summary>
        /// Text returned by the SG getters whenever the value they need is missing or empty.
        /// </summary>
        private static readonly string _sgUnknown = "一 Unknown 一";

        public string SGName
        {
            get
            {
                return Name;
            }
        }

        public string SGAircraftName
        {
            get
            {
                return !string.IsNullOrEmpty(metadata.AircraftName) ? metadata.AircraftName : _sgUnknown;
            }
        }

        public string SGAircraftId
        {
            get
            {
                return !string.IsNullOrEmpty(metadata.AircraftId) ? metadata.AircraftId : _sgUnknown;
            }
        }

        public DateTime SGDate
        {
            get
            {
                // Falls back to the log file's last write time when there is no metadata or no
                // start date, and to default(DateTime) when there is no file either.
                return (metadata == null || metadata.StartDate == default) ? (FileInfo?.LastWriteTime ?? default) : metadata.StartDate;
            }
        }

        public string SGContinent
        {
            get
            {
                // Departure airport first, then arrival. ?? only skips null, so an empty continent
                // string on the departure airport is returned instead of the arrival's.
                return metadata.FirstAirport?.Continent ?? (metadata.LastAirport?.Continent ?? _sgUnknown);
            }
        }

        public string SGCountry
        {
            get
            {
                return metadata.FirstAirport?.Country ?? (metadata.LastAirport?.Country ?? _sgUnknown);
            }
        }

        public string SGRegion
        {
            get
            {
                // Gives "Country / Region" from the first airport with a non-empty region,
                // departure first, else a country alone. For example, with no departure region and
                // an arrival in "France" with region "Brittany", it gives "France / Brittany".
                return !string.IsNullOrEmpty(metadata.FirstAirport?.Region) ? metadata.FirstAirport.Country + " / " + metadata.FirstAirport.Region :
                       (!string.IsNullOrEmpty(metadata.LastAirport?.Region) ? metadata.LastAirport.Country + " / " + metadata.LastAirport.Region :
                        (metadata.FirstAirport?.Country ?? (metadata.LastAirport?.Country ?? _sgUnknown)));
            }
        }

        public string SGAirline
        {
            get
            {
                return metadata.Airline ?? _sgUnknown;
            }
        }

        public string SGFlightNumber
        {
            get
            {
                // Without a flight number the result is the placeholder even when an airline is
                // known. With both values it is "Airline Number", e.g. "AF 1234".
                return string.IsNullOrEmpty(metadata.FlightNumber) ? _sgUnknown :
                       (!string.IsNullOrEmpty(metadata.Airline) ? metadata.Airline + " " + metadata.FlightNumber : metadata.FlightNumber);
            }
        }

        public bool Editing { get; set; }

        public FileInfo FileInfo
        {
            // Null when this view model was built from metadata alone.
            get { return _logFile?.FileInfo; }
        }

        public RelayCommand OpenFileCommand { get; set; }

        private bool isExpanded = true;
        public bool IsExpanded
        {
            get { return isExpanded; }
            set
            {
                Set(ref isExpanded, value);
            }
        }

        /// <summary>
        /// _logFile is assigned before SetProperties because SetProperties reads FileInfo for its
        /// name and date fallbacks. logFile itself must not be null, since its FlightMetadata is
        /// read.
        /// </summary>
        public FlightViewModel(Model.LogFile logFile)
        {
            _logFile = logFile;
            OpenFileCommand = new RelayCommand(ExecuteOpenFile);

            metadata = logFile.FlightMetadata;

            SetProperties();

            OnPropertyChanged();
        }

        /// <summary>
        /// No log file: OpenFileCommand stays null and FileInfo is null. Name therefore falls back
        /// to the start date or "Unknown flight", and Date stays empty without a start date.
        /// </summary>
        public FlightViewModel(Model.FlightMetadata flightMetadata)
        {
            metadata = flightMetadata;

            SetProperties();

            OnPropertyChanged();
        }

        /// <summary>
        /// Resets the display strings, then builds them in a fixed order. The route labels feed
        /// Name, DepartureLong and ArrivalLong feed Description, and the file-based fallbacks run
        /// last so they only fill what the metadata left empty.
        /// </summary>
        void SetProperties()
        {
            // Name must start empty because the branches below append to it with +=.
            Name = "";
            Date = "";
            Departure = "";
            Arrival = "";
            DepartureLong = "";
            ArrivalLong = "";
            Aircraft = "";
            Description = "";
            FlightNumber = "";

            string landingIcon;

            if (metadata != null)
            {
                if (metadata.FirstAirport != null && metadata.LastAirport != null)
                {
                    if (!String.IsNullOrEmpty(metadata.FirstAirport.City) && !String.IsNullOrEmpty(metadata.LastAirport.City))
                    {
                        // Both airports are in the same city, e.g. a round trip. The airport names
                        // become the labels and Name is seeded with the city. With cities "Paris"
                        // and airports "Orly" and "CDG", Name becomes "Paris - Orly 🡲 CDG"; with
                        // the same airport at both ends it becomes "Paris - Orly".
                        if (metadata.FirstAirport.City == metadata.LastAirport.City)
                        {
                            Departure = metadata.FirstAirport.Name;
                            Arrival = metadata.LastAirport.Name;

                            Name = metadata.FirstAirport.City + " - ";
                        }
                        else
                        {
                            Departure = metadata.FirstAirport.City;
                            Arrival = metadata.LastAirport.City;
                        }
                    }
                    else
                    {
                        // At least one city is empty, so each end falls back to its own airport
                        // name separately.
                        Departure = !string.IsNullOrEmpty(metadata.FirstAirport.City) ? metadata.FirstAirport.City :
                            metadata.FirstAirport.Name;
                        Arrival = !string.IsNullOrEmpty(metadata.LastAirport.City) ? metadata.LastAirport.City :
                            metadata.LastAirport.Name;
                    }
                }
                else
                {
                    // Only one end is known; the other label stays empty, which selects the
                    // takeoff or landing wording for Name below.
                    if (metadata.FirstAirport != null)
                    {
                        Departure = metadata.FirstAirport.City ?? metadata.FirstAirport.Name;
                    }
                    if (metadata.LastAirport != null)
                    {
                        Arrival = metadata.LastAirport.City ?? metadata.LastAirport.Name;
                    }
                }

                // An explicit flight name replaces everything built so far, including a same-city
                // prefix. Otherwise the labels are appended, and the first matching case wins.
                if (!string.IsNullOrEmpty(metadata.FlightName))
                {
                    Name = metadata.FlightName;
                }
                else if (!string.IsNullOrEmpty(Departure) && Departure == Arrival)
                {
                    // Same label at both ends, e.g. the same airport name after a same-city match,
                    // is shown once.
                    Name += Departure;
                }
                else if (!string.IsNullOrEmpty(Departure) && !string.IsNullOrEmpty(Arrival))
                {
                    Name += Departure + " 🡲 " + Arrival;
                }
                else if (!string.IsNullOrEmpty(Departure))
                {
                    // Only the departure is known, e.g. "Takeoff from Geneva".
                    Name += "Takeoff from " + Departure;
                }
                else if (!string.IsNullOrEmpty(Arrival))
                {
                    // Only the arrival is known: "Crash near X" when Crashed, else "Landing at X".
                    Name += (metadata.Crashed ? "Crash near " : "Landing at ") + Arrival;
                }

                if (!string.IsNullOrEmpty(metadata.FlightNumber))
                {
                    if (!string.IsNullOrEmpty(metadata.Airline))
                    {
                        // E.g. "Flight AF 1234"; the airline part is left out when it is empty.
                        FlightNumber = "Flight " + metadata.Airline + " " + metadata.FlightNumber;
                    }
                    else
                    {
                        FlightNumber = "Flight " + metadata.FlightNumber;
                    }
                }

                if (metadata.StartDate != default)
                {
                    // A flight that ends on a later day shows a date range; one with no end date
                    // shows its start date alone.
                    if (metadata.EndDate == default || metadata.StartDate.Date == metadata.EndDate.Date)
                    {
                        Date = metadata.StartDate.ToString("d");
                    }
                    else
                    {
                        Date = String.Format("{0:d} - {1:d}", metadata.StartDate, metadata.EndDate);
                    }
                    // "g" is the current culture's short date plus short time pattern.
                    DateTime = metadata.StartDate.ToString("g");
                }

                if (metadata.StartDate != default)
                {
                    // "t" adds the culture's short time; the trailing space separates it from the
                    // airport part.
                    DepartureLong += String.Format("{0:t} ", metadata.StartDate);
                }
                if (metadata.FirstAirport != null)
                {
                    DepartureLong += "from " + metadata.FirstAirport.Name + " (" + metadata.FirstAirport.Code + ")";
                    if (!string.IsNullOrEmpty(metadata.FirstAirport.City))
                    {
                        DepartureLong += ", " + metadata.FirstAirport.City;
                    }
                    if (!string.IsNullOrEmpty(metadata.FirstAirport.Country))
                    {
                        DepartureLong += ", " + metadata.FirstAirport.Country;
                    }
                }
                // The prefix is added only when a time or airport was found, so DepartureLong
                // stays empty otherwise.
                if (!string.IsNullOrEmpty(DepartureLong))
                {
                    DepartureLong = "Departure " + DepartureLong;
                }

                if (metadata.EndDate != default)
                {
                    // Mirrors DepartureLong using EndDate, e.g. "Crash 09:10 near Name (CODE),
                    // City" when Crashed.
                    ArrivalLong += String.Format("{0:t} ", metadata.EndDate);
                }
                if (metadata.LastAirport != null)
                {
                    ArrivalLong += (metadata.Crashed ? "near" : "at") + " " + metadata.LastAirport.Name + " (" + metadata.LastAirport.Code + ")";
                    if (!String.IsNullOrEmpty(metadata.LastAirport.City))
                    {
                        ArrivalLong += ", " + metadata.LastAirport.City;
                    }
                    if (!string.IsNullOrEmpty(metadata.LastAirport.Country))
                    {
                        ArrivalLong += ", " + metadata.LastAirport.Country;
                    }
                }
                if (!string.IsNullOrEmpty(ArrivalLong))
                {
                    ArrivalLong = (metadata.Crashed ? "Crash " : "Arrival ") + ArrivalLong;
                }

                if (!string.IsNullOrEmpty(metadata.AircraftName))
                {
                    Aircraft = metadata.AircraftName;
                }
                if (!string.IsNullOrEmpty(metadata.AircraftId))
                {
                    // Aircraft was reset to "" above, which this check relies on. Name and id give
                    // "Name (Id)"; with only one of them, that one is used.
                    Aircraft = (Aircraft == "") ? metadata.AircraftId : Aircraft + " (" + metadata.AircraftId + ")";
                }

                // Local text symbol used only inside Description, separate from the LandingIcon
                // property.
                landingIcon = metadata.Crashed ? "☠" : "🛬";

                // Lines are joined with " \n". The flight-number line is prepended last so that it
                // ends up first.
                Description = "";
                if (metadata.StartDate != default)
                {
                    Description += String.Format("📅 {0:d}", metadata.StartDate);
                }
                if (!string.IsNullOrEmpty(DepartureLong))
                {
                    Description += " \n" + "🛫 " + DepartureLong;
                }
                if (!string.IsNullOrEmpty(ArrivalLong))
                {
                    Description += " \n" + landingIcon + " " + ArrivalLong;
                }
                if (!string.IsNullOrEmpty(Aircraft))
                {
                    Description += " \n" + "✈ " + Aircraft;
                }
                if (!string.IsNullOrEmpty(FlightNumber))
                {
                    Description = "🎫 " + FlightNumber + " \n" + Description;
                }

                // Trim drops the leading " \n" left when there was no start date, and
                // whitespace-only text becomes null.
                Description = string.IsNullOrWhiteSpace(Description) ? null : Description.Trim();

                LandingIcon = metadata.Crashed ? "\xF714" : "\xF5AF";
            }

            // Runs whether or not metadata exists: the file name without extension, else the start
            // date, else "Unknown flight".
            if (string.IsNullOrEmpty(Name))
            {
                if (FileInfo != null)
                {
                    Name = Path.GetFileNameWithoutExtension(FileInfo.Name);
                }
                else
                {
                    Name = (metadata != null && metadata.StartDate != default) ? metadata.StartDate.ToString("g") : "Unknown flight";
                }
            }
            // Without a metadata start date, Date and DateTime both show the file's last write
            // time in the "g" pattern.
            if (string.IsNullOrEmpty(Date) && FileInfo != null)
            {
                Date = DateTime = FileInfo.LastWriteTime.ToString("g");
            }
        }

        /// <summary>
        /// Converts the log file into a copy with the same file name under Globals.TempDir, then
        /// opens that copy with the default application for its type.
        /// </summary>
        private void ExecuteOpenFile(object parameter)
        {
            if (FileInfo == null)
            {
                return;
            }

            var file = Path.Combine(Globals.TempDir, FileInfo.Name);

            if (Properties.Settings.Default.OpenAsKml)
            {
                // OpenAsKml switches the copy's extension to .kml and converts the GPX to KML;
                // otherwise the GPX is exported as is to the temp path.
                file = Path.ChangeExtension(file, "kml");
                GpxToKml(FileInfo.FullName, file, false);
            }
            else
            {
                ExportGpx(FileInfo.FullName, file);
            }
            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = file,
                    UseShellExecute = true
                };
                // UseShellExecute makes the operating system choose the application from the file
                // association.
                Process.Start(startInfo);
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // Only a missing file association is reported, naming KML or GPX to match the
                // setting; any other Win32 error is rethrown unchanged by throw;.
                if (ex.ErrorCode == Win32Error.CO_E_APPNOTFOUND)
                {
                    var fileType = Properties.Settings.Default.OpenAsKml ? "KML" : "GPX";
                    System.Windows.Forms.MessageBox.Show("The default application for " + fileType + " files has not been found. Please check that it has been installed and that files associations are set. This application should launch when you double-click a " + fileType + " file in the File Explorer.", "Application not found", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                }
                else
                {
                    throw;
                }
            }
        }

        public void SaveName()
        {
            // Does nothing without a log file or when LoadGpx returns null.
            var gpx = _logFile?.LoadGpx();
            if (gpx == null)
            {
                return;
            }
            if (gpx.metadata != null) gpx.metadata.name = name;
            // The track name is updated only when there is exactly one track; with several, only
            // the metadata name changes.
            if (gpx.trk?.Length == 1) gpx.trk[0].name = name;
            if (SimFlightPath.Model.LogFiles.Instance.Watcher != null)
            {
                // Watcher events are paused during the write, so this app's own save is not picked
                // up as an external change. They are enabled again even if SaveGpx throws.
                SimFlightPath.Model.LogFiles.Instance.Watcher.EnableRaisingEvents = false;
            }
            try
            {
                _logFile?.SaveGpx(gpx);
            }
            finally
            {
                if (SimFlightPath.Model.LogFiles.Instance.Watcher != null)
                {
                    SimFlightPath.Model.LogFiles.Instance.Watcher.EnableRaisingEvents = true;
                }
            }
        }
    }
}
