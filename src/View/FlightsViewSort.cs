/*
 * Sort keys; a Description attribute, where present, holds a readable label that differs from the
 * member name.
 */
using System.ComponentModel;

namespace SimFlightPath.View
{
    public enum FlightsViewSort
    {
        Date,
        [Description("Aircraft model")] AircraftName,
        [Description("Aircraft registration")] AircraftId,
        [Description("Flight name")] Name,
        Continent,
        Country,
        Region,
        Airline,
        [Description("Flight number")] FlightNumber,
    }
}
