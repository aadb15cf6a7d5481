/*
 * Tests PhotoFolder against real files tagged by exiftool and against a small GPX track. Read must
 * group the files of one base name into one photo, turn hemisphere references into signs and
 * report progress up to 1.0. PairGPXData must pair each photo with the track point nearest its
 * exposure time within fifteen minutes, honour a time offset and optionally interpolate, and
 * ClearGPX must undo all of it. GPX is also checked on its own for loading, saving and merging
 * tracks.
 */
using BellaRa;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Fotkopis.Tests
{
    public class PhotoFolderTests : IDisposable
    {
        /// <summary>
        /// A fresh temporary folder for each test, deleted by Dispose.
        /// </summary>
        readonly Photos photos = new Photos();

        public void Dispose() => photos.Dispose();

        [Fact]
        public void ReadGivesOnePhotoForTheFilesOfOneName()
        {
            // IMG_1.jpg and IMG_1.tif share a base name, so Read gives one photo for both. The S
            // and W references make the coordinates negative.
            photos.Add("IMG_1.jpg", "-GPSLatitude=33.5 -GPSLatitudeRef=S -GPSLongitude=70.25 -GPSLongitudeRef=W -GPSAltitude=235.4",
                "-DateTimeOriginal=\"2020:01:02 03:04:05\" -Country=Chile -CountryCode=CHL -State=Santiago -City=Maipo -Location=Kopec");
            photos.Add("IMG_1.tif", "-Location=Údolí -DateTimeOriginal=\"2020:01:02 03:04:05\"");
            photos.Add("IMG_2.jpg", "-GPSLatitude=50.1 -GPSLatitudeRef=N -GPSLongitude=14.2 -GPSLongitudeRef=E -GPSAltitude=300");
            var folder = new PhotoFolder(Photos.ExifTool, photos.Dir);
            var progress = 0.0;

            // An empty string from Read means no error, and the last progress value reported is
            // 1.0.
            Assert.Equal("", folder.Read(x => { progress = x; return false; }));

            Assert.Equal(1.0, progress);
            Assert.Equal(2, folder.Items.Count);
            var one = folder.Items.Single(x => x.Filenames.Count == 2);
            // The altitude written as 235.4 is read back as 235.
            Assert.Equal((-33.5, -70.25, 235), (one.Lat, one.Lon, one.Altitude));
            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5), one.ExposureTime);
            Assert.Equal(("Chile", "CHL", "Santiago", "Maipo"), (one.Country, one.CountryCode, one.State, one.City));
            // Location joins the values of both files with ", " in no fixed order, hence the sort.
            Assert.Equal(new[] { "Kopec", "Údolí" }, one.Location.Split(new[] { ", " }, StringSplitOptions.None).OrderBy(x => x));
            Assert.False(one.IsModified);
            var two = folder.Items.Single(x => x.Filenames.Count == 1);
            Assert.Equal((50.1, 14.2, 300), (two.Lat, two.Lon, two.Altitude));
            // IMG_2 has no DateTimeOriginal or place tags, so these stay null.
            Assert.Null(two.ExposureTime);
            Assert.Null(two.City);

            // A missing exiftool shows as a FileNotFoundException whose message is just
            // "exiftool".
            var noTool = new PhotoFolder("/nonexistent/exiftool", photos.Dir);
            Assert.Equal("exiftool", Assert.Throws<FileNotFoundException>(() => noTool.Read()).Message);
        }

        /// <summary>
        /// A photo built in memory with only a file name and an exposure time at the given hour and
        /// minute; no file is read.
        /// </summary>
        static PhotoVM Photo(int hour, int minute) =>
            new PhotoVM(new PhotoMetadata { Filename = "x", ExposureTime = new DateTime(2020, 1, 2, hour, minute, 0) });

        [Fact]
        public void GpxPairsTheNearestPointWithinFifteenMinutes()
        {
            var gpx = Path.Combine(photos.Dir, "track.gpx");
            // Three points at 03:00, 03:10 and 04:00; the last has no elevation.
            File.WriteAllText(gpx, "<?xml version=\"1.0\"?><gpx><trk><trkseg>" +
                "<trkpt lat=\"50.0\" lon=\"14.0\"><ele>200</ele><time>2020-01-02T03:00:00</time></trkpt>" +
                "<trkpt lat=\"50.1\" lon=\"14.1\"><ele>210.5</ele><time>2020-01-02T03:10:00</time></trkpt>" +
                "<trkpt lat=\"51.0\" lon=\"15.0\"><time>2020-01-02T04:00:00</time></trkpt>" +
                "</trkseg></trk></gpx>");
            var folder = new PhotoFolder(Photos.ExifTool, photos.Dir);
            // near (03:04) is 4 minutes from 03:00 and 6 from 03:10. after (03:50) is 10 minutes
            // from 04:00. far (03:30) is 20 and 30 minutes from its nearest points, beyond the
            // fifteen allowed.
            var near = Photo(3, 4);
            var after = Photo(3, 50);
            var far = Photo(3, 30);
            foreach (var p in new[] { near, after, far }) folder.Items.Add(p);
            Assert.True(folder.ContainsGpx());
            folder.LoadGPX();

            folder.PairGPXData();
            Assert.Equal((50.0, 14.0, new DateTime(2020, 1, 2, 3, 0, 0)), (near.GpxLat, near.GpxLon, near.GpxTime));
            Assert.Equal((51.0, 15.0), (after.GpxLat, after.GpxLon));
            Assert.Null(far.GpxLat);

            // the camera's clock an hour behind the track
            folder.PairGPXData(-60);
            // Shifted by the hour, near (03:04) meets the 04:00 point, and its GpxTime is that
            // point's time moved back by the hour, 03:00.
            Assert.Equal((51.0, 15.0, new DateTime(2020, 1, 2, 3, 0, 0)), (near.GpxLat, near.GpxLon, near.GpxTime));
            // no point near any more: the earlier match goes
            Assert.Null(after.GpxLat ?? after.GpxLon);
            Assert.Null(after.GpxTime);

            // With interpolation, near at 03:04 lies 4/10 of the way from the 03:00 point to the
            // 03:10 one. That gives 50.0 + 0.4 × 0.1 = 50.04 and likewise 14.04, while GpxTime
            // stays that of the earlier point.
            folder.PairGPXData(0, true);
            Assert.Equal(50.04, near.GpxLat.Value, 6);
            Assert.Equal(14.04, near.GpxLon.Value, 6);
            Assert.Equal(new DateTime(2020, 1, 2, 3, 0, 0), near.GpxTime);

            folder.ClearGPX();
            // ClearGPX empties the loaded points and removes every photo's pairing.
            Assert.Empty(folder.gpxData);
            Assert.All(folder.Items, p => Assert.Null(p.GpxLat ?? p.GpxLon));
            Assert.All(folder.Items, p => Assert.Null(p.GpxTime));

            var track = new GPX(gpx);
            var points = track.Tracks.Single().Segments.Single();
            // Elevation is optional, so the point without <ele> gives null.
            Assert.Equal(new double?[] { 200, 210.5, null }, points.Select(x => x.Ele));
            Assert.Equal(new DateTime(2020, 1, 2, 3, 10, 0), points[1].Time);
            var copy = Path.Combine(photos.Dir, "copy.gpx");
            // Saving and reading back keeps the coordinates of every point, in order.
            track.Save(copy);
            Assert.Equal(points.Select(x => (x.Lat, x.Lon)), new GPX(copy).Tracks.Single().Segments.Single().Select(x => (x.Lat, x.Lon)));

            // every segment and track counts, and so does a point written as an empty element
            File.WriteAllText(gpx, "<gpx><trk><trkseg><trkpt lat=\"1\" lon=\"2\"/><trkpt lat=\"3\" lon=\"4\"/></trkseg>" +
                "<trkseg><trkpt lat=\"5\" lon=\"6\"><ele>7</ele></trkpt></trkseg></trk><trk><trkseg><trkpt lat=\"8\" lon=\"9\"/></trkseg></trk></gpx>");
            // Two tracks with three segments are read as one track with one segment, in file
            // order.
            Assert.Equal(new[] { 1.0, 3, 5, 8 }, new GPX(gpx).Tracks.Single().Segments.Single().Select(x => x.Lat));
        }
    }
}
