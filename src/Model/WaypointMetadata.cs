/*
 * Name, description and type copied onto a waypoint when it is logged.
 */
namespace SimFlightPath.Model
{
    public struct WaypointMetadata
    {
        public string Name;
        public string Description;
        public string Type;
    }
}
