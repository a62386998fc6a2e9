using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;

namespace NordeTo
{
    /// <summary>Program-wide state: settings, the unit manager, the log and the command server.</summary>
    public static class Global
    {
        public const string NameService = "NordeToCashRegister";
        public static string Verson = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        public static string Description = "Сервер фискальных регистраторов";
        public static string ClientUrl = string.Empty;
        /// <summary>The program's folder; the parameter XML lies under it.</summary>
        public static string UrlSite = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        /// <summary>Dreamkas' parameter XML; its &lt;--Port--&gt; is replaced by the serial port list.</summary>
        public static string DreamkasParametersXml => File.ReadAllText(Path.Combine(UrlSite, "xml", "GalleryUnit", "DevDreamkas.xml"));

        public static clsSettings Settings = new clsSettings();
        public static UnitManager UnitManager;
        public static MainForm MainForm;
        public static DateTime DateStart;
        public static bool WriteLinesVisble = true;
        public static CancellationTokenSource AllCancellationToken = new CancellationTokenSource();

        public class DeviceSettings
        {
            public TypeDevice TypeDevice = new TypeDevice();
            public Dictionary<string, string> Paramets = new Dictionary<string, string>();
        }

        /// <summary>The error journal.</summary>
        public static class Logers
        {
            public static void AddError(string title, string text, string place, string place2)
            {
                WriteError(title + ": " + text + " [" + place + "]");
            }
        }

        /// <summary>
        /// Runs the helper tasks the program relaunches itself for: C:&lt;subject, issuer&gt;_/ rebuilds
        /// the server certificate file, C:&lt;dns&gt; installs the certificates, RunAs syncs EthOverUsb.
        /// Returns true when the arguments named one of them, and the program then ends.
        /// </summary>
        public static bool WorkAsAdmin(string[] args)
        {
            if (args.Length == 0 || !(args[0] == "RunAs" || args[0].StartsWith("C:"))) return false;
            if (!IsAdmin())
                WriteError("Нужны права администратора: " + args[0]);
            else if (args[0] == "RunAs")
                EthOverUsb.Restart();
            else if (args[0].EndsWith("_/"))
                CertificateHelper.GetServerCertificate();
            else
                CertificateHelper.EnsureCertificateInstalled(args[0].Substring(2));
            return true;
        }

        public static bool IsAdmin()
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix) return Environment.UserName == "root";
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>Starts program with arguments, waiting for it to end when wait is set.</summary>
        public static void ExecuteWinCommand(string arguments, bool wait, string program, bool noWindow)
        {
            ProcessStartInfo info = new ProcessStartInfo(program, arguments) { CreateNoWindow = noWindow, UseShellExecute = false };
            // A self relaunch asks Windows for elevation.
            if (!wait && Environment.OSVersion.Platform != PlatformID.Unix)
            {
                info.UseShellExecute = true;
                info.Verb = "runas";
            }
            Process process = Process.Start(info);
            if (wait) process.WaitForExit();
        }

        /// <summary>The settings folder beside the program, created when missing.</summary>
        public static string GerPahtSettings()
        {
            return Directory.CreateDirectory(Path.Combine(UrlSite, "Settings")).FullName;
        }

        private static string SettingsFile => Path.Combine(GerPahtSettings(), "Settings.json");

        /// <summary>Reads the settings file; when there is none, the defaults stand and, with saveDefaults, are written.</summary>
        public static void LoadSettings(bool saveDefaults)
        {
            if (File.Exists(SettingsFile))
                Settings = JsonConvert.DeserializeObject<clsSettings>(File.ReadAllText(SettingsFile)) ?? new clsSettings();
            else
            {
                Settings = new clsSettings();
                if (saveDefaults) SaveSettings();
            }
        }

        public static void SaveSettings()
        {
            File.WriteAllText(SettingsFile, JsonConvert.SerializeObject(Settings, Formatting.Indented));
        }

        public static void SetTypeRun(string typeRun)
        {
            Settings.TypeRun = typeRun;
            SaveSettings();
        }

