using System;
using System.Collections.Generic;

namespace NordeTo
{
    /// <summary>Holds one unit per configured device, by its number, and runs commands on them.</summary>
    public class UnitManager
    {
        public class TypeDBConfig
        {
            public string PlaceName = Environment.MachineName;
        }

        public TypeDBConfig DBConfig = new TypeDBConfig();
        public Dictionary<int, Unit> Units = new Dictionary<int, Unit>();

        /// <summary>Creates the units from Settings.Devices; a device whose settings fail is left out.</summary>
        public void CreateUnits()
        {
            Units.Clear();
            foreach (KeyValuePair<int, Global.DeviceSettings> device in Global.Settings.Devices)
            {
                try
                {
                    Units[device.Key] = CreateUnit(device.Value, device.Key);
                }
                catch (Exception ex)
                {
                    Global.WriteError("Устройство " + device.Key + " не создано: " + Global.GetErrorMessagee(ex));
                }
            }
        }

        public static Unit CreateUnit(Global.DeviceSettings settings, int numUnit)
        {
            Unit unit;
            switch (settings.TypeDevice.UnitDevice)
            {
                case TypeDevice.enUnitDevice.Dreamkas: unit = new Dreamkas(settings, numUnit); break;
                case TypeDevice.enUnitDevice.KktDriver: unit = new KktDriver(settings, numUnit); break;
                default: unit = new Atol(settings, numUnit); break;
            }
            unit.LoadParamets();
            unit.WriteParametsToUnits();
            return unit;
        }

        /// <summary>Runs the command on the unit numbered DataCommand.NumDevice, one command at a time per unit.</summary>
        public Unit.RezultCommandKKm ExecuteCommand(Unit.DataCommand data)
        {
            Unit.RezultCommandKKm rezult = new Unit.RezultCommandKKm();
            Unit unit;
            if (!Units.TryGetValue(data.NumDevice, out unit))
            {
                rezult.Status = Unit.ExecuteStatus.Error;
                rezult.Error = "Устройство " + data.NumDevice + " не настроено";
                return rezult;
            }
            lock (unit)
            {
                unit.ExecuteCommand(data, rezult);
            }
            return rezult;
        }
    }
}
