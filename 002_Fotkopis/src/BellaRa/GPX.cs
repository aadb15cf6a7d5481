/*
 * reads and writes GPS tracks as GPX XML, where a GPX holds tracks, each track holds segments and
 * each segment is a list of Waypoint points. The file constructor walks the XML with XmlReader and
 * the ReadToNextElementOf extension, putting the points of every trkseg into one segment of one
 * track. ToString builds GPX 1.1 text by hand from the tracks, and Save writes that text to disk.
 * GpxBase carries the name, description, link and time fields shared by the three point and track
 * types
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;

namespace BellaRa
{
    public class GPX : GpxBase
    {
        public List<Waypoint> Waypoints { get; set; }
        public List<Track> Tracks { get; set; }

        public string Creator { get; set; }
        public string Author { get; set; }

        /// <summary>
        /// both lists start empty, so a GPX built only this way makes ToString write a gpx element
        /// with no trk inside
        /// </summary>
        public GPX()
        {
            Waypoints = new List<Waypoint>();
            Tracks = new List<Track>();

            Creator = "BellaRa";
        }

        /// <summary>
        /// wraps the given points as the only segment of one new track; ToList puts them into a new
        /// list, so later changes to the source collection are not seen here, though the Waypoint
        /// objects themselves are shared
        /// </summary>
        public GPX(IEnumerable<Waypoint> waypoints) :this()
        {
            Tracks.Add(new Track());
            Tracks.First().Segments = new List<List<Waypoint>>();
            var wptl = waypoints.ToList();
            Tracks.First().Segments.Add(wptl);
        }


        /// <summary>
        /// the points of all trkseg elements in the file are appended in document order to lwpt,
        /// the single segment made here, so separate tracks and segments in the file end up merged
        /// </summary>
        public GPX(string filename) : this()
        {
            Tracks.Add(new Track());
            var lwpt = new List<Waypoint>();
            Tracks.First().Segments = new List<List<Waypoint>>();
            Tracks.First().Segments.Add(lwpt);

            using (XmlReader xmlReader = XmlReader.Create(filename))
            {
                // the outer loop jumps to each trkseg start; the inner loop visits the elements
                // inside it until the reader reaches that trkseg's closing tag, and only trkpt
                // elements are handled
                while (xmlReader.ReadToFollowing("trkseg"))
                while (xmlReader.ReadToNextElementOf("trkseg"))

                if (xmlReader.Name == "trkpt")
                    {
                        // lat and lon are parsed with the invariant culture, so "50.08" reads the
                        // same on any locale; a missing attribute gives null and Double.Parse
                        // throws
                        var wpt = new Waypoint()
                        {
                            Lat = Double.Parse(xmlReader["lat"], CultureInfo.InvariantCulture),
                            Lon = Double.Parse(xmlReader["lon"], CultureInfo.InvariantCulture)
                        };
                        // a self-closing trkpt has no end tag, so scanning for one would run on
                        // into the following points; the child loop runs only for points with
                        // content
                        if (!xmlReader.IsEmptyElement)
                        while (xmlReader.ReadToNextElementOf("trkpt"))
                        {
                            switch (xmlReader.Name)
                            {
                                // Read steps onto the text node inside the child so ReadContentAs
                                // can convert it; children with other names are passed over
                                case "time":
                                    xmlReader.Read();
                                    wpt.Time = xmlReader.ReadContentAsDateTime();
                                    break;
                                case "ele":
                                    xmlReader.Read();
                                    wpt.Ele = xmlReader.ReadContentAsDouble();
                                    break;
                                case "hdop":
                                    xmlReader.Read();
                                    wpt.Hdop = xmlReader.ReadContentAsDouble();
                                    break;
                            }
                        }
                    lwpt.Add(wpt);
                    }
            }
        }
        /// <summary>
        /// only lat and lon of each point are written, leaving out time, elevation and the GpxBase
        /// fields; the invariant culture keeps the decimal separator a dot
        /// </summary>
        public override string ToString()
        {
            StringBuilder res = new StringBuilder();
            res.Append($"<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                $"<gpx creator=\"{Creator}\" version=\"1.1\" xmlns=\"http://www.topografix.com/GPX/1/1\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"http://www.topografix.com/GPX/1/1 http://www.topografix.com/GPX/1/1/gpx.xsd\">\r\n");
            foreach (var trk in Tracks)
            {
                res.Append($"<trk>\r\n");
                foreach(var tseg in trk.Segments)
                {
                    res.Append($"<trkseg>\r\n");
                    foreach (var pt in tseg)
                    {
                        res.AppendFormat($"<trkpt lat=\"{pt.Lat.ToString(CultureInfo.InvariantCulture)}\" lon=\"{pt.Lon.ToString(CultureInfo.InvariantCulture)}\"></trkpt>\r\n");
                    }
                    res.Append($"</trkseg>\r\n");
                }
                res.Append($"</trk>\r\n");
            }

            res.Append($"</gpx>");
            return res.ToString();
        }

        public void Save(string filename)
        {
            File.WriteAllText(filename, this.ToString());
        }
    }

    public static class Extensions
    {
        /// <summary>
        /// reads forward until it stops on an element or on a node named parentElement, such as
        /// that element's closing tag; returns false at end of input or when the stop node has
        /// parentElement's name, and true when it rests on another element, which the caller then
        /// reads
        /// </summary>
        public static bool ReadToNextElementOf(this XmlReader reader, string parentElement)
        {
            do
            {
                if (!reader.Read())
                    return false;
            }
            while (reader.NodeType != XmlNodeType.Element && reader.Name != parentElement);
            return reader.Name != parentElement;
        }
    }

    public abstract class GpxBase
    {
        public string Name { get; set; }
        public string Desc { get; set; }
        public string Url { get; set; }
        public string UrlName { get; set; }
        public DateTime? Time { get; set; }
    }

    public class Track : GpxBase
    {
        public int? Number { get; set; }
        public List<List<Waypoint>> Segments { get; set; }
    }
    public class Waypoint : GpxBase
    {
        public double Lat { get; set; }
        public double Lon { get; set; }
        public double? Ele { get; set; }
        public double? Hdop { get; set; }
        public double? Vdop { get; set; }
        public double? Pdop { get; set; }
        public int? Sat { get; set; }
        public double? AgeOfDgpsData { get; set; }
        public string Fix { get; set; }
        public double? Course { get; set; }
        public double? Speed { get; set; }
    }
}
