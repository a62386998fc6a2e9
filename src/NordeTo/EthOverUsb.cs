/*
 * Keeps a Windows service named drv_eth_to_com in step with the fiscal registers configured on COM
 * ports. RunStop first loads the service's settings.xml into DevicesSetings. CalcCom then rebuilds
 * that list from Global.Settings and reports whether it changed, and GetStatus reads the service
 * state into Status. After that the service is started or stopped and the new list is saved. Every
 * method shares the static fields, so CalcCom must follow LoadSetting, and Run and Stop rely on
 * GetStatus for Status.
 */
using System;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Threading;
using System.Xml.Serialization;
using System.Text;
using System.Xml;

//Переключение связи с дравером касс по USB

namespace NordeTo
{
    public static class EthOverUsb
    {
        /// <summary>
        /// Set only by GetStatus: "Запущен" when the service is running, "Остановлен" when it can
        /// be queried but isn't running, and "НеЗапущен" when querying it throws.
        /// </summary>
        private static string Status = string.Empty;
        /// <summary>
        /// The number of distinct COM port numbers found by CalcCom; when it is above zero, RunStop
        /// wants the service running.
        /// </summary>
        private static int ProblemCount = 0;
        private static StringBuilder sbError = new StringBuilder();
        private static List<string> ListPort = new List<string>();
        /// <summary>
        /// Null until first loaded; it holds the file's list after LoadSetting, and CalcCom then
        /// replaces it with the list built from current settings.
        /// </summary>
        private static device[] DevicesSetings = null;
        /// <summary>
        /// Whether the service is meant to be on; when it is false and no ports are found, RunStop
        /// returns before checking the service.
        /// </summary>
        private static bool IsRun = false;

        /// <summary>
        /// Setting IsRun before RunStop stops the early return, so a service that is still running
        /// gets stopped even when no ports remain.
        /// </summary>
        public static void Restart()
        {
            Global.UnitManager = new UnitManager();
            Global.LoadSettings(false);
            IsRun = true;
            RunStop();
        }

        public static void RunStop()
        {
            LoadSetting();

            // LoadSetting leaves the field null when settings.xml doesn't exist, and CalcCom reads
            // its Length and iterates it, so an empty array is substituted.
            if (DevicesSetings == null)
            {
                DevicesSetings = new device[0];
            }

            bool isChange = CalcCom();

            if ((ProblemCount == 0) && (!IsRun)) { return; }

            GetStatus();

            // The port list is unchanged and the service is already in the wanted state, so only
            // IsRun is updated.
            if ((!isChange) && ((Status == "Запущен") && (ProblemCount != 0)))
            {
                IsRun = true;
                return;
            }

            if ((!isChange) && ((Status == "Остановлен") && (ProblemCount == 0)))
            {
                IsRun = false;
                return;
            }

            // Проверка на админа
            if (!Global.IsAdmin())
            {
                // Without admin rights the service and file are not touched: the assembly's own
                // path is passed to ExecuteWinCommand with "RunAs", and IsRun records only the
                // wanted state.
                string path = Assembly.GetExecutingAssembly().Location;
                Global.ExecuteWinCommand("RunAs", false, path, false);

                if (ProblemCount == 0)
                {
                    IsRun = false;
                }
                else
                {
                    IsRun = true;
                }

                return;
            }

            // The new port list is written before Run or Stop, and also when it is empty.
            SaveSetting();

            if (ProblemCount > 0)
            {
                Run();
                IsRun = true;
            }
            else
            {
                if (IsRun)
                {
                    Stop();
                    IsRun = false;
                }
            }
        }

        /// <summary>
        /// Run always calls Stop first, so a running service is stopped before it is started again,
        /// and Stop also refreshes Status.
        /// </summary>
        public static void Run()
        {
            Stop();
            string CommandLinePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "drv_eth_to_com_cmd.exe");

            // The service could not be queried, so the init executable is run with the cmd path,
            // followed by a one-second wait before the start.
            if (Status == "НеЗапущен")
            {
                Global.ExecuteWinCommand("drv_eth_to_com_init.exe", true, CommandLinePath, false);
                Thread.Sleep(1000);
            }

            try
            {
                ServiceController ServiceCont = new ServiceController("drv_eth_to_com");
                ServiceCont.Start();
            }
            catch
            {
                // If ServiceController.Start throws, the cmd executable is run with no command
                // instead.
                Global.ExecuteWinCommand(string.Empty, true, CommandLinePath, false);
            }

            GetStatus();
        }

        public static void Stop()
        {
            string CommandLinePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "drv_eth_to_com_cmd.exe");
            GetStatus();

            if (Status == "Запущен")
            {
                try
                {
                    ServiceController ServiceCont = new ServiceController("drv_eth_to_com");
                    ServiceCont.Stop();
                }
                catch
                {
                    Global.ExecuteWinCommand("/STOP", true, CommandLinePath, false);
                }

                // ServiceController.Stop returns without waiting for the service to stop, so the
                // code pauses before reading the status again.
                Thread.Sleep(1000);
                GetStatus();
            }

