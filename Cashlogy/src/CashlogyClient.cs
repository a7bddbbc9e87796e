/*
 * Polls a command file in the working directory every 500 ms, reads it, deletes it and hands its
 * text to a dispatcher that maps the first '|'-separated word to a handler. Each handler sends a
 * '#'-delimited ASCII message over one shared TCP socket, reads a single reply into a shared
 * 1024-byte buffer, splits it on '#' and writes selected fields as JSON to resultado.json,
 * overwriting the previous result. "connect" must come before the other device commands, because
 * they all check the socket first. "init" sets isInitialized, which "close" requires. "exit"
 * closes the socket and ends the loop. Failures are written to erro.txt, which is overwritten each
 * time.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Cashlogy
{
    class CashlogyClient
    {
        /// <summary>
        /// Shared by every handler; each reply is taken from one Receive call, so at most 1024
        /// bytes of whatever arrived in that call are parsed.
        /// </summary>
        private static byte[] bytes = new byte[1024];
        /// <summary>
        /// Cleared only by the "exit" command; Main's loop checks it before each poll.
        /// </summary>
        private static bool running = true;
        /// <summary>
        /// Starts with a backslash because it is appended to Directory.GetCurrentDirectory() by
        /// string concatenation, not Path.Combine.
        /// </summary>
        const string LOGS_CASHLOGY = "\\logs_cashlogy.txt";
        private static string OUTPUT_DIRECTORY = Directory.GetCurrentDirectory();
        private static string COMMAND_DIRECTORY = OUTPUT_DIRECTORY;
        /// <summary>
        /// Fixed when the type is initialised, while the other output paths call
        /// Directory.GetCurrentDirectory() again on each write.
        /// </summary>
        private static string COMMAND_FILE = Path.Combine(COMMAND_DIRECTORY, "comando.txt");
        /// <summary>
        /// The one socket all handlers use; ConectarCashlogy replaces it, and FecharSocket closes
        /// it without setting it to null.
        /// </summary>
        private static Socket sender;
        /// <summary>
        /// Tracks whether "#I#" was answered with "0" on the current socket; close() refuses to
        /// send "#E#" unless it is set.
        /// </summary>
        public static bool isInitialized = false;

        /// <summary>
        /// Socket.Connected reports the state as of the last send or receive, so a peer that has
        /// gone away can still pass this check until an operation fails.
        /// </summary>
        private static bool CheckSocketConnected()
        {
            if (sender == null || !sender.Connected)
            {
                WriteError("Comando requer conexão, mas o socket já está fechado ou desconectado.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sends "#I#" and parses the reply. For example, "#0#1.23#" splits into "", "0", "1.23",
        /// "" (length 4), giving comando "0", Status "1.23" and isInitialized true. A reply with no
        /// '#' makes result[1] throw, and Main's catch records it.
        /// </summary>
        private static void Connect()
        {
            if (!CheckSocketConnected())
            {
                return;
            }

            // Avoids resending "#I#" on a socket that has already accepted it; ConectarCashlogy
            // clears the flag for each new socket.
            if (isInitialized)
            {
                Console.WriteLine("Já está conectado ao Cashlogy.");
                return;
            }

            byte[] initCommand = Encoding.ASCII.GetBytes("#I#");
            sender.Send(initCommand);

            int bytesRec = sender.Receive(bytes);
            string resultado = Encoding.ASCII.GetString(bytes, 0, bytesRec);

            var result = resultado.Split('#');
            JObject json = JObject.FromObject(new
            {
                comando = result[1],


                Status = result.Length > 3 ? result[2] : null
            });
            File.WriteAllText(Directory.GetCurrentDirectory() + "\\resultado.json", json.ToString());
            Console.WriteLine("resultado: " + resultado);

            // Any first field other than "0" leaves the flag false, so "close" will refuse to send
            // "#E#".
            isInitialized = result[1] == "0";

        }

        /// <summary>
        /// Closes any previous socket, opens a new one and clears isInitialized before connecting,
        /// so a failed connect leaves the flag false. On SocketException the new socket is closed,
        /// and later handlers stop at CheckSocketConnected.
        /// </summary>
        private static void ConectarCashlogy(string ip, int porta)
        {
            try
            {
                sender?.Close();
                sender = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                isInitialized = false;
                sender.Connect(ip, porta);
                Console.WriteLine("Conectado ao Socket Cashlogy em {0}:{1}", ip, porta);
            }
            catch (SocketException ex)
            {
                sender.Close();
                WriteError("Erro ao conectar ao Socket Cashlogy: " + ex.Message);
            }
        }

        /// <summary>
        /// Shuts down only a connected socket before closing it. isInitialized is left as it is,
        /// and the next successful "connect" clears it.
        /// </summary>
        private static void FecharSocket()
        {
            try
            {
                if (sender != null && sender.Connected)
                {
                    sender.Shutdown(SocketShutdown.Both);
                }
                sender?.Close();
                Console.WriteLine("Socket fechado com sucesso.");
            }
            catch (Exception ex)
            {
                WriteError("Erro ao fechar o socket: " + ex.Message);
            }
        }

        /// <summary>
        /// Example: "charge|3|1050" gives the keyword "charge", caixa "3" and valor "1050". Only
        /// the keyword is lowercased; arguments are trimmed but keep their case. A missing argument
        /// throws IndexOutOfRangeException, which Main's catch writes to erro.txt.
        /// </summary>
        static void ProcessarComando(string comando, string ip, int porta)
        {
            string[] palavras = comando.Split('|');
            string palavraComando = palavras[0].Trim().ToLower();
            if (palavraComando.Equals("init"))
            {
                Connect();
            }
            else if (palavraComando.Equals("charge"))
            {
                string caixa = palavras[1].Trim();
                string valor = palavras[2].Trim();
                Charge(caixa,valor);
            }
            else if (palavraComando.Equals("close_socket"))
            {
                FecharSocket();
            }
            else if (palavraComando.Equals("connect"))
            {
                // Opens a socket only when none is live; an open socket is reused and not
                // reconnected.
                if (sender == null || !sender.Connected)
                {
                    ConectarCashlogy(ip, porta);
                }
                else
                {
                    Console.WriteLine("Já está conectado ao Cashlogy.");
                }
            }
            else if (palavraComando.Equals("close"))
            {
                close();
            }
            else if (palavraComando.Equals("add_change"))
            {
                StartAddChange();
            }

            else if (palavraComando.Equals("stop_acceptance"))
            {
                StopAddChange();
            }

            else if (palavraComando.Equals("see_aumount_accepted"))
            {
                AmountChargedUntillNow();
            }

            else if (palavraComando.Equals("back_office"))
            {
                BackOffice();
            }
            else if (palavraComando.Equals("dispense"))
            {
                Dispense(palavras[1].Trim());

            } else if (palavraComando.Equals("exit"))
            {

                // Clearing running after closing the socket lets the current poll finish,
                // including its 500 ms sleep, before Main leaves the loop.
                FecharSocket();
                running = false;
            }
            else
            {
                Console.WriteLine("Comando desconhecido: " + comando);
            }

        }

        /// <summary>
        /// Needs exactly two arguments, IP and port. int.Parse throws on a non-numeric port before
        /// the loop starts.
        /// </summary>
        static void Main(string[] args)
        {


            if (args.Length != 2)
            {
                Console.WriteLine("Uso: cashlogyclient.exe <IP> <PORTA>");
                return;
            }

            string ip = args[0];

            int porta = int.Parse(args[1]);

            while (running)
            {

            

            try
            {
                if (File.Exists(COMMAND_FILE))
                {
                        string comando = "";
                        FileStream fs = null;

                        // Tenta abrir o arquivo várias vezes se necessário.
                        for (int i = 0; i < 5; i++)
                        {
                            try
                            {
                                // FileShare.ReadWrite lets the file open while another process
                                // still holds it. Up to five attempts are made, 100 ms apart.
                                fs = new FileStream(COMMAND_FILE, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                                break;
                            }
                            catch (IOException)
                            {
                                // Espera um pouco antes de tentar novamente
                                Thread.Sleep(100);
                            }
                        }

                        // continue goes straight to the next poll and skips the 500 ms sleep at
                        // the bottom of the loop.
                        if (fs == null)
                        {
                            Console.WriteLine("Não foi possível abrir o ficheiro.");
                            continue;
                        }

                        // Lê o conteúdo do arquivo
                        using (StreamReader reader = new StreamReader(fs))
                        {
                            // Trim drops a trailing newline so the keyword compares cleanly. The
                            // file is deleted before the command is processed, so a command whose
                            // handler throws is not retried.
                            comando = reader.ReadToEnd().Trim();
                        }

                        // Apaga o arquivo depois de ler
                        File.Delete(COMMAND_FILE);

                        // Processa o comando
                        ProcessarComando(comando, ip, porta);


                    }
                    }
            catch (Exception e)
            {
                    Console.WriteLine(e.ToString());
                    // Any exception from reading the file or from a handler ends up here; only the
                    // latest one is kept in erro.txt.
                    File.WriteAllText(Directory.GetCurrentDirectory() + "\\erro.txt", e.ToString());
                }
            Thread.Sleep(500);
            }

            // Keeps the console open only when a debugger is attached.
            if (System.Diagnostics.Debugger.IsAttached)
            {
            Console.WriteLine("Pressione qualquer tecla para sair...");
            Console.ReadLine();
            }


        }

        private static void WriteError(string message)
        {
            Console.WriteLine(message);
            // Overwrites erro.txt, so only the most recent error is kept.
            File.WriteAllText(Directory.GetCurrentDirectory() + "\\erro.txt", message);
        }

        private static void WriteResposta(string message)
        {
            File.WriteAllText(Directory.GetCurrentDirectory() + "\\resultado.json", message);
        }

        /// <summary>
        /// Example: operation 7, caixa "3", valor "1050", not dev, sends
        /// "#C#7#3#1050#0#0#0#0#1#1#0#0#". When Utils.IsDev() is true, the field after the fixed 1
        /// becomes 0.
        /// </summary>
        private static void Charge(string caixa, string valor)
        {
            if (!CheckSocketConnected())
            {
                return;
            }

            int operationNumber = getOperationNumber();

            bool isDev = Utils.IsDev();

            string message = String.Format("#C#{0}#{1}", operationNumber, caixa) + "#" + valor + "#0#0#0#0#1#"+ (isDev ? "0" : "1") +"#0#0#";

            byte[] msg = Encoding.ASCII.GetBytes(message);

            // When the log grows past 10,000,000 bytes it is deleted, so the append below starts a
            // new file.
            if (File.Exists(Directory.GetCurrentDirectory() + LOGS_CASHLOGY) && new FileInfo(Directory.GetCurrentDirectory() + LOGS_CASHLOGY).Length > 10_000_000)
            {
                File.Delete(Directory.GetCurrentDirectory() + LOGS_CASHLOGY);
            }
                File.AppendAllText(Directory.GetCurrentDirectory() + LOGS_CASHLOGY, string.Format("{0} - {1:dd/MM/yyyy HH:mm:ss} ", message, DateTime.Now) + "\n");

            sender.Send(msg);

            // Receive the response from the remote device.  
            int bytesRec = sender.Receive(bytes);
            string resultado = Encoding.ASCII.GetString(bytes, 0, bytesRec);

            Console.WriteLine("resultado: " + resultado);
            File.AppendAllText(Directory.GetCurrentDirectory() + LOGS_CASHLOGY, resultado + "\n");
            // Logs the sent bytes as decimal numbers, for example '#' appears as 35.
            File.AppendAllText(Directory.GetCurrentDirectory() + LOGS_CASHLOGY, String.Join(", ", msg) + "\n\n");

            var result = resultado.Split('#');
            // The reply "#0#1050#50#" splits into five parts, giving Recebe "1050", Troco "50",
            // Status "" (the empty part after the last '#') and Erro null.
            JObject json = JObject.FromObject(new
            {
                comando = result[1],
                codigo = operationNumber,
                Recebe = result.Length > 3 ? result[2] : null,
                Troco = result.Length > 3 ? result[3] : null,
                Status = result.Length > 4 ? result[4] : null,
                Erro = result.Length > 5 ? result[5] : null,
            });
            File.WriteAllText(Directory.GetCurrentDirectory() + "\\resultado.json", json.ToString());
        }

        /// <summary>
        /// Sends a fixed "#A#2#" and keeps only the reply's first field.
        /// </summary>
        private static void StartAddChange()
        {
            if (!CheckSocketConnected())
            {
                return;
            }

            sender.Send(Encoding.ASCII.GetBytes("#A#2#"));

            // Receive the response from the remote device.  
            int bytesRec = sender.Receive(bytes);
            string resultado = Encoding.ASCII.GetString(bytes, 0, bytesRec);
            var result = resultado.Split('#');
            JObject json = JObject.FromObject(new
            {
                comando = result[1]
            
            });
            File.WriteAllText(Directory.GetCurrentDirectory() + "\\resultado.json", json.ToString());
            Console.WriteLine("resultado: " + resultado);
        }

        /// <summary>
        /// Sends "#J#". Recebe is filled only when the reply splits into at least four parts.
        /// </summary>
        private static void StopAddChange()
        {
            if (!CheckSocketConnected())
            {
                return;
            }

            sender.Send(Encoding.ASCII.GetBytes("#J#"));

            // Receive the response from the remote device.  
            int bytesRec = sender.Receive(bytes);
            string resultado = Encoding.ASCII.GetString(bytes, 0, bytesRec);
            var result = resultado.Split('#');
            JObject json = JObject.FromObject(new
            {
                comando = result[1],
                Recebe = result.Length > 3 ? result[2] : null
            });
            File.WriteAllText(Directory.GetCurrentDirectory() + "\\resultado.json", json.ToString());
            Console.WriteLine("resultado: " + resultado);
        }

        /// <summary>
        /// Sends "#Q#" and reads the reply with the same layout as StopAddChange.
        /// </summary>
        private static void AmountChargedUntillNow()
        {
            if (!CheckSocketConnected())
            {
                return;
            }

            sender.Send(Encoding.ASCII.GetBytes("#Q#"));

            // Receive the response from the remote device.  
            int bytesRec = sender.Receive(bytes);
            string resultado = Encoding.ASCII.GetString(bytes, 0, bytesRec);
            var result = resultado.Split('#');
            
            JObject json = JObject.FromObject(new
            {
                comando = result[1],
                Recebe = result.Length > 3 ? result[2] : null
            });
            File.WriteAllText(Directory.GetCurrentDirectory() + "\\resultado.json", json.ToString());
            Console.WriteLine("resultado: " + resultado);
        }

        private static void BackOffice()
        {
            if (!CheckSocketConnected())
            {
                return;
            }

            sender.Send(Encoding.ASCII.GetBytes("#G#1#1#1#1#1#1#1#1#1#1#1#1#1#"));

            // Receive the response from the remote device.  
            int bytesRec = sender.Receive(bytes);
            string resultado = Encoding.ASCII.GetString(bytes, 0, bytesRec);
            var result = resultado.Split('#');
            
            // Envelopes and Tipos_moeda_envelopes share the same length guard. Each later field
            // needs one more part in the split reply.
            JObject json = JObject.FromObject(new
            {
                comando = result[1],
                Envelopes = result.Length > 3 ? result[2] : null,
                Tipos_moeda_envelopes = result.Length > 3 ? result[3] : null,
                Tipos_moedas_entrada = result.Length > 4 ? result[4] : null,
                RecebeuPapelEnvelope = result.Length > 5 ? result[5] : null,
                CedulaMV = result.Length > 6 ? result[6] : null

            });
            File.WriteAllText(Directory.GetCurrentDirectory() + "\\resultado.json", json.ToString());
            Console.WriteLine("resultado: " + resultado);
        }

        private static bool IsDebug()
        {
            return false;
        }

        /// <summary>
        /// Sends "#E#" only on a live socket that accepted "#I#". Afterwards it clears
        /// isInitialized but keeps the socket open, so "init" can be sent again without
        /// reconnecting.
        /// </summary>
        private static void close()
        {
            if (!CheckSocketConnected())
            {
                return;
            }

            if (!isInitialized)
            {
                Console.WriteLine("Não está conectado ao Cashlogy.");
                return;
            }

            sender.Send(Encoding.ASCII.GetBytes("#E#"));

            // Receive the response from the remote device.  
            int bytesRec = sender.Receive(bytes);
            string resultado = Encoding.ASCII.GetString(bytes, 0, bytesRec);
            var result = resultado.Split('#');
            JObject json = JObject.FromObject(new
            {
                comando = result.Length > 1 ? result[1] : null
            });
            File.WriteAllText(Directory.GetCurrentDirectory() + "\\resultado.json", json.ToString());
            Console.WriteLine("resultado: " + resultado);

            isInitialized = false;
        }

        /// <summary>
        /// Reads result[2] and result[3] without a length check, so a reply that splits into fewer
        /// than four parts throws, and Main's catch writes it to erro.txt instead of
        /// resultado.json.
        /// </summary>
        private static void Dispense(string valor)
        {
            if (!CheckSocketConnected())
            {
                return;
            }

            sender.Send(Encoding.ASCII.GetBytes("#P#" + valor + "#1#1#0#"));

            // Receive the response from the remote device.  
            int bytesRec = sender.Receive(bytes);
            string resultado = Encoding.ASCII.GetString(bytes, 0, bytesRec);
            var result = resultado.Split('#');
            JObject json = JObject.FromObject(new
            {
                comando = result[1],
                Recebe = result[2],
                Troco = result[3]
            });
            File.WriteAllText(Directory.GetCurrentDirectory() + "\\resultado.json", json.ToString());
            Console.WriteLine("resultado: " + resultado);
        }

        /// <summary>
        /// Keeps a counter in the file OperationNumber, returning the stored value and saving value
        /// + 1. With no file it returns 1 and saves 2. Text that cannot be parsed makes TryParse
        /// yield 0, so it returns 0 and saves 1.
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
                int.TryParse(File.ReadAllText(filePath), out operationNumber);

                // Restarting from 0 at int.MaxValue keeps the + 1 below from overflowing; it then
                // returns 0 and saves 1.
                if (operationNumber == int.MaxValue )
                {
                    operationNumber = 0;
                }
            }

            File.WriteAllText(filePath, (operationNumber + 1).ToString());

            return operationNumber;
        }
    }
}
