/*
 * Runs Cashlogy.exe once per charge against a CashlogyDevice stub, with the amount as the last
 * argument, and checks the files it leaves behind. xUnit creates a new instance, and with it a new
 * stub and folder, for each fact.
 */
using System.IO;
using Devices;
using Xunit;

namespace Tests
{
    public class CashlogyTests
    {
        readonly CashlogyDevice device = new CashlogyDevice(0);
        readonly string folder = Mono.NewFolder();

        void Charge(string amount) => Mono.Run(Mono.Cashlogy, folder, "127.0.0.1 " + device.Port + " 1 " + amount);

        string Read(string name) => File.ReadAllText(Path.Combine(folder, name));

        [Fact]
        public void ChargeWritesResultadoAndCountsOperations()
        {
            Charge("500");
            string json = Read("resultado.json");
            Assert.Equal("1", Mono.Field(json, "codigo"));
            Assert.Equal("500", Mono.Field(json, "Recebe"));
            Assert.Equal("0", Mono.Field(json, "Troco"));

            Charge("500");
            // The second run in the same folder is expected to get codigo 2, so the number carries
            // over between runs through the folder.
            Assert.Equal("2", Mono.Field(Read("resultado.json"), "codigo"));
        }

        [Fact]
        public void StoredOperationNumberIsUsedThenIncremented()
        {
            File.WriteAllText(Path.Combine(folder, "OperationNumber"), "41");

            Charge("500");

            // A stored 41 is expected to be used as it is and then stored as 42.
            Assert.Equal("41", Mono.Field(Read("resultado.json"), "codigo"));
            Assert.Equal("42", Read("OperationNumber"));
        }

        [Fact]
        public void RefusedChargeWritesTheDeviceReplyToErro()
        {
            Charge("abc");

            // The stub replies #1# when the amount field does not parse as a non-negative int, and
            // that reply is expected word for word.
            Assert.Equal("#1#", Read("erro.txt"));
            Assert.False(File.Exists(Path.Combine(folder, "resultado.json")));
        }
    }
}
