// VelvoVik's example: puts one simulated reader (stubs/) in range, as a host would, then uses the library
// as an application does.
// dotnet run --project example -- <reader id> <EPC>[,<EPC>...] [<stored EPC>[,<stored EPC>...]]
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using GARSAVIA.ZENLETOR.handy;
using VelvoVik.Stubs;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <reader id> <EPC>[,<EPC>...] [<stored EPC>[,<stored EPC>...]]");
    return 2;
}

// The host's part: the reader takes the id as a number, so a mistyped one is the library's to report.
var reader = new SimulatedReader(Convert.ToUInt32(args[0], 16), 0x00_1A_7D_DA_71_13) { Battery = 190 };
foreach (var epc in args[1].Split(','))
{
    reader.Field.Enqueue(new SimulatedTag(Convert.FromHexString(epc)));
}
foreach (var epc in args.Length > 2 ? args[2].Split(',') : new string[0])
{
    reader.Records.Enqueue(Convert.FromHexString(epc));
}
reader.PutInRange();

var scanner = new RFIDScanner();
try
{
    // Scan results arrive on a new thread per advertisement and repeat for each one, so an id is
    // printed only the first time.
    var found = new ConcurrentDictionary<string, bool>();
    scanner.StartScanDevices((id, info) =>
    {
        if (found.TryAdd(id, true))
        {
            Console.WriteLine($"Found {id}: {info}");
        }
    });
    Thread.Sleep(1000);
    scanner.StopScanDevices();

    scanner.ConnectStatusReceivedHandler = (sender, connected) => Console.WriteLine($"Connected: {connected}");
    // Open takes the address from the cache the scan filled; an id not seen there is searched for
    // again for up to ten seconds.
    await scanner.Open(args[0]);

    await scanner.SetTime(DateTimeOffset.Now);
    Console.WriteLine($"Information: {await scanner.GetInformation()}");

    var tags = 0;
    // Set before GetRecordCount, because the count's answer starts delivering stored records only
    // when a handler is set.
    scanner.DataReceivedHandler = (sender, tag) =>
    {
        Console.WriteLine($"Tag: {tag}");
        Interlocked.Increment(ref tags);
    };
    var count = await scanner.GetRecordCount();
    Console.WriteLine($"Stored records: {count}");
    // Waits at most five seconds; getting fewer records than counted does not fail.
    SpinWait.SpinUntil(() => tags == count, 5000);

    Console.WriteLine("Polling");
    await scanner.StartPolling();
    Thread.Sleep(1000);
    await scanner.StopPolling();

    scanner.Close();
    Console.WriteLine($"Closed, opened: {scanner.IsOpened()}");
    return 0;
}
catch (RFIDScannerException e)
{
    Console.WriteLine($"{e.Code}: {e.Message}");
    return 1;
}
