/*
 * Stand-in for the public elevation services that Fotkopis's ElevationApi calls, which this
 * machine can't reach: a small HTTP server on 127.0.0.1 that a test starts in-process. It speaks
 * OpenElevation's POST /api/v1/lookup and GeoNames' GET /srtm1 (lats, lngs, username), and
 * answers from the grid in elevation.grid beside it, interpolated between the grid's points. A
 * GeoNames user name it wasn't given is refused as GeoNames refuses it.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ElevationServer
{
    public class ElevationServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly HashSet<string> users;
        private readonly double lat0, lon0, step;
        private readonly double[][] grid;

        public string Address { get; }

        // number of requests answered
        public int Requests { get; private set; }

        public ElevationServer(params string[] geoNamesUsers)
        {
            users = new HashSet<string>(geoNamesUsers);
            var lines = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "elevation.grid"))
                .Where(x => x.Trim().Length > 0 && !x.StartsWith("#"))
                .Select(x => x.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray())
                .ToList();
            (lat0, lon0, step) = (lines[0][0], lines[0][1], lines[0][2]);
            grid = lines.Skip(1).ToArray();

            // Unlike the public services at fixed addresses, this server listens on loopback at a
            // port the system hands to a short-lived probe listener. Callers must therefore copy
            // Address into ElevationApi.Address.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Address = $"http://127.0.0.1:{port}";
            listener.Prefixes.Add(Address + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        // bilinear between the four grid points around, the edge's value outside the grid
        public double Elevation(double lat, double lon)
        {
            double y = Math.Max(0, Math.Min(grid.Length - 1, (lat - lat0) / step));
            double x = Math.Max(0, Math.Min(grid[0].Length - 1, (lon - lon0) / step));
            int r = Math.Min((int)y, grid.Length - 2), c = Math.Min((int)x, grid[0].Length - 2);
            double fy = y - r, fx = x - c;
            return (1 - fy) * ((1 - fx) * grid[r][c] + fx * grid[r][c + 1]) + fy * ((1 - fx) * grid[r + 1][c] + fx * grid[r + 1][c + 1]);
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }
                string answer;
                var status = 200;
                try
                {
                    answer = Answer(context.Request);
                    if (answer == null) { status = 404; answer = "not found"; }
                }
                catch (Exception e)
                {
                    status = 400;
                    answer = e.Message;
                }
                // Every answered request is counted, including 404 and 400 ones.
                Requests++;
                var bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.StatusCode = status;
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private string Answer(HttpListenerRequest request)
        {
            var path = request.Url.AbsolutePath;
            if (request.HttpMethod == "POST" && path == "/api/v1/lookup")
            {
                string body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                var results = new JArray(JObject.Parse(body)["locations"].Select(l => new JObject
                {
                    ["latitude"] = (double)l["latitude"],
                    ["longitude"] = (double)l["longitude"],
                    ["elevation"] = Math.Round(Elevation((double)l["latitude"], (double)l["longitude"]), 1),
                }));
                return new JObject { ["results"] = results }.ToString();
            }
            if (request.HttpMethod == "GET" && path == "/srtm1")
            {
                if (!users.Contains(request.QueryString["username"] ?? ""))
                    return "ERR:10:invalid user\n";
                var lats = request.QueryString["lats"].Split(',');
                var lngs = request.QueryString["lngs"].Split(',');
                var sb = new StringBuilder();
                for (int i = 0; i < lats.Length; i++)
                    sb.Append((int)Math.Round(Elevation(double.Parse(lats[i], CultureInfo.InvariantCulture), double.Parse(lngs[i], CultureInfo.InvariantCulture)))).Append('\n');
                return sb.ToString();
            }
            return null;
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
