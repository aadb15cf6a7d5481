/*
 * Runs ElevationApi against an in-process ElevationServer for both services. Each of 25 points
 * must come back with the server's elevation, matched by rounded coordinates, and the progress
 * values and request counts show how the points were batched. GeoNames is also tried with a
 * refused user name and with a callback that asks it to stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Fotkopis.Tests
{
    public class ElevationApiTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own server and Requests
        /// counts only that test's calls.
        /// </summary>
        readonly ElevationServer.ElevationServer server = new ElevationServer.ElevationServer("fotkopis");

        public void Dispose() => server.Dispose();

        /// <summary>
        /// The points run from (49.0, 13.0) to (50.2, 14.68) in 25 steps, more than one GeoNames
        /// request takes here.
        /// </summary>
        static readonly List<(double Lat, double Lon)> Points =
            Enumerable.Range(0, 25).Select(i => (49.0 + i * 0.05, 13.0 + i * 0.07)).ToList();

        ElevationApi Api(ElevationService service, string user = "fotkopis") =>
            new ElevationApi(service, user) { Address = server.Address };

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ReadGivesAnElevationForEachPoint(bool geoNames)
        {
            var service = geoNames ? ElevationService.GeoNames : ElevationService.OpenElevation;
            var progress = new List<double>();
            var res = Api(service).Read(Points, x => { progress.Add(x); return false; }).ToList();
            Assert.Equal(Points.Count, res.Count);
            foreach (var p in Points)
            {
                // matched by the coordinates, as the Controller matches them
                var ele = res.Single(x => Math.Round(x.latitude, 8) == Math.Round(p.Lat, 8) && Math.Round(x.longitude, 8) == Math.Round(p.Lon, 8));
                // Precision 0 compares after rounding to whole numbers, since the GeoNames answer
                // is rounded to an integer.
                Assert.Equal(server.Elevation(p.Lat, p.Lon), ele.elevation, 0);
            }
            // Only GeoNames reports progress, once per request. OpenElevation sends all 25 points
            // in a single request.
            Assert.Equal(service == ElevationService.GeoNames ? new[] { 8000.0, 10000 } : new double[0], progress);
            Assert.Equal(service == ElevationService.GeoNames ? 2 : 1, server.Requests);
        }

        [Fact]
        public void GeoNamesRefusesAnUnknownUserAndStopsWhenAsked()
        {
            var e = Assert.Throws<ArgumentException>(() => Api(ElevationService.GeoNames, "nobody").Read(Points, x => false).ToList());
            Assert.Equal("ERR:10:invalid user\n", e.Message);

            // A callback returning true stops after the first request, so its 20 points come back.
            // Requests is 2 because the refused call above was counted on the same server.
            var res = Api(ElevationService.GeoNames).Read(Points, x => true).ToList();
            Assert.Equal(20, res.Count);
            Assert.Equal(2, server.Requests);
        }
    }
}
