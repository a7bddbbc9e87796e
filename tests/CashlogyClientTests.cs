using System.IO;
using Xunit;

namespace Tests
{
    public class CashlogyClientTests
    {
        [Fact]
        public void WithOneArgumentItPrintsItsUsageAndWritesNothing()
        {
            string folder = Mono.NewFolder();

            string output = Mono.Run(Mono.CashlogyClient, folder, "127.0.0.1");

            Assert.Equal("Uso: cashlogyclient.exe <IP> <PORTA>", output.Trim());
            Assert.Empty(Directory.GetFileSystemEntries(folder));
        }
    }
}
