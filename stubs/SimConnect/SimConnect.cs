// Stand-in for Microsoft.FlightSimulator.SimConnect.dll, the managed SimConnect of the Flight Simulator SDK, which is on
// no package registry (the simulator is a host program, not rebuilt here). It keeps the SDK's names and signatures for
// the members SimFlightPath calls, so the program also builds against the real one.
// Without a recording it acts as SimConnect does when no simulator runs: the constructor throws COMException.
// When the environment variable SIMCONNECT_REPLAY names a text file, it plays that recorded flight once: each line is one
// second of simulation, "DATUM NAME=value" pairs separated by ';', a datum not given keeping its last value. Each
// ReceiveMessage call delivers the next message (open, then one line each, then quit) and sets the wait handle again
// while more are waiting; Text writes to standard output.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace Microsoft.FlightSimulator.SimConnect
{
    public class SimConnect : IDisposable
    {
        public delegate void RecvOpenEventHandler(SimConnect sender, SIMCONNECT_RECV_OPEN data);
        public delegate void RecvQuitEventHandler(SimConnect sender, SIMCONNECT_RECV data);
        public delegate void RecvSimobjectDataEventHandler(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data);

        public event RecvOpenEventHandler OnRecvOpen;
        public event RecvQuitEventHandler OnRecvQuit;
        public event RecvSimobjectDataEventHandler OnRecvSimobjectData;

        public static readonly uint SIMCONNECT_OBJECT_ID_USER = 0;
        public static readonly uint SIMCONNECT_UNUSED = 0xFFFFFFFF;

        private const int E_FAIL = unchecked((int)0x80004005);

        /// <summary>
        /// The recording last played to its end; it is not played again.
        /// </summary>
        private static string playedFileName;

        private class Request
        {
            public Enum RequestID;
            public Enum DefineID;
            public uint ObjectID;
            public SIMCONNECT_PERIOD Period;
            public bool Changed;
            public string[] LastSent;
        }

        private readonly string fileName;
        private readonly string[] lines;
        private readonly EventWaitHandle messageEvent;
        /// <summary>
        /// -1 until the open message is delivered, then the line to play; lines.Length means quit is waiting.
        /// </summary>
        private int nextLine = -1;
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();
        private readonly Dictionary<Enum, List<(string Name, SIMCONNECT_DATATYPE Type)>> definitions = new Dictionary<Enum, List<(string, SIMCONNECT_DATATYPE)>>();
        private readonly Dictionary<Enum, Type> structs = new Dictionary<Enum, Type>();
        private readonly List<Request> requests = new List<Request>();

        public SimConnect(string szName, IntPtr hWnd, uint UserEventWin32, WaitHandle hEventHandle, uint ConfigIndex)
        {
            fileName = Environment.GetEnvironmentVariable("SIMCONNECT_REPLAY");
            if (string.IsNullOrEmpty(fileName) || fileName == playedFileName || !File.Exists(fileName))
                throw new COMException("No simulator is running.", E_FAIL);

            lines = File.ReadAllLines(fileName);
            messageEvent = hEventHandle as EventWaitHandle;
            // The open message is waiting.
            messageEvent?.Set();
        }

        public void ReceiveMessage()
        {
            if (nextLine > lines.Length)
                return;

            if (nextLine == lines.Length)
            {
                nextLine++;
                playedFileName = fileName;
                OnRecvQuit?.Invoke(this, new SIMCONNECT_RECV());
                return;
            }

            if (nextLine < 0)
            {
                nextLine = 0;
                OnRecvOpen?.Invoke(this, new SIMCONNECT_RECV_OPEN { szApplicationName = "SimConnect replay" });
            }
            else
            {
                foreach (string pair in lines[nextLine++].Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    string[] nameValue = pair.Split('=', 2);
                    values[nameValue[0].Trim()] = nameValue[1].Trim();
                }

                foreach (Request request in requests.ToList())
                    Answer(request);
            }

            messageEvent?.Set();
        }

        public void Dispose()
        {
            // The replay holds nothing to release.
        }

        public void AddToDataDefinition(Enum DefineID, string DatumName, string UnitsName, SIMCONNECT_DATATYPE DatumType, float fEpsilon, uint DatumID)
        {
            if (!definitions.ContainsKey(DefineID))
                definitions[DefineID] = new List<(string, SIMCONNECT_DATATYPE)>();
            definitions[DefineID].Add((DatumName, DatumType));
        }

        public void RegisterDataDefineStruct<T>(Enum dwID)
        {
            structs[dwID] = typeof(T);
        }

        public void RequestDataOnSimObject(Enum RequestID, Enum DefineID, uint ObjectID, SIMCONNECT_PERIOD Period,
                                           SIMCONNECT_DATA_REQUEST_FLAG Flags, uint origin, uint interval, uint limit)
        {
            requests.Add(new Request
            {
                RequestID = RequestID,
                DefineID = DefineID,
                ObjectID = ObjectID,
                Period = Period,
                Changed = Flags.HasFlag(SIMCONNECT_DATA_REQUEST_FLAG.CHANGED),
            });
        }

        public void Text(SIMCONNECT_TEXT_TYPE type, float fTimeSeconds, Enum EventID, object pDataSet)
        {
            Console.WriteLine(pDataSet);
        }

        /// <summary>
        /// Sends the current values of the request's definition: a ONCE request once, others on every line, those with
        /// the CHANGED flag only when a value differs from the last one sent.
        /// </summary>
        private void Answer(Request request)
        {
            var definition = definitions[request.DefineID];
            string[] data = definition.Select(datum => values.GetValueOrDefault(datum.Name)).ToArray();

            if (request.Period == SIMCONNECT_PERIOD.ONCE)
                requests.Remove(request);
            else if (request.Changed && request.LastSent != null && data.SequenceEqual(request.LastSent))
                return;
            request.LastSent = data;

            // The datums fill the struct's fields in the order they were added.
            object result = Activator.CreateInstance(structs[request.DefineID]);
            FieldInfo[] fields = result.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                                       .OrderBy(field => field.MetadataToken).ToArray();
            for (int i = 0; i < definition.Count; i++)
                fields[i].SetValue(result, Parse(data[i], definition[i].Type));

            OnRecvSimobjectData?.Invoke(this, new SIMCONNECT_RECV_SIMOBJECT_DATA
            {
                dwRequestID = Convert.ToUInt32(request.RequestID),
                dwObjectID = request.ObjectID,
                dwDefineID = Convert.ToUInt32(request.DefineID),
                dwentrynumber = 1,
                dwoutof = 1,
                dwDefineCount = (uint)definition.Count,
                dwData = new[] { result },
            });
        }

        private static object Parse(string value, SIMCONNECT_DATATYPE type) => type switch
        {
            SIMCONNECT_DATATYPE.INT32 => int.Parse(value ?? "0", CultureInfo.InvariantCulture),
            SIMCONNECT_DATATYPE.FLOAT64 => double.Parse(value ?? "0", CultureInfo.InvariantCulture),
            _ => value ?? "",
        };
    }
}
