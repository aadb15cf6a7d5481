/*
 * reads and writes photo location and time tags by running the exiftool program at the path given
 * to MetadataIO. ReadDirectory sends the supported image files of one directory to exiftool in
 * batches of 25, and ReadFewFiles parses the text output line by line into PhotoMetadata objects.
 * Write builds exiftool arguments from the fields that differ between two PhotoMetadata objects
 * and runs exiftool once per file. Each call gathers exiftool's error output into a log string for
 * the caller, and the progress callback lives in a field that OnProgress reads while a directory
 * is being read
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using Medallion.Shell;
using System.Globalization;

namespace BellaRa
{
    /// <summary>
    /// one photo's position, times and place names; Lat and Lon are tied, so clearing one clears
    /// the other
    /// </summary>
    [Serializable]
    public class PhotoMetadata
    {
        public string Filename { get; set; }

        private double? _Lat;
        public double? Lat
        {
            get
            {
                return _Lat;
            }
            // values at or beyond ±90 are silently ignored and the old latitude stays; null passes
            // the check because a lifted comparison with null is false, and it then clears Lon as
            // well, while setting a number leaves Lon as it was
            set
            {
                if (value >= 90 || value <= -90)
                    return;
                _Lat = value;
                _Lon = value == null ? (double?)null : _Lon;
            }
        }
        private double? _Lon;
        public double? Lon
        {
            get
            {
                return _Lon;
            }
            // same rule as Lat with a limit of ±180: 200 is dropped and the old value kept, null
            // clears both coordinates
            set
            {
                if (value >= 180 || value <= -180)
                    return;
                _Lon = value;
                _Lat = value == null ? (double?)null : _Lat;
            }
        }


        public int? Altitude { get; set; }
        public DateTime? GPSReadTime { get; set; }
        public DateTime? ExposureTime { get; set; }
        public string Country { get; set; }
        public string CountryCode { get; set; }
        public string State { get; set; }
        public string City { get; set; }
        public string Location { get; set; }

        /// <summary>
        /// copies each of the eleven properties into a new object; the coordinates go through the
        /// Lat and Lon setters, not the backing fields
        /// </summary>
        public PhotoMetadata GetCopy()
        {
            return new PhotoMetadata()
            {
                Altitude = Altitude,
                City = City,
                Country = Country,
                CountryCode = CountryCode,
                ExposureTime = ExposureTime,
                Filename = Filename,
                GPSReadTime = GPSReadTime,
                Lat = Lat,
                Location = Location,
                Lon = Lon,
                State = State
            };
        }
    }

    public class MetadataIO
    {
        /// <summary>
        /// upper-case extensions matched against the upper-cased extension of each file in
        /// ReadDirectory; files with other extensions are never passed to exiftool
        /// </summary>
        List<String> supportedExtensions = new List<string>() { "CRW", "CIFF", "DNG", "JP2", "JPF", "JPM", "JPX", "JPEG",
                                                                "JPG", "JPE", "MEF", "MRW", "NEF", "ORF", "PEF", "RAF",
                                                                "RAW", "RW2", "RWL", "SR2", "SRW", "TIFF", "TIF", "X3F" };
        string exiftoolPath;

        /// <summary>
        /// throws at once when no file exists at exiftoolPath, so an instance always starts with a
        /// program path that existed
        /// </summary>
        public MetadataIO(string exiftoolPath)
        {
            if (!File.Exists(exiftoolPath))
                throw new Exception("Exiftool nenalzen!");
            this.exiftoolPath = exiftoolPath;
        }

        /// <summary>
        /// set by every ReadDirectory call and read by OnProgress, so it always belongs to the call
        /// that ran last
        /// </summary>
        Func<double, bool> progressCallBack;
        /// <summary>
        /// before each batch the share already done is reported, and a true answer from the
        /// callback stops, keeping the results read so far; e.g. 60 files give batches at 0, 25 and
        /// 50 with progress 0, about 0.417 and about 0.833, then 1.0
        /// </summary>
        public (List<PhotoMetadata>, string) ReadDirectory(string dir, Func<double, bool> Progress = null)
        {
            progressCallBack = Progress;
            var result = new List<PhotoMetadata>();
            var files = Directory.EnumerateFiles(dir).Where(x => supportedExtensions.Contains(x.SplitPath().Extension.ToUpper()));

            // a directory with no supported files returns an empty list and an empty log without
            // calling the callback
            if (!files.Any())
                return (result, "");

            string log = "";

            for (int i = 0; i < files.Count(); i += 25)
            {
                if (OnProgress((double)i / files.Count()))
                    break;
                log += ReadFewFiles(result, files.Skip(i).Take(25));
            }
            // 1.0 is reported also after a stop, so a progress display ends full
            OnProgress(1.0);
            return (result, log);
        }
        /// <summary>
        /// appends to res one PhotoMetadata per photo block of exiftool's output and returns
        /// exiftool's error text
        /// </summary>
        private string ReadFewFiles(List<PhotoMetadata> res, IEnumerable<string> files)
        {
            var cmd = Medallion.Shell.Command.Run(exiftoolPath,
                new string[] { "-filename", "-*gps*", "-city*", "-*state*", "-*country*", "-*location*", "-*original*", "-n", "-charset", "iptc=Latin2", "-charset", "exif=Latin2", "-charset", "filename=latin2" }.Concat(files).ToArray(),
            o => o.Encoding(Encoding.UTF8));

            var result = cmd.StandardOutput.GetLines().ToList();
            // with several files exiftool begins each file's block with a line of "======== " and
            // its path; without such lines the output is treated as one block starting at the
            // first line
            var containsEmbededFilenames = result.Where(x => x.StartsWith("======== ")).Any();
            string log = cmd.StandardError.ReadToEnd();
            for (int i = 0; i < result.Count(); i++)
            {
                if (!containsEmbededFilenames || result[i].StartsWith("======== "))
                {
                    var ph = new PhotoMetadata();
                    // Substring(9) drops the nine-character "======== " prefix, so "========
                    // D:/img/a.jpg" becomes "D:/img/a.jpg"; a later File Name line replaces it
                    ph.Filename = result[i].Substring(9).Trim();

                    // j walks the tag lines of this block up to the next header line, and i
                    // follows j so the outer loop resumes after the block
                    for (int j = i + (containsEmbededFilenames ? 1 : 0); j < result.Count() && !result[j].StartsWith("======== "); j++)
                    {
                        // fresh for each line, so in the Latitude and Longitude cases they are
                        // always true and the value keeps the sign exiftool printed; a Ref line
                        // then forces the sign of a coordinate already read, from N or E versus
                        // anything else
                        var sign_lat = true;
                        var sign_lon = true;
                        // split at the first colon only, so "Date/Time Original : 2019:05:01
                        // 12:30:00" gives the key "Date/Time Original" and the value "2019:05:01
                        // 12:30:00"
                        var pair = result[j].Split(new[] { ':' }, 2).Select(x => x.Trim());
                        switch (pair.First())
                        {
                            case "File Name":
                                // the full path is built from the folder of the batch's first
                                // file; ReadDirectory takes all files from one directory, so that
                                // folder fits every entry
                                ph.Filename = files.First().SplitPath().Folder + @"\" + pair.Last();
                                break;
                            case "GPS Latitude Ref":
                                sign_lat = pair.Last().ToLower() == "n";
                                if (ph.Lat != null)
                                    ph.Lat = (sign_lat ? Math.Abs((double)ph.Lat) : -Math.Abs((double)ph.Lat));
                                break;
                            case "GPS Longitude Ref":
                                sign_lon = pair.Last().ToLower() == "e";
                                if (ph.Lon != null)
                                    ph.Lon = (sign_lon ? Math.Abs((double)ph.Lon) : -Math.Abs((double)ph.Lon));
                                break;
                            case "GPS Latitude":
                                {
                                    double lat = Convert.ToDouble(pair.Last(), CultureInfo.InvariantCulture);
                                    // a latitude above 90 is skipped; values at or below -90 reach
                                    // the setter, which drops them
                                    if (lat > 90)
                                        continue;
                                    ph.Lat = lat * (sign_lat ? +1 : -1);
                                    break;
                                }
                            case "GPS Longitude":
                                {
                                    double lon = Convert.ToDouble(pair.Last(), CultureInfo.InvariantCulture);
                                    if (lon > 180)
                                        continue;
                                    ph.Lon = lon * (sign_lon ? +1 : -1);
                                    break;
                                }
                            case "GPS Altitude":
                                {
                                    // Math.Round rounds halves to even, so 312.5 gives 312 and
                                    // 313.5 gives 314
                                    var alt = (int)Math.Round(Convert.ToDouble(pair.Last(), CultureInfo.InvariantCulture));
                                    ph.Altitude = alt;
                                    break;
                                }
                            // the first value from either tag name is stored and later ones merge
                            // through JoinSimilarMetaData; CountryCode, State and Location follow
                            // the same rule
                            case "Country-Primary Location Name":
                            case "Country":
                                if (ph.Country == null || ph.Country.Length == 0)
                                    ph.Country = pair.Last();
                                else
                                    ph.Country = JoinSimilarMetaData(ph.Country, pair.Last());
                                break;
                            case "Country-Primary Location Code":
                            case "Country Code":
                                if (ph.CountryCode == null || ph.CountryCode.Length == 0)
                                    ph.CountryCode = pair.Last();
                                else
                                    ph.CountryCode = JoinSimilarMetaData(ph.CountryCode, pair.Last());
                                break;
                            case "Province-State":
                            case "State":
                                if (ph.State == null || ph.State.Length == 0)
                                    ph.State = pair.Last();
                                else
                                    ph.State = JoinSimilarMetaData(ph.State, pair.Last());
                                break;
                            // City has a single source tag here, and the last City line wins
                            case "City":
                                ph.City = pair.Last();
                                break;
                            case "Sub-location":
                            case "Location":
                                if (ph.Location == null || ph.Location.Length == 0)
                                    ph.Location = pair.Last();
                                else
                                    ph.Location = JoinSimilarMetaData(ph.Location, pair.Last());
                                break;
                            case "Date/Time Original":
                                {
                                    DateTime t;
                                    // the date part uses colons as exiftool prints it; a value
                                    // that doesn't fit, such as "0000:00:00 00:00:00", leaves
                                    // ExposureTime unset
                                    if (!DateTime.TryParseExact(pair.Last(), "yyyy:MM:dd HH:mm:ss",
                                               CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out t))
                                        break;
                                    ph.ExposureTime = t;
                                    break;
                                }
                            case "GPS Date/Time":
                                {
                                    DateTime pt;
                                    // needs exactly two fraction digits and a trailing Z, as in
                                    // "2019:05:01 10:30:00.00Z"; any other form leaves GPSReadTime
                                    // unset
                                    if (DateTime.TryParseExact(pair.Last(), "yyyy:MM:dd HH:mm:ss.ffZ",
                                                               CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out pt))
                                        ph.GPSReadTime = pt;
                                    break;
                                }
                        }
                        i = j;
                    }

                    // a photo without a capture time is kept only when its extension passes the In
                    // check for jpg, png or tif, so other formats without one drop out
                    if (ph.ExposureTime != null || ph.Filename.SplitPath().Extension.In("jpg", "png", "tif", true))
                        res.Add(ph);
                }
            }
            return log;
        }

        /// <summary>
        /// compares case-insensitively after trimming; if one value begins with the other, trailing
        /// dots ignored, the one that begins with the other is kept, otherwise both are joined with
        /// "/". E.g. "Praha" and "praha" give "Praha", "Czech Rep." and "Czech Republic" give
        /// "Czech Republic", "Praha" and "Brno" give "Praha/Brno"; an empty appended value keeps
        /// the existing one
        /// </summary>
        static string JoinSimilarMetaData(string existingMeta, string appendedMetaData)
        {
            existingMeta = existingMeta.Trim();
            appendedMetaData = appendedMetaData.Trim();
            if (existingMeta.ToLower() != appendedMetaData.ToLower())
            {
                if (existingMeta.ToLower().StartsWith(appendedMetaData.ToLower().Trim('.')))
                    return existingMeta;
                if (appendedMetaData.ToLower().StartsWith(existingMeta.ToLower().Trim('.')))
                    return appendedMetaData;
                return existingMeta += "/" + appendedMetaData;
            }
            return existingMeta;
        }

        /// <summary>
        /// sets each file's last write time to the exposure time, and does nothing when there is
        /// none; the first failing file stops the loop and its exception message is returned, while
        /// an empty string means every file was set
        /// </summary>
        public string RestoreTimeStamp(PhotoMetadata ph, List<string> filenames)
        {
            try
            {
                foreach (var fn in filenames)
                {
                    if (ph.ExposureTime != null)
                        File.SetLastWriteTime(fn, (DateTime)ph.ExposureTime);
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            return "";
        }


        /// <summary>
        /// runs exiftool once per file with only the tags whose value differs between current and
        /// previous, so unchanged fields are not touched; Success is false when the collected error
        /// output contains "Error:", so warnings alone still count as success
        /// </summary>
        internal (bool Success, string Log) Write(List<string> filenames, PhotoMetadata current, PhotoMetadata previous, bool keepTimeStamp, bool createBackups)
        {

            string log = "";
            StringBuilder hardArgsFile = new StringBuilder();


            foreach (var fn in filenames)
            {
                var args = new List<string>();

                #region Pripravime 
         
                args.Add("-charset");
                args.Add("iptc=UTF8");
                args.Add("-charset");
                args.Add("exif=UTF8");
                args.Add("-charset");
                args.Add("UTF8");
                args.Add("-charset");
                args.Add(@"Filename=");
                args.Add("-codedcharacterset=UTF8");

                // -P keeps the file's modification time, and -overwrite_original writes without
                // leaving an _original backup copy
                if (keepTimeStamp)
                    args.Add("-P");

                if (!createBackups)
                    args.Add("-overwrite_original");

                // an empty assignment such as "-GPSAltitude=" makes exiftool delete the tag; a
                // value is written as a magnitude plus a reference, so altitude -12 gives
                // "-GPSAltitude=12" and "-GPSAltitudeRef=below"
                if (current.Altitude != previous.Altitude)
                {
                    if (current.Altitude != null)
                    {
                        args.Add($"-GPSAltitude={Math.Abs((int)current.Altitude).ToString(CultureInfo.InvariantCulture)}");
                        args.Add($"-GPSAltitudeRef=" + ((int)current.Altitude >= 0 ? "above" : "below"));
                    }
                    else
                        args.Add($"-GPSAltitude=");
                }
                // latitude -33.9 gives "-GPSLatitude=33.9" and "-GPSLatitudeRef=S", zero counts as
                // N, and longitude works the same with E and W
                if (current.Lat != previous.Lat)
                {
                    if (current.Lat != null)
                    {
                        args.Add($"-GPSLatitude={Math.Abs((double)current.Lat).ToString(CultureInfo.InvariantCulture)}");
                        args.Add($"-GPSLatitudeRef=" + ((double)current.Lat >= 0 ? "N" : "S"));
                    }                        
                    else
                        args.Add($"-GPSLatitude=");
                } 
                if (current.Lon != previous.Lon)
                {
                    if (current.Lon != null)
                    {
                        args.Add($"-GPSLongitude={Math.Abs((double)current.Lon).ToString(CultureInfo.InvariantCulture)}");
                        args.Add($"-GPSLongitudeRef=" + ((double)current.Lon >= 0 ? "E" : "W"));
                    }
                    else                       
                        args.Add($"-GPSLongitude=");
                }         
                if (current.ExposureTime != previous.ExposureTime)
                {
                    if (current.ExposureTime != null)
                    {
                        // exiftool's colon date format; the same value goes into all four date
                        // tags, and clearing deletes all four
                        var et = ((DateTime)current.ExposureTime).ToString("yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture);
                        args.Add($"-DateCreated={et}");
                        args.Add($"-CreateDate={et}");
                        args.Add($"-DateTimeOriginal={et}");
                        args.Add($"-ModifyDate={et}");
                    }
                    else
                    {
                        args.Add($"-DateCreated=");
                        args.Add($"-CreateDate=");
                        args.Add($"-ModifyDate=");
                        args.Add($"-DateTimeOriginal=");
                    }                        
                }

                // text tags go into hardArgsFile instead of args, and each changed field is
                // written under both of the tag names that ReadFewFiles reads it from
                if (current.City != previous.City)
                    SaveTextField("City", current.City, hardArgsFile);
                if (current.Country != previous.Country)
                {
                    SaveTextField("Country", current.Country, hardArgsFile);
                    SaveTextField("Country-PrimaryLocationName", current.Country, hardArgsFile);
                }
                if (current.CountryCode != previous.CountryCode)
                {
                    SaveTextField("Country-PrimaryLocationCode", current.CountryCode, hardArgsFile);
                    SaveTextField("CountryCode", current.CountryCode, hardArgsFile);
                }
                if (current.Location != previous.Location)
                {
                    SaveTextField("Location", current.Location, hardArgsFile);
                    SaveTextField("Sub-location", current.Location, hardArgsFile);
                }
                if (current.State != previous.State)
                {
                    SaveTextField("Province-State", current.State, hardArgsFile);
                    SaveTextField("State", current.State, hardArgsFile);
                }

                string file = "";
                // exiftool reads the file given after -@ as further arguments, one per line; the
                // file is written as UTF-8 and deleted once exiftool has finished
                if (hardArgsFile.Length > 0)
                {
                    file = Path.GetTempFileName();
                    File.WriteAllText(file, hardArgsFile.ToString(), Encoding.UTF8);
                    args.Add("-@");
                    args.Add(file);
                }


                args.Add(fn);
                #endregion

                var cmd = Medallion.Shell.Command.Run(exiftoolPath, args.ToArray());

                // only the error text is kept for the log; the standard output is read and dropped
                var readError = cmd.StandardError.ReadToEnd();

                var readOutput = cmd.StandardOutput.GetLines().ToArray();

                log += readError;

                if (!file.IsNullOrEmpty())
                {
                    File.Delete(file);
                }
            }

            return (!log.Contains("Error:"), log);
        }

        /// <summary>
        /// adds one argument line; CR and LF become spaces so a multi-line value stays a single
        /// line of the argument file, and a null or empty value gives "-Tag=", which deletes the
        /// tag
        /// </summary>
        private static void SaveTextField(string tagName, string tagValue, StringBuilder args)
        {
            if (!tagValue.IsNullOrEmpty())
            {                
                args.AppendLine($"-{tagName}={tagValue.Replace("\r", " ").Replace("\n", " ")}");
            }
            else
            {
                args.AppendLine($"-{tagName}=");
            }
        }

        /// <summary>
        /// runs exiftool with v as its only argument and returns the standard output lines joined
        /// by CRLF; the error output is read but not returned
        /// </summary>
        internal string ReadMetadata(string v)
        {
            var cmd = Medallion.Shell.Command.Run(exiftoolPath, v);
            var readOut = String.Join("\r\n", cmd.StandardOutput.GetLines().ToArray());
            var readError = cmd.StandardError.ReadToEnd();
            return readOut;
        }

        /// <summary>
        /// passes on the callback's answer, true meaning stop; with no callback it never stops
        /// </summary>
        private bool OnProgress(double progress)
        {
            if (progressCallBack != null)
                return progressCallBack.Invoke(progress);
            return false;
        }
    }
}
