/*
 * Stores polygon points as (longitude, latitude) degree pairs. The constructors and ToDegrees32
 * take and give (latitude, longitude), so they swap the order, and they use GeoHelper for
 * fixed-point integers. Every constructor chains to the parameterless one, which installs a
 * transformer that scales grid units by the central latitude's degree lengths. Longitudes can be
 * clamped to ±180, followed by ResetProperties, and the points can be written as a GPX track.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Globalization;

namespace GeoDB
{
    public class GeoPolygon : BellaRa.Polygon
    {

        /// <summary>
        /// Midpoint of the latitude bounds, taking BoundingBox Item2 and Item4 as minimum and
        /// maximum latitude, as GetBoundingBox32 does.
        /// </summary>
        double CentralLatitude { get { return (BoundingBox.Item4 + BoundingBox.Item2) / 2; } set { } }
        public GeoPolygon() : base()
        {
            CustomGridToDistanceUnitTransofmer = (x) => GridUnitsToDistanceUnits(x);
        }

        public GeoPolygon(IEnumerable<(int, int)> coords32) : this()
        {
            Points = coords32.Select(x => (BellaRa.GeoHelper.Int32ToDegree(x.Item2), BellaRa.GeoHelper.Int32ToDegree(x.Item1))).ToList();
        }

        public GeoPolygon(IEnumerable<(double, double)> coords) : this()
        {
            Points = coords.Select(x => (x.Item2, x.Item1)).ToList();
        }

        public GeoPolygon(BellaRa.Polygon polygon) : this()
        {
            Points = polygon.Points.ToList();
        }

        public override void ResetProperties()
        {
            base.ResetProperties();
        }
        public IEnumerable<(int, int)> ToDegrees32()
        {
            return Points.Select(x => (BellaRa.GeoHelper.DegreeToInt32(x.Item2), BellaRa.GeoHelper.DegreeToInt32(x.Item1)));
        }

        public static double LatitudalDegreeLength()
        {
            return 110.574;
        }

        double LongitudalDegreeLength(double latitude)
        {
            // Shrinks with the cosine of latitude: at 60 degrees the cosine is 0.5, giving 55.66
            // per degree against 111.320 at the equator.
            return 111.320 * Math.Cos(Math.PI * Math.Abs(latitude) / 180);
        }

        (double, double) GridUnitsToDistanceUnits((double, double) c)
        {
            // Longitude span is scaled at the polygon's central latitude rather than at each
            // point's own, so one factor applies across the whole shape.
            return (c.Item1 * LongitudalDegreeLength(CentralLatitude), c.Item2 * LatitudalDegreeLength());
        }

        public (int minLat, int minLong, int maxLat, int maxLong) GetBoundingBox32()
        {
            var bbox = BoundingBox;
            return (BellaRa.GeoHelper.DegreeToInt32(bbox.Item2), BellaRa.GeoHelper.DegreeToInt32(bbox.Item1),
                    BellaRa.GeoHelper.DegreeToInt32(bbox.Item4), BellaRa.GeoHelper.DegreeToInt32(bbox.Item3));
        }



       /// <summary>
       /// Expects (longitude, latitude) pairs, the stored point order, and writes Item2 as lat and
       /// Item1 as lon.
       /// </summary>
       public static void WriteGpx(IEnumerable<(double, double)> coords, string filename)
        {
            var header = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?><gpx><trk> <trkseg>\n";
            var sb = new StringBuilder();
            sb.Append(header);
            // Invariant culture keeps a dot as the decimal separator whatever the current locale.
            foreach (var c in coords)
                sb.AppendFormat("<trkpt lat=\"{0}\" lon=\"{1}\">\n</trkpt>\n", 
                    c.Item2.ToString(CultureInfo.InvariantCulture), c.Item1.ToString(CultureInfo.InvariantCulture));

            sb.Append(" </trkseg></trk></gpx>");
            File.WriteAllText(filename, sb.ToString());
        }

        public void WriteGpx(string filename)
        {
            WriteGpx(Points, filename);
        }

        public void AntimeridianBrutalFix()
        {
            if (!(BoundingBox.Item1 < 180 || BoundingBox.Item3 > 180 ||
                Math.Abs(Math.Sign(BoundingBox.Item1) - Math.Sign(BoundingBox.Item3)) > 1 && BoundingBox.Item1 < -90)) return;

            for (int i=0;i<Points.Count();i++)
            {
                // Clamps only longitude into [-180, 180]; latitude is kept as it is.
                var x = Points[i].Item1 > 180 ? 180 : Points[i].Item1;
                x = x < -180 ? -180 : x;
                Points[i] = (x, Points[i].Item2);
            }
            ResetProperties();
        }

    }
}
