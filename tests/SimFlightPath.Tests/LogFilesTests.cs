/*
 * Checks the flights list names, renaming, GPX export filtering, merging and the folders tree
 * against real files. Each test writes GPX files into the fresh folder from the base class, then
 * calls Flights(), which refreshes LogFiles and wraps each file in a FlightViewModel sorted by
 * name. Watcher events stay off, so only these explicit refreshes change the list.
 */
using SimFlightPath.Formats;
using SimFlightPath.Model;
using SimFlightPath.Properties;
using SimFlightPath.ViewModel;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace SimFlightPath.Tests
{
    /// <summary>
    /// The flights list, rename, export, merge and folders jobs, each in a fresh flights folder.
    /// </summary>
    public class LogFilesTests : FlightsFolderTests
    {
        /// <summary>
        /// Shared airports whose City and Name values make up the expected display names below.
        /// </summary>
        private static readonly Airport Orly = new() { Code = "LFPO", Name = "Orly", City = "Paris", Country = "France" };
        private static readonly Airport LeBourget = new() { Code = "LFPB", Name = "Le Bourget", City = "Paris", Country = "France" };

        /// <summary>
        /// Only the latitude varies, so successive trackpoints land at distinct positions.
        /// </summary>
        private static PositionData Position(double latitude) => new() { PlaneLatitude = latitude, PlaneLongitude = 2.4, PlaneAltitude = 100 };

        /// <summary>
        /// Records a flight through Gpx as FlightLogger does, with one waypoint of each given type.
        /// </summary>
        private static void WriteFlight(FlightMetadata metadata, params string[] waypointTypes)
        {
            var gpx = new Gpx();
            gpx.NewFlight();
            // One more trackpoint than FlightLogger's minimum count, so the recorded track is
            // above that threshold.
            for (int i = 0; i < FlightLogger.Instance.MinTrackpointCount + 1; i++)
                gpx.AddTrackpoint(Position(48.72 + i * 0.001));
            foreach (var type in waypointTypes)
                gpx.AddWaypoint(Position(48.72), new WaypointMetadata { Name = type + " event", Type = type });
            // The file lands in the flights folder set by the base class, which is where Flights()
            // then finds it.
            gpx.EndFlight(metadata);
        }

        /// <summary>
        /// Writes a GPX with a single trackpoint and no waypoints or flight metadata, standing for
        /// a file not recorded through EndFlight.
        /// </summary>
        private string WritePlainGpx(string name)
        {
            var fileName = Path.Combine(folder, name + ".gpx");
            Gpx.SaveToFile(fileName, new gpxType { trk = new[] { new trkType { trkseg = new[] { new trksegType { trkpt = new[] { new wptType { lat = 1, lon = 2 } } } } } } });
            return fileName;
        }

        private FlightViewModel[] Flights()
        {
            LogFiles.Instance.RefreshFileList();
            // Sorting by display name makes the index-based assertions independent of the order in
            // which files are enumerated.
            return LogFiles.Instance.Files.Select(f => new FlightViewModel(f)).OrderBy(f => f.Name).ToArray();
        }

        [Fact]
        public void FlightsListNamesEachFlight()
        {
            WriteFlight(new FlightMetadata { StartDate = DateTime.Now, FirstAirport = Orly, LastAirport = LeBourget, Airline = "AF", FlightNumber = "123" }, "Status");
            WriteFlight(new FlightMetadata { StartDate = DateTime.Now, FirstAirport = Orly });
            WritePlainGpx("Plain flight");

            var flights = Flights();

            // With both airports the name is "City - first 🡲 last"; with only a first airport it
            // is "Takeoff from City"; a file without metadata is named after its file name.
            Assert.Equal(new[] { "Paris - Orly 🡲 Le Bourget", "Plain flight", "Takeoff from Paris" }, flights.Select(f => f.Name));
            Assert.Equal("AF 123", flights[0].SGFlightNumber);
            Assert.Equal("Unknown flight", new FlightViewModel(new FlightMetadata()).Name);
            // The recorded file name ends with the two airport codes in brackets.
            Assert.EndsWith("[LFPO-LFPB].gpx", flights[0].FileInfo.Name);
        }

        [Fact]
        public void RenameShowsNewNameAfterReload()
        {
            WriteFlight(new FlightMetadata { StartDate = DateTime.Now, FirstAirport = Orly, LastAirport = LeBourget });
            var flight = Flights().Single();

            flight.Name = "Sunday trip";
            flight.SaveName();

            // SaveName turns watcher events back on, so the test turns them off again before
            // reloading from its own refresh.
            Assert.True(LogFiles.Instance.Watcher.EnableRaisingEvents);
            LogFiles.Instance.Watcher.EnableRaisingEvents = false;
            Assert.Equal("Sunday trip", Flights().Single().Name);
        }

        [Fact]
        public void ExportGpxKeepsAllowedWaypointTypesAndWritesFlightsWithoutWaypoints()
        {
            WriteFlight(new FlightMetadata { StartDate = DateTime.Now }, "Status", "Action", "Warning");
            var source = Flights().Single().FileInfo.FullName;
            // The export subfolder does not exist yet, so ExportGpx has to create it.
            var dest = Path.Combine(folder, "export", "flight.gpx");

            // With ExportEventActions off, Action waypoints are dropped; it is set back to true in
            // finally so later tests are unaffected.
            Settings.Default.ExportEventActions = false;
            try
            {
                Gpx.ExportGpx(source, dest);
            }
            finally
            {
                Settings.Default.ExportEventActions = true;
            }
            Assert.Equal(new[] { "Status", "Warning" }, Gpx.LoadFromFile(dest).wpt.Select(w => w.type));

            Gpx.ExportGpx(WritePlainGpx("No waypoints"), dest);
            // A flight without waypoints still exports, and wpt stays null rather than an empty
            // array.
            Assert.Null(Gpx.LoadFromFile(dest).wpt);

            // A bare file name is written to the current folder
            var current = Environment.CurrentDirectory;
            // CurrentDirectory is process-wide, so it is restored in finally even if the export
            // throws.
            Environment.CurrentDirectory = folder;
            try
            {
                Gpx.ExportGpx(source, "bare.gpx");
            }
            finally
            {
                Environment.CurrentDirectory = current;
            }
            Assert.True(File.Exists(Path.Combine(folder, "bare.gpx")));
        }

        [Fact]
        public void MergeToGpxHoldsBothTracksAndAllWaypoints()
        {
            WriteFlight(new FlightMetadata { StartDate = DateTime.Now, FirstAirport = Orly }, "Status", "Action");
            WriteFlight(new FlightMetadata { StartDate = DateTime.Now, LastAirport = LeBourget }, "Warning");
            var dest = Path.Combine(folder, "merged", "Merged flights.gpx");

            LogFiles.Merge(Flights().Select(f => f.FileInfo).ToArray(), dest);

            var merged = Gpx.LoadFromFile(dest);
            Assert.Equal(2, merged.trk.Length);
            // Types are sorted because the order in which the merged waypoints appear is not
            // asserted.
            Assert.Equal(new[] { "Action", "Status", "Warning" }, merged.wpt.Select(w => w.type).OrderBy(t => t));
        }

        /// <summary>
        /// FolderViewModel.MoveFiles is not run here: its body names FileOverwriteDialog, a Window,
        /// whose type can't load without Windows (PresentationCore's native parts).
        /// </summary>
        [Fact]
        public void FoldersTreeShowsSubfolders()
        {
            Directory.CreateDirectory(Path.Combine(folder, "Europe", "France"));
            Directory.CreateDirectory(Path.Combine(folder, "Asia"));

            // A null parent gives the root folder, whose path is the flights folder set in
            // Settings.
            var root = new FolderViewModel(null);
            Assert.Equal(folder, root.FullPath);
            Assert.Equal(new[] { "Asia", "Europe" }, root.SubFolders.Select(f => f.Name).OrderBy(n => n));
            Assert.Equal("France", root.SubFolders.Single(f => f.Name == "Europe").SubFolders.Single().Name);
        }
    }
}
