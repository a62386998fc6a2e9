using System.Collections.Generic;

namespace NordeTo
{
    /// <summary>The program's settings, kept as JSON in Global.GerPahtSettings().</summary>
    public class clsSettings
    {
        /// <summary>Run types; each is also accepted as a command-line word, in any case.</summary>
        public const string typeRunAsApp = "App";
        public const string typeRunAsTrayApp = "TrayApp";
        public const string typeRunAsService = "Service";
        /// <summary>Prefix of the port argument, as in P8081.</summary>
        public const string ipPortArg = "P";

        public string TypeRun = typeRunAsApp;
        /// <summary>The port the command server listens on, and the one it was last started on.</summary>
        public int ipPort = 8080;
        public int ipPortOld = 8080;
        /// <summary>The server certificate as "subject, issuer" (simple names).</summary>
        public string ServerSertificate = string.Empty;
        public Dictionary<int, Global.DeviceSettings> Devices = new Dictionary<int, Global.DeviceSettings>();
        public bool SetNotActiveOnError;
        public bool SetNotActiveOnPaperOver;
    }
}