            GetStatus();
        }

        public static void GetStatus()
        {
            try
            {
                // Reading Status on a service that isn't installed throws, and every exception
                // here maps to "НеЗапущен".
                using (ServiceController ServiceCont = new ServiceController("drv_eth_to_com"))
                {
                    if (ServiceCont.Status == ServiceControllerStatus.Running)
                    {
                        Status = "Запущен";
                    }
                    else
                    {
                        Status = "Остановлен";
                    }
                }
            }
            catch
            {
                Status = "НеЗапущен";
            }
        }

        /// <summary>
        /// Collects the text after "COM" (case-insensitive) from each fiscal register's
        /// DeviceComPort that is longer than three characters; for example, "com5" gives "5".
        /// Duplicates are dropped. The method returns true when the count differs from the previous
        /// list or when a previous port is missing. It then rebuilds DevicesSetings with ids 1 to n
        /// in the order the ports were found.
        /// </summary>
        public static bool CalcCom()
        {
            ProblemCount = 0;
            sbError.Clear();
            ListPort.Clear();

            foreach (KeyValuePair<int, Global.DeviceSettings> Dev in Global.Settings.Devices)
            {
                if (Dev.Value.TypeDevice.Type == TypeDevice.enType.ФискальныйРегистратор && Dev.Value.Paramets.ContainsKey("DeviceComPort") && Dev.Value.Paramets["DeviceComPort"] != string.Empty && Dev.Value.Paramets["DeviceComPort"].ToUpper().IndexOf("COM") == 0 && Dev.Value.Paramets["DeviceComPort"].Length > 3)
                {
                    if(!ListPort.Contains(Dev.Value.Paramets["DeviceComPort"].Substring(3)))
                        ListPort.Add(Dev.Value.Paramets["DeviceComPort"].Substring(3));
                }
            }

            ProblemCount = ListPort.Count;
            bool isChange = false;

            // Example: saved ports 3 and 5 with found ports 5 and 3 give false, because only order
            // differs; found port 3 alone gives true by count.
            if (ProblemCount != DevicesSetings.Length) { isChange = true; }

            foreach (device dev in DevicesSetings)
            {
                if (!ListPort.Contains(dev.port.ToString())) { isChange = true; }
            }

            DevicesSetings = new device[ProblemCount];
            int i = 0;

            foreach (string port in ListPort)
            {
                DevicesSetings[i] = new device();
                DevicesSetings[i].id = i + 1;
                // A suffix that isn't an integer, such as the one in "COMX", makes int.Parse throw
                // out of CalcCom.
                DevicesSetings[i].port = int.Parse(port);
                i++;
            }

            return isChange;
        }

        public static void LoadSetting()
        {
            string PathProgramData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            PathProgramData = Path.Combine(PathProgramData, "drv_eth_to_com");

            if (!Directory.Exists(PathProgramData))
            {
                Directory.CreateDirectory(PathProgramData);
            }

            string FileSetting = Path.Combine(PathProgramData, "settings.xml");

            if (File.Exists(FileSetting))
            {
                string Data = File.ReadAllText(FileSetting);
                // The declaration is removed before deserializing; GetXML writes it without this
                // encoding attribute anyway.
                Data = Data.Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?>", string.Empty);

                try
                {
                    DevicesSetings = (device[])SetXML(Data, typeof(device[]), "devices");
                }
                catch
                {
                    // An unreadable file becomes an empty list, so CalcCom reports a change
                    // whenever any ports exist.
                    DevicesSetings = new device[0];
                }
            }
        }

        public static void SaveSetting()
        {
            string PathProgramData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            PathProgramData = Path.Combine(PathProgramData, "drv_eth_to_com");

            if (!Directory.Exists(PathProgramData))
            {
                Directory.CreateDirectory(PathProgramData);
            }

            string FileSetting = Path.Combine(PathProgramData, "settings.xml");
            string Data = GetXML(DevicesSetings, typeof(device[]), "devices");
            File.WriteAllText(FileSetting, Data);
        }

        public static string GetXML(object Data, Type TypeData, string RootAttribute)
        {
            // Serializes into memory as UTF-8 under the given root name, then strips the
            // declaration's encoding attribute and the xsi namespace declaration from the text.
            XmlSerializer Serializer = new XmlSerializer(TypeData, new XmlRootAttribute(RootAttribute));
            MemoryStream Memory = new MemoryStream();
            XmlTextWriter TextWriter = new XmlTextWriter((Stream)Memory, System.Text.Encoding.GetEncoding("utf-8"));
            Serializer.Serialize((XmlWriter)TextWriter, Data);
            TextWriter.Flush();

            byte[] Buffer = Memory.ToArray();
            string result = System.Text.Encoding.UTF8.GetString(Buffer);
            TextWriter.Close();

            return result.Replace(" encoding=\"utf-8\"", string.Empty).Replace(" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", string.Empty);
        }

        public static object SetXML(string Data, Type TypeData, string RootAttribute)
        {
            XmlSerializer Serializer = new XmlSerializer(TypeData, new XmlRootAttribute(RootAttribute));
            // The reverse of GetXML: the text is encoded as UTF-8 and deserialized with the same
            // root name, and the caller casts the result.
            MemoryStream Memory = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(Data));

            return Serializer.Deserialize((Stream)Memory);
        }

        /// <summary>
        /// One settings.xml entry: id is the entry's 1-based position and port is the COM number.
        /// </summary>
        public class device
        {
            public int id;
            public int port;
        }
    }
}
