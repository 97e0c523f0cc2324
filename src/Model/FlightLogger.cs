/*
 * Records each flight flown in the simulator as a GPX track with event waypoints. Start launches a
 * background thread that connects through SimConnect, retrying every three seconds, and pumps its
 * messages. SimConnect then sends PositionData every second and SimData when it changes, and
 * SimConnect_OnRecvSimobjectData passes each sample to RecordPosition or RecordSim. A flight
 * starts at the first position with an engine burning. It ends on the ground with every engine
 * off, on a crash, or when the connection closes. Events are found by comparing each sample with
 * the previous one kept in last, and the handlers, Connect, Close and PullData all run under sync,
 * so they never overlap.
 */
using Microsoft.FlightSimulator.SimConnect;
using SimFlightPath.Formats;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace SimFlightPath.Model
{
    /// <summary>
    /// Connects to the simulator through SimConnect and records each flight through one Gpx. A
    /// background thread waits on SimConnect's event handle and calls ReceiveMessage, so the
    /// handlers below run on that thread, one at a time under the lock.
    /// </summary>
    public class FlightLogger : ObservableObject
    {
        /// <summary>
        /// The single logger; the private constructor means no other instance exists, so the
        /// FileWritten handler is attached only once.
        /// </summary>
        public static FlightLogger Instance { get; } = new FlightLogger();

        /// <summary>
        /// Wait after a failed connection attempt; the wait ends early when Stop cancels the token.
        /// </summary>
        private const int RetryInterval = 3000; // ms

        /// <summary>
        /// Ids handed to SimConnect: each definition names one data layout, and each request names
        /// one subscription whose id comes back as dwRequestID.
        /// </summary>
        private enum Definitions { PositionData, SimData }

        private enum Requests { PositionData, SimData, PullPositionData, PullSimData }

        /// <summary>
        /// Id passed with the on-screen text shown when a flight file is written.
        /// </summary>
        private enum Events { FlightSaved }

        // Datum name, unit and type of each field of PositionData and SimData, in field order.
        private static readonly (string Name, string Unit, SIMCONNECT_DATATYPE Type)[] positionDatums =
        {
            ("PLANE LATITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64),
            ("PLANE LONGITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64),
            ("PLANE ALTITUDE", "meters", SIMCONNECT_DATATYPE.FLOAT64),
            ("GPS GROUND TRUE HEADING", "degrees", SIMCONNECT_DATATYPE.FLOAT64),
            ("VELOCITY WORLD Y", "feet per second", SIMCONNECT_DATATYPE.FLOAT64),
            ("PLANE ALT ABOVE GROUND MINUS CG", "feet", SIMCONNECT_DATATYPE.FLOAT64),
            ("SIM ON GROUND", "bool", SIMCONNECT_DATATYPE.INT32),
            ("BRAKE PARKING INDICATOR", "bool", SIMCONNECT_DATATYPE.INT32),
            ("PLANE TOUCHDOWN NORMAL VELOCITY", "feet per second", SIMCONNECT_DATATYPE.FLOAT64),
            ("PLANE TOUCHDOWN BANK DEGREES", "degrees", SIMCONNECT_DATATYPE.FLOAT64),
            ("PLANE TOUCHDOWN PITCH DEGREES", "degrees", SIMCONNECT_DATATYPE.FLOAT64),
            ("CRASH SEQUENCE", "enum", SIMCONNECT_DATATYPE.INT32),
            ("GENERAL ENG COMBUSTION:1", "bool", SIMCONNECT_DATATYPE.INT32),
            ("GENERAL ENG COMBUSTION:2", "bool", SIMCONNECT_DATATYPE.INT32),
            ("GENERAL ENG COMBUSTION:3", "bool", SIMCONNECT_DATATYPE.INT32),
            ("GENERAL ENG COMBUSTION:4", "bool", SIMCONNECT_DATATYPE.INT32),
            ("GROUND VELOCITY", "knots", SIMCONNECT_DATATYPE.FLOAT64),
        };

        /// <summary>
        /// The text datums have no unit and are read as STRING256, so SimData's string fields must
        /// match them in order and kind, as with positionDatums.
        /// </summary>
        private static readonly (string Name, string Unit, SIMCONNECT_DATATYPE Type)[] simDatums =
        {
            ("GEAR TOTAL PCT EXTENDED", "percent", SIMCONNECT_DATATYPE.FLOAT64),
            ("FLAPS HANDLE PERCENT", "percent", SIMCONNECT_DATATYPE.FLOAT64),
            ("AUTOPILOT MASTER", "bool", SIMCONNECT_DATATYPE.INT32),
            ("STALL WARNING", "bool", SIMCONNECT_DATATYPE.INT32),
            ("OVERSPEED WARNING", "bool", SIMCONNECT_DATATYPE.INT32),
            ("TITLE", null, SIMCONNECT_DATATYPE.STRING256),
            ("ATC AIRLINE", null, SIMCONNECT_DATATYPE.STRING256),
            ("ATC FLIGHT NUMBER", null, SIMCONNECT_DATATYPE.STRING256),
            ("ATC ID", null, SIMCONNECT_DATATYPE.STRING256),
        };

        /// <summary>
        /// Guards simConnect and the flight state; Run, Connect, Close and PullData take it, so no
        /// message is processed while the connection is being replaced or disposed.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// SimConnect signals this when messages are waiting; Run waits on it, and Close also sets
        /// it by hand.
        /// </summary>
        private readonly AutoResetEvent messageEvent = new AutoResetEvent(false);
        /// <summary>
        /// Non-null while a thread has been started and not stopped; Start checks it.
        /// </summary>
        private CancellationTokenSource cancellation;
        /// <summary>
        /// Null while disconnected; Run tries to connect whenever it finds it null.
        /// </summary>
        private SimConnect simConnect;

        /// <summary>
        /// One Gpx serves every flight: NewFlight opens a track and EndFlight writes it with
        /// flightMetadata, which is filled in as the flight goes (airports, crash, end date).
        /// </summary>
        private readonly Gpx gpx = new Gpx();
        private FlightMetadata flightMetadata;

        // The previous sample of each kind, compared with the new one to find events.
        private LogData last;
        /// <summary>
        /// Whether last holds a sample from this connection; Connect clears both flags, so the
        /// first sample after reconnecting is never compared with one from an old connection.
        /// </summary>
        private bool hasLastPosition;
        private bool hasLastSim;

        /// <summary>
        /// The fewest trackpoints a saved flight has. Gpx.CheckTrackpoints may drop the first
        /// point and then still compares the last two, so it needs at least 3.
        /// </summary>
        public int MinTrackpointCount { get; } = 3;

        private bool connected;
        /// <summary>
        /// Setting it to false closes the connection.
        /// </summary>
        public bool Connected
        {
            get { return connected; }
            set
            {
                // Close runs before the flag changes, so observers told of the change already see
                // the connection closed and any open flight ended.
                if (!value)
                {
                    Close();
                }
                Set(ref connected, value);
            }
        }

        private PositionData currentPositionData;
        /// <summary>
        /// The latest position, from either the recording subscription or PullData; Set notifies
        /// observers.
        /// </summary>
        public PositionData CurrentPositionData
        {
            get { return currentPositionData; }
            set { Set(ref currentPositionData, value); }
        }

        private SimData currentSimData;
        public SimData CurrentSimData
        {
            get { return currentSimData; }
            set { Set(ref currentSimData, value); }
        }

        private FlightLogger()
        {
            gpx.FileWritten += Gpx_FileWritten;
        }

        /// <summary>
        /// Starts the thread that connects, retrying every RetryInterval while not connected, and
        /// processes the messages.
        /// </summary>
        public void Start()
        {
            // A second Start while the thread runs does nothing.
            if (cancellation != null)
            {
                return;
            }

            cancellation = new CancellationTokenSource();
            // The thread gets its own copy of the token, so Stop setting cancellation to null
            // doesn't reach the running loop; IsBackground keeps the thread from holding the
            // process open at exit.
            CancellationToken token = cancellation.Token;
            new Thread(() => Run(token)) { IsBackground = true, Name = nameof(FlightLogger) }.Start();
        }

        public void Stop()
        {
            // Only signals the thread, which leaves its loop at its next wait or check; Start may
            // then begin a new thread.
            cancellation?.Cancel();
            cancellation = null;
        }

        public void PullData()
        {
            lock (sync)
            {
                // One-shot requests whose answers only refresh CurrentPositionData and
                // CurrentSimData, without recording; they arrive later through ReceiveMessage on
                // the thread, and ?. skips them while disconnected.
                simConnect?.RequestDataOnSimObject(Requests.PullPositionData, Definitions.PositionData, SimConnect.SIMCONNECT_OBJECT_ID_USER,
                                                   SIMCONNECT_PERIOD.ONCE, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
                simConnect?.RequestDataOnSimObject(Requests.PullSimData, Definitions.SimData, SimConnect.SIMCONNECT_OBJECT_ID_USER,
                                                   SIMCONNECT_PERIOD.ONCE, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
            }
        }

        private void Run(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                // Not connected: try once, then wait RetryInterval, or less if cancelled.
                if (simConnect == null && !Connect())
                {
                    token.WaitHandle.WaitOne(RetryInterval);
                }
                // The token comes first, so that a stopped thread leaves a waiting message alone.
                else if (WaitHandle.WaitAny(new[] { token.WaitHandle, messageEvent }) == 1)
                {
                    lock (sync)
                    {
                        try
                        {
                            // Dispatches the waiting messages to the handlers on this thread,
                            // still under the lock; ?. covers Close having set simConnect to null
                            // between the wait and the lock.
                            simConnect?.ReceiveMessage();
                        }
                        catch (COMException)
                        {
                            // A failing connection is closed, which ends any open flight; the next
                            // pass finds simConnect null and connects again.
                            Connected = false;
                        }
                    }
                }
            }
        }

        private bool Connect()
        {
            lock (sync)
            {
                try
                {
                    // Passing messageEvent with no window handle makes SimConnect signal the event
                    // instead of posting window messages; the constructor throws COMException when
                    // the simulator can't be reached.
                    simConnect = new SimConnect("SimFlightPath", IntPtr.Zero, 0, messageEvent, 0);
                }
                catch (COMException)
                {
                    return false;
                }

                // Connected becomes true only when the open message arrives, not when the object
                // is created; a quit message closes the connection.
                simConnect.OnRecvOpen += (sender, data) => Connected = true;
                simConnect.OnRecvQuit += (sender, data) => Connected = false;
                simConnect.OnRecvSimobjectData += SimConnect_OnRecvSimobjectData;

                // Datums are added in array order, which is the order RegisterDataDefineStruct
                // uses to fill the struct's fields.
                foreach (var datum in positionDatums)
                {
                    simConnect.AddToDataDefinition(Definitions.PositionData, datum.Name, datum.Unit, datum.Type, 0, SimConnect.SIMCONNECT_UNUSED);
                }
                simConnect.RegisterDataDefineStruct<PositionData>(Definitions.PositionData);
                foreach (var datum in simDatums)
                {
                    simConnect.AddToDataDefinition(Definitions.SimData, datum.Name, datum.Unit, datum.Type, 0, SimConnect.SIMCONNECT_UNUSED);
                }
                simConnect.RegisterDataDefineStruct<SimData>(Definitions.SimData);

                // SimData is asked first, so that it is known when a position starts a flight.
                simConnect.RequestDataOnSimObject(Requests.SimData, Definitions.SimData, SimConnect.SIMCONNECT_OBJECT_ID_USER,
                                                  SIMCONNECT_PERIOD.SECOND, SIMCONNECT_DATA_REQUEST_FLAG.CHANGED, 0, 0, 0);
                // Position comes every second whether or not it changed, so a running flight gets
                // one trackpoint per second.
                simConnect.RequestDataOnSimObject(Requests.PositionData, Definitions.PositionData, SimConnect.SIMCONNECT_OBJECT_ID_USER,
                                                  SIMCONNECT_PERIOD.SECOND, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);

                hasLastPosition = false;
                hasLastSim = false;
                return true;
            }
        }

        /// <summary>
        /// Ends the flight being recorded and closes the connection; the thread then connects again.
        /// </summary>
        private void Close()
        {
            lock (sync)
            {
                // simConnect is set to null first, so Run, PullData and Gpx_FileWritten stop using
                // it; if Gpx raises FileWritten while EndFlight runs here, no text is sent.
                SimConnect closing = simConnect;
                simConnect = null;

                // A flight still open is written now, so a lost or closed connection keeps what
                // was recorded.
                if (gpx.FlightStarted)
                {
                    EndFlight();
                }

                closing?.Dispose();
                // Wakes the thread waiting for messages of the closed connection.
                messageEvent.Set();
            }
        }

        private void SimConnect_OnRecvSimobjectData(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data)
        {
            // dwRequestID is the Requests value given when the data was asked for; dwData[0] holds
            // the struct registered for that definition.
            switch ((Requests)data.dwRequestID)
            {
                case Requests.PositionData:
                    CurrentPositionData = (PositionData)data.dwData[0];
                    RecordPosition((PositionData)data.dwData[0]);
                    break;
                case Requests.SimData:
                    CurrentSimData = (SimData)data.dwData[0];
                    RecordSim((SimData)data.dwData[0]);
                    break;
                // Pulled samples only refresh the shown values: they never start, extend or end a
                // flight, and never become last.
                case Requests.PullPositionData:
                    CurrentPositionData = (PositionData)data.dwData[0];
                    break;
                case Requests.PullSimData:
                    CurrentSimData = (SimData)data.dwData[0];
                    break;
            }
        }

        /// <summary>
        /// The four combustion flags in engine order; index i is engine i + 1, so index 1 is
        /// reported as "Engine 2".
        /// </summary>
        private static int[] Engines(PositionData position)
            => new[] { position.GeneralEngCombustion1, position.GeneralEngCombustion2, position.GeneralEngCombustion3, position.GeneralEngCombustion4 };

        private void RecordPosition(PositionData position)
        {
            // Any burning engine counts. With none burning the plane may still be in the air, so a
            // flight ends only when it is also on the ground.
            bool engineRunning = Engines(position).Any(engine => engine != 0);

            // The sample that starts the flight also becomes its first trackpoint, so the track
            // begins where an engine first burns.
            if (!gpx.FlightStarted && engineRunning)
            {
                StartFlight();
            }

            if (gpx.FlightStarted)
            {
                gpx.AddTrackpoint(position);

                // Events need an earlier sample from this connection to compare against.
                if (hasLastPosition)
                {
                    AddPositionEvents(last.Position, position);
                }

                // FlightStarted is checked again because a crash found by AddPositionEvents has
                // already ended the flight. Landing with engines running keeps the flight open,
                // and it ends at the first on-ground sample after the last engine stops.
                if (gpx.FlightStarted && position.SimOnGround != 0 && !engineRunning)
                {
                    EndFlight();
                }
            }

            // Kept even outside a flight, so the sample that starts a flight is compared with the
            // one before it and logs, for example, "Engine 1 started".
            last.Position = position;
            hasLastPosition = true;
        }

        private void AddPositionEvents(PositionData previous, PositionData position)
        {
            int[] previousEngines = Engines(previous);
            int[] engines = Engines(position);
            for (int i = 0; i < engines.Length; i++)
            {
                // Only edges count: a flag that stays set adds nothing, so engine 3 going 0 → 1
                // adds "Engine 3 started" once.
                if (previousEngines[i] == 0 && engines[i] != 0)
                {
                    AddWaypoint(position, $"Engine {i + 1} started", "Action");
                }
                else if (previousEngines[i] != 0 && engines[i] == 0)
                {
                    AddWaypoint(position, $"Engine {i + 1} stopped", "Action");
                }
            }

            if (previous.BrakeParkingIndicator == 0 && position.BrakeParkingIndicator != 0)
            {
                AddWaypoint(position, "Parking brake set", "Action");
            }
            else if (previous.BrakeParkingIndicator != 0 && position.BrakeParkingIndicator == 0)
            {
                AddWaypoint(position, "Parking brake released", "Action");
            }

            if (previous.SimOnGround != 0 && position.SimOnGround == 0)
            {
                AddWaypoint(position, "Takeoff", "Status");
                // ??= keeps the airport of the first takeoff through touch-and-goes, while
                // LastAirport is overwritten at each landing.
                flightMetadata.FirstAirport ??= AirportDb.GetNearestAirport(position.PlaneLatitude, position.PlaneLongitude);
            }
            else if (previous.SimOnGround == 0 && position.SimOnGround != 0)
            {
                // Touchdown velocity is in feet per second, and times 60 gives ft/min, so 3.5 ft/s
                // shows as "Vertical speed 210 ft/min".
                AddWaypoint(position, "Landing", "Status",
                            $"Vertical speed {position.PlaneTouchdownNormalVelocity * 60:0} ft/min, bank {position.PlaneTouchdownBankDegrees:0.0}°, pitch {position.PlaneTouchdownPitchDegrees:0.0}°");
                flightMetadata.LastAirport = AirportDb.GetNearestAirport(position.PlaneLatitude, position.PlaneLongitude);
            }

            if (previous.CrashSequence == 0 && position.CrashSequence != 0)
            {
                // A crash ends the flight at once, with the nearest airport as its last one.
                AddWaypoint(position, "Crash", "Status");
                flightMetadata.Crashed = true;
                flightMetadata.LastAirport = AirportDb.GetNearestAirport(position.PlaneLatitude, position.PlaneLongitude);
                EndFlight();
            }
        }

        private void RecordSim(SimData sim)
        {
            // Both a previous SimData and a position are needed. SimData carries no coordinates,
            // so each waypoint goes at the last position, which can be up to a second old.
            if (gpx.FlightStarted && hasLastSim && hasLastPosition)
            {
                SimData previous = last.Sim;
                PositionData position = last.Position;

                // Gear is a percentage and only full travel counts: 100 → 40 adds nothing, 40 → 0
                // adds "Gear up", and 60 → 100 adds "Gear down".
                if (previous.GearPosition > 0 && sim.GearPosition <= 0)
                {
                    AddWaypoint(position, "Gear up", "Action");
                }
                else if (previous.GearPosition < 100 && sim.GearPosition >= 100)
                {
                    AddWaypoint(position, "Gear down", "Action");
                }

                // Any change of the handle counts, so 25 → 50 adds "Flaps" with the description
                // "50%".
                if (previous.FlapsHandlePercent != sim.FlapsHandlePercent)
                {
                    AddWaypoint(position, "Flaps", "Action", $"{sim.FlapsHandlePercent:0}%");
                }

                if (previous.AutopilotMaster == 0 && sim.AutopilotMaster != 0)
                {
                    AddWaypoint(position, "Autopilot on", "Action");
                }
                else if (previous.AutopilotMaster != 0 && sim.AutopilotMaster == 0)
                {
                    AddWaypoint(position, "Autopilot off", "Action");
                }

                // Warnings are logged when they come on, not when they clear.
                if (previous.StallWarning == 0 && sim.StallWarning != 0)
                {
                    AddWaypoint(position, "Stall warning", "Warning");
                }

                if (previous.OverspeedWarning == 0 && sim.OverspeedWarning != 0)
                {
                    AddWaypoint(position, "Overspeed warning", "Warning");
                }
            }

            // Kept outside a flight too, so StartFlight can take the aircraft's details from it.
            last.Sim = sim;
            hasLastSim = true;
        }

        private void AddWaypoint(PositionData position, string name, string type, string description = null)
        {
            gpx.AddWaypoint(position, new WaypointMetadata { Name = name, Description = description, Type = type });
        }

        private void StartFlight()
        {
            gpx.NewFlight();
            // The aircraft fields come from the last SimData received, not from a fresh request.
            flightMetadata = new FlightMetadata
            {
                StartDate = DateTime.Now,
                AircraftName = last.Sim.Title,
                AircraftId = last.Sim.AtcId,
                Airline = last.Sim.AtcAirline,
                FlightNumber = last.Sim.AtcFlightNumber,
            };
        }

        private void EndFlight()
        {
            // The end date is set just before Gpx writes the flight with its metadata.
            flightMetadata.EndDate = DateTime.Now;
            gpx.EndFlight(flightMetadata);
        }

        private void Gpx_FileWritten(object sender, FileWrittenEventArgs e)
        {
            // Shows the saved flight's name in the simulator for 5 seconds; ?. skips it while
            // disconnected.
            simConnect?.Text(SIMCONNECT_TEXT_TYPE.PRINT_WHITE, 5, Events.FlightSaved, $"Flight saved: {e.Flight.Name}".FormatForSimConnect());
        }
    }
}
