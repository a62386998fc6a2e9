using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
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

        /// <summary>Atol.TestСommunication against a register on 127.0.0.1 that answers as the script says.</summary>
        private static bool TestCommunication(Action<NetworkStream> register)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                        register(client.GetStream());
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            try
            {
                return Atol.TestСommunication("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port.ToString(), string.Empty);
            }
            finally
            {
                listener.Stop();
            }
        }

        [Theory]
        [InlineData(1, true)]
        [InlineData(int.MaxValue, false)]
        public void TestCommunicationTakesAProtocol2AnswerOnlyWithItsRightChecksum(int badFrames, bool answered)
        {
            Assert.Equal(answered, TestCommunication(stream =>
            {
                while (stream.ReadByte() != 0x05) { }   // the protocol 3.0 probe goes unanswered; ENQ
                stream.WriteByte(0x06);
                while (stream.ReadByte() != 0x03) { }   // STX, password, command, ETX
                stream.ReadByte();                      // checksum
                stream.WriteByte(0x06);
                stream.ReadByte();                      // EOT
                stream.WriteByte(0x05);
                stream.ReadByte();                      // ACK
                // The answer 00 42 ETX with its checksum 0x41, the first badFrames times with 42
                // garbled to 43 on the line; each NAK (0x15) asks for it again.
                for (int sent = 0; ; sent++)
                {
                    byte[] frame = { 0x02, 0x00, (byte)(sent < badFrames ? 0x43 : 0x42), 0x03, 0x41 };
                    stream.Write(frame, 0, frame.Length);
                    if (stream.ReadByte() != 0x15) break;
                }
                stream.WriteByte(0x04);
                while (stream.ReadByte() >= 0) { }
            }));
        }

        [Fact]
        public void TestCommunicationTakesAProtocol3AnswerThatFollowsABadChecksum()
        {
            Assert.True(TestCommunication(stream =>
            {
                // The answer to the 0xC4 probe: frame A5 with id 1, whose CRC is 0xB4, sent first with 0x4B.
                byte[] frame = { 0xFE, 0x02, 0x00, 0x01, 0xA5, 0x01, 0x4B };
                stream.Write(frame, 0, frame.Length);
                frame[6] = 0xB4;
                stream.Write(frame, 0, frame.Length);
                while (stream.ReadByte() >= 0) { }
            }));
        }

        [Fact]
        public void IntToStreamPadsAnOddDigitCountWithOneZero()
        {
            Assert.Equal(new byte[] { 0x01, 0x23, 0x45 }, new Atol(null, 0).IntToStream(new BinaryWriter(new MemoryStream()), 12345, 3, true));
        }
    }
}
