/*
 * Computes great-circle distance with the haversine formula on a sphere of radius 6378.137 km.
 * Integer coordinates are degrees scaled by Factor, so 1 unit is 0.00001 degree. Results are in
 * kilometres rounded to four decimals, or truncated whole metres, and a helper shifts a coordinate
 * by metre offsets.
 */
using System;

namespace DorveTia.IO.Ipf
{
    public static class GisDistance
    {
        public static readonly int Factor = 100000;
        private const double EARTH_RADIUS = 6378.137;

        private static double Rad(double d)
        {
            return (d*Math.PI)/180.0;
        }

        /// <summary>
        /// The cast truncates toward zero, so 1.23456 km becomes 1234 m.
        /// </summary>
        public static long GetDistanceMeter(int alat1, int alng1, int alat2, int alng2)
        {
            return (long) (GetDistance(alat1, alng1, alat2, alng2)*1000);
        }


        public static double GetDistance(int alat1, int alng1, int alat2, int alng2)
        {
            double lat1 = (((double) alat1))/Factor;
            double lng1 = (((double) alng1))/Factor;
            double lat2 = (((double) alat2))/Factor;
            double lng2 = (((double) alng2))/Factor;
            return GetDistance(lat1, lng1, lat2, lng2);
        }

        public static double GetDistance(double lat1, double lng1, double lat2, double lng2)
        {
            double radLat1 = Rad(lat1);
            double radLat2 = Rad(lat2);
            double a = radLat1 - radLat2;
            double b = Rad(lng1) - Rad(lng2);
            double result = 2.0 *
                            Math.Asin(Math.Sqrt(Math.Pow(Math.Sin(a/2.0), 2.0) +
                                                (Math.Cos(radLat1)*Math.Cos(radLat2))*Math.Pow(Math.Sin(b/2.0), 2.0)));
            result = result*EARTH_RADIUS;
            // Rounds to four decimal places, that is 0.1 m, so 1.234567 km becomes 1.2346.
            result = Math.Round(result*10000.0)/10000.0;
            return result;
        }

        /// <summary>
        /// Converts metres to degrees by dividing by 111319.5 on both axes; longitude uses the same
        /// divisor as latitude whatever the latitude.
        /// </summary>
        public static void GetGpsOffset(double lat1, double lng1, double latDistance, double lonDistance, out double newLat,
                                        out double newLon)
        {
            newLat = lat1;
            newLon = lng1;
            newLon = lng1 + (lonDistance/111319.5);
            newLat = lat1 + (latDistance/111319.5);
        }
    }
}
