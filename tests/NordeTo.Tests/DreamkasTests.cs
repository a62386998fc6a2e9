using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using DreamkasStandIn;
using Xunit;

namespace NordeTo.Tests
{
    /// <summary>The Dreamkas commands, run through the command server against the register stand-in.</summary>
    public class DreamkasTests : IDisposable
    {
        private readonly DreamkasRegister register = TestServer.Dreamkas();

        public void Dispose()
        {
            register.Stop();
        }

        private static Unit.RezultCommandKKm Ok(Unit.RezultCommandKKm rezult)
        {
            Assert.True(rezult.Status == Unit.ExecuteStatus.Ok, rezult.Error);
            return rezult;
        }

        private static Unit.RezultCommandKKm Cash(string command, decimal amount)
        {
            return TestServer.Post(new { NumDevice = 1, Command = command, Amount = amount });
        }

        [Fact]
        public void GetDataKKTInitialisesTheUnitAndReturnsTheRegisterState()
        {
            Unit.KkmInfo info = Ok(TestServer.Run("GetDataKKT")).Info;

            Assert.Equal(register.SerialNumber, info.NumberKkm);
            Assert.Equal(register.FnNumber, info.Fn_Number);
            Assert.Equal(1, info.SessionState);
            Assert.Equal(0m, info.BalanceCash);
            Assert.Equal(2, info.FfdVersion);
        }

        [Fact]
        public void GetDataKKTReadsARegisterThatAnswersLess()
        {
            register.FfdVersion = null;
            register.Widths[0] = null;

            Unit.KkmInfo info = Ok(TestServer.Run("GetDataKKT")).Info;

            Assert.Equal(1, info.FfdVersion);
            Assert.Equal(48, info.PrintingWidth);
        }

        [Fact]
        public void ARegisterSlowToAnswerIsWaitedFor()
        {
            register.ReplyDelay = 6000;

            Ok(TestServer.Run("OpenCashDrawer"));
        }

        [Fact]
        public void OpenShiftOpensTheShiftAndAnswersItsDocument()
        {
            Unit.RezultCommandKKm rezult = Ok(TestServer.Run("OpenShift"));

            Assert.True(register.ShiftOpen);
            Assert.Equal(1, register.ShiftNumber);
            Assert.Contains("&f=" + register.FnNumber + "&i=1&m=", rezult.QRCode);
            Assert.Equal(2, Ok(TestServer.Run("GetDataKKT")).Info.SessionState);
        }

        [Fact]
        public void CloseShiftClosesTheShift()
        {
            Ok(TestServer.Run("OpenShift"));

            Ok(TestServer.Run("CloseShift"));

            Assert.False(register.ShiftOpen);
            Assert.Equal(1, Ok(TestServer.Run("GetDataKKT")).Info.SessionState);
        }

        [Fact]
        public void XReportRuns()
        {
            Ok(TestServer.Run("XReport"));
        }

        [Fact]
        public void OpenCashDrawerOpensTheDrawer()
        {
            Ok(TestServer.Run("OpenCashDrawer"));

            Assert.Equal(1, register.DrawerOpened);
        }

        [Fact]
        public void DepositingAndPaymentCashChangeTheBalanceReadBack()
        {
            Ok(TestServer.Run("OpenShift"));

            Ok(Cash("DepositingCash", 1500.50m));
            Ok(Cash("PaymentCash", 200m));

            Assert.Equal(1300.50m, Ok(TestServer.Run("GetDataKKT")).Info.BalanceCash);
        }

        [Fact]
        public void GetLineLengthAnswersThePrintingWidth()
        {
            Assert.Equal(48, Ok(TestServer.Run("GetLineLength")).LineLength);
        }

        private static Unit.RezultCommandKKm Register(string command, string regNumber = "0000000001012345")
        {
            Unit.DataCommand.TypeRegKkmOfd registration = new Unit.DataCommand.TypeRegKkmOfd
            {
                Command = command, RegNumber = regNumber, InnOrganization = "7700000000", TaxVariant = "0,2",
                NameOrganization = "ООО Ромашка", NameOFD = "ОФД", InnOfd = "7701111111",
                UrlServerOfd = "ofd.example", PortServerOfd = "7777", AutomaticNumber = "42"
            };
            return TestServer.Post(new { NumDevice = 1, Command = "KkmRegOfd", RegKkmOfd = registration });
        }

