// A plain stand-in for the Cashmatic cash device, not its software: on each connection it reads the one
// HMAC-signed frame that Cashmatic sends and answers with a frame of the same layout, whose first data
// byte (byte 4, which the client reads) is its result code:
//   0x00  done
//   0x01  bad HMAC
//   0x02  bad check byte
//   0x03  unknown command or malformed data (a length byte that does not fit the frame included)
//   0x04  cancel or commit with no transaction open
// Frames are signed with the CASHMATIC_PASSWORD environment variable, by default the client's own password.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Devices
{
    public class CashmaticDevice
    {
        public const byte Done = 0x00, BadHmac = 0x01, BadCheck = 0x02, Unknown = 0x03, NoTransaction = 0x04;
        const byte STX = 0x02, ETX = 0x03;

        readonly TcpListener listener;
        readonly byte[] password = Encoding.ASCII.GetBytes(Environment.GetEnvironmentVariable("CASHMATIC_PASSWORD") ?? "password_di_24_caratteri");
        bool transactionOpen;

        /// <summary>Listens on 127.0.0.1:port (0 takes a free port) and serves one connection after another.</summary>
        public CashmaticDevice(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>The operation number of the last frame read.</summary>
        public byte LastOperationNumber { get; private set; }

        void Serve()
        {
            while (true)
            {
                using Socket client = listener.AcceptSocket();
                try
                {
                    byte[] frame = ReadFrame(client);
                    Console.WriteLine("frame: " + Convert.ToHexString(frame));
                    byte code = Answer(frame);
                    Console.WriteLine("answer: 0x{0:X2}", code);
                    client.Send(Frame(frame.Length > 2 ? frame[1] : (byte)0, LastOperationNumber, new[] { code }));
                }
                catch (SocketException e)
                {
                    Console.WriteLine("connection lost: " + e.Message);
                }
            }
        }

        static byte[] ReadFrame(Socket client)
        {
            var frame = new List<byte>();
            var buffer = new byte[1024];
            int count;
            while ((frame.Count == 0 || frame[^1] != ETX) && (count = client.Receive(buffer)) > 0)
                frame.AddRange(buffer.Take(count));
            return frame.ToArray();
        }

        byte Answer(byte[] frame)
        {
            // STX, address, operation number, length byte, data, 16 HMAC characters, 2 check characters, ETX.
            int dataLength = frame.Length - 23;
            if (dataLength < 0 || frame[0] != STX || frame[^1] != ETX)
                return Unknown;
            LastOperationNumber = frame[2];
            if (frame[3] != 0x20 + dataLength)
                return Unknown;
            if (Encoding.ASCII.GetString(frame, 4 + dataLength, 16) != Hmac(frame[1..(4 + dataLength)]))
                return BadHmac;
            if (Encoding.ASCII.GetString(frame, frame.Length - 3, 2) != Check(frame[1..^3]))
                return BadCheck;

            byte[] data = frame[4..(4 + dataLength)];
            string text = Encoding.ASCII.GetString(data);
            if (data.Length == 14 && data[0] == 0x22 && data[9] == 0x3A && text[1..9].All(char.IsDigit) && text[10..].All(char.IsDigit))
            {
                Console.WriteLine("start transaction: amount {0}, document {1}", int.Parse(text[1..9]), int.Parse(text[10..]));
                transactionOpen = true;
                return Done;
            }
            if (data.Length != 1)
                return Unknown;
            switch (data[0])
            {
                case 0x21:
                    Console.WriteLine("sync");
                    return Done;
                case 0x23:
                case 0x40:
                    Console.WriteLine(data[0] == 0x23 ? "cancel transaction" : "commit transaction");
                    if (!transactionOpen)
                        return NoTransaction;
                    transactionOpen = false;
                    return Done;
                default:
                    return Unknown;
            }
        }

        /// <summary>A frame as the client builds it, signed the same way.</summary>
        byte[] Frame(byte address, byte operationNumber, byte[] data)
        {
            byte[] signed = new byte[] { address, operationNumber, (byte)(0x20 + data.Length) }.Concat(data).ToArray();
            byte[] hmac = Encoding.ASCII.GetBytes(Hmac(signed));
            byte[] check = Encoding.ASCII.GetBytes(Check(signed.Concat(hmac).ToArray()));
            return new[] { STX }.Concat(signed).Concat(hmac).Concat(check).Append(ETX).ToArray();
        }

        /// <summary>The last 8 bytes of the HMAC-SHA256 as 16 uppercase hex characters.</summary>
        string Hmac(byte[] signed) => Convert.ToHexString(HMACSHA256.HashData(password, signed)[^8..]);

        /// <summary>0x55 XORed with every byte, as 2 uppercase hex characters.</summary>
        static string Check(byte[] bytes) => bytes.Aggregate((byte)0x55, (check, b) => (byte)(check ^ b)).ToString("X2");
    }
}
