// Part of the stand-in for the Flight Simulator SDK's managed SimConnect (see SimConnect.cs): the message classes and
// enums, with the SDK's names, for the members SimFlightPath uses.
using System;

namespace Microsoft.FlightSimulator.SimConnect
{
    public class SIMCONNECT_RECV
    {
        public uint dwSize;
        public uint dwVersion;
        public uint dwID;
    }

    public class SIMCONNECT_RECV_OPEN : SIMCONNECT_RECV
    {
        public string szApplicationName;
    }

    public class SIMCONNECT_RECV_SIMOBJECT_DATA : SIMCONNECT_RECV
    {
        public uint dwRequestID;
        public uint dwObjectID;
        public uint dwDefineID;
        public uint dwFlags;
        public uint dwentrynumber;
        public uint dwoutof;
        public uint dwDefineCount;
        /// <summary>
        /// dwData[0] is the boxed struct registered for dwDefineID.
        /// </summary>
        public object[] dwData;
    }

    public enum SIMCONNECT_DATATYPE
    {
        INVALID,
        INT32,
        INT64,
        FLOAT32,
        FLOAT64,
        STRING8,
        STRING32,
        STRING64,
        STRING128,
        STRING256,
        STRING260,
        STRINGV,
    }

    public enum SIMCONNECT_PERIOD
    {
        NEVER,
        ONCE,
        VISUAL_FRAME,
        SIM_FRAME,
        SECOND,
    }

    [Flags]
    public enum SIMCONNECT_DATA_REQUEST_FLAG
    {
        DEFAULT = 0,
        CHANGED = 1,
        TAGGED = 2,
    }

    public enum SIMCONNECT_TEXT_TYPE
    {
        SCROLL_BLACK,
        SCROLL_WHITE,
        SCROLL_RED,
        PRINT_BLACK = 0x100,
        PRINT_WHITE,
        PRINT_RED,
        PRINT_GREEN,
    }
}
