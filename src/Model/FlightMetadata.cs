using System;

namespace SimFlightPath.Model
{
    /// <summary>
    /// What is known of a flight beside its track. Gpx.EndFlight serializes it into the track's
    /// extensions, and LogFile reads it back from there.
    /// </summary>
    public class FlightMetadata
    {
        public string FlightName { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public Airport FirstAirport { get; set; }
        public Airport LastAirport { get; set; }
        public string AircraftName { get; set; }
        public string AircraftId { get; set; }
        public string Airline { get; set; }
        public string FlightNumber { get; set; }
        public bool Crashed { get; set; }
    }
}
