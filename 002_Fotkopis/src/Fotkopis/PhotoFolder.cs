/*
 * Reads photo metadata from a directory by running an exiftool executable, merges files with the
 * same base name into single PhotoVM items, and pairs those items with GPS positions taken from
 * GPX tracks. Items and gpxData are shared state that the methods fill and reset. Read rebuilds
 * Items and empties gpxData, so LoadGPX has to run after Read and before PairGPXData. ClearGPX
 * undoes only the GPS side and leaves Items in place.
 */
using BellaRa;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;

namespace Fotkopis
{
    public class PhotoFolder
    {
        public ObservableCollection<PhotoVM> Items { get; set; }
        public string exifToolPath;
        public List<string> exifToolWriteParams = new List<string>();

        /// <summary>
        /// Holds one position per track-point timestamp, from every GPX file loaded since the last
        /// Read or ClearGPX. When a later point has the same timestamp, it replaces the earlier
        /// one.
        /// </summary>
        public Dictionary<DateTime, (double, double)> gpxData = new Dictionary<DateTime, (double, double)>();

        private string dir;
        public string Path { get => dir; internal set => dir = value; }
        

        public PhotoFolder(string exifTool, string dir)
        {
            exifToolPath = exifTool;
            this.dir = dir;
            this.Items = new ObservableCollection<PhotoVM>();
        }

        /// <summary>
        /// The list goes out by reference, so anything the caller adds to it changes
        /// exifToolWriteParams itself.
        /// </summary>
        public (string, List<string>) GetExifToolParams()
        {
            return (exifToolPath, exifToolWriteParams);
        }

        /// <summary>
        /// Throws FileNotFoundException when the exiftool path does not exist. The progress
        /// callback goes straight to ReadDirectory. The method returns the second element of the
        /// ReadDirectory result unchanged.
        /// </summary>
        public string Read(Func<double, bool> callback = null)
        {

            if (!File.Exists(exifToolPath))
                throw new FileNotFoundException("exiftool");

            MetadataIO io = new MetadataIO(exifToolPath);
            var data = io.ReadDirectory(dir, callback);

            // Files whose SplitPath second part is equal end up in one group. For example, a raw
            // file and a jpg with the same base name become one item.
            var groupped = data.Item1.GroupBy(x => x.Filename.SplitPath().Item2);
            Items.Clear();
            foreach (var group in groupped)
            {
                PhotoMetadata meta = null;
                List<string> filenames = new List<string>();

                foreach (var p in group)
                {
                    // The first file's metadata object is reused for the whole group. Its Filename
                    // is overwritten with the group key, so the real names survive only in the
                    // filenames list.
                    if (meta == null)
                    {
                        meta = p;
                        filenames.Add(meta.Filename);
                        meta.Filename = group.Key;
                    }
                    else
                    {
                        // Numeric fields take the later non-null value. Text fields are merged
                        // through JoinMetaFields.
                        meta.Altitude = p.Altitude ?? meta.Altitude;
                        meta.City = JoinMetaFields(meta.City, p.City);
                        meta.Country = JoinMetaFields(meta.Country, p.Country);
                        meta.CountryCode = JoinMetaFields(meta.CountryCode, p.CountryCode);
                        meta.Lat = p.Lat ?? meta.Lat;
                        meta.Location = JoinMetaFields(meta.Location, p.Location);
                        meta.Lon = p.Lon ?? meta.Lon;
                        meta.State = JoinMetaFields(meta.State, p.State);

                        filenames.Add(p.Filename);
                    }
                }

                var p1 = new PhotoVM(meta);
                p1.Filenames = filenames;
                Items.Add(p1);
            }

            // Old track points are dropped along with the old items, so GPX data has to be loaded
            // again before pairing.
            gpxData.Clear();
            return data.Item2;
        }

