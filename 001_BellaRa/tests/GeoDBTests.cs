using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Xunit;
using static GeoDB.GeoDB;

namespace BellaRa.Tests
{
    public class GeoDBTests : IDisposable
    {
        const string Admin = "boundary\tadministrative\nadmin_level\t";
        readonly TestGdb gdb = new TestGdb();

        public GeoDBTests()
        {
            gdb.Level("CZE", 4, AdminLevel.State).Level("CZE", 6, AdminLevel.District)
               .Level("CZE", 8, AdminLevel.Municipality).Level("CZE", 10, AdminLevel.Quarter)
               .Level("DEU", 4, AdminLevel.State).Level("DEU", 8, AdminLevel.Municipality)
               .Area("n\tČesko\ncs\tČesko\nen\tCzechia", Admin + "2\nISO3166-1:alpha3\tCZE", TestGdb.Rect(48, 12.5, 51, 19))
               .Area("Kraj", Admin + "4", TestGdb.Rect(49, 13, 50.5, 16))
               .Area("Okres", Admin + "6", TestGdb.Rect(49.5, 14, 50.2, 15))
               .Area("Praha", Admin + "8", TestGdb.Rect(49.9, 14.3, 50.1, 14.7),
                     outer: TestGdb.Rect(49.89, 14.29, 50.11, 14.71),
                     inner: new[] { (49.91, 14.31), (49.91, 14.69), (50.09, 14.5), (49.91, 14.31) })
               .Area("Smíchov", Admin + "10", TestGdb.Rect(49.95, 14.35, 50.0, 14.45))
               .Node("Muzeum", "tourism\tmuseum", 49.975, 14.4)
               .Node("Restaurace", "amenity\trestaurant", 49.9702, 14.4)
               .Area("n\tDeutschland\ncs\tNěmecko\nen\tGermany", Admin + "2\nISO3166-1:alpha3\tDEU", TestGdb.Rect(47, 6, 55, 12.4))
               .Area("n\tBayern\nen\tBavaria", Admin + "4", TestGdb.Rect(47.5, 10, 50, 12.3))
               .Area("n\tMünchen\nen\tMunich\nint\tMuenchen", Admin + "8", TestGdb.Rect(48, 11.3, 48.3, 11.8))
               .Node("Ves", "place\tvillage", 49.25, 13.5, 0.005);
        }

        public void Dispose() => gdb.Dispose();

        GeoDB.GeoDB Open() => new GeoDB.GeoDB(gdb.Path);

        [Fact]
        public void OpensTheFileAndReadsItsNameAndVersion()
        {
            var db = Open();
            Assert.Equal("Test", db.GetDbName());
            Assert.Equal("2026.1", db.GetDbVersion());
            db.Close();
            Assert.Throws<FileNotFoundException>(() => new GeoDB.GeoDB(gdb.Path + ".missing"));
            using (var newer = new TestGdb(DbVersion + 1))
                Assert.Equal("Invalid or not supported GeoDB format", Assert.Throws<Exception>(() => new GeoDB.GeoDB(newer.Path)).Message);
        }

        [Fact]
        public void GetIptcFillsTheFieldsByTheAdminLevels()
        {
            var db = Open();
            var r = db.GetIptc(49.97, 14.4, 0);
            Assert.Equal(("Česko", "CZE", "Kraj", "Praha"), (r.Country, r.CountryCode, r.State, r.City));
            Assert.Equal("Smíchov, Restaurace, Muzeum", r.Location);

            r = db.GetIptc(49.97, 14.4, 0, IptcOptions.AppendDistrictToProvince);
            Assert.Equal("Kraj, Okres", r.State);
            Assert.Equal("Restaurace, Muzeum", r.Location);

            // an area whose admin level is empty counts as no level
            gdb.Area("Bez úrovně", Admin, TestGdb.Rect(49.9, 14.3, 50.1, 14.7));
            Assert.Equal(("Kraj", "Praha"), (db.GetIptc(49.97, 14.4, 0).State, db.GetIptc(49.97, 14.4, 0).City));
        }

        [Theory]
        [InlineData(IptcOptions.None, "Deutschland", "Bayern", "München")]
        [InlineData(IptcOptions.PreferTranslatedNames, "Německo", "Bayern", "München")]
        [InlineData(IptcOptions.PreferTranslatedNames | IptcOptions.ThenPreferInternational, "Německo", "Bavaria", "Muenchen")]
        public void GetIptcChoosesNamesByTheOptions(IptcOptions options, string country, string state, string city)
        {
            var r = Open().GetIptc(48.1, 11.5, 0, options);
            Assert.Equal((country, "DEU", state, city), (r.Country, r.CountryCode, r.State, r.City));
            // at home, the local name stands whatever the options
            Assert.Equal("Česko", Open().GetIptc(49.97, 14.4, 0, options).Country);
        }

