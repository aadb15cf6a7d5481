/*
 * Tests PhotoVM on real copies of a tagged photo. Save writes the edited fields through exiftool,
 * reports (error, log) and keeps IsModified set when it fails. Undo returns to the values read
 * from the file, and ClearMetadata empties either the position or the place fields.
 * RestoreTimeStamp sets a file's last write time to the exposure time. Each photo is opened
 * through PhotoFolder.Read, as the program opens it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Fotkopis.Tests
{
    public class PhotoVMTests : IDisposable
    {
        /// <summary>
        /// A fresh temporary folder for each test, deleted by Dispose.
        /// </summary>
        readonly Photos photos = new Photos();

        public void Dispose() => photos.Dispose();

        /// <summary>
        /// The photo as PhotoFolder.Read gives it. MetadataIO joins the folder and ExifTool's file
        /// name with a backslash, as on Windows, so its Filenames are set to the real path here.
        /// </summary>
        PhotoVM Open(string path)
        {
            var folder = new PhotoFolder(Photos.ExifTool, photos.Dir);
            folder.Read();
            // The photo is found by the end of its ShortName, matched against the file name
            // without extension.
            var photo = folder.Items.Single(x => x.ShortName.EndsWith(Path.GetFileNameWithoutExtension(path)));
            photo.Filenames = new List<string> { path };
            return photo;
        }

        /// <summary>
        /// Tags shared by the tests: a northern and eastern position with altitude, an exposure
        /// time and three place fields.
        /// </summary>
        const string Tagged = "-GPSLatitude=50.1 -GPSLatitudeRef=N -GPSLongitude=14.2 -GPSLongitudeRef=E -GPSAltitude=300 " +
            "-DateTimeOriginal=\"2020:01:02 03:04:05\" -Country=Česko -City=Praha -Location=Hrad";

        [Theory]
        [InlineData(true, false)]
        [InlineData(false, true)]
        public void SaveWritesTheChangesIntoTheFile(bool createBackups, bool keepTimeStamps)
        {
            var path = photos.Add("IMG_1.jpg", Tagged);
            var modified = new DateTime(2001, 2, 3, 4, 5, 6);
            // An old last write time, so the checks below can tell whether Save kept it.
            File.SetLastWriteTime(path, modified);
            var photo = Open(path);
            photo.Lat = -33.5;
            photo.Lon = 151.25;
            photo.City = "Nové Město";
            // Setting Location to null removes the tag: the read-back below has five lines and
            // none for Location.
            photo.Location = null;
            Assert.True(photo.IsModified);

            // A successful Save gives (false, "") and clears IsModified.
            Assert.Equal((false, ""), photo.Save(Photos.ExifTool, keepTimeStamps, createBackups));

            Assert.False(photo.IsModified);
            // Altitude and Country were not touched and keep their values; -n prints the latitude
            // with its sign.
            Assert.Equal("-33.5\n151.25\n300\nČesko\nNové Město",
                Photos.Exif("-n -s3 -GPSLatitude -GPSLongitude -GPSAltitude -Country -City -Location", path).Replace("\r", ""));
            // With backups, exiftool leaves the unchanged copy beside the file as its name plus
            // _original. With timestamps kept, the last write time stays the one set above.
            Assert.Equal(createBackups, File.Exists(path + "_original"));
            Assert.Equal(keepTimeStamps, File.GetLastWriteTime(path) == modified);
            var reopened = Open(path);
            Assert.Equal((-33.5, 151.25, "Nové Město"), (reopened.Lat, reopened.Lon, reopened.City));

            File.Delete(path);
            photo.City = "Brno";
            // Saving a deleted file reports an error together with exiftool's log. IsModified
            // stays set, so the edit is not lost.
            var (error, log) = photo.Save(Photos.ExifTool, keepTimeStamps, createBackups);
            Assert.True(error);
            Assert.Contains("Error", log);
            Assert.True(photo.IsModified);

            // a minor warning is no error, and hides none on a later file
            photo.Filenames = new List<string> { photos.Add("IMG_2.jpg"), path };
            photo.City = "Hradec Králové, Slezské Předměstí – Jih";
            // With the deleted file second in the list, Save still reports an error after the
            // warning on the first file.
            Assert.True(photo.Save(Photos.ExifTool, keepTimeStamps, createBackups).Item1);
            photo.Filenames.Remove(path);
            (error, log) = photo.Save(Photos.ExifTool, keepTimeStamps, createBackups);
            Assert.False(error);
            // The warning alone gives no error, yet its text is still passed on in the log and the
            // photo counts as saved.
            Assert.StartsWith("Warning: [Minor]", log);
            Assert.False(photo.IsModified);
        }

        [Fact]
        public void UndoAndClearMetadata()
        {
            var photo = Open(photos.Add("IMG_1.jpg", Tagged));
            photo.Lat = 10;
            photo.Altitude = 5;
            photo.City = "Brno";
            // Undo brings back all the values read from the file, not just the last edit.
            photo.Undo();
            Assert.False(photo.IsModified);
            Assert.Equal((50.1, 14.2, 300, "Praha"), (photo.Lat, photo.Lon, photo.Altitude, photo.City));

            // ClearMetadata(true, false) empties latitude, longitude and altitude and leaves the
            // place names. OldLat and OldLon still hold the position from before.
            photo.ClearMetadata(true, false);
            Assert.Equal((null, null, null), (photo.Lat, photo.Lon, photo.Altitude));
            Assert.Equal(("Česko", "Praha", "Hrad"), (photo.Country, photo.City, photo.Location));
            Assert.True(photo.IsModified);
            Assert.Equal((50.1, 14.2), (photo.OldLat, photo.OldLon));

            // ClearMetadata(false, true) empties the five place fields. One Undo then restores
            // both the position and the places.
            photo.ClearMetadata(false, true);
            Assert.Null(photo.Country ?? photo.CountryCode ?? photo.State ?? photo.City ?? photo.Location);
            photo.Undo();
            Assert.Equal((50.1, "Hrad"), (photo.Lat, photo.Location));
        }

        [Fact]
        public void RestoreTimeStampSetsTheExposureTime()
        {
            var path = photos.Add("IMG_1.jpg", Tagged);
            var photo = Open(path);
            // The fresh copy's last write time differs from the exposure time, so the check after
            // RestoreTimeStamp shows a real change.
            Assert.NotEqual(photo.ExposureTime, File.GetLastWriteTime(path));
            // An empty string means success; once the file is gone, the answer is non-empty.
            Assert.Equal("", photo.RestoreTimeStamp(Photos.ExifTool));
            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5), File.GetLastWriteTime(path));
            File.Delete(path);
            Assert.NotEqual("", photo.RestoreTimeStamp(Photos.ExifTool));
        }
    }
}