        /// <summary>
        /// Subtracts timeShift minutes from the exposure time before searching for track points,
        /// then adds it back to the reported GpxTime. A point counts only if it lies less than 15
        /// minutes away. Items without an exposure time, or with no point in range, end up with
        /// null GPS fields.
        /// </summary>
        public void PairGPXData(int timeShift = 0, bool averaging = false)
        {
            foreach (var p in Items)
            {
                p.GpxLat = p.GpxLon = null;
                p.GpxTime = null;
                if (!p.ExposureTime.HasValue)
                    continue;

                var photoTime = p.ExposureTime.Value.AddMinutes(-timeShift);

                var closestBefore = gpxData.Where(x => x.Key <= photoTime).OrderByDescending(x => x.Key).FirstOrDefault();
                var closestAfter = gpxData.Where(x => x.Key >= photoTime).OrderBy(x => x.Key).FirstOrDefault();

                // FirstOrDefault on an empty match gives a default KeyValuePair, so a Key equal to
                // default means no point lies on that side.
                if (closestBefore.Key == default && closestAfter.Key == default)
                    continue;

                if (!averaging)
                {
                    // Without averaging, a point before the photo is preferred even when the point
                    // after it is closer.
                    if (closestBefore.Key != default && (photoTime - closestBefore.Key).TotalMinutes < 15 )
                    {
                        (p.GpxLat, p.GpxLon) = closestBefore.Value;
                        p.GpxTime = closestBefore.Key.AddMinutes(timeShift);
                        continue;
                    }


                    if (closestAfter.Key != default && (closestAfter.Key - photoTime).TotalMinutes < 15)
                    {
                        (p.GpxLat, p.GpxLon) = closestAfter.Value;
                        p.GpxTime = closestAfter.Key.AddMinutes(timeShift);
                        continue;
                    }
                }
                else
                {
                    // When only one side is within 15 minutes, that point is used as it is, with
                    // no interpolation.
                    if (closestAfter.Key == default || (closestAfter.Key - photoTime).TotalMinutes >= 15)
                    {
                        if (closestBefore.Key == default)
                            continue;
                        (p.GpxLat, p.GpxLon) = closestBefore.Value;
                        p.GpxTime = closestBefore.Key.AddMinutes(timeShift);
                        continue;
                    }

                    if (closestBefore.Key == default || (photoTime - closestBefore.Key).TotalMinutes >= 15)
                    {
                        (p.GpxLat, p.GpxLon) = closestAfter.Value;
                        p.GpxTime = closestAfter.Key.AddMinutes(timeShift);
                        continue;
                    }

                    // For a point before at 10:00:00, a point after at 10:01:00 and a photo at
                    // 10:00:15, the value is 45/60 = 0.75. The position is then 0.25 times the
                    // after point plus 0.75 times the before point, so the nearer point weighs
                    // more. If the photo time matches a point exactly, both sides are that same
                    // point and the value is 0.
                    double t_scale = closestAfter.Key == closestBefore.Key ? 0 : (closestAfter.Key - photoTime).TotalSeconds / (closestAfter.Key - closestBefore.Key).TotalSeconds;

                    p.GpxLat = (1 - t_scale) * closestAfter.Value.Item1 + t_scale * closestBefore.Value.Item1;
                    p.GpxLon = (1 - t_scale) * closestAfter.Value.Item2 + t_scale * closestBefore.Value.Item2;
                    // Reports the timestamp of whichever point got the larger weight.
                    p.GpxTime = (t_scale < 0.5 ? closestAfter.Key : closestBefore.Key).AddMinutes(timeShift);
                }

            }
        }

        /// <summary>
        /// Loads only the .gpx files at the top level of the folder, not those in subdirectories.
        /// </summary>
        public void LoadGPX()
        {
            foreach (var path in Directory.EnumerateFiles(dir, "*.gpx"))
            {
                LoadGPX(path);
            }
        }

        public void LoadGPX(string path)
        {
            var gpx = new GPX(path);

            foreach (var track in gpx.Tracks)
            {
                foreach (var segment in track.Segments)
                {
                    // Waypoints without a timestamp are skipped because the timestamp is the
                    // dictionary key.
                    foreach (var wpt in segment.Where(x => x.Time.HasValue))
                    {
                        if (!gpxData.ContainsKey(wpt.Time.Value))
                            gpxData.Add(wpt.Time.Value, (wpt.Lat, wpt.Lon));
                        else
                            gpxData[wpt.Time.Value] = (wpt.Lat, wpt.Lon);
                    }
                }
            }
        }

        public bool ContainsGpx()
        {
            return Directory.EnumerateFiles(dir, "*.gpx").Any();
        }

        public void ClearGPX()
        {
            gpxData.Clear();
            foreach (var p in Items)
            {
                p.GpxLat = null;
                p.GpxLon = null;
                p.GpxTime = null;
            }
        }

        /// <summary>
        /// Returns the other value when one is null or empty. Values that match after lowercasing
        /// and trimming keep the first spelling, so "Praha" and " praha " give "Praha". Any other
        /// pair gives "meta1, meta2".
        /// </summary>
        string JoinMetaFields(string meta1, string meta2)
        {
            if (meta1.IsNullOrEmpty())
                return meta2;
            if (meta2.IsNullOrEmpty())
                return meta1;

            if (meta1.ToLower().Trim() == meta2.ToLower().Trim())
                return meta1;

            return $"{meta1}, {meta2}";
        }
    }
}
