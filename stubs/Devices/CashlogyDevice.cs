// A plain stand-in for the Cashlogy cash device, not its software: it answers the '#'-separated
// messages that Cashlogy's two clients send, in the form they parse, and keeps a cash count.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Devices
{
    public class CashlogyDevice
    {
        const string Error = "#1#";

        readonly TcpListener listener;
        readonly object state = new object();
        int held, charges, charged, fedTotal, paidOut, fed;
        bool accepting;

        /// <summary>Listens on 127.0.0.1:port (0 takes a free port) and serves one connection after another.</summary>
        public CashlogyDevice(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>Cash put into the device while it accepts (#A# to #J#); ignored otherwise.</summary>
        public void Feed(int amount)
        {
            lock (state)
            {
                if (!accepting)
                {
                    Console.WriteLine("not accepting cash: {0} ignored", amount);
                    return;
                }
                fed += amount;
                Console.WriteLine("cash fed in: {0}, {1} since #A#", amount, fed);
            }
        }

        void Serve()
        {
            var buffer = new byte[1024];
            while (true)
            {
                using Socket client = listener.AcceptSocket();
                try
                {
                    int count;
                    while ((count = client.Receive(buffer)) > 0)
                    {
                        string request = Encoding.ASCII.GetString(buffer, 0, count);
                        string reply = Answer(request);
                        Console.WriteLine("{0} -> {1}", request, reply);
                        client.Send(Encoding.ASCII.GetBytes(reply));
                    }
                }
                catch (SocketException e)
                {
                    Console.WriteLine("connection lost: " + e.Message);
                }
            }
        }

        string Answer(string request)
        {
            string[] fields = request.Split('#');
            if (fields.Length < 3 || fields[0] != "")
                return Error;

            lock (state)
            {
                switch (fields[1])
                {
                    case "I":
                        return "#0#1.00#";
                    case "C":
                        if (fields.Length < 6 || !int.TryParse(fields[4], out int amount) || amount < 0)
                            return Error;
                        held += amount;
                        charged += amount;
                        charges++;
                        return "#0#" + amount + "#0#0#0#";
                    case "A":
                        accepting = true;
                        fed = 0;
                        return "#0#";
                    case "Q":
                        return "#0#" + fed + "#";
                    case "J":
                        accepting = false;
                        held += fed;
                        fedTotal += fed;
                        return "#0#" + fed + "#";
                    case "G":
                        return String.Format("#0#{0}#{1}#{2}#{3}#{4}#", charges, held, charged, fedTotal, paidOut);
                    case "P":
                        if (!int.TryParse(fields[2], out int payout) || payout < 0 || payout > held)
                            return Error;
                        held -= payout;
                        paidOut += payout;
                        return "#0#0#" + payout + "#";
                    case "E":
                        return "#0#";
                    default:
                        return Error;
                }
            }
        }
    }
}
