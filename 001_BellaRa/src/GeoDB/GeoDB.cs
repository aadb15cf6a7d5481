/*
 * Answers reverse geocoding questions against a SQLite file. For a latitude and longitude it finds
 * the stored features whose bounding box contains the point, confirms each one with a polygon or
 * distance test, and reduces the matches to country, state, district, city, quarter, local place
 * names and points of interest. The constructor opens the connection, checks the format number and
 * loads the per-country admin level table that the conversion step needs to normalize OSM
 * admin_level values. GetRawData feeds ConvertDataToLocation, which GetIptc and GetLocationInfo
 * wrap; GetIptc can also search nearby for a settlement when no municipality boundary matched.
 * Both wrappers first set instance flags that GetBestName reads to choose between local,
 * translated and international names. Close must be called last, and OneTimeFix is a maintenance
 * routine that rewrites the stored coordinates.
 */
using BellaRa;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static GeoDB.GeoDB;

namespace GeoDB
{
    public class GeoDB
    {
        /// <summary>
        /// The constructor rejects a file whose FormatCompatibility is above this number and
        /// accepts equal or lower values.
        /// </summary>
        public static readonly int DbVersion = 100;
        public static readonly int CompatibleDbVersion = 100;
        /// <summary>
        /// Compared with the ISO3166-1:alpha3 code of the level-2 boundary that contains the point.
        /// A match sets InMyCountry, which makes GetBestName return the local 'n' name whenever one
        /// exists.
        /// </summary>
        public static readonly string MyCountryCode = "CZE";

        private string dbFileName;
        private System.Data.SQLite.SQLiteConnection Conn { get; set; }
        /// <summary>
        /// Maps (country code, OSM admin_level) to the normalized AdminLevel. LoadAdminLevels fills
        /// it once in the constructor, and GetAdminLevel and GetIptc read it.
        /// </summary>
        private Dictionary<(string, int), AdminLevel> adminLevels;
        /// <summary>
        /// Name-choice switches read by GetBestName. They are instance state that every GetIptc and
        /// GetLocationInfo call overwrites, so concurrent queries on one instance affect each
        /// other's name choice.
        /// </summary>
        private bool preferTranslatedNames = true;
        private bool thenPreferInternationalNames = true;

        public GeoDB(string filename)
        {
            dbFileName = filename;
            // Checked before opening because SQLite would otherwise create a new empty database
            // file at this path.
            if (!File.Exists(filename))
            {
                throw new FileNotFoundException(filename);
            }

            Conn = new System.Data.SQLite.SQLiteConnection($"Data Source={filename};Version=3;");
            Conn.Open();
            // Reads the format number from the GeoDB table. A null result or a number newer than
            // DbVersion closes the connection before throwing, so no open handle is left behind.
            var t = new System.Data.SQLite.SQLiteCommand("SELECT FormatCompatibility FROM GeoDB",Conn).ExecuteScalar();
            if (t == null || Convert.ToInt16(t) > DbVersion)
            {
                Close();
                throw new Exception("Invalid or not supported GeoDB format");
            }
            
            // Needs the open connection. After this, every admin level lookup uses only the
            // in-memory map.
            LoadAdminLevels();
        }

        public void Close()
        {
            // Conn becomes null, so any later query or Close on this instance fails; call it last.
            Conn.Close();
            Conn = null;
        }

        public string GetDbVersion()
        {
            return Convert.ToString(new System.Data.SQLite.SQLiteCommand("SELECT Build FROM GeoDB",Conn).ExecuteScalar());
            
        }

        public string GetDbName()
        {
            return Convert.ToString(new System.Data.SQLite.SQLiteCommand("SELECT Description FROM GeoDB", Conn).ExecuteScalar());

        }

        /// <summary>
        /// Builds the IPTC fields from ConvertDataToLocation and then folds the finer parts into
        /// them: the district into State, the quarter and POIs into Location. The default options
        /// turn on only IncludeQuarterToLocation, so translated names are not preferred unless
        /// PreferTranslatedNames is passed. expandCityBy is a search radius in the same units as
        /// GeoResult.Distance; zero or less disables the city search.
        /// </summary>
        public IptcLocation GetIptc(double lat, double lon, double expandCityBy, IptcOptions options = IptcOptions.IncludeQuarterToLocation)
        {
            IptcLocation res = new IptcLocation();

            List<GeoResult> data = GetRawData(lat, lon);

            // Must be set before ConvertDataToLocation and GetBestName run, since both depend on
            // these fields.
            preferTranslatedNames = options.HasFlag(IptcOptions.PreferTranslatedNames);
            thenPreferInternationalNames = options.HasFlag(IptcOptions.ThenPreferInternational);

            LocationInfo li = ConvertDataToLocation((lat, lon), data);

            res.City = li.City;
            res.Country = li.Country;
            res.CountryCode = li.CountryCode;
            res.State = li.State;

            // When the district is going to be appended to State, a Location that only repeats the
            // district name is not copied, so the name does not appear twice.
            if (!(options.HasFlag(IptcOptions.AppendDistrictToProvince)) || li.Location != li.District)
            {
                res.Location = li.Location;
            }

            // Runs only when no municipality boundary matched but the country is known. It takes
            // the OSM level that the admin table maps to Municipality for that country (0 when the
            // table has none) and looks for the nearest city, town, village or hamlet place within
            // expandCityBy.
            if (res.City.IsNullOrEmpty() && !res.CountryCode.IsNullOrEmpty() && expandCityBy > 0)
            {
                // find the wider justifiable place data
                
                int level = adminLevels
                    .Where(x => x.Key.Item1 == res.CountryCode && x.Value == AdminLevel.Municipality)
                    .Select(x => x.Key.Item2).FirstOrDefault();

                // includeBoundaries is false because only the names and the distance are needed
                // here.
                GeoResult wplace = GetWiderPlaceData(lat, lon, level, expandCityBy, false);

                if (wplace !=null)
                {
                    res.City = GetBestName(wplace, li.InMyCountry);
                }

            }

            // Example: State 'Region' and District 'North' give 'Region, North'; an empty State
            // becomes just 'North'.
            if (!li.District.IsNullOrEmpty()  && options.HasFlag(IptcOptions.AppendDistrictToProvince))
            {
                res.State = res.State.IsNullOrEmpty() ? li.District : res.State + ", " + li.District;
            }

            if (!li.Quarter.IsNullOrEmpty() && options.HasFlag(IptcOptions.IncludeQuarterToLocation))
            {
                res.Location = res.Location.IsNullOrEmpty() ? li.Quarter : res.Location + ", " + li.Quarter;
            }

            // POIs go last, nearest first, joined by commas. For example, Location 'Old Town' with
            // POIs Tower at 20 m and Bridge at 50 m gives 'Old Town, Tower, Bridge'. POIs taken
            // from area matches have distance 0, and OrderBy is stable, so they keep their list
            // order.
            var pois = li.Pois.OrderBy(x => x.Distance).Select(x => x.Name);
            var strpois = String.Join(", ", pois);
            res.Location = res.Location.IsNullOrEmpty() ? strpois : res.Location + (strpois.IsNullOrEmpty() ? "" : ", " ) + strpois;

            return res;
        }

