/*
 * One photo of the folder, as the list and the property grid show it: all its files (a RAW and
 * its JPEG are one photo), its metadata as read from the files and as now. Editing changes only the
 * metadata as now; Save writes the difference and makes it the metadata as read, Undo goes back to
 * it.
 */
using BellaRa;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media.Imaging;

namespace Fotkopis
{
    [DisplayName("Fotka")]
    public class PhotoVM
    {
        private PhotoMetadata read;
        private PhotoMetadata current;

        public PhotoVM(PhotoMetadata metadata)
        {
            current = metadata;
            read = metadata.GetCopy();
            Filenames = new List<string> { metadata.Filename };
        }

        [Browsable(false)]
        public List<string> Filenames { get; set; }

        // the name without extension, common to the photo's files
        [DisplayName("Název"), ReadOnly(true)]
        public string ShortName => current.Filename;

        // the file that a viewer opens and the thumbnail is made from
        [Browsable(false)]
        public string ThumbName => Filenames.FirstOrDefault(x => x.SplitPath().Extension.In(new[] { "jpg", "jpeg", "jpe", "png", "tif", "tiff" }, false)) ?? Filenames.First();

        [DisplayName("Zeměpisná šířka")]
        public double? Lat { get => current.Lat; set => current.Lat = value; }

        [DisplayName("Zeměpisná délka")]
        public double? Lon { get => current.Lon; set => current.Lon = value; }

        [DisplayName("Nadmořská výška")]
        public int? Altitude { get => current.Altitude; set => current.Altitude = value; }

        [DisplayName("Čas expozice")]
        public DateTime? ExposureTime { get => current.ExposureTime; set => current.ExposureTime = value; }

        [DisplayName("Čas GPS"), ReadOnly(true)]
        public DateTime? GPSReadTime { get => current.GPSReadTime; set => current.GPSReadTime = value; }

        [DisplayName("Země")]
        public string Country { get => current.Country; set => current.Country = value; }

        [DisplayName("Kód země")]
        public string CountryCode { get => current.CountryCode; set => current.CountryCode = value; }

        [DisplayName("Kraj")]
        public string State { get => current.State; set => current.State = value; }

        [DisplayName("Město")]
        public string City { get => current.City; set => current.City = value; }

        [DisplayName("Místo")]
        public string Location { get => current.Location; set => current.Location = value; }

        [Browsable(false)]
        public double? OldLat => read.Lat;

        [Browsable(false)]
        public double? OldLon => read.Lon;

        [DisplayName("GPX šířka"), ReadOnly(true)]
        public double? GpxLat { get; set; }

        [DisplayName("GPX délka"), ReadOnly(true)]
        public double? GpxLon { get; set; }

        [DisplayName("GPX čas"), ReadOnly(true)]
        public DateTime? GpxTime { get; set; }

        [Browsable(false)]
        public bool IsModified =>
            current.Lat != read.Lat || current.Lon != read.Lon || current.Altitude != read.Altitude || current.ExposureTime != read.ExposureTime ||
            current.Country != read.Country || current.CountryCode != read.CountryCode || current.State != read.State ||
            current.City != read.City || current.Location != read.Location;

        // returns (an error, ExifTool's log); an ExifTool log of a minor warning is no error
        public (bool, string) Save(string exifToolPath, bool keepTimeStamps, bool createBackups)
        {
            var res = new MetadataIO(exifToolPath).Write(Filenames, current, read, keepTimeStamps, createBackups);
            var error = !res.Success;
            if (!error)
            {
                read = current.GetCopy();
            }
            return (error, res.Log);
        }

        public void Undo()
        {
            current = read.GetCopy();
        }

        public void ClearMetadata(bool position, bool descriptions)
        {
            if (position)
            {
                Lat = null;
                Lon = null;
                Altitude = null;
            }
            if (descriptions)
            {
                Country = null;
                CountryCode = null;
                State = null;
                City = null;
                Location = null;
            }
        }

        public string RestoreTimeStamp(string exifToolPath)
        {
            return new MetadataIO(exifToolPath).RestoreTimeStamp(current, Filenames);
        }

        public BitmapImage LoadThumbnail(int width, int height)
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(ThumbName);
            if (width > 0)
            {
                bitmap.DecodePixelWidth = width;
            }
            bitmap.EndInit();
            return bitmap;
        }
    }
}