        [Fact]
        public void GetIptcTakesANearPlaceAsTheCityWhereNoMunicipalityIs()
        {
            var db = Open();
            Assert.Null(db.GetIptc(49.2, 13.5, 0).City);
            Assert.Equal("Ves", db.GetIptc(49.2, 13.5, 10).City);
            Assert.Null(db.GetIptc(49.2, 13.5, 3).City);

            // an area's distance counts in km like a node's
            gdb.Node("Blízká Ves", "place\tvillage", 50.5, 13.55)
               .Area("Dalekov", "place\ttown", TestGdb.Rect(50.56, 13.40, 50.60, 13.46))
               .Area("Rohov", "place\ttown", TestGdb.Rect(50.12, 13.18, 50.20, 13.30));
            Assert.Equal("Blízká Ves", db.GetIptc(50.5, 13.5, 15).City);
            Assert.Null(db.GetIptc(50.0, 13.0, 15).City);
        }

        [Fact]
        public void GetLocationInfoAndGetRawDataListTheFeaturesAtThePoint()
        {
            var db = Open();
            var li = db.GetLocationInfo(49.97, 14.4);
            Assert.Equal(("Okres", "Smíchov", true), (li.District, li.Quarter, li.InMyCountry));
            Assert.Equal(new[] { "Restaurace", "Muzeum" }, li.Pois.OrderBy(p => p.Distance).Select(p => p.Name));
            Assert.Equal("amenity/restaurant", li.Pois.Single(p => p.Name == "Restaurace").Class);

            var raw = db.GetRawData(49.97, 14.4);
            Assert.Equal(new[] { "Kraj", "Muzeum", "Okres", "Praha", "Restaurace", "Smíchov", "Česko" },
                raw.Select(x => x.Names.First().Value).OrderBy(x => x, StringComparer.Ordinal));
            var praha = raw.Single(x => x.Names["n"] == "Praha");
            Assert.Equal(5, praha.Boundary.Count());
            Assert.Equal(49.97, praha.Boundary.First().Item1 + 0.07, 4);
            Assert.Equal(4, praha.InnerEnvelope.Count());
            Assert.All(db.GetRawData(49.97, 14.4, false), x => Assert.Null(x.Boundary));
            Assert.Empty(db.GetRawData(10, 10));
        }

        [Fact]
        public void DumpDataPrintsEachFeature()
        {
            var db = Open();
            var data = db.GetRawData(49.97, 14.4).Where(x => x.Names.First().Value.In("Praha", "Muzeum")).ToList();
            var output = new StringWriter();
            var stdout = Console.Out;
            Console.SetOut(output);
            try
            {
                DumpData(data);
                Assert.Equal(2, output.ToString().Trim().Split('\n').Length);
                Assert.Contains("[A] Praha", output.ToString());
                Assert.Contains("[N] Muzeum", output.ToString());
                output.GetStringBuilder().Clear();
                DumpData(data, true);
            }
            finally { Console.SetOut(stdout); }
            var details = output.ToString();
            Assert.Contains("--> admin_level/8", details);
            Assert.Contains("==> n/Praha", details);
            Assert.Contains("..> Boundary 5/5/4", details);
            Assert.Contains("..> Perimeter 2211 m", details);
        }

        [Fact]
        public void OneTimeFixHalvesTheStoredBoundaries()
        {
            byte[] Read(string name, string column) =>
                (byte[])gdb.Scalar($"SELECT {column} FROM Features WHERE Name = '{name}'");
            var before = new[] { Read("Praha", "Boundary"), Read("Praha", "InnerSimplifiedBoundary"), Read("Kraj", "Boundary") };
            var db = Open();
            db.OneTimeFix();
            db.Close();
            var after = new[] { Read("Praha", "Boundary"), Read("Praha", "InnerSimplifiedBoundary"), Read("Kraj", "Boundary") };
            for (int i = 0; i < before.Length; i++)
            {
                Assert.Equal(before[i].Length, after[i].Length);
                for (int j = 0; j < before[i].Length; j += 4)
                    Assert.Equal(BitConverter.ToInt32(before[i], j) / 2, BitConverter.ToInt32(after[i], j));
            }
            Assert.Equal(DBNull.Value, gdb.Scalar("SELECT OuterSimplifiedBoundary FROM Features WHERE Name = 'Kraj'"));
        }
    }
}