        /// <summary>
        /// Runs the same pipeline as GetIptc without flattening. International and English names
        /// stay as fallbacks, and alwaysPreferLocalNames true makes GetBestName try the local name
        /// first everywhere.
        /// </summary>
        public LocationInfo GetLocationInfo(double lat, double lon, bool alwaysPreferLocalNames = false)
        {
            preferTranslatedNames = !alwaysPreferLocalNames;
            thenPreferInternationalNames = true;
            var data = GetRawData(lat, lon);
            return ConvertDataToLocation((lat, lon), data);
        }

        /// <summary>
        /// Searches in two stages. The SQL query keeps only rows whose stored bounding box,
        /// inclusive, contains the point in the integer form from GeoHelper.DegreeToInt32.
        /// TestIfInAndReadMetrics then does the exact polygon or distance test, and names and
        /// features are parsed only for rows that pass.
        /// </summary>
        public List<GeoResult> GetRawData(double lat, double lon, bool includeBoundaries = true)
        {
            int lat32 = GeoHelper.DegreeToInt32(lat);
            int lon32 = GeoHelper.DegreeToInt32(lon);

            string query = $"SELECT * FROM Features WHERE MinLat <= {lat32} AND MaxLat >={lat32} AND MinLon <={lon32} AND MaxLon >= {lon32}";

            List<GeoResult> res = new List<GeoResult>();
            using (var cmd = new System.Data.SQLite.SQLiteCommand(query, Conn))
            using (System.Data.SQLite.SQLiteDataReader r = cmd.ExecuteReader())
            while (r.Read() && r.HasRows)
            {
                GeoResult gr = new GeoResult();
                // When includeBoundaries is false, the degree bounds and polygons of gr stay
                // unset, so later area comparisons have no geometry to work with.
                if (TestIfInAndReadMetrics(lat, lon, r, gr,includeBoundaries))
                {
                    gr.Names = ParseNames(Convert.ToString(r["Name"]));
                    gr.Features = ParseFeatures(Convert.ToString(r["FeatureTypes"]));
                    res.Add(gr);
                }

            }
            return res;
        }

        /// <summary>
        /// Finds the nearest settlement, a place feature with value city, village, town or hamlet,
        /// whose boundary or box lies within expandBy of the point. Returns null when none
        /// qualifies.
        /// </summary>
        public GeoResult GetWiderPlaceData(double lat, double lon, int osmAdminLevel, double expandBy, bool includeBoundaries = true)
        {
            int lat32 = GeoHelper.DegreeToInt32(lat);
            int lon32 = GeoHelper.DegreeToInt32(lon);

            // Converts the radius into degree offsets that widen the SQL box on every side. The
            // longitudinal degree length depends on latitude, so the lon offset changes with it.
            // For example, with a degree length of 111 and expandBy 2, the latitude offset is
            // about 0.018 degree.
            int latCorrection = GeoHelper.DegreeToInt32(expandBy / GeoHelper.LatitudalDegreeLength());
            int lonCorrection = GeoHelper.DegreeToInt32(expandBy / GeoHelper.LongitudalDegreeLength(lat));

            // A coarse text prefilter. FeatureTypes is stored as 'key TAB value' lines, so the
            // first LIKE matches text containing 'place' followed by a tab, and the second matches
            // a tab followed by the digits of osmAdminLevel anywhere in the text. The exact
            // settlement check is done in C# below.
            string query = $"SELECT * FROM Features WHERE " +
                $" (FeatureTypes LIKE '%place' || CAST(X'09' AS TEXT) || '%' OR FeatureTypes LIKE '%' || CAST(X'09' AS TEXT) || '{osmAdminLevel}%') AND" +
                $" MinLat <= {lat32+latCorrection} AND MaxLat >={lat32 - latCorrection} AND MinLon <={lon32+ lonCorrection} AND MaxLon >= {lon32- lonCorrection}";

            List<GeoResult> res = new List<GeoResult>();
            using (var cmd = new System.Data.SQLite.SQLiteCommand(query, Conn))
            using (System.Data.SQLite.SQLiteDataReader r = cmd.ExecuteReader())
            while (r.Read() && r.HasRows)
            {
                GeoResult gr = new GeoResult();
                // Note that the area error may be larger than to be expected
                gr.Features = ParseFeatures(Convert.ToString(r["FeatureTypes"]));
                // The place test runs before the distance test, so the polygon distance is
                // computed only for settlements.
                if (gr.Features.Keys.Contains("place") &&  gr.Features["place"].In("city","village","town","hamlet",true) && 
                    TestIfNearAndReadMetrics(lat, lon, r, expandBy, gr, includeBoundaries))
                {
                    
                    gr.Names = ParseNames(Convert.ToString(r["Name"]));
                    
                    res.Add(gr);
                }
            }
            // The nearest match wins; FirstOrDefault yields null on an empty list.
            return res.OrderBy(x => x.Distance).FirstOrDefault();
        }

