/*
 * Sends one command frame to a device over TCP and records the reply's status byte. The host,
 * port, command name, amount and document come from the command-line arguments. getData builds the
 * payload and GetOperationNumber supplies a sequence byte kept in a file between runs.
 * calculate_hmac signs the frame and cal_crc_8_tcp gives the check byte that ends it. After the
 * send, the next sequence number is saved and one reply is read. Byte 4 of that reply goes to a
 * result file, and any exception goes to an error file.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Collections.Generic;
using System.Configuration;
using System.Security.Cryptography;
using System.IO;

namespace Cashmatic
{
    class Program
    {
        /// <summary>
        /// The address byte goes into the frame and into both the signed bytes and the checked
        /// bytes.
        /// </summary>
        private const Byte ADDRESS = 0x32;
        private static readonly string START_TRANSACTION = "CMD_START_TRANSACTION";
        private static readonly string CMD_SYNC = "CMD_SYNC";
        private static readonly string CMD_CANCEL_TRANSACTION = "CMD_CANCEL_TRANSACTION";
        private static readonly string CMD_COMMIT_TRANSACTION = "CMD_COMMIT_TRANSACTION";
        /// <summary>
        /// Holds the operation number as decimal text, relative to the working directory.
        /// </summary>
        private static readonly string PathOperationNumber = Directory.GetCurrentDirectory() + "\\OperationNumberCashmatic";

        static void Main(string[] args)
        {
            try
            {
                // Data buffer for incoming data.  
                byte[] bytes = new byte[1024];
               
                // args[0] is the host and args[1] the port, and only the first resolved address is
                // tried; a missing argument throws and lands in the catch below.
                IPHostEntry ipHostInfo = Dns.GetHostEntry(args[0]);
                IPAddress ipAddress = ipHostInfo.AddressList[0];
                IPEndPoint remoteEP = new IPEndPoint(ipAddress, int.Parse(args[1]));

                // Create a TCP/IP  socket.  
                Socket sender = new Socket(ipAddress.AddressFamily,
                    SocketType.Stream, ProtocolType.Tcp);
                sender.Connect(remoteEP);

                List<Byte> bufferSend = new List<Byte>();

                // ElementAtOrDefault yields null for absent arguments; getData calls Equals on the
                // command, so a missing command throws there.
                Byte[] data = getData(args.ElementAtOrDefault(2), args.ElementAtOrDefault(3), args.ElementAtOrDefault(4));

                Byte nOperacao = GetOperationNumber();

                // Frame is STX, address, operation number, a length byte and the data; the length
                // is offset from ASCII space, so 14 data bytes for a start gives 0x20 + 14 = 0x2E,
                // and data longer than 223 bytes would wrap the byte.
                bufferSend.AddRange(new Byte[] { 0x02, ADDRESS, nOperacao, (Byte)(' ' + data.Length) }); // start of text | address | nOperation | msg length | data
                bufferSend.AddRange(data);

                // The signature covers address, operation number, length byte and data, but not
                // the leading 0x02.
                Byte[] hmacData = calculate_hmac(Encoding.ASCII.GetBytes(ConfigurationManager.AppSettings["CashmaticPassword"]), new Byte[] { ADDRESS, nOperacao, bufferSend[3] }.Concat(data).ToArray());

                bufferSend.AddRange(hmacData);

                // Rebuilds the frame without STX and with the 16 signature characters, so the
                // check byte spans the same bytes; a start command gives 3 + 14 + 16 = 33 bytes.
                Byte[] bufferorig = new Byte[] { ADDRESS, nOperacao, bufferSend[3] }.Concat(data).Concat(hmacData).ToArray();
                
                Byte crc = cal_crc_8_tcp((Byte)bufferorig.Length, bufferorig, 0x55, 0xD5);
                // Splits the check byte into two uppercase hex ASCII characters, high nibble
                // first; 0x3C becomes '3','C'.
                Byte[] lrc = new byte[] { (Byte)("0123456789ABCDEF"[(crc >> 4) & 0x0F]), (Byte)("0123456789ABCDEF"[(crc & 0x0F)]) };

                bufferSend.AddRange(new Byte[] { lrc[0], lrc[1], 0x03 });

                // Send the data through the socket.  
                sender.Send(bufferSend.ToArray());


                // The next number is stored only after Send returns, so a failure before this
                // point reuses the same number on the next run.
                File.WriteAllText(PathOperationNumber, (nOperacao += 1).ToString());

                // Receive the response from the remote device.  
                int bytesRec = sender.Receive(bytes);

                // Byte 4 of the reply is formatted as hex text; a byte of 0x41 becomes "0x41".
                var value = String.Format("0x{0}", BitConverter.ToString(new byte[] { bytes[4] }));

                Console.WriteLine("Echoed test = {0}", value);
                File.WriteAllText(Directory.GetCurrentDirectory() + "\\resultado_cashmatic.txt", value);
                 
                // Release the socket.  
                sender.Shutdown(SocketShutdown.Both);
                sender.Close();

            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                // On failure only this file is written, not the result file.
                File.WriteAllText(Directory.GetCurrentDirectory() + "\\erro_cashmatic.txt", e.ToString());
            }
        }

        /// <summary>
        /// Returns a command byte plus any payload; an unrecognised command gives an empty array,
        /// which makes the frame length byte 0x20.
        /// </summary>
        private static Byte[] getData(string operacao, string valor, string document)
        {
            List<Byte> val = new List<Byte>();

            if (operacao.Equals(START_TRANSACTION))
            {
                // The amount is left-padded to 8 digits ("150" becomes "00000150") and the
                // document to 4, so the start payload is 1 + 8 + 1 + 4 = 14 bytes; longer strings
                // are not cut.
                var amount = Encoding.ASCII.GetBytes(valor.PadLeft(8, '0'));

                val.AddRange(new Byte[] { 0x22 });
                val.AddRange(amount);
                val.AddRange(new Byte[] { 0x3a });
                val.AddRange(Encoding.ASCII.GetBytes(document.PadLeft(4, '0')));
                
            }
            else if (operacao.Equals(CMD_SYNC))
            {
                val.Add(0x21);
            }
            else if (operacao.Equals(CMD_CANCEL_TRANSACTION))
            {
                val.Add(0x23);
            }
            else if (operacao.Equals(CMD_COMMIT_TRANSACTION))
            {
                val.Add(0x40);
            }

            return val.ToArray();
        }

        /// <summary>
        /// Reads the stored number; 0xFF or a missing file restarts at 0x20, so with increments
        /// numbers cycle 0x20 to 0xFE; unparsable text leaves 0.
        /// </summary>
        private static Byte GetOperationNumber()
        {
            Byte val;
            if (File.Exists(PathOperationNumber))
            {
                Byte.TryParse(File.ReadAllText(PathOperationNumber), out val);

                if (val == 0xFF)
                    val = 0x20;
            }
            else
            {
                val = 0x20;
            }

            return val;
        }

        /// <summary>
        /// Keeps the last 8 of the 32 HMAC-SHA256 bytes and writes each as two uppercase hex ASCII
        /// characters, high nibble first, giving 16 bytes.
        /// </summary>
        private static Byte[] calculate_hmac(Byte[] password, Byte[] bytes_to_sign)
        {
            var hmac = new HMACSHA256(password);
            Byte[] baHash = hmac.ComputeHash(bytes_to_sign);
            Byte[] baHashTruncated = new Byte[8];
            Array.Copy(baHash, baHash.Length - 8, baHashTruncated, 0, 8);

            Byte[] val = new Byte[16];

            for (int i = 0; i < 8; ++i)
            {
                val[(i * 2) + 1] = (Byte)("0123456789ABCDEF"[baHashTruncated[i] & 0x0F]);
                val[i * 2] = (Byte)("0123456789ABCDEF"[(baHashTruncated[i] >> 4) & 0x0F]);
            }

            return val;
        }

        public static string ByteArrayToString(byte[] ba)
        {
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:x2}", b);
            return hex.ToString();
        }


        /// <summary>
        /// Returns seed XORed with each of the first l bytes of p; the do-while reads p[0] even
        /// when l is 0.
        /// </summary>
        public static Byte cal_crc_8_tcp(byte l, Byte[] p, Byte seed, Byte poly)
        {
            int i = 0;
            /* initialize the CRC value */
            byte value = seed;

            /* iterate through all data bytes of the frame */
            do
            {
                value ^= p[i++];
            } while (i < l);

            /* return the CRC value */
            return value;
        }

        public static void testDoWhile()
        {
            int i = 0;
            do
            {} while (++i <1);
        }
    }
}