        /// <summary>
        /// The state of the Windows service; empty while the service manager is starting it, so that
        /// this process goes on to run as the service.
        /// </summary>
        public static string StatusService()
        {
            try
            {
                using (ServiceController service = new ServiceController(NameService))
                {
                    ServiceControllerStatus status = service.Status;
                    return status == ServiceControllerStatus.StartPending ? string.Empty : status.ToString();
                }
            }
            catch (Exception)
            {
                return "Служба " + NameService + " не установлена";
            }
        }

        public static void RunAbout()
        {
            WriteLine("NordeTo " + Verson + ", режим " + Settings.TypeRun + ", порт " + Settings.ipPort, 0);
            if (Settings.TypeRun == clsSettings.typeRunAsService) WriteLine("Служба: " + StatusService(), 0);
        }

        public static void WriteLine(string text, int level = 0)
        {
            if (!WriteLinesVisble) return;
            string line = DateTime.Now.ToString("HH:mm:ss") + " " + text;
            Console.WriteLine(line);
            if (MainForm != null) MainForm.AddLine(line);
        }

        public static void WriteError(string text)
        {
            WriteLine("Ошибка: " + text, 1);
        }

        /// <summary>The message with those of its inner exceptions.</summary>
        public static string GetErrorMessagee(Exception ex)
        {
            if (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
            string text = ex.Message;
            for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException) text += " " + inner.Message;
            return text;
        }

        /// <summary>The value of one attribute (CN, O, ...) of a distinguished name, or "" when absent.</summary>
        public static string GetNameCert(string name, string key)
        {
            Match match = Regex.Match(name, @"(?:^|,)\s*" + Regex.Escape(key) + @"=(""(?:[^""]|"""")*""|[^,]*)");
            if (!match.Success) return string.Empty;
            string value = match.Groups[1].Value.Trim();
            return value.StartsWith("\"") ? value.Substring(1, value.Length - 2).Replace("\"\"", "\"") : value;
        }

        public static int IntParse(string text)
        {
            int value;
            int.TryParse(text, out value);
            return value;
        }

        private static HttpListener listener;

        /// <summary>
        /// Starts the command server on Settings.ipPort and returns; with createUnits the units are
        /// made from the settings first. POST /Execute takes a JSON DataCommand and answers the
        /// JSON result of running it.
        /// </summary>
        public static void StartServer(bool createUnits)
        {
            if (createUnits) UnitManager.CreateUnits();
            try
            {
                listener = new HttpListener();
                listener.Prefixes.Add("http://*:" + Settings.ipPort + "/");
                listener.Start();
                Settings.ipPortOld = Settings.ipPort;
                listener.BeginGetContext(OnRequest, listener);
                WriteLine("Сервер запущен на порту " + Settings.ipPort, 0);
            }
            catch (Exception ex)
            {
                WriteError("Сервер не запущен: " + GetErrorMessagee(ex));
            }
        }

        public static void StopServer(bool closeUnits)
        {
            if (listener != null) listener.Close();
            listener = null;
            if (closeUnits) UnitManager.Units.Clear();
            WriteLine("Сервер остановлен", 0);
        }

        private static void OnRequest(IAsyncResult ar)
        {
            HttpListener server = (HttpListener)ar.AsyncState;
            HttpListenerContext context;
            try
            {
                context = server.EndGetContext(ar);
                server.BeginGetContext(OnRequest, server);
            }
            catch (Exception)
            {
                return;
            }
            Unit.RezultCommandKKm rezult = new Unit.RezultCommandKKm();
            try
            {
                if (context.Request.HttpMethod != "POST" || context.Request.Url.AbsolutePath != "/Execute")
                {
                    context.Response.StatusCode = 404;
                    throw new InvalidOperationException("Неизвестный запрос: " + context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath);
                }
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                Unit.DataCommand data = JsonConvert.DeserializeObject<Unit.DataCommand>(body);
                if (data == null) throw new InvalidDataException("Пустая команда");
                rezult = UnitManager.ExecuteCommand(data);
                WriteLine("Устройство " + data.NumDevice + ", " + data.Command + ": " + rezult.Status + " " + rezult.Error, 0);
            }
            catch (Exception ex)
            {
                rezult.Status = Unit.ExecuteStatus.Error;
                rezult.Error = GetErrorMessagee(ex);
            }
            byte[] answer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(rezult));
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = answer.Length;
            context.Response.OutputStream.Write(answer, 0, answer.Length);
            context.Response.Close();
        }
    }
}