        /// <summary>
        /// Console debug listing. '[A]' marks a row with a boundary polygon and '[N]' one without.
        /// With details it also prints every name and feature, and then either the box height or
        /// the point counts of the boundary, inner envelope and outer envelope.
        /// </summary>
        public static void DumpData(List<GeoResult> data, bool details = false)
        {
            foreach (GeoResult d in data)
            {
                string N = d.Boundary == null ? "N" : "A";
                Console.WriteLine($"[{N}] {d.Names.First().Value,-30} {GetFeatureString(GetMostImportantFeature(d.Features))}");
                if (details)
                {
                    foreach (var f in d.Names)
                    {
                        Console.WriteLine("==> " + GetFeatureString(f));
                    }
                    foreach (var f in d.Features)
                    {
                        Console.WriteLine("--> " + GetFeatureString(f));
                    }
                    if (N == "N")
                    {
                        // Height of the box in metres: the latitude span in degrees times the
                        // degree length, times 1000. The bounds are filled only when the data was
                        // read with includeBoundaries true; otherwise this prints 0.
                        int perimeter = (int)(GeoHelper.LatitudalDegreeLength() * (d.MaxLat - d.MinLat) * 1000);
                        Console.WriteLine($"..> Perimeter {perimeter} m");
                    }
                    else
                    {
                        Console.WriteLine($"..> Boundary {d.Boundary?.Count() ?? 0}/{d.OuterEnvelope?.Count() ?? 0}/{d.InnerEnvelope?.Count() ?? 0}");
                    }
                    Console.WriteLine();
                }
            }
        }


        /// <summary>
        /// A left fold over the candidates: the current winner is compared with each next area and
        /// the survivor is kept. An empty sequence throws from First, so callers pass only
        /// non-empty groups. The single-item shortcut skips the polygon work.
        /// </summary>
        private static GeoResult GetBestArea((double, double) position,IEnumerable<GeoResult> areas, AreaPreference areaPreference = AreaPreference.Inner)
        {
            if (areas.Count() == 1)
                return areas.First();

            var bestArea = areas.First();

            foreach (GeoResult area in areas.Skip(1))
            {
                bestArea = ChooseBetweenTwoAreas(position, bestArea, area, areaPreference);
            }
            return bestArea;
        }

        /// <summary>
        /// With the Inner bit set, a strictly contained area wins over its container. Overlapping
        /// or undecided pairs are settled by polygon area when either overlap flag is set.
        /// Otherwise GetDistanceTo from the point decides: a wins only if its value is strictly
        /// larger, and ties go to b.
        /// </summary>
        private static GeoResult ChooseBetweenTwoAreas((double, double) position, GeoResult a, GeoResult b, AreaPreference areaPreference = AreaPreference.Inner)
        {
            AreaRelation ar = GetAreaRelation(a, b);
            // we prefer inner envelope, and a is in B
            if (ar == AreaRelation.FirstInSecond && areaPreference.HasFlag(AreaPreference.Inner) )
            {
                return a;
            }
            // we prefer inner envelope, and b is in A
            if (ar == AreaRelation.SecondInFirst && areaPreference.HasFlag(AreaPreference.Inner))
            {
                return b;
            }
            // we prefer outer envelope, and a is in B
            if (ar == AreaRelation.FirstInSecond && (areaPreference & AreaPreference.Outer) != 0)
            {
                return b;
            }
            // we prefer outer envelope, and b is in A
            if (ar == AreaRelation.SecondInFirst && (areaPreference & AreaPreference.Outer) != 0)
            {
                return a;
            }

            if (areaPreference.HasFlag(AreaPreference.BiggerOverlapped) || areaPreference.HasFlag(AreaPreference.SmallerOverlapped))
            {
                // compare areas
                double area_a = new GeoPolygon(a.Boundary).GetArea();
                double area_b = new GeoPolygon(b.Boundary).GetArea();

                // Returns a only if BiggerOverlapped is set and a is strictly larger. Every other
                // case, including equal areas, returns b.
                return area_a > area_b && areaPreference.HasFlag(AreaPreference.BiggerOverlapped) ? a : b;
            }

            // otherwice looking for the centre nearest on

            double ar32 = new GeoPolygon(a.Boundary).GetDistanceTo((position.Item2,position.Item1));

            // The position is passed as (lon, lat), the reverse of the (lat, lon) tuple this
            // method receives.
            double br32 = new GeoPolygon(b.Boundary).GetDistanceTo((position.Item2, position.Item1));


            return ar32 > br32 ? a : b;
        }

        /// <summary>
        /// Decides containment in up to three steps. First a strict bounding box test; then, when
        /// both rows have envelopes, tests on the simplified inner and outer envelopes; and last an
        /// overlap test on the full boundary polygons. Boxes where neither strictly contains the
        /// other are reported as Overlapped with no polygon work.
        /// </summary>
        private static AreaRelation GetAreaRelation (GeoResult a, GeoResult b)
        {
            // test whether are completely overlapping
            bool ainb = a.MinLat > b.MinLat && a.MaxLat < b.MaxLat && a.MinLon > b.MinLon && a.MaxLon < b.MaxLon;
            bool bina = b.MinLat > a.MinLat && b.MaxLat < a.MaxLat && b.MinLon > a.MinLon && b.MaxLon < a.MaxLon;

            if (!ainb && !bina)
                return AreaRelation.Overlapped;

            // In each branch, the contained candidate's inner envelope is first checked against
            // the container's outer envelope, and any overlap means Overlapped. Then the
            // candidate's outer envelope is checked against the container's inner envelope, and no
            // overlap means contained. Any other outcome falls through to the full boundary test.
            if (a.OuterEnvelope !=null && b.OuterEnvelope != null)
            {
                if (ainb && !bina)
                {
                    // we need to find out if the A inner envelope is not in the B's outer envelope -> they are overlapping
                    GeoPolygon AInner = new GeoPolygon(a.InnerEnvelope);
                    GeoPolygon BOuter = new GeoPolygon(b.OuterEnvelope);
                    if (AInner.IsOverlapping(BOuter))
                    {
                        return AreaRelation.Overlapped;
                    }
                    // we need to find out if the B inner envelope is in the A's outer envelope -> A is in B
                    GeoPolygon AOuter = new GeoPolygon(a.OuterEnvelope);
                    GeoPolygon BInner = new GeoPolygon(b.InnerEnvelope);
                    if (!AOuter.IsOverlapping(BInner))
                    {
                        return AreaRelation.FirstInSecond;
                    }

                }
                
                else if (!ainb && bina) // if b is in A
                {
                    // we need to find out if the B inner envelope is not in the A's outer envelope -> they are overlapping
                    GeoPolygon BInner = new GeoPolygon(b.InnerEnvelope);
                    GeoPolygon AOuter = new GeoPolygon(a.OuterEnvelope);
                    if (BInner.IsOverlapping(AOuter))
                    {
                        return AreaRelation.Overlapped;
                    }
                    // we need to find out if the A inner envelope is in the B's outer envelope -> B is in A
                    GeoPolygon BOuter = new GeoPolygon(b.OuterEnvelope);
                    GeoPolygon AInner = new GeoPolygon(a.InnerEnvelope);
                    if (!BOuter.IsOverlapping(AInner))
                    {
                        return AreaRelation.SecondInFirst;
                    }

                }
            }

            // OK now... we could not deterimine which area is takes other into it area from the data, so we need to do it the hard way
            GeoPolygon AinnerByBoundary = new GeoPolygon(a.Boundary);
            GeoPolygon BinnerByBoundary = new GeoPolygon(b.Boundary);

            // Full boundaries decide last: any overlap means Overlapped. Otherwise the bounding
            // box result from the start is used.
            if (AinnerByBoundary.IsOverlapping(BinnerByBoundary))
            {
                return AreaRelation.Overlapped;
            }
            // in this case if the previous result was right, that this is correct enough
            if (ainb && !bina)
            {
                return AreaRelation.FirstInSecond;
            }
            else if (!ainb && bina)
            {
                return AreaRelation.SecondInFirst;
            }

            if (AinnerByBoundary.Contains(BinnerByBoundary.Points.First()))
            {
                return AreaRelation.SecondInFirst;
            }
            return AreaRelation.FirstInSecond;
        }

