/*
 * Checks AirportDb against known airports: the nearest-airport search by coordinates, including
 * which of several candidates wins and when nothing is found, and the lookup by ident code.
 */
using SimFlightPath.Model;
using Xunit;

namespace SimFlightPath.Tests {
    public class AirportDbTests {
        [Fact]
        public void GetNearestAirportReturnsClosestAirportInsideSearchBox() {
            var airport = AirportDb.GetNearestAirport(48.73, 2.37);
            Assert.Equal("LFPO", airport.Code);
            Assert.Equal("Paris-Orly Airport", airport.Name);
            Assert.Equal("Paris", airport.City);
            Assert.Equal(48.7233, airport.Latitude);
            Assert.Equal(2.3794, airport.Longitude);
            Assert.Equal("Europe", airport.Continent);
            Assert.Equal("France", airport.Country);
            Assert.Equal("Île-de-France", airport.Region);

            // Le Bourget and Charles de Gaulle are both in the box; the nearer one wins.
            Assert.Equal("LFPG", AirportDb.GetNearestAirport(48.99, 2.50).Code);

            // Neither point has an airport in its search box, so null comes back rather than some
            // distant airport.
            Assert.Null(AirportDb.GetNearestAirport(0.01, -0.01));
            Assert.Null(AirportDb.GetNearestAirport(45.0, -30.0));
        }

        [Fact]
        public void GetAirportFindsIdentOrReturnsNull() {
            Assert.Equal("Paris-Le Bourget Airport", AirportDb.GetAirport("LFPB").Name);

            // NZSP has no city, so City is null rather than empty, and its latitude sits at the
            // range limit.
            var southPole = AirportDb.GetAirport("NZSP");
            Assert.Null(southPole.City);
            Assert.Equal(-90.0, southPole.Latitude);

            Assert.Null(AirportDb.GetAirport("ZZZZ"));
        }
    }
}
