/*
 * Drives cashlogyclient.exe end to end against a CashlogyDevice stub on a free loopback port. The
 * nested Client starts the program in a temporary folder of its own and passes it commands through
 * comando.txt; the facts then read back resultado.json, erro.txt, OperationNumber and
 * logs_cashlogy.txt. Expected values follow from the stub's replies and counters, so a test can
 * also change the stub directly between commands, as Feed does. Commands that write no answer,
 * such as connect, are waited on only until the program has taken comando.txt.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Devices;
using Xunit;

namespace Tests
{
    public class CashlogyClientTests
    {
        /// <summary>cashlogyclient.exe against a stand-in, driven through comando.txt as a point-of-sale program drives it.</summary>
        sealed class Client : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system pick a free port, so tests do not clash; Device.Port passes
            /// the real one to the program.
            /// </summary>
            public readonly CashlogyDevice Device = new CashlogyDevice(0);
            public readonly string Folder = Mono.NewFolder();
            public readonly Process Process;

            public Client(string ambiente = null, string operationNumber = null)
            {
                // Written before the program starts, so the number is already in its folder when
                // it runs.
                if (operationNumber != null)
                    File.WriteAllText(Path.Combine(Folder, "OperationNumber"), operationNumber);
                Process = Mono.Start(Mono.CashlogyClient, Folder, "127.0.0.1 " + Device.Port, ambiente);
            }

            public string Read(string name) => File.ReadAllText(Path.Combine(Folder, name));

            /// <summary>Drops one command and waits until it is taken and, when given, until its answer file is written.</summary>
            public string Send(string command, string answer = "resultado.json")
            {
                // Both answer files are removed first so that a file left by the previous command
                // is not read as this command's answer; File.Delete does nothing when the file is
                // absent.
                File.Delete(Path.Combine(Folder, "resultado.json"));
                File.Delete(Path.Combine(Folder, "erro.txt"));
                string temporary = Path.Combine(Folder, "comando.tmp"), comando = Path.Combine(Folder, "comando.txt");
                // The command is written under another name and then moved, so comando.txt appears
                // with its whole text rather than while it is still being written.
                File.WriteAllText(temporary, command);
                File.Move(temporary, comando);

                string answerFile = Path.Combine(Folder, answer ?? "comando.txt");
                var watch = Stopwatch.StartNew();
                // With no answer file, the wait ends once the program has removed comando.txt.
                // Otherwise it ends once the answer file exists and is not empty, so a file that
                // has just been created but not yet filled is not read. Either way the test fails
                // after 20 seconds.
                while (answer == null ? File.Exists(comando) : !File.Exists(answerFile) || new FileInfo(answerFile).Length == 0)
                {
                    Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20), "no answer to " + command);
                    Thread.Sleep(50);
                }
                return answer == null ? null : Read(answer);
            }

            public void Dispose()
            {
                // Kills a program that is still running when a test ends or fails, so no client
                // process outlives its test.
                if (!Process.HasExited)
                    Process.Kill();
            }
        }

        [Fact]
        public void WithOneArgumentItPrintsItsUsageAndWritesNothing()
        {
            string folder = Mono.NewFolder();

            // With one argument instead of IP and port, the program is expected to print only its
            // usage line and create nothing in its folder.
            string output = Mono.Run(Mono.CashlogyClient, folder, "127.0.0.1");

            Assert.Equal("Uso: cashlogyclient.exe <IP> <PORTA>", output.Trim());
            Assert.Empty(Directory.GetFileSystemEntries(folder));
        }

        [Fact]
        public void SessionWithADevChargeAndAReconnectThenExit()
        {
            using var client = new Client(ambiente: "dev");

            client.Send("connect", answer: null);
            string init = client.Send("init");
            Assert.Equal("0", Mono.Field(init, "comando"));
            // The stub's fixed init reply, #0#1.00#, is expected back as comando 0 and Status
            // 1.00.
            Assert.Equal("1.00", Mono.Field(init, "Status"));

            string charge = client.Send("charge|1|500");
            Assert.Equal("0", Mono.Field(charge, "comando"));
            // The new folder has no OperationNumber file, and codigo 1 is expected. The stub
            // echoes field 4, which is 500, followed by zeros; the test reads these as Recebe 500
            // and Troco 0.
            Assert.Equal("1", Mono.Field(charge, "codigo"));
            Assert.Equal("500", Mono.Field(charge, "Recebe"));
            Assert.Equal("0", Mono.Field(charge, "Troco"));
            Assert.Contains("#C#1#1#500#0#0#0#0#1#0#0#0#", client.Read("logs_cashlogy.txt"));

            client.Send("close_socket", answer: null);
            // After close_socket the stub's Serve loop is back at AcceptSocket, so this connect
            // gets a fresh connection.
            client.Send("connect", answer: null);
            Assert.Equal("0", Mono.Field(client.Send("init"), "comando"));

            Assert.Equal("0", Mono.Field(client.Send("close"), "comando"));
            client.Send("exit", answer: null);
            // exit writes no answer, so the process ending within ten seconds is the only sign
            // that the program obeyed it.
            Assert.True(client.Process.WaitForExit(10000));
        }

        [Fact]
        public void ChargeNeedsAConnectionAndItsNumberWrapsAtIntMaxValue()
        {
            using var client = new Client(operationNumber: int.MaxValue.ToString());

            // Before connect the charge is refused with this message, and OperationNumber is
            // expected to keep int.MaxValue. After connecting, the charge is expected to carry
            // codigo 0 and to leave 1 stored.
            Assert.Equal("Comando requer conexão, mas o socket já está fechado ou desconectado.", client.Send("charge|1|500", "erro.txt"));
            Assert.Equal(int.MaxValue.ToString(), client.Read("OperationNumber"));

            client.Send("connect", answer: null);
            client.Send("init");
            Assert.Equal("0", Mono.Field(client.Send("charge|1|500"), "codigo"));
            Assert.Contains("#C#0#1#500#0#0#0#0#1#1#0#0#", client.Read("logs_cashlogy.txt"));
            Assert.Equal("1", client.Read("OperationNumber"));
        }

        [Fact]
        public void CashInBackOfficeAndDispense()
        {
            using var client = new Client();
            client.Send("connect", answer: null);
            client.Send("init");
            client.Send("charge|1|500");

            // Acceptance has to be open before Feed, because the stub ignores cash fed while it is
            // not accepting.
            Assert.Equal("0", Mono.Field(client.Send("add_change"), "comando"));
            client.Device.Feed(200);
            Assert.Equal("200", Mono.Field(client.Send("see_aumount_accepted"), "Recebe"));
            // The stub reports the 200 fed since acceptance opened. When acceptance stops, that
            // 200 also joins the cash held.
            Assert.Equal("200", Mono.Field(client.Send("stop_acceptance"), "Recebe"));

            string backOffice = client.Send("back_office");
            // The stub's counters at this point are 1 charge, 700 held (500 charged plus 200 fed),
            // 500 charged, 200 fed in total and 0 paid out.
            Assert.Equal("1", Mono.Field(backOffice, "Envelopes"));
            Assert.Equal("700", Mono.Field(backOffice, "Tipos_moeda_envelopes"));
            Assert.Equal("500", Mono.Field(backOffice, "Tipos_moedas_entrada"));
            Assert.Equal("200", Mono.Field(backOffice, "RecebeuPapelEnvelope"));
            Assert.Equal("0", Mono.Field(backOffice, "CedulaMV"));

            // 300 is no more than the 700 held, so the stub pays it out and 400 remains. 1000
            // exceeds that, so the stub replies #1#.
            Assert.Equal("300", Mono.Field(client.Send("dispense|300"), "Troco"));
            Assert.Contains("IndexOutOfRangeException", client.Send("dispense|1000", "erro.txt"));
        }
    }
}
