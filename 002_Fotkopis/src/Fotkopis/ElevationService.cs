/*
 * looks up ground elevations for a list of coordinates from one of two web services. ElevationApi
 * picks the address from the chosen service; Read then sends the points either in one JSON POST to
 * Open-Elevation or in GET requests of 20 points each to GeoNames. Both paths pair every answer
 * with the coordinate that was asked for
 */
using Newtonsoft;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;

namespace Fotkopis
{
    public enum ElevationService
    {
        OpenElevation,
        GeoNames
    }

    // reads the elevations of points from the chosen service
    public class ElevationApi
    {
        public class EleApiRes
        {
            public double latitude { get; set; }
            public double longitude { get; set; }
            public double elevation { get; set; }
        }

        /// <summary>
        /// points per GeoNames request, so 45 points take batches of 20, 20 and 5
        /// </summary>
        private const int GeoNamesBatch = 20;

        private readonly ElevationService service;
        /// <summary>
        /// sent escaped as the username parameter of GeoNames calls, with null sent as empty;
        /// Open-Elevation calls don't use it
        /// </summary>
        private readonly string id;

        // the service's address, without the path of its call
        public string Address { get; set; }

        public ElevationApi(ElevationService service, string id)
        {
            this.service = service;
            this.id = id;
            Address = service == ElevationService.OpenElevation ? "https://api.open-elevation.com" : "http://api.geonames.org";
        }

        // progress gets the share done times 10000 after each batch; true stops
        public IEnumerable<EleApiRes> Read(IEnumerable<(double Lat, double Lon)> coords, Func<double, bool> progress)
        {
            // the coordinates are enumerated once into a list; the Open-Elevation path ignores
            // progress and can't be stopped
            var points = coords.ToList();
            return service == ElevationService.OpenElevation ? ReadOpenElevation(points) : ReadGeoNames(points, progress);
        }

        private IEnumerable<EleApiRes> ReadOpenElevation(List<(double Lat, double Lon)> points)
        {
            var request = JsonConvert.SerializeObject(new { locations = points.Select(x => new { latitude = x.Lat, longitude = x.Lon }) });
            using (var wc = new WebClient { Encoding = Encoding.UTF8 })
            {
                wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                // UploadString sends the JSON as a POST body and the results array is read from
                // the reply; Zip stops at the shorter of points and results, so a short reply
                // gives fewer results
                var results = JObject.Parse(wc.UploadString(Address + "/api/v1/lookup", request))["results"];
                // the answers come in the order asked, with the coordinates as asked
                return points.Zip(results, (p, r) => new EleApiRes { latitude = p.Lat, longitude = p.Lon, elevation = (double)r["elevation"] }).ToList();
            }
        }

        private IEnumerable<EleApiRes> ReadGeoNames(List<(double Lat, double Lon)> points, Func<double, bool> progress)
        {
            var res = new List<EleApiRes>();
            using (var wc = new WebClient { Encoding = Encoding.UTF8 })
            {
                for (int i = 0; i < points.Count; i += GeoNamesBatch)
                {
                    var batch = points.Skip(i).Take(GeoNamesBatch).ToList();
                    var lats = string.Join(",", batch.Select(x => x.Lat.ToString(CultureInfo.InvariantCulture)));
                    var lngs = string.Join(",", batch.Select(x => x.Lon.ToString(CultureInfo.InvariantCulture)));
                    // the invariant culture gives dot decimals that never clash with the comma
                    // separating the values
                    var answer = wc.DownloadString($"{Address}/srtm1?lats={lats}&lngs={lngs}&username={Uri.EscapeDataString(id ?? "")}");
                    // a reply beginning with ERR: aborts the whole read with the server's text as
                    // the exception message, and results of earlier batches are not returned
                    if (answer.StartsWith("ERR:"))
                    {
                        throw new ArgumentException(answer);
                    }
                    // one elevation per line in request order; Zip pairs them with the batch and
                    // stops at the shorter
                    var elevations = answer.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                    res.AddRange(batch.Zip(elevations, (p, e) => new EleApiRes { latitude = p.Lat, longitude = p.Lon, elevation = double.Parse(e, CultureInfo.InvariantCulture) }));
                    // a true reply stops after this batch and returns the elevations gathered so
                    // far
                    if (progress != null && progress(10000.0 * (i + batch.Count) / points.Count))
                    {
                        break;
                    }
                }
            }
            return res;
        }
    }
}
