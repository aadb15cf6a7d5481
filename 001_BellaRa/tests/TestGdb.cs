using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using BellaRa;

namespace BellaRa.Tests
{
    /// <summary>A small .gdb file made from the shipped schema.</summary>
    public sealed class TestGdb : IDisposable
    {
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid() + ".gdb");
        readonly SQLiteConnection conn;

        public TestGdb(int formatCompatibility = 100, string description = "Test", string build = "2026.1")
        {
            conn = new SQLiteConnection($"Data Source={Path}");
            conn.Open();
            Exec(File.ReadAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "GeoDB.sql")));
            Exec("INSERT INTO GeoDB VALUES (@f, @b, @d)", ("@f", formatCompatibility), ("@b", build), ("@d", description));
        }

        public void Exec(string sql, params (string, object)[] args)
        {
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                foreach (var a in args) cmd.Parameters.Add(new SQLiteParameter(a.Item1, a.Item2));
                cmd.ExecuteNonQuery();
            }
        }

        public object Scalar(string sql) => new SQLiteCommand(sql, conn).ExecuteScalar();

        public TestGdb Level(string cc, int osm, GeoDB.GeoDB.AdminLevel level)
        {
            Exec("INSERT INTO AdminLevels VALUES (@c, @o, @l)", ("@c", cc), ("@o", osm), ("@l", (int)level));
            return this;
        }

        public static (double, double)[] Rect(double lat1, double lon1, double lat2, double lon2) =>
            new[] { (lat1, lon1), (lat1, lon2), (lat2, lon2), (lat2, lon1), (lat1, lon1) };

        /// <summary>An area with its boundary and, when given, its envelopes, as (lat, lon) degrees.</summary>
        public TestGdb Area(string name, string features, (double, double)[] boundary, (double, double)[] outer = null, (double, double)[] inner = null)
        {
            var lats = boundary.Select(p => p.Item1);
            var lons = boundary.Select(p => p.Item2);
            Exec("INSERT INTO Features VALUES (@a, @b, @c, @d, @n, @f, @bb, @ib, @ob)",
                ("@a", GeoHelper.DegreeToInt32(lats.Min())), ("@b", GeoHelper.DegreeToInt32(lats.Max())),
                ("@c", GeoHelper.DegreeToInt32(lons.Min())), ("@d", GeoHelper.DegreeToInt32(lons.Max())),
                ("@n", name), ("@f", features), ("@bb", Blob(boundary)), ("@ib", Blob(inner)), ("@ob", Blob(outer)));
            return this;
        }

        /// <summary>A feature without a boundary: a box of ±half degrees around its centre.</summary>
        public TestGdb Node(string name, string features, double lat, double lon, double half = 0.01)
        {
            Exec("INSERT INTO Features (MinLat, MaxLat, MinLon, MaxLon, Name, FeatureTypes) VALUES (@a, @b, @c, @d, @n, @f)",
                ("@a", GeoHelper.DegreeToInt32(lat - half)), ("@b", GeoHelper.DegreeToInt32(lat + half)),
                ("@c", GeoHelper.DegreeToInt32(lon - half)), ("@d", GeoHelper.DegreeToInt32(lon + half)),
                ("@n", name), ("@f", features));
            return this;
        }

        public static object Blob((double, double)[] coords)
        {
            if (coords == null) return DBNull.Value;
            var ints = coords.SelectMany(c => new[] { GeoHelper.DegreeToInt32(c.Item1), GeoHelper.DegreeToInt32(c.Item2) }).ToArray();
            var bytes = new byte[ints.Length * 4];
            Buffer.BlockCopy(ints, 0, bytes, 0, bytes.Length);
            return bytes;
        }

        public void Dispose()
        {
            conn.Close();
            SQLiteConnection.ClearAllPools();
            try { File.Delete(Path); } catch (IOException) { }
        }
    }
}
