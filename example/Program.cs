// Plays NinjaTrader's part for JalraZo: bars from CSV files, settings from the command line, and
// every call the indicator drew printed one a line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using NinjaTrader.NinjaScript.Indicators;
using Stubs;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <folder> [Name=Value ...]");
    return 2;
}

var host = new ChartHost(new JalraZo());
try
{
    foreach (string setting in args.Skip(1))
    {
        int eq = setting.IndexOf('=');
        if (eq < 1)
            throw new ArgumentException("a setting is Name=Value: " + setting);
        host.Set(setting.Substring(0, eq), setting.Substring(eq + 1));
    }
}
catch (Exception e)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}

host.Run(Read("chart"), (type, period) => Read(type + "-" + period));

for (int s = 1; s < host.Data.Length; s++)
    Console.WriteLine("series {0}: {1} {2}, {3} bars", s, host.Series[s - 1].Type, host.Series[s - 1].Period, host.Data[s].Count);
foreach (var call in host.RenderTarget.Calls)
    Console.WriteLine(call);
Console.WriteLine("brushes released: {0} of {1}", host.RenderTarget.Brushes.Count(b => b.IsDisposed), host.RenderTarget.Brushes.Count);
return 0;

// time,open,high,low,close after a header line; a series with no file has no bars.
List<Bar> Read(string name)
{
    string path = Path.Combine(args[0], name + ".csv");
    if (!File.Exists(path))
        return new List<Bar>();
    return File.ReadLines(path).Skip(1).Where(line => line.Trim() != "").Select(line =>
    {
        string[] f = line.Split(',');
        Func<int, double> at = i => double.Parse(f[i], CultureInfo.InvariantCulture);
        return new Bar(DateTime.ParseExact(f[0].Trim(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), at(1), at(2), at(3), at(4));
    }).ToList();
}
