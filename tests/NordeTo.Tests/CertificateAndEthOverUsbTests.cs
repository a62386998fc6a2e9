using System.Reflection;
using Org.BouncyCastle.Asn1.X509;
using Xunit;

namespace NordeTo.Tests
{
    public class CertificateAndEthOverUsbTests
    {
        [Fact]
        public void TheServerCertificateIsSignedByTheRootKey()
        {
            Org.BouncyCastle.X509.X509Certificate root = CertificateHelper.CreateRootCertificate(false);

            Org.BouncyCastle.X509.X509Certificate server = CertificateHelper.CreateServerCertificate("localhost", false);

            server.Verify(root.GetPublicKey());
            Assert.Equal("localhost", server.SubjectDN.GetValueList(X509Name.CN)[0]);
            Assert.Equal(root.SubjectDN, server.IssuerDN);
        }

        private static Global.DeviceSettings Register(string port)
        {
            Global.DeviceSettings device = new Global.DeviceSettings();
            device.Paramets["DeviceComPort"] = port;
            return device;
        }

        [Fact]
        public void CalcComCountsEachComPortOfTheRegistersOnce()
        {
            typeof(EthOverUsb).GetField("DevicesSetings", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new EthOverUsb.device[0]);
            Global.Settings = new clsSettings();
            Global.Settings.Devices[1] = Register("COM5");
            Global.Settings.Devices[2] = Register("com5");
            Global.Settings.Devices[3] = Register("COM7");
            Global.Settings.Devices[4] = Register("TCP");
            Global.Settings.Devices[5] = new Global.DeviceSettings();
            Assert.True(EthOverUsb.CalcCom());

            Global.Settings.Devices.Remove(1);
            Global.Settings.Devices.Remove(3);
            Global.Settings.Devices[6] = Register("COM7");

            Assert.False(EthOverUsb.CalcCom());
        }
    }
}
