/*
 * Looks up airports in a read-only SQLite file through one shared connection, which the static
 * constructor opens and each lookup reopens if it is null or closed. Both public lookups query the
 * v_airport view with bound parameters and turn at most one row into an Airport through
 * ReadAirport. A lookup returns null when no row matches.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq;

namespace SimFlightPath.Model {
    public static class AirportDb {
        // Fields -------------------------------------------------------------
        private static SQLiteConnection connection;

        // Constructor --------------------------------------------------------
        static AirportDb() {
            Connect();
        }

        // Methods ------------------------------------------------------------
        private static void Connect() {
            if (connection == null || connection.State == System.Data.ConnectionState.Closed) {
                // The data source is a bare file name, so SQLite resolves it against the process's
                // current directory.
                var builder = new SQLiteConnectionStringBuilder { DataSource = "SimFlightPath.bin", ReadOnly = true };
                connection = new SQLiteConnection(builder.ConnectionString);
                connection.Open();
            }
        }

        public static Airport GetNearestAirport(double latitude, double longitude) {
            // Points within 0.02 degrees of 0,0 on both axes return null with no query, for
            // example (0.01, -0.015).
            if (System.Math.Abs(latitude) < 0.02 && System.Math.Abs(longitude) < 0.02) {
                return null;
            }

            Connect();
            if (connection == null) {
                return null;
            }

            using var command = connection.CreateCommand();
            // The search box is ±@deg degrees with strict bounds, and rows are ranked by the
            // summed latitude and longitude difference in degrees, not by true distance. For (10,
            // 20), an airport at (10.05, 20.08) scores 0.13, while one at (10.12, 20) is outside
            // the box and never considered.
            command.CommandText = @"
                    SELECT ident, name, municipality, latitude_deg, longitude_deg, continent, country, region
                    FROM v_airport
                    WHERE latitude_deg > @lat - @deg
                      AND latitude_deg < @lat + @deg
                      AND longitude_deg > @lon - @deg
                      AND longitude_deg < @lon + @deg
                    ORDER BY ABS(@lat - latitude_deg) + ABS(@lon - longitude_deg)
                    LIMIT 1
                ";
            command.Parameters.AddWithValue("lat", latitude);
            command.Parameters.AddWithValue("lon", longitude);
            command.Parameters.AddWithValue("deg", 0.1);

            // LIMIT 1 means the list gets at most one airport, so FirstOrDefault gives null when
            // the box holds none.
            var airports = new List<Airport>();
            using (var reader = command.ExecuteReader()) {
                if (reader.Read()) {
                    airports.Add(ReadAirport(reader));
                }
            }

            return airports.FirstOrDefault();
        }

        public static Airport GetAirport(string ident) {
            Connect();
            if (connection == null) {
                return null;
            }

            using var command = connection.CreateCommand();
            command.CommandText = @"
                    SELECT ident, name, municipality, latitude_deg, longitude_deg, continent, country, region
                    FROM v_airport
                    WHERE ident = @ident
                ";
            command.Parameters.AddWithValue("ident", ident);

            // If several rows share the ident, only the first row SQLite returns is read, since
            // the query has no ORDER BY.
            using (var reader = command.ExecuteReader()) {
                if (reader.Read()) {
                    return ReadAirport(reader);
                }
            }

            return null;
        }

        // private static --------------------------------------------------------

        private static Airport ReadAirport(SQLiteDataReader reader) {
            var airport = new Airport();

            // Indexes 0 to 7 follow the SELECT column order of both queries, so changing either
            // column list means changing these. A null column leaves that property at its default.
            if (!reader.IsDBNull(0)) { airport.Code = reader.GetString(0); }
            if (!reader.IsDBNull(1)) { airport.Name = reader.GetString(1); }
            if (!reader.IsDBNull(2)) { airport.City = reader.GetString(2); }
            if (!reader.IsDBNull(3)) { airport.Latitude = reader.GetDouble(3); }
            if (!reader.IsDBNull(4)) { airport.Longitude = reader.GetDouble(4); }
            if (!reader.IsDBNull(5)) { airport.Continent = reader.GetString(5); }
            if (!reader.IsDBNull(6)) { airport.Country = reader.GetString(6); }
            if (!reader.IsDBNull(7)) { airport.Region = reader.GetString(7); }

            return airport;
        }
    }
}
