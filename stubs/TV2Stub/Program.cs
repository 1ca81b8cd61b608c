// Stand-in for the TV2 hardware device: runs the simulated device until the process is killed.
// Usage: dotnet run --project stubs/TV2Stub -- [--address 127.0.0.1] [--port 80] [--serial TV2STUB1]

namespace TV2Stub;

internal static class Program
{
    private static async Task Main(string[] args)
    {
        string address = "127.0.0.1", serial = "TV2STUB1";
        int port = 80;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--address": address = args[i + 1]; break;
                case "--port": port = int.Parse(args[i + 1]); break;
                case "--serial": serial = args[i + 1]; break;
                default: Console.Error.WriteLine($"unknown option {args[i]}"); return;
            }
        }

        using var stub = new Tv2Stub(serial);
        stub.Start(address, port);
        Console.WriteLine($"TV2 stand-in {serial} listening on {address}:{stub.Port}");
        await Task.Delay(Timeout.Infinite);
    }
}
