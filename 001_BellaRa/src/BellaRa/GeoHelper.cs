/*
 * Converts coordinates between degrees and a fixed integer scale, and builds planar approximations
 * on them: distances, bounding boxes and point-in-polygon tests. Distance32 and IsInPolygon turn
 * integer coordinates into degrees with Int32ToDegree, then hand off to Distance or the GeoDB
 * polygon.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BellaRa
{
    public class GeoHelper
    {
        public static double LatitudalDegreeLength()
        {
            return 110.574; // km
        }

        public static double LongitudalDegreeLength(double latitude)
        {
            return 111.32f * Math.Cos(Math.PI * Math.Abs(latitude) / 180); // km
        }

        public static double Distance((double, double) point1, (double, double) point2)
        {
            // East-west extent uses the degree length at the mean latitude of the two points, so
            // Item1 is read as latitude and Item2 as longitude.
            var dy = Math.Abs(LongitudalDegreeLength((point2.Item1 - point1.Item1) / 2 + point1.Item1) * (point2.Item2 - point1.Item2)); // km
            var dx = Math.Abs(LatitudalDegreeLength() * (point2.Item1 - point1.Item1));  // km

            // Pythagoras on a flat local plane, which ignores the earth's curvature.
            return Math.Sqrt(MathExtension.Pow2(dy) + MathExtension.Pow2(dx));  // km
        }

        public static double Distance32((int, int) point1, (int, int) point2)
        {
            return Distance((Int32ToDegree(point1.Item1), Int32ToDegree(point1.Item2)),
                            (Int32ToDegree(point2.Item1), Int32ToDegree(point2.Item2)));
        }

        public static (int, int, int, int) GetBoundingBox(IEnumerable<(int, int)> coords)
        {
            (int, int, int, int) result = (DegreeToInt32(90), DegreeToInt32(180), DegreeToInt32(-90), DegreeToInt32(-180));
            // The box starts inverted, so empty input returns the scaled (90, 180, -90, -180) with
            // each minimum above its maximum.
            foreach (var coord in coords)
            {
                result.Item1 = coord.Item1 < result.Item1 ? coord.Item1 : result.Item1;
                result.Item2 = coord.Item2 < result.Item2 ? coord.Item2 : result.Item2;
                result.Item3 = coord.Item1 > result.Item3 ? coord.Item1 : result.Item3;
                result.Item4 = coord.Item2 > result.Item4 ? coord.Item2 : result.Item4;
            }
            return result;
        }

        public static bool IsInPolygon((double, double) point, IEnumerable<(double, double)> poly)
        {
            var polygon = new GeoDB.GeoPolygon(poly.Select(x => ((int)x.Item1, (int)x.Item2)));
            // The point's components are swapped and scaled from integer units to degrees before
            // the test.
            var deg = (Int32ToDegree((int)point.Item2), Int32ToDegree((int)point.Item1));
            return polygon.Contains(deg);
        }

        public static double Int32ToDegree(int v)
        {
            return v / 1.193e+07;
        }

        public static int DegreeToInt32(double v)
        {
            // The cast truncates toward zero; 180 degrees gives 2,147,400,000, just under
            // int.MaxValue.
            return (int)(v * 1.193e+07);
        }
    }
}
