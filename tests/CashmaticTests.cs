/*
 * Runs Cashmatic.exe once per command against a CashmaticDevice stub and compares the code written
 * to resultado_cashmatic.txt with the stub's result codes. The stub keeps its open-transaction
 * flag across connections, so a start in one run can be committed in the next.
 */
using System;
using System.IO;
using Devices;
using Xunit;

namespace Tests
{
    public class CashmaticTests
    {
        readonly CashmaticDevice device = new CashmaticDevice(0);
        readonly string folder = Mono.NewFolder();

        string Send(string command)
        {
            Mono.Run(Mono.Cashmatic, folder, "127.0.0.1 " + device.Port + " " + command);
            return File.ReadAllText(Path.Combine(folder, "resultado_cashmatic.txt"));
        }

        [Fact]
        public void WithoutArgumentsTheCaughtExceptionGoesToErroCashmatic()
        {
            // With empty arguments, the exception text is expected in erro_cashmatic.txt and no
            // result file is expected.
            Mono.Run(Mono.Cashmatic, folder, "");

            Assert.Contains("IndexOutOfRangeException", File.ReadAllText(Path.Combine(folder, "erro_cashmatic.txt")));
            Assert.False(File.Exists(Path.Combine(folder, "resultado_cashmatic.txt")));
        }

        [Fact]
        public void TransactionStartedThenCommitted()
        {
            Assert.Equal("0x00", Send("CMD_START_TRANSACTION 1250 7"));
            // This commit succeeds only because the previous run left the stub's transaction open.
            // On its own it would get 0x04, as the cancel case shows.
            Assert.Equal("0x00", Send("CMD_COMMIT_TRANSACTION"));
        }

        [Theory]
        [InlineData("CMD_SYNC", "0x00")]
        [InlineData("CMD_CANCEL_TRANSACTION", "0x04")]
        [InlineData("CMD_OPEN_DRAWER", "0x03")]
        public void CommandAnsweredWithItsCode(string command, string code)
        {
            Assert.Equal(code, Send(command));
        }

        [Fact]
        public void FramesAreSignedWithTheKeyInCashmaticExeConfig()
        {
            // The stub reads the variable when it is constructed, so the variable is set just
            // before the new device and cleared right after; later stubs then use the default
            // password.
            Environment.SetEnvironmentVariable("CASHMATIC_PASSWORD", "another_password");
            var other = new CashmaticDevice(0);
            Environment.SetEnvironmentVariable("CASHMATIC_PASSWORD", null);
            string exe = Path.Combine(folder, "Cashmatic.exe");
            File.Copy(Mono.Cashmatic, exe);
            // The copied program gets a config with the same key swapped in. If the program still
            // signed with the old key, the stub would answer 0x01.
            File.WriteAllText(exe + ".config", File.ReadAllText(Mono.Cashmatic + ".config").Replace("password_di_24_caratteri", "another_password"));

            Mono.Run(exe, folder, "127.0.0.1 " + other.Port + " CMD_SYNC");

            Assert.Equal("0x00", File.ReadAllText(Path.Combine(folder, "resultado_cashmatic.txt")));
        }

        [Fact]
        public void OperationNumberStartsAt0x20AndWrapsAfter255()
        {
            string stored = Path.Combine(folder, "OperationNumberCashmatic");

            Send("CMD_SYNC");
            // With no stored number, the first frame carries 0x20 and 33 (0x21) is stored next.
            // After a stored 255, the frame carries 0x20 again.
            Assert.Equal(0x20, device.LastOperationNumber);
            Assert.Equal("33", File.ReadAllText(stored));

            File.WriteAllText(stored, "255");
            Send("CMD_SYNC");
            Assert.Equal(0x20, device.LastOperationNumber);
        }
    }
}
