/*
 * Plain structs holding one sample of aircraft position and simulator state, laid out for
 * marshalling from unmanaged memory field by field; LogData pairs the two.
 */
using System.Runtime.InteropServices;

namespace SimFlightPath.Model
{
    public struct LogData
    {
        public PositionData Position;
        public SimData      Sim;
    }

    /// <summary>
    /// Sequential layout with Pack = 1 makes each field's byte offset the sum of the sizes before
    /// it, so PlaneLongitude sits at 8 and PlaneAltitude at 16, and reordering, adding or retyping
    /// any field shifts every later offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PositionData
    {
        // Position
        public double PlaneLatitude;
        public double PlaneLongitude;
        public double PlaneAltitude;
        
        public double GpsGroundTrueHeading;

        public double VelocityWorldY; // ft/s

        public double PlaneAltAboveGroundMinusCG; // cg: center of gravity
        public int SimOnGround;

        // Parking
        public int BrakeParkingIndicator;

        // Crash
        public double PlaneTouchdownNormalVelocity; // ft/s
        public double PlaneTouchdownBankDegrees; // positive = left wing down
        public double PlaneTouchdownPitchDegrees; // positive = nose up
        public int CrashSequence;

        // Engines
        public int GeneralEngCombustion1;
        public int GeneralEngCombustion2;
        public int GeneralEngCombustion3;
        public int GeneralEngCombustion4;
        public double GroundVelocity;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SimData
    {
        // Aircraft
        public double GearPosition; // %
        public double FlapsHandlePercent; // %
        public int AutopilotMaster; // Bool
        // Warnings
        public int StallWarning; // Bool
        public int OverspeedWarning; // Bool

        // Misc
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Title;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string AtcAirline;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string AtcFlightNumber;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string AtcId; // aircraft registration
    }
}
