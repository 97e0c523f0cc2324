/*
 * Converts degrees to radians and computes the great-circle distance, in metres, between two
 * latitude/longitude points with the haversine formula on a sphere.
 */
namespace SimFlightPath
{
    using System;

    public static class Coordinates
    {
        /// <summary>
        /// Equatorial radius in metres, used as the radius of a perfect sphere.
        /// </summary>
        private static readonly double WGS84_RADIUS = 6378137;

        public static double DegToRad(double deg) => deg * Math.PI / 180.0;

        public static double DistanceBetween(double lat1, double lon1,
                                double lat2, double lon2)
        {
            double dLat = DegToRad(lat2 - lat1);
            double dLon = DegToRad(lon2 - lon1);
            // a is the haversine of the central angle, e.g. two equator points one degree of
            // longitude apart give 6378137 × π/180 ≈ 111,319 m.
            double a = Math.Pow(Math.Sin(dLat / 2), 2)
        + Math.Cos(DegToRad(lat1)) * Math.Cos(DegToRad(lat2))
        * Math.Pow(Math.Sin(dLon / 2), 2);
            return WGS84_RADIUS * (2.0 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a)));
        }
    }
}
