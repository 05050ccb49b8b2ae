// Does the script host's part for Aero.AeroPy: validates the base with the key and licence it is
// given and, once validated, scans, selects, configures, streams for a few seconds and stops.
using Aero;

if (args.Length < 2)
{
    Console.WriteLine("Usage: dotnet run --project examples/AeroExample -- <key> <licence file>");
    return 1;
}

var aero = new AeroPy();
try
{
    aero.ValidateBase(args[0], File.ReadAllText(args[1]));
}
catch (Exception e)
{
    Console.WriteLine($"Base not validated: {e.Message}");
    return 0;
}

await aero.ScanSensors();
Console.WriteLine($"Sensors found: {string.Join(", ", aero.GetSensorNames())}");
aero.SelectAllSensors();
aero.Configure();
aero.Start();
for (var second = 0; second < 3; second++)
{
    await Task.Delay(1000);
    if (aero.CheckDataQueue())
    {
        foreach (var channel in aero.PollDataByString())
        {
            Console.WriteLine($"{channel.Key}: {channel.Value.Count} samples");
        }
    }
}
aero.Stop();
Console.WriteLine($"Pipeline state: {aero.GetPipelineState()}");
return 0;