        [Theory]
        [InlineData("51", "Organization", "ООО Ромашка")]
        [InlineData("52", "UrlServerOfd", "ofd.example")]
        [InlineData("53", "InnOfd", "7701111111")]
        [InlineData("341", "AutomaticNumber", "42")]
        [InlineData("161", "FN_Status", "7")]
        public void KkmRegOfdRegistersWhatItIsGiven(string command, string field, string expected)
        {
            if (command == "161") Ok(Register("51"));

            Ok(Register(command));

            Unit.KkmInfo info = Ok(TestServer.Run("GetDataKKT")).Info;
            Assert.Equal(expected, Convert.ToString(typeof(Unit.KkmInfo).GetField(field).GetValue(info)));
            Assert.Equal("0000000001012345", info.RegNumber);
            Assert.Equal("0,2", info.TaxVariant);
        }

        [Fact]
        public void ARegistrationTheRegisterRefusesIsAnErrorAndTheConnectionIsClosed()
        {
            Unit.RezultCommandKKm rezult = Register("51", "12345");

            Assert.Equal(Unit.ExecuteStatus.Error, rezult.Status);
            Assert.Contains("Код ошибки ККМ: " + DreamkasRegister.CannotExecute, rezult.Error);
            Assert.False(((KkmDriverBase)Global.UnitManager.Units[1]).Connection.IsOpen);
        }

        [Theory]
        [InlineData("RegisterCheck")]
        [InlineData("OfdReport")]
        public void JobsThroughTheHiddenReceiptBodyAnswerItsRefusal(string command)
        {
            Unit.RezultCommandKKm rezult = TestServer.Run(command);

            Assert.Equal(Unit.ExecuteStatus.Error, rezult.Status);
            Assert.Contains("RegisterCheck", rezult.Error);
            Assert.Equal(Unit.ExecuteStatus.Ok, TestServer.Run("XReport").Status);
        }

        [Fact]
        public void DriverCallsReadTheLastFiscalDocument()
        {
            Ok(TestServer.Run("OpenShift"));
            Unit unit = Global.UnitManager.Units[1];

            Assert.Equal(1u, unit.GetLastFiscalNumber());
            Dictionary<int, object> document = unit.GetRegisterCheck(1, new Dictionary<int, Type> { { 1040, typeof(int) }, { 1012, typeof(DateTime) } });
            Assert.Equal(2, document[0]);
            Assert.Equal(1, document[1040]);
            Assert.Equal(DateTime.UtcNow.Date, ((DateTime)document[1012]).Date);
        }

        [Fact]
        public void AnErrorCodeFromTheRegisterIsAnsweredAsAnError()
        {
            Ok(TestServer.Run("OpenShift"));

            Unit.RezultCommandKKm rezult = Cash("PaymentCash", 10m);

            Assert.Equal(Unit.ExecuteStatus.Error, rezult.Status);
            Assert.Contains("Код ошибки ККМ: " + DreamkasRegister.CannotExecute, rezult.Error);
        }

        [Fact]
        public void ARegistrationWhileTheShiftIsOpenIsRefused()
        {
            Ok(TestServer.Run("OpenShift"));

            Unit.RezultCommandKKm rezult = TestServer.Post(new { NumDevice = 1, Command = "KkmRegOfd", RegKkmOfd = new { Command = "51", TaxVariant = "0" } });

            Assert.Equal(Unit.ExecuteStatus.Error, rezult.Status);
            Assert.Equal("Необходимо закрыть смену", rezult.Error);
            Assert.Equal(string.Empty, register.Table(30, 0));
        }

        [Fact]
        public void ARegisterThatDoesNotAnswerIsAnError()
        {
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                TestServer.Configure(TypeDevice.enUnitDevice.Dreamkas, "PositionFN", "1", "Text1", "127.0.0.1", "Text2", ((IPEndPoint)silent.LocalEndpoint).Port.ToString());

                Unit.RezultCommandKKm rezult = TestServer.Run("OpenShift");

                Assert.Equal(Unit.ExecuteStatus.Error, rezult.Status);
                Assert.Contains("Не удалось считать состояние", rezult.Error);
            }
            finally
            {
                silent.Stop();
            }
        }
    }
}
