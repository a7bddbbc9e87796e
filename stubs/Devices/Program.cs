// Starts one of the plain device stand-ins that the clients are tried against here:
//   dotnet run --project stubs/Devices -- cashlogy <port>
//   dotnet run --project stubs/Devices -- cashmatic <port>
using System;
using System.Threading;

namespace Devices
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2 || (args[0] != "cashlogy" && args[0] != "cashmatic"))
            {
                Console.WriteLine("Uso: Devices cashlogy|cashmatic <porta>");
                return 1;
            }

            int port = int.Parse(args[1]);
            if (args[0] == "cashmatic")
            {
                Console.WriteLine("Cashmatic stand-in listening on 127.0.0.1:{0}.", new CashmaticDevice(port).Port);
                Thread.Sleep(Timeout.Infinite);
            }

            var device = new CashlogyDevice(port);
            Console.WriteLine("Cashlogy stand-in listening on 127.0.0.1:{0}; while it accepts cash, type an amount to feed it in.", device.Port);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (int.TryParse(line.Trim(), out int amount))
                    device.Feed(amount);
            }

            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
