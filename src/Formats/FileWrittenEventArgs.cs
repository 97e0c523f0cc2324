/*
 * Carries the written file's name and its flight to FileWritten handlers.
 */
using SimFlightPath.ViewModel;
using System;

namespace SimFlightPath.Formats
{
    public class FileWrittenEventArgs : EventArgs
    {
        public string FileName { get; set; }
        public FlightViewModel Flight { get; set; }
    }
}
