/*
 * Two display styles, full and compact.
 */
namespace SimFlightPath.View
{
    public enum FlightsViewStyle
    {
        Full,
        Compact,
    }
}