        /// <summary>
        /// Decodes a blob of consecutive little-endian Int32 pairs into tuples, the inverse of
        /// CoordsToBlob. An SQL NULL column gives null rather than an empty list, and callers use
        /// that to tell point-like rows from areas. A blob whose length is not a multiple of 8
        /// throws EndOfStreamException on the last partial read.
        /// </summary>
        private static List<(int, int)> BoundaryBlobToCoords(object blob)
        {
            if (blob.GetType().Name == "DBNull")
                return null;

            List<(int, int)> res = new List<(int, int)>();

            using (BinaryReader reader = new BinaryReader(new MemoryStream((byte[])blob)))
            {
                while (reader.BaseStream.Length != reader.BaseStream.Position)
                {
                    (int X, int Y) tuple;

                    tuple.X = reader.ReadInt32();
                    tuple.Y = reader.ReadInt32();
                    res.Add(tuple);
                }
            }

            return res;
        }

        /// <summary>
        /// Turns raw matches into a LocationInfo in three passes. The first picks one boundary per
        /// OSM admin level and maps them to country, state, district, city and quarter. The second
        /// classifies every match by its main feature to fill local places, quarter, city and POIs.
        /// The third removes names that repeat coarser ones.
        /// </summary>
        private LocationInfo ConvertDataToLocation((double, double) position, List<GeoResult> data)
        {
            LocationInfo result = new LocationInfo
            {
                Lat = position.Item1,
                Lon = position.Item2
            };



            List<GeoResult> elected = new List<GeoResult>();

            // Only area rows with an integer admin_level take part. Sorting numerically before
            // GroupBy makes the groups come out in ascending level order, because GroupBy keeps
            // the order of first appearance. This lets level 2 set the country code before the
            // finer levels need it.
            foreach (var region in data
                .Where(x => x.Features.ContainsKey("admin_level") // only if type is known

                && x.Boundary != null && x.Boundary.Any() // only if there area really ares
                && x.Features["admin_level"].IsInteger())
                .OrderBy(x => Convert.ToInt16(x.Features["admin_level"]))
                .GroupBy(x => x.Features["admin_level"]))
            {

                // Several boundaries with the same level can contain the point; one winner per
                // level is kept, preferring the innermost.
                elected.Add(GetBestArea(position, region, AreaPreference.Inner));
            }

            foreach (GeoResult e in elected)
            {
                // The country code comes from the level-2 boundary. Levels handled before it, such
                // as level 1, are skipped because CountryCode is still empty, and without a
                // level-2 match no admin names are set at all.
                if (e.Features.ContainsKey("ISO3166-1:alpha3") && e.Features["admin_level"] == "2")
                {
                    result.CountryCode = e.Features["ISO3166-1:alpha3"];
                    result.InMyCountry = result.CountryCode == MyCountryCode;
                }
                if (!result.CountryCode.IsNullOrEmpty() )
                {
                    short level = Convert.ToInt16(e.Features["admin_level"]);
                    // GetAdminLevel maps this country's OSM level to a normalized level. Levels
                    // missing from the table give None and are ignored.
                    var correctedLevel = GetAdminLevel(result.CountryCode, level);
                    if (correctedLevel != AdminLevel.None)
                    {
                        switch (correctedLevel)
                        {
                            case AdminLevel.Country:
                                result.Country = GetBestName(e, result.InMyCountry);
                                break;
                            case AdminLevel.State:
                                // Each field keeps its first value, so when two OSM levels map to
                                // the same normalized level, the lower OSM number, which is
                                // processed first, wins.
                                result.State = result.State.IsNullOrEmpty() ? GetBestName(e, result.InMyCountry) : result.State;
                                break;
                            case AdminLevel.District:
                                result.District = result.District.IsNullOrEmpty() ? GetBestName(e, result.InMyCountry) : result.District;
                                break;
                            case AdminLevel.Municipality:
                                result.City = result.City.IsNullOrEmpty() ? GetBestName(e, result.InMyCountry) : result.City;
                                break;
                            case AdminLevel.Quarter:
                                result.Quarter = result.Quarter.IsNullOrEmpty() ? GetBestName(e, result.InMyCountry) : result.Quarter;
                                break;
                        }
                    }
                }
            }

            // Second pass over all matches, including points without boundaries. They are grouped
            // by main feature with metaFeatures on, so city, town, village and hamlet places
            // collapse into 'populated/yes'. Administrative boundaries were handled above and are
            // skipped.
            foreach (var place in data.GroupBy(x => GetMostImportantFeature(x.Features, true)))
            {
                var l = place.ToList();
                if (GetFeatureString(place.Key) != "boundary/administrative")
                {
                    // if there is the bounds, hide the nonbounds, they are in the way
                    if (l.Where(x => x.Boundary != null).Any() && l.Where(x => x.Boundary == null).Any())
                    {
                        // Within one feature group, area matches are preferred over point matches
                        // of the same kind.
                        l = l.Where(x => x.Boundary != null).ToList();
                    }

                    // Areas are compared by containment; point-only groups take the entry with the
                    // smallest Distance.
                    if (l.Where(x => x.Boundary != null).Any())
                    {
                        GeoResult best = GetBestArea(position, l, AreaPreference.Inner);
                        ReadPoiToLocation( result, place.Key, best);
                    }
                    else
                    {
                        var best = l.OrderBy(x => x.Distance).First();
                        ReadPoiToLocation(result, place.Key, best);
                    }

                }
            }

            // clear uneccessery info

            // no [Quarter] if its same as the [City] tag
            if (result.Quarter == result.City)
            {
                result.Quarter = null;
            }

            // no POIs with the same or less granulity than the already placed name
            for (int i = result.Pois.Count - 1; i >= 0; i--)
            {
                // Iterates backwards so RemoveAt does not shift entries not yet visited. A POI
                // named like the quarter, location or city is dropped.
                if (result.Pois[i].Name == result.Quarter || result.Pois[i].Name == result.Location || result.Pois[i].Name == result.City)
                {
                    result.Pois.RemoveAt(i);
                }
            }

            return result;
        }

