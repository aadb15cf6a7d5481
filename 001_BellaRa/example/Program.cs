// Prints what a .gdb file says of a point: dotnet run --project 001_BellaRa/example -- FILE.gdb LAT LON
using System;
using System.Globalization;

if (args.Length != 3)
{
    Console.Error.WriteLine("usage: FILE.gdb LAT LON");
    return 1;
}
var lat = double.Parse(args[1], CultureInfo.InvariantCulture);
var lon = double.Parse(args[2], CultureInfo.InvariantCulture);

var db = new GeoDB.GeoDB(args[0]);
Console.WriteLine($"{db.GetDbName()} {db.GetDbVersion()}");

var iptc = db.GetIptc(lat, lon, 15);
Console.WriteLine($"Country:     {iptc.Country}");
Console.WriteLine($"CountryCode: {iptc.CountryCode}");
Console.WriteLine($"State:       {iptc.State}");
Console.WriteLine($"City:        {iptc.City}");
Console.WriteLine($"Location:    {iptc.Location}");
Console.WriteLine();

GeoDB.GeoDB.DumpData(db.GetRawData(lat, lon), true);
db.Close();
return 0;
