/*
 * Runs one charge per launch. It connects to the IP and port given in args[0] and args[1] and
 * sends "#I#". Only if the reply has the expected shape does it send a charge built from a
 * persisted operation number, args[2] and args[3]. It then sends "#E#" and closes the socket. A
 * successful charge reply goes to resultado.json as JSON. Any other reply, or any exception, is
 * written to erro.txt.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace Cashlogy
{
    class Program
    {
        /// <summary>
        /// args[2] and args[3] are read only after "#I#" succeeds, so fewer than four arguments
        /// fail at that point and the exception goes to erro.txt.
        /// </summary>
        public static void StartClient(string[] args)
        {
            byte[] bytes = new byte[1024];

            // Connect to a remote device.
            try
            {
                Socket sender = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                // Connect the socket to the remote endpoint.
                sender.Connect(args[0], int.Parse(args[1]));
                Console.WriteLine("Socket connected to {0}", sender.RemoteEndPoint.ToString());


                byte[] msg = Encoding.ASCII.GetBytes("#I#");
                // Sent the data through the socket.  
                sender.Send(msg);

                // Receive the response from the remote device.  
                int bytesRec = sender.Receive(bytes);
                string resultado ="";
                // Matches exactly "#0#", one digit, a dot, two digits and a closing "#", for
                // example "#0#1.23#".
                if (new Regex("^#0#[0-9]\\.[0-9]{2}#$").IsMatch(Encoding.ASCII.GetString(bytes, 0, bytesRec)))
                {
                    int operationNumber = getOperationNumber();
                    sender.Send(Encoding.ASCII.GetBytes(String.Format("#C#{0}#{1}", operationNumber, args[2]) + "#" + args[3] + "#0#0#0#0#1#0#0#0#"));

                    // Receive the response from the remote device.  
                    bytesRec = sender.Receive(bytes);
                    resultado = Encoding.ASCII.GetString(bytes, 0, bytesRec);
                    // Any reply starting with "#0#" counts as success. For example, "#0#1050#50#"
                    // gives Recebe "1050" and Troco "50".
                    if (new Regex("^#0#.*").IsMatch(resultado))
                    {
                        var result = resultado.Split('#');
                        JObject json = JObject.FromObject(new
                        {
                            codigo = operationNumber,
                            Recebe = result[2],
                            Troco = result[3]
                        });
                        File.WriteAllText(Directory.GetCurrentDirectory() + "\\resultado.json", json.ToString());
                    }
                    else
                    {
                        File.WriteAllText(Directory.GetCurrentDirectory() + "\\erro.txt", resultado);
                    }
                    Console.WriteLine("resultado: " + resultado);

                    // Encerra a comunicacao

                    sender.Send(Encoding.ASCII.GetBytes("#E#"));

                    // Receive the response from the remote device.  
                    bytesRec = sender.Receive(bytes);
                    // The "#E#" reply is printed but not checked or saved.
                    resultado = Encoding.ASCII.GetString(bytes, 0, bytesRec);
                    Console.WriteLine("resultado: " + resultado);
                }
                else
                {
                    // An "#I#" reply of any other shape is saved raw to erro.txt, and no charge is
                    // sent.
                    resultado = Encoding.ASCII.GetString(bytes, 0, bytesRec);
                    Console.WriteLine("Echoed test = {0}", resultado);
                    File.WriteAllText(Directory.GetCurrentDirectory() + "\\erro.txt", resultado);
                }

                // Release the socket.  
                sender.Shutdown(SocketShutdown.Both);
                sender.Close();

            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                File.WriteAllText(Directory.GetCurrentDirectory() + "\\erro.txt", e.ToString());
            }
        }

        /// <summary>
        /// Uses the same OperationNumber file as CashlogyClient. A missing file returns 1, and
        /// unparsable text returns 0.
        /// </summary>
        private static int getOperationNumber()
        {
            string filePath = Directory.GetCurrentDirectory() + "\\OperationNumber";

            int operationNumber;
            if (!File.Exists(filePath))
            {
                operationNumber = 1;
            }
            else
            {
                int.TryParse(File.ReadAllText(filePath),out operationNumber);
            }
            
            File.WriteAllText(filePath, (operationNumber+1).ToString());

            return operationNumber;
        }

        static void Main(string[] args)
        {
            StartClient(args);

        }
    }
}
