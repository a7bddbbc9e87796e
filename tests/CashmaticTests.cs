using System.IO;
using Xunit;

namespace Tests
{
    public class CashmaticTests
    {
        [Fact]
        public void WithoutArgumentsTheCaughtExceptionGoesToErroCashmatic()
        {
            string folder = Mono.NewFolder();

            Mono.Run(Mono.Cashmatic, folder, "");

            Assert.Contains("IndexOutOfRangeException", File.ReadAllText(Path.Combine(folder, "erro_cashmatic.txt")));
            Assert.False(File.Exists(Path.Combine(folder, "resultado_cashmatic.txt")));
        }
    }
}