        /// <summary>
        /// Routes one chosen match by its main feature. Small named places append to Location
        /// unless they repeat the country, state or city name; borough-like places fill Quarter;
        /// settlements fill City; anything that is not a place becomes a POI. Place values outside
        /// these lists are ignored, and 'allotments' appears in the first two lists, so the first
        /// branch takes it.
        /// </summary>
        private void ReadPoiToLocation (LocationInfo loc, KeyValuePair<string,string> mainFeature, GeoResult best)
        {
            
            if (mainFeature.Key == "place" && mainFeature.Value.In(new string[] { "isolated_dwelling", "farm", "allotments","locality","square","islet","island","peninsula" }, true))
            {
                string dwelling = GetBestName(best, loc.InMyCountry);
                if (loc.Country != dwelling && loc.State != dwelling && loc.City != dwelling)
                {
                   
                    // Several such places accumulate, comma-separated, in the order the groups are
                    // visited.
                    loc.Location = loc.Location.IsNullOrEmpty() ? dwelling : loc.Location + ", " + dwelling;
                }
            }
            else if (mainFeature.Key == "place" && mainFeature.Value.In(new string[] { "borough", "suburb", "allotments", "quarter", "neighbourhood" }, true))
            {
                // Only the first suburb-type match is kept; later ones are discarded.
                if (loc.Quarter.IsNullOrEmpty())
                {
                    loc.Quarter = GetBestName(best, loc.InMyCountry);
                }
            }
            else if (GetFeatureString(mainFeature) == "populated/yes")
            {
                if (loc.City.IsNullOrEmpty())
                {
                    loc.City = GetBestName(best, loc.InMyCountry);
                }
            }
            else if (mainFeature.Key != "place")
            {
                // The POI Class is the 'key/value' text of the match's main feature, without the
                // meta mapping. Distance is converted from km to whole metres by truncation, so
                // 0.0347 becomes 34.
                string name = GetFeatureString(GetMostImportantFeature(best.Features));
                loc.Pois.Add(new POI
                {
                    Name = GetBestName(best, loc.InMyCountry),
                    Distance = (int)(best.Distance* 1000),
                    Class = name,
                });
            }

        }

        /// <summary>
        /// Exact containment test for one reader row, done in the integer coordinate form
        /// throughout. Rows without a Boundary are treated as round features around the centre of
        /// their box. Rows with one are tested against the simplified envelopes first, and against
        /// the full polygon only when needed. On success the metrics are copied into res when
        /// includeBoundaries is true. Distance is set only for rows without a boundary, so areas
        /// keep 0.
        /// </summary>
        private bool TestIfInAndReadMetrics(double lat, double lon, System.Data.SQLite.SQLiteDataReader r, GeoResult res,bool includeBoundaries)
        {
            int maxLat = Convert.ToInt32(r["maxLat"]);
            int minLat = Convert.ToInt32(r["minLat"]);
            int maxLon = Convert.ToInt32(r["maxLon"]);
            int minLon = Convert.ToInt32(r["minLon"]);

            int lat32 = GeoHelper.DegreeToInt32(lat);
            int lon32 = GeoHelper.DegreeToInt32(lon);

            List<(int, int)> coords32 = BoundaryBlobToCoords(r["Boundary"]);

            List<(int, int)> outerCoords32 = null;
            List<(int, int)> innerCoords32 = null;

            if (coords32 == null)
            {
                // if no boundary data, test the preciseness within the frame
                // if we touch the frame circle, we ar outsidle 

                (int, int) center = ((int)(minLat + (maxLat - minLat) / 2d), (int)(minLon + (maxLon - minLon) / 2d));
                int lonDiff = maxLon - minLon;
                int latDiff = maxLat - minLat;

                // Box sides in km. A longitude degree's length depends on latitude, so the lon
                // side uses the degree length at the point's latitude.
                double maxLonInKm = GeoHelper.Int32ToDegree(lonDiff) * GeoHelper.LongitudalDegreeLength(GeoHelper.Int32ToDegree(lat32));
                double maxLatInKm = GeoHelper.Int32ToDegree(latDiff) * GeoHelper.LatitudalDegreeLength();

                res.Distance = GeoHelper.Distance32((lat32, lon32), (center.Item1, center.Item2));

                // The larger half-side is the radius. For example, a box 2 km tall and 1 km wide
                // accepts points within 1 km of its centre.
                if (res.Distance > Math.Max(maxLonInKm / 2, maxLatInKm / 2))
                {
                    return false;
                }

            }
            else
            {
                // test whether the point is within the outer region
                outerCoords32 = BoundaryBlobToCoords(r["OuterSimplifiedBoundary"]);
                // The code treats the outer simplified ring as enclosing the full boundary and the
                // inner ring as lying within it. Outside the outer ring means outside, and inside
                // the inner ring means inside. Only points between the two rings need the full,
                // more costly polygon test.
                if (outerCoords32 != null)
                {
                    var dcoord64 = outerCoords32.Select(x => ((double)x.Item1, (double)x.Item2));
                    if (!GeoHelper.IsInPolygon((lat32, lon32), dcoord64))
                    {
                        return false;
                    }
                    // test whether the point is within the inner region
                    innerCoords32 = BoundaryBlobToCoords(r["InnerSimplifiedBoundary"]);
                    // Rows that have an outer envelope are expected to have an inner one too,
                    // because it is used here without a null check.
                    dcoord64 = innerCoords32.Select(x => ((double)x.Item1, (double)x.Item2));
                    if (!GeoHelper.IsInPolygon((lat32, lon32), dcoord64))
                    {
                        dcoord64 = coords32.Select(x => ((double)x.Item1, (double)x.Item2));
                        if (!GeoHelper.IsInPolygon((lat32, lon32), dcoord64))
                        {
                            return false;
                        }
                    }

                }
                else
                {
                    var dcoord64 = coords32?.Select(x => ((double)x.Item1, (double)x.Item2));
                    // Without envelopes, the point must lie inside the full boundary polygon.
                    if (!(coords32 == null || GeoHelper.IsInPolygon((lat32, lon32), dcoord64)))
                    {
                        return false;
                    }
                }
            }

            if (includeBoundaries)
            {
                FillInBoundaries(minLat, maxLat, minLon, maxLon, coords32, outerCoords32, innerCoords32, res);
            }

            return true;
        }

