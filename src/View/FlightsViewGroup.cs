/*
 * Grouping options; a Description attribute, where present, holds a readable label that differs
 * from the member name.
 */
using System.ComponentModel;

namespace SimFlightPath.View
{
    public enum FlightsViewGroup
    {
        Date,
        [Description("Aircraft model")] AircraftName,
        [Description("Aircraft registration")] AircraftId,
        Continent,
        Country,
        Region,
        Airline,
        [Description("Flight number")] FlightNumber,
        [Description("(None)")] None,
    }
}
