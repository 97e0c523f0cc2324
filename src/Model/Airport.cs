namespace SimFlightPath.Model
{
    /// <summary>
    /// One row of the airport database; serialized with FlightMetadata into each flight's GPX.
    /// </summary>
    public class Airport
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string City { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public string Continent { get; set; }
        public string Country { get; set; }
        public string Region { get; set; }
    }
}