        /// <summary>
        /// Proximity test used by GetWiderPlaceData. It accepts the row when its distance from the
        /// point is at most maxDistance and stores that distance in res. Envelopes are not read
        /// here, so only Boundary and the box are filled when includeBoundaries is true.
        /// </summary>
        private bool TestIfNearAndReadMetrics(double lat, double lon, System.Data.SQLite.SQLiteDataReader r, double maxDistance,  GeoResult res, bool includeBoundaries)
        {
            int maxLat = Convert.ToInt32(r["maxLat"]);
            int minLat = Convert.ToInt32(r["minLat"]);
            int maxLon = Convert.ToInt32(r["maxLon"]);
            int minLon = Convert.ToInt32(r["minLon"]);

            int lat32 = GeoHelper.DegreeToInt32(lat);
            int lon32 = GeoHelper.DegreeToInt32(lon);

            List<(int, int)> coords32 = BoundaryBlobToCoords(r["Boundary"]);

            List<(int, int)> outerCoords32 = null;
            List<(int, int)> innerCoords32 = null;

            if (coords32 == null)
            {
                (int, int) center = ((int)(minLat + (maxLat - minLat) / 2d), (int)(minLon + (maxLon - minLon) / 2d));
                // Approximates the feature's radius by the shorter full side of its box, not half
                // of it.
                double extent = Math.Min(GeoHelper.Distance32((minLat, minLon), (maxLat, minLon)), GeoHelper.Distance32((minLat, minLon), (minLat, maxLon)));
                // Example: a box 3 km by 1 km, with the point 2.5 km from its centre, gives 2.5 -
                // 1 = 1.5. A point within that extent is clamped to 0.
                res.Distance = GeoHelper.Distance32((lat32, lon32), (center.Item1, center.Item2)) - extent;
                res.Distance = res.Distance < 0 ? 0 : res.Distance;
                if (res.Distance > maxDistance)
                {
                    return false;
                }
            }
            else
            {
                var p = new GeoPolygon(coords32);
                // The polygon distance gets the position in degrees as (lon, lat), not the integer
                // form used in the box branch.
                res.Distance = p.GetDistanceTo((lon, lat));

                if (maxDistance < res.Distance)
                {
                    return false;
                }
            }

            if (includeBoundaries)
            {
                FillInBoundaries(minLat, maxLat, minLon, maxLon, coords32, outerCoords32, innerCoords32,res);
            }

            return true;
        }

        private static Dictionary<string, string> ParseFeatures(string featureTypes)
        {
            // Feature text holds one 'key TAB value' pair per line. A line without a tab gives the
            // whole line as both key and value, an empty string gives one ('', '') entry, and a
            // repeated key makes ToDictionary throw ArgumentException.
            return featureTypes.Split('\n').Select(x => x).ToDictionary(t => t.Split('\t').First(), t => t.Split('\t').Last());
        }

        private static Dictionary<string, string> ParseNames(string nameData)
        {
            // Multi-line text is parsed like features, with language keys such as 'n', 'int' and
            // 'en' that GetBestName looks for. A single line without a newline is stored whole as
            // the local name 'n', even if it contains a tab.
            if (nameData.Contains("\n"))
            {
                return nameData.Split('\n').Select(x => x).ToDictionary(t => t.Split('\t').First(), t => t.Split('\t').Last());
            }
            else
            { 
                return new Dictionary<string, string>() { { "n", nameData } };
            }

        }

        private void FillInBoundaries(int minLat32, int maxLat32, int minLon32, int maxLon32, List<(int,int)> coords32, List<(int, int)> outerCoords32, List<(int, int)> innerCoords32, GeoResult res)
        {
            res.MinLat = GeoHelper.Int32ToDegree(minLat32);
            res.MaxLat = GeoHelper.Int32ToDegree(maxLat32);
            res.MinLon = GeoHelper.Int32ToDegree(minLon32);
            res.MaxLon = GeoHelper.Int32ToDegree(maxLon32);
            // Select is lazy, so these sequences are recomputed each time they are enumerated, for
            // example by Count() or new GeoPolygon(...). A null list stays null, which marks a
            // point-like result.
            res.Boundary = coords32?.Select(x => (GeoHelper.Int32ToDegree(x.Item1), GeoHelper.Int32ToDegree(x.Item2)));
            res.InnerEnvelope = innerCoords32?.Select(x => (GeoHelper.Int32ToDegree(x.Item1), GeoHelper.Int32ToDegree(x.Item2)));
            res.OuterEnvelope = outerCoords32?.Select(x => (GeoHelper.Int32ToDegree(x.Item1), GeoHelper.Int32ToDegree(x.Item2)));

        }

