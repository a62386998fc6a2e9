using NordeTo;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NordeTo.Tests
{
    public class UnitTests
    {
        [Fact]
        public void CommandOnDreamkasWithNoConnectionAnswersTheDriversError()
        {
            Global.DeviceSettings settings = new Global.DeviceSettings();
            settings.TypeDevice.UnitDevice = TypeDevice.enUnitDevice.Dreamkas;
            settings.Paramets["PositionFN"] = "0";
            Unit unit = UnitManager.CreateUnit(settings, 1);
            Unit.RezultCommandKKm rezult = new Unit.RezultCommandKKm();

            unit.ExecuteCommand(new Unit.DataCommand { Command = "OpenShift" }, rezult);

            Assert.Equal(Unit.ExecuteStatus.Error, rezult.Status);
            Assert.Equal("Устройство отключено", rezult.Error);
        }
    }
}
