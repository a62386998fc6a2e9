using System.Net;
using System.Net.Sockets;
using System.Text;
using DreamkasStandIn;
using Newtonsoft.Json;

namespace NordeTo.Tests
{
    /// <summary>The program's command server on a free port, and the devices the tests point it at.</summary>
    public static class TestServer
    {
        private static int port;

        /// <summary>A free port on this machine.</summary>
        public static int FreePort()
        {
            for (int port = 21000; ; port++)
            {
                try
                {
                    TcpListener listener = new TcpListener(IPAddress.Loopback, port);
                    listener.Start();
                    listener.Stop();
                    return port;
                }
                catch (SocketException) { }
            }
        }

        /// <summary>Configures device 1 with the parameters and starts the server (once) with its units made anew.</summary>
        public static void Configure(TypeDevice.enUnitDevice device, params string[] paramets)
        {
            if (port == 0)
            {
                Global.Settings = new clsSettings { ipPort = FreePort() };
                Global.UnitManager = new UnitManager();
                Global.StartServer(false);
                port = Global.Settings.ipPort;
            }
            Global.DeviceSettings settings = new Global.DeviceSettings();
            settings.TypeDevice.UnitDevice = device;
            for (int i = 0; i < paramets.Length; i += 2) settings.Paramets[paramets[i]] = paramets[i + 1];
            Global.Settings.Devices.Clear();
            Global.Settings.Devices[1] = settings;
            Global.UnitManager.CreateUnits();
        }

        /// <summary>A Dreamkas register stand-in, with device 1 pointed at it over TCP.</summary>
        public static DreamkasRegister Dreamkas()
        {
            DreamkasRegister register = new DreamkasRegister(0);
            register.Start();
            Configure(TypeDevice.enUnitDevice.Dreamkas, "PositionFN", "1", "Text1", "127.0.0.1", "Text2", register.Port.ToString());
            return register;
        }

        public static string PostText(string body)
        {
            using (WebClient client = new WebClient { Encoding = Encoding.UTF8 })
                return client.UploadString("http://127.0.0.1:" + port + "/Execute", body);
        }

        public static Unit.RezultCommandKKm Post(object command)
        {
            return JsonConvert.DeserializeObject<Unit.RezultCommandKKm>(PostText(JsonConvert.SerializeObject(command)));
        }

        public static Unit.RezultCommandKKm Run(string command)
        {
            return Post(new { NumDevice = 1, Command = command, CashierName = "Иванов" });
        }
    }
}
