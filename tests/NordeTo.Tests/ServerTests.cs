using System.IO;
using Xunit;

namespace NordeTo.Tests
{
    /// <summary>Settings, the port argument and the command server.</summary>
    public class ServerTests
    {
        [Fact]
        public void SettingsSurviveASaveAndALoad()
        {
            Global.Settings = new clsSettings { TypeRun = clsSettings.typeRunAsTrayApp, ipPort = 8123, ServerSertificate = "localhost, root" };
            Global.DeviceSettings device = new Global.DeviceSettings();
            device.TypeDevice.UnitDevice = TypeDevice.enUnitDevice.Dreamkas;
            device.Paramets["Text1"] = "127.0.0.1";
            Global.Settings.Devices[7] = device;

            Global.SaveSettings();
            Global.LoadSettings(false);

            Assert.Equal(clsSettings.typeRunAsTrayApp, Global.Settings.TypeRun);
            Assert.Equal(8123, Global.Settings.ipPort);
            Assert.Equal("localhost, root", Global.Settings.ServerSertificate);
            Assert.Equal(TypeDevice.enUnitDevice.Dreamkas, Global.Settings.Devices[7].TypeDevice.UnitDevice);
            Assert.Equal("127.0.0.1", Global.Settings.Devices[7].Paramets["Text1"]);
        }

        [Fact]
        public void ThePortArgumentSetsAndSavesThePort()
        {
            Global.Settings = new clsSettings();

            Program.ApplyCommandLineArgs(new[] { "app", "p40000" });

            Assert.Equal(clsSettings.typeRunAsApp, Global.Settings.TypeRun);
            Global.LoadSettings(false);
            Assert.Equal(40000, Global.Settings.ipPort);
            Assert.Equal(40000, Global.Settings.ipPortOld);
        }

        [Fact]
        public void ExecuteAnswersErrorsAndKeepsServing()
        {
            TestServer.Configure(TypeDevice.enUnitDevice.Dreamkas, "PositionFN", "0");

            Unit.RezultCommandKKm unknown = TestServer.Post(new { NumDevice = 9, Command = "XReport" });
            Unit.RezultCommandKKm badBody = Newtonsoft.Json.JsonConvert.DeserializeObject<Unit.RezultCommandKKm>(TestServer.PostText("{"));
            Unit.RezultCommandKKm noConnection = TestServer.Run("XReport");

            Assert.Equal(Unit.ExecuteStatus.Error, unknown.Status);
            Assert.Equal("Устройство 9 не настроено", unknown.Error);
            Assert.Equal(Unit.ExecuteStatus.Error, badBody.Status);
            Assert.Equal(Unit.ExecuteStatus.Error, noConnection.Status);
            Assert.Equal("Устройство отключено", noConnection.Error);
        }
    }
}