        /// <summary>
        /// Picks the single feature that classifies a match. Only the listed keys count; if none is
        /// present, the first feature is returned, or a default pair with null key and value when
        /// the dictionary is empty. Priority order: place, then historic with a value other than
        /// 'yes', then natural, then tourism, and finally the first listed-key entry in dictionary
        /// order.
        /// </summary>
        private static KeyValuePair<string, string> GetMostImportantFeature(Dictionary<string, string> features, bool metaFeatures = false) // false';true for IPTC
        {
            var imp = features.Where(x => x.Key.In(new string[] { "aeroway", "amenity", "boundary", "building", "historic", "landuse", "leisure", "man_made", "natural", "place",  "tourism" }, true));
            if (!imp.Any())
            {
                return features.FirstOrDefault();
            }

            var res = imp.Where(x => x.Key == "place");
            // With metaFeatures, a place of city, town, village or hamlet is reported as the
            // synthetic 'populated/yes' pair, which ReadPoiToLocation turns into the City.
            if (metaFeatures && res.Any())
            {
                if (res.Select(x=>x.Value).Contains("city") || res.Select(x=>x.Value).Contains("town") || res.Select(x=>x.Value).Contains("village") ||
                    res.Select(x => x.Value).Contains("hamlet") || res.Select(x => x.Value).Contains("city"))
                {
                    return new KeyValuePair<string,string>("populated","yes");
                }
            }
            
            if (res.Any())
            {
                return res.First();
            }

            res = imp.Where(x => x.Key == "historic" && x.Value != "yes");
            if (res.Any())
            {
                return res.First();
            }

            res = imp.Where(x => x.Key == "natural");
            if (res.Any())
            {
                return res.First();
            }
            
            res = imp.Where(x => x.Key == "tourism");
            if (res.Any())
            {
                return res.First();
            }

            return imp.First();
        }

        /// <summary>
        /// Formats a pair as 'key/value', the form compared against 'boundary/administrative' and
        /// 'populated/yes'.
        /// </summary>
        private static string GetFeatureString(KeyValuePair<string, string> feature)
        {
            return feature.Key + "/" + feature.Value;
        }

        // for selection of names in different locales
        private string GetBestName(GeoResult gr, bool inMyCountry)
        {
            // Name choice order: a lone name is returned as is. Inside MyCountryCode, or when
            // translations are not preferred, the local 'n' name comes first. Otherwise the
            // PreferredLanguageId name is tried, then 'int' and 'en' if
            // thenPreferInternationalNames is set, or the local name if not. When nothing matches,
            // the first stored name is used. For example, a foreign place with names n, cs and en
            // returns the cs name when translations are preferred.
            var names = gr.Names;
            if (names.Count == 1)
            {
                return names.First().Value;
            }

            // name in local language
            if (!preferTranslatedNames | inMyCountry)
            {
                // FirstOrDefault on a missing key gives a default pair whose Value is null, and
                // the IsNullOrEmpty check rejects it.
                var local = names.Where(x => x.Key == "n").FirstOrDefault();
                if (!local.Value.IsNullOrEmpty())
                {
                    return local.Value;
                }
            }
            else
            {
                // translated name
                var prefname = names.Where(x => x.Key == PreferredLanguageId).FirstOrDefault();
                if (!prefname.Value.IsNullOrEmpty())
                {
                    return prefname.Value;
                }

                // third choice: international names
                if (thenPreferInternationalNames) 
                {
                    var intname = names.Where(x => x.Key == "int").FirstOrDefault();
                    if (!intname.Value.IsNullOrEmpty())
                    {
                        return intname.Value;
                    }
                    // fourth: english name
                    intname = names.Where(x => x.Key == "en").FirstOrDefault();
                    if (!intname.Value.IsNullOrEmpty())
                    {
                        return intname.Value;
                    }
                }
                else
                {
                    var local = names.Where(x => x.Key == "n").FirstOrDefault();
                    if (!local.Value.IsNullOrEmpty())
                    {
                        return local.Value;
                    }
                }
            }

            // fifth: whatever is it is
            return names.First().Value;
            
        }

        /// <summary>
        /// Language key tried for translated names; name entries must match this text exactly.
        /// </summary>
        public static readonly string PreferredLanguageId = "cs";

        /// <summary>
        /// One matched row. The readers fill Names and Features for every returned result. The
        /// degree bounds and the three polygons are filled only when boundaries were requested, and
        /// a null Boundary marks a row without an area.
        /// </summary>
        public class GeoResult
        {
            public Dictionary<string, string> Names { get; set; }
            public Dictionary<string, string> Features { get; set; }
            public double MaxLat { get; set; }
            public double MinLat { get; set; }
            public double MaxLon { get; set; }
            public double MinLon { get; set; }
            /// <summary>
            /// Polygon points in degrees, in the same tuple order as the stored integers.
            /// </summary>
            public IEnumerable<(double, double)> Boundary { get; set; }
            public IEnumerable<(double, double)> InnerEnvelope { get; set; }
            public IEnumerable<(double, double)> OuterEnvelope { get; set; }
            /// <summary>
            /// Set by the two test methods; area matches found by GetRawData keep 0.
            /// </summary>
            public double Distance { get; set; } // in km
        }

        public class IptcLocation
        {
            public string Country { get; set; }
            public string CountryCode { get; set; }
            public string State { get; set; } // district
            public string City { get; set; }
            public string Location { get; set; } // quarter + local area (entrance, square)
        }

        /// <summary>
        /// Full result of ConvertDataToLocation. GetIptc copies the inherited fields and merges
        /// District, Quarter and Pois into State and Location.
        /// </summary>
        public class LocationInfo : IptcLocation
        {
            public double Lat { get; set; }
            public double Lon { get; set; }
            public string District { get; set; }
            public string Quarter { get; set; }
            public bool InMyCountry { get; set; }
            public List<POI> Pois { get; set; }
            /// <summary>
            /// Pois starts empty so ReadPoiToLocation can add to it without a null check.
            /// </summary>
            public LocationInfo()
            {
                Pois = new List<POI>();
                InMyCountry = false;
            }
        }

        public class POI
        {
            public string Name{ get; set; }
            public string Class { get; set; }
            /// <summary>
            /// Metres, truncated from the km Distance of the match.
            /// </summary>
            public int Distance { get; set; }
        }

        /// <summary>
        /// Normalized levels, cast from the integer column of the AdminLevels table. GetAdminLevel
        /// returns None for unmapped OSM levels.
        /// </summary>
        public enum AdminLevel
        {
            None = -1,
            Continent = 0,
            Country = 1,
            State = 2,
            District = 3,
            Municipality = 4,
            Quarter = 5,
        }

