/*
 * Drives the FlightLogger singleton with flights replayed by the SimConnect stub, then checks what
 * reaches the flights folder: file name, metadata, trackpoints and event waypoints. It covers a
 * normal flight, a crash, and a connection found by retry as MainViewModel shows it. Replay points
 * SIMCONNECT_REPLAY at a recording, starts the logger and waits for Connected to turn false. The
 * stub's quit message ends the flight, so files are read only after that. The stub refuses a
 * recording already played to its end, so each recording serves one test per process.
 */
using SimFlightPath.Model;
using SimFlightPath.Properties;
using SimFlightPath.ViewModel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace SimFlightPath.Tests
{
    /// <summary>
    /// FlightLogger recording flights replayed by the SimConnect stand-in (stubs/SimConnect), each
    /// into a fresh flights folder.
    /// </summary>
    public class FlightLoggerTests : FlightsFolderTests
    {
        /// <summary>
        /// Plays a recording of Data/ until the simulator quits and FlightLogger is disconnected.
        /// </summary>
        private static void Replay(string fileName)
        {
            // The stub reads this variable when its constructor runs, so it must be set before
            // Start.
            Environment.SetEnvironmentVariable("SIMCONNECT_REPLAY", Path.Combine(AppContext.BaseDirectory, "Data", fileName));
            using var disconnected = new ManualResetEventSlim();
            // The handler is attached before Start so that a quick replay cannot disconnect before
            // anyone listens.
            PropertyChangedEventHandler handler = (s, e) =>
            {
                if (e.PropertyName == nameof(FlightLogger.Connected) && !FlightLogger.Instance.Connected)
                    disconnected.Set();
            };
            FlightLogger.Instance.PropertyChanged += handler;
            FlightLogger.Instance.Start();
            try
            {
                // The stub signals its next message right after each one, so a recording does not
                // play in real time. Ten seconds only bounds a hang.
                Assert.True(disconnected.Wait(TimeSpan.FromSeconds(10)));
            }
            finally
            {
                // Stopping in finally keeps a timed-out logger from running into the next test.
                // The handler is removed before the using disposes the event, since Set on a
                // disposed ManualResetEventSlim throws.
                FlightLogger.Instance.Stop();
                FlightLogger.Instance.PropertyChanged -= handler;
            }
        }

        private static LogFile SingleFlight()
        {
            // The list is refreshed so the file saved just now appears. Assert.Single fails on
            // none as well as on several.
            LogFiles.Instance.RefreshFileList();
            return Assert.Single(LogFiles.Instance.Files);
        }

        private static IEnumerable<string> Waypoints(LogFile logFile) => logFile.LoadGpx().wpt.Select(w => w.name + "/" + w.type);

        [Fact]
        public void ReplayedFlightIsSavedWithItsEventsAndShownInTheSimulator()
        {
            // The stub's Text writes to standard output, so the output is captured to read the
            // message the logger shows in the simulator. The console is restored even if the
            // replay fails.
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Replay("ReplayFlight.txt");
            }
            finally
            {
                Console.SetOut(console);
            }

            var logFile = SingleFlight();
            // The name is expected to be a start date and time followed by the first and last
            // airport codes.
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d-\d\d \[LFPO-LFPB\]\.gpx$", logFile.FileInfo.Name);
            var metadata = logFile.FlightMetadata;
            Assert.Equal(("Airbus A320 Neo", "F-HBNA", "Air France", "7500", "LFPO", "LFPB", false),
                         (metadata.AircraftName, metadata.AircraftId, metadata.Airline, metadata.FlightNumber, metadata.FirstAirport.Code, metadata.LastAirport.Code, metadata.Crashed));
            // The end date must lie between the start date and now.
            Assert.InRange(metadata.EndDate, metadata.StartDate, DateTime.Now);

            // A trackpoint from the first engine start to the last engine stop
            Assert.Equal(9, logFile.LoadGpx().trk[0].trkseg[0].trkpt.Length);
            Assert.Equal(new[]
            {
                "Engine 1 started/Action", "Engine 2 started/Action", "Parking brake released/Action", "Takeoff/Status",
                "Gear up/Action", "Autopilot on/Action", "Flaps/Action", "Overspeed warning/Warning", "Gear down/Action", "Autopilot off/Action",
                "Landing/Status", "Engine 1 stopped/Action", "Engine 2 stopped/Action", "Parking brake set/Action",
            }, Waypoints(logFile));
            Assert.StartsWith("Vertical speed -150 ft/min", logFile.LoadGpx().wpt.Single(w => w.name == "Landing").desc);

            // This text reaches the output only through SimConnect.Text, which the stub prints.
            Assert.Contains("Flight saved: Paris - Paris-Orly Airport - Paris-Le Bourget Airport", output.ToString());
        }

        [Fact]
        public void ReplayedCrashEndsTheFlight()
        {
            Replay("ReplayCrash.txt");

            var logFile = SingleFlight();
            Assert.True(logFile.FlightMetadata.Crashed);
            Assert.Equal("LFPO", logFile.FlightMetadata.LastAirport.Code);
            // Crash takes the place of Landing as the closing status waypoint.
            Assert.Equal(new[] { "Takeoff/Status", "Crash/Status" }, Waypoints(logFile));
        }

        [Fact]
        public void MainViewModelShowsTheConnectionAndQuitEndsTheFlight()
        {
            var mainViewModel = new MainViewModel();
            var connectionTexts = new List<string>();
            var latitudes = new List<string>();
            mainViewModel.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(MainViewModel.ConnectionText))
                    connectionTexts.Add(mainViewModel.ConnectionText);
                else if (e.PropertyName == nameof(MainViewModel.SimVars))
                    latitudes.Add(mainViewModel.SimVars[nameof(PositionData.PlaneLatitude)]);
            };

            // No simulator at first: the replay is found by a retry.
            Environment.SetEnvironmentVariable("SIMCONNECT_REPLAY", null);
            // With the variable cleared, the stub's constructor throws COMException as it does
            // when no simulator runs, so the first connection attempt fails. The half-second pause
            // lets that attempt happen before Replay sets the recording.
            FlightLogger.Instance.Start();
            Thread.Sleep(500);
            Replay("ReplayConnect.txt");

            // Set raises PropertyChanged only when a value changes, so the failed attempt adds
            // nothing to the list. It holds just the connect and the quit.
            Assert.Equal(new[] { "Connected to Flight Simulator", "Waiting for Flight Simulator…" }, connectionTexts);
            Assert.Contains(48.7233.ToString(), latitudes);
            // The engine still runs when the simulator quits.
            Assert.Equal(3, SingleFlight().LoadGpx().trk[0].trkseg[0].trkpt.Length);
        }
    }
}
