using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace NordeTo.Tests
{
    /// <summary>Atol and KktDriver units: configured from the settings, refused where their bodies are hidden.</summary>
    public class AtolTests
    {
        [Theory]
        [InlineData(TypeDevice.enUnitDevice.Atol)]
        [InlineData(TypeDevice.enUnitDevice.KktUmka)]
        public void AnAtolUnitConnectsWhereItsSettingsSayAndAnswersTheHiddenInitRefusal(TypeDevice.enUnitDevice kind)
        {
            TcpListener register = new TcpListener(IPAddress.Loopback, 0);
            register.Start();
            try
            {
                TestServer.Configure(kind, "PortInterface", "TCP/IP", "IPAddress", "127.0.0.1", "IPPort", ((IPEndPoint)register.LocalEndpoint).Port.ToString());

                Unit.RezultCommandKKm rezult = TestServer.Run("OpenShift");

                Assert.Equal(Unit.ExecuteStatus.Error, rezult.Status);
                Assert.Contains("InitDeviceAtolKKT", rezult.Error);
                Assert.True(register.Pending());
            }
            finally
            {
                register.Stop();
            }
        }

        [Fact]
        public void AKktDriverUnitAnswersTheHiddenInitRefusal()
        {
            TestServer.Configure(TypeDevice.enUnitDevice.KktDriver);

            Unit.RezultCommandKKm rezult = TestServer.Run("OpenShift");

            Assert.Equal(Unit.ExecuteStatus.Error, rezult.Status);
            Assert.Contains("скрыто в ресурсе", rezult.Error);
        }

        [Fact]
        public void IntToStreamPadsAnOddDigitCountWithOneZero()
        {
            Assert.Equal(new byte[] { 0x01, 0x23, 0x45 }, new Atol(null, 0).IntToStream(new BinaryWriter(new MemoryStream()), 12345, 3, true));
        }
    }
}