        /// <summary>
        /// Bit flags combined with '|'; GetIptc tests each one with HasFlag.
        /// </summary>
        [Flags]
        public enum IptcOptions
        {
            None = 0,
            AppendDistrictToProvince = 1,
            IncludeQuarterToLocation = 1 << 1,
            PreferTranslatedNames = 1 << 2,
            ThenPreferInternational = 1 << 3
        }

        private enum AreaRelation
        {
            Overlapped = 0,
            FirstInSecond = 1, // parameter 1 is included in parameter 2
            SecondInFirst
        }

        /// <summary>
        /// Inner, BiggerOverlapped and SmallerOverlapped are the bits; Outer and InlandOverlapped
        /// both equal 0.
        /// </summary>
        [Flags]
        private enum AreaPreference
        {
            Outer = 0,
            Inner = 1,
            InlandOverlapped = 0,
            BiggerOverlapped = 1 << 1,
            SmallerOverlapped = 1 << 2
        }

        /// <summary>
        /// Reads the AdminLevels table into adminLevels, keyed by (CountryCode, OsmAdminLevel). Any
        /// failure, including a duplicate key from Dictionary.Add or a missing column, is rethrown
        /// as one generic exception with a fixed message.
        /// </summary>
        private void LoadAdminLevels()
        {
            try
            {
                this.adminLevels = new Dictionary<(string, int), AdminLevel>();
                using (var cmd = new System.Data.SQLite.SQLiteCommand("SELECT * FROM AdminLevels", Conn))
                using (var r = cmd.ExecuteReader())
                while (r.Read() && r.HasRows)
                {
                    string cc = Convert.ToString(r["CountryCode"]);
                    short ol = Convert.ToInt16(r["OsmAdminLevel"]);
                    AdminLevel al = (AdminLevel)Convert.ToInt16(r["AdminLevel"]);
                    this.adminLevels.Add((cc, ol), al);
                }
            }
            catch (System.Exception)
            {
                throw new System.Exception("Admin levels table error");
            }
        }

        /// <summary>
        /// OSM levels 2 and 1 map to Country and Continent for every country without a table
        /// lookup. Other levels come from the table or give None.
        /// </summary>
        private AdminLevel GetAdminLevel(string countryCode, short osmAdminLevel)  
        {
            if (osmAdminLevel == 2)
            {
                return AdminLevel.Country;
            }
            if (osmAdminLevel == 1)
            {
                return AdminLevel.Continent;
            }
            if (!adminLevels.ContainsKey((countryCode, osmAdminLevel)))
            {
                return AdminLevel.None;
            }
            return adminLevels[(countryCode, osmAdminLevel)];
        }

        /// <summary>
        /// Rewrites every row that has a Boundary blob, dividing all stored coordinates of the
        /// boundary and both envelopes by two; running it again would halve the values again.
        /// Updates go through one reused command inside a transaction that is committed every 1000
        /// rows, with a final commit for the rest. The row counter is printed with a carriage
        /// return.
        /// </summary>
        public void OneTimeFix()
        {
            // one time update of existing geo.db files
            string q = "SELECT rowid, * FROM Features where length(Boundary) > 0";

            var Command = new System.Data.SQLite.SQLiteCommand(q, Conn);
            var UpdateCommand = new System.Data.SQLite.SQLiteCommand("Update features Set Boundary = @bb, InnerSimplifiedBoundary = @ib, OuterSimplifiedBoundary = @ob  where rowid = @rowid", Conn);
            var tr = Conn.BeginTransaction();
            UpdateCommand.Transaction = tr;
            var  r = Command.ExecuteReader();
            int c = 0;
            while (r.Read() && r.HasRows)
            {
                List<(int, int)> coords32 = BoundaryBlobToCoords(r["Boundary"]);
                List<(int, int)> outerCoords32 = BoundaryBlobToCoords(r["OuterSimplifiedBoundary"]); // for enveloped data an simplified boundary 
                List<(int, int)> innerCoords32 = BoundaryBlobToCoords(r["InnerSimplifiedBoundary"]); // for enveloped data an simplified boundary

                coords32 = DivideCoords(coords32);
                outerCoords32 = DivideCoords(outerCoords32);
                innerCoords32 = DivideCoords(innerCoords32);

                // coords32 is non-null because the query selects only rows with a non-empty
                // Boundary. The envelopes may be NULL and are written back as NULL.
                byte[] b = CoordsToBlob(coords32.ToArray());
                byte[] ib = CoordsToBlob(innerCoords32?.ToArray());
                byte[] ob = CoordsToBlob(outerCoords32?.ToArray());

                UpdateCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("@rowid", r["rowid"]));
                UpdateCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("@bb", b));
                UpdateCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("@ib", ib));
                UpdateCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("@ob", ob));
                UpdateCommand.ExecuteNonQuery();
                Console.Write(c++ + "\r");
                if (c % 1000 == 0)
                {
                    tr.Commit();
                    tr = Conn.BeginTransaction();
                    UpdateCommand.Transaction = tr;
                }
                
            }
            tr.Commit();
        }

        /// <summary>
        /// Halves each component with integer division, which truncates toward zero: (7, -5)
        /// becomes (3, -2). A null list stays null.
        /// </summary>
        private List<(int,int)> DivideCoords(List<(int, int)> xcoords32)
        {
            if (xcoords32 == null)
            {
                return null;
            }
            List<(int, int)> ycoords = new List<(int, int)>();

            for (int i=0; i< xcoords32.Count();i++)
            {
                ycoords.Add((xcoords32[i].Item1 / 2, xcoords32[i].Item2 / 2));

            }
            return ycoords;
        }

        /// <summary>
        /// Flattens the pairs into an int array as first, second, first, second and so on, then
        /// copies its raw bytes, 8 per pair. Buffer.BlockCopy uses the machine's byte order, which
        /// matches the little-endian reads in BoundaryBlobToCoords on little-endian hosts.
        /// </summary>
        private static byte[] CoordsToBlob((int, int)[] coords)
        {
            if (coords == null)
                return null;

            int[] array = new int[coords.Count() * 2];

            for (int i = 0; i < coords.Count(); i++)
            {
                array[i * 2] = coords[i].Item1;
                array[i * 2 + 1] = coords[i].Item2;
            }

            byte[] blobBoundary = new byte[array.Length * sizeof(Int32)];

            Buffer.BlockCopy(array, 0, blobBoundary, 0, blobBoundary.Length);

            return blobBoundary;
        }

    }
}
