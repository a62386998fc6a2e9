using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace NordeTo
{
    /// <summary>
    /// One configured device: its parameters, its state and the commands the server runs on it.
    /// Drivers override the command methods; the base answers that a command is not supported.
    /// </summary>
    public class Unit
    {
        public enum ExecuteStatus { Ok, Error }

        public int NumUnit;
        public Global.DeviceSettings SettDr;
        /// <summary>Parameters by key: the parameter XML defaults with the saved values over them.</summary>
        public Dictionary<string, dynamic> UnitParamets = new Dictionary<string, dynamic>();
        public Dictionary<string, string> UnitAdditionalActions = new Dictionary<string, string>();
        private Dictionary<string, string> paramTypes = new Dictionary<string, string>();
        public KkmInfo Kkm = new KkmInfo();
        /// <summary>The traffic of the current command.</summary>
        public StringBuilder NetLogs = new StringBuilder();

        public string Error = string.Empty;
        public string LastError = string.Empty;
        public bool IsInit;
        public bool IsInitOfd;
        public bool IsNotErrorStatus;
        public DateTime IsInitDate;
        public DateTime IsFullInitDate;
        /// <summary>1 closed, 2 open, 3 open for more than 24 hours.</summary>
        public int SessionOpen;
        public int IdModel;
        public string NameDevice = string.Empty;

        /// <summary>Device I/O is refused once PeriodWorkCommand seconds have passed since StartCommandDate.</summary>
        public DateTime StartCommandDate = DateTime.Now;
        public int PeriodWorkCommand = 120;

        public string UnitVersion, UnitName, UnitDescription, UnitEquipmentType, UnitDownloadURL;
        public double UnitInterfaceRevision;
        public bool UnitIntegrationLibrary, UnitMainDriverInstalled;

        public Unit(Global.DeviceSettings settings, int numUnit)
        {
            SettDr = settings;
            NumUnit = numUnit;
        }

        /// <summary>
        /// Runs DataCommand.Command on this unit. An exception or an Error left by the driver ends as
        /// Status Error with its text; nothing a device does escapes from here.
        /// </summary>
        public virtual void ExecuteCommand(DataCommand data, RezultCommand rezult)
        {
            StartCommandDate = DateTime.Now;
            Error = string.Empty;
            rezult.Status = ExecuteStatus.Ok;
            RezultCommandKKm kkm = rezult as RezultCommandKKm ?? new RezultCommandKKm();
            try
            {
                switch (data.Command)
                {
                    case "OpenShift": OpenShift(data, kkm); break;
                    case "CloseShift": CloseShift(data, kkm); break;
                    case "XReport": XReport(data, kkm); break;
                    case "OfdReport": OfdReport(data, kkm); break;
                    case "OpenCashDrawer": OpenCashDrawer(data, kkm); break;
                    case "DepositingCash": DepositingCash(data, kkm); break;
                    case "PaymentCash": PaymentCash(data, kkm); break;
                    case "GetLineLength": GetLineLength(data, kkm); break;
                    case "KkmRegOfd": KkmRegOfd(data, kkm); break;
                    case "GetDataKKT": GetDataKKT(data, kkm); break;
                    case "RegisterCheck": RegisterCheck(data, kkm); break;
                    default: Error = "Неизвестная команда: " + data.Command; break;
                }
            }
            catch (Exception ex)
            {
                Error = Global.GetErrorMessagee(ex);
            }
            if (Error != string.Empty)
            {
                rezult.Status = ExecuteStatus.Error;
                rezult.Error = Error;
            }
        }

        public virtual void LoadParamets() { }

        /// <summary>Copies the saved parameters over the defaults, typed as the parameter XML declares them.</summary>
        public virtual void WriteParametsToUnits()
        {
            if (SettDr == null || SettDr.Paramets == null) return;
            foreach (var pair in SettDr.Paramets)
            {
                string type;
                paramTypes.TryGetValue(pair.Key, out type);
                UnitParamets[pair.Key] = Typed(type, pair.Value);
            }
        }

        /// <summary>A parameter's value as its XML type says: Boolean is a bool, anything else a string.</summary>
        private static dynamic Typed(string type, string value)
        {
            return type == "Boolean" ? (dynamic)bool.Parse(value) : value;
        }

        /// <summary>
        /// Reads the parameter defaults from parameter XML, given as text or as a file path:
        /// every element with a Name gives a key, its TypeValue and its DefaultValue.
        /// </summary>
        public void LoadParametsFromXML(string xml)
        {
            UnitParamets.Clear();
            paramTypes.Clear();
            try
            {
                XDocument doc = xml.TrimStart().StartsWith("<") ? XDocument.Parse(xml) : XDocument.Load(xml);
                foreach (XElement e in doc.Descendants().Where(e => e.Attribute("Name") != null))
                {
                    string name = (string)e.Attribute("Name"), type = (string)e.Attribute("TypeValue") ?? "String";
                    string value = (string)e.Attribute("DefaultValue") ?? string.Empty;
                    paramTypes[name] = type;
                    UnitParamets[name] = Typed(type, value);
                }
            }
            catch (Exception ex)
            {
                Global.WriteError("Параметры устройства не прочитаны: " + ex.Message);
            }
        }

        /// <summary>Reads the extra actions a device offers (Action elements: Name and Caption).</summary>
        public void LoadAdditionalActionsFromXML(string xml)
        {
            UnitAdditionalActions.Clear();
            if (xml == string.Empty) return;
            foreach (XElement e in XDocument.Parse(xml).Descendants("Action"))
                UnitAdditionalActions[(string)e.Attribute("Name")] = (string)e.Attribute("Caption");
        }

        public virtual bool InitDevice(bool FullInit = false, bool Program = false)
        {
            return true;
        }

        public virtual bool PortOpen(Parity Parity = Parity.None) { return false; }
        public virtual bool PortClose() { return false; }

        private void NotSupported()
        {
            Error = "Команда не поддерживается устройством";
        }

        public virtual void RegisterCheck(DataCommand DataCommand, RezultCommandKKm RezultCommand) { NotSupported(); }
        public virtual void OpenShift(DataCommand DataCommand, RezultCommandKKm RezultCommand) { NotSupported(); }
        public virtual void CloseShift(DataCommand DataCommand, RezultCommandKKm RezultCommand, bool ClearText = false) { NotSupported(); }
        public virtual void XReport(DataCommand DataCommand, RezultCommandKKm RezultCommand) { NotSupported(); }
        public virtual void OfdReport(DataCommand DataCommand, RezultCommandKKm RezultCommand) { NotSupported(); }
        public virtual void OpenCashDrawer(DataCommand DataCommand, RezultCommandKKm RezultCommand) { NotSupported(); }
        public virtual void DepositingCash(DataCommand DataCommand, RezultCommandKKm RezultCommand) { NotSupported(); }
        public virtual void PaymentCash(DataCommand DataCommand, RezultCommandKKm RezultCommand) { NotSupported(); }
        public virtual void GetLineLength(DataCommand DataCommand, RezultCommandKKm RezultCommand) { NotSupported(); }
        public virtual void KkmRegOfd(DataCommand DataCommand, RezultCommandKKm RezultCommand) { NotSupported(); }

        /// <summary>Hands the register state back; drivers fill it first.</summary>
        public virtual void GetDataKKT(DataCommand DataCommand, RezultCommandKKm RezultCommand)
        {
            RezultCommand.Info = Kkm;
        }

        public virtual void ReadStatusOFD(bool Full = false, bool ReadInfoGer = false, bool NoInit = false) { }
        public virtual void GetCheckAndSession(RezultCommandKKm RezultCommand, bool IsSessionNumber = true, bool IsCheckNumber = true) { }
        public virtual uint GetLastFiscalNumber() { NotSupported(); return 0; }
        public virtual Dictionary<int, object> GetRegisterCheck(uint FiscalNumber, Dictionary<int, Type> Types) { NotSupported(); return new Dictionary<int, object>(); }

        /// <summary>
        /// Reasons for a re-registration (tag 1205), one bit each: 0 storage replaced, 1 OFD changed,
        /// 2 user name, 3 address or place, 4/5 to and from offline mode, 7 tax systems,
        /// 8 automat number, 9/10 from and to automatic mode, 11/12 to and from BSO mode,
        /// 13/14 from and to Internet mode.
        /// </summary>
        public int GetCodeChangeKkmReg(DataCommand.TypeRegKkmOfd reg)
        {
            int code = 0;
            if (reg.Command == "FN_CHANGE" || reg.Command == "KKT_FN_CHANGE" || reg.Command == "KKT_REG_CH_FN") code |= 1;
            if (reg.InnOfd != Kkm.InnOfd) code |= 1 << 1;
            if (reg.NameOrganization != Kkm.Organization) code |= 1 << 2;
            if (reg.AddressSettle != Kkm.AddressSettle || reg.PlaceSettle != Kkm.PlaceSettle) code |= 1 << 3;
            if (reg.OfflineMode != Kkm.OfflineMode) code |= 1 << (reg.OfflineMode ? 5 : 4);
            if (reg.TaxVariant != Kkm.TaxVariant) code |= 1 << 7;
            if (reg.AutomaticNumber != Kkm.AutomaticNumber) code |= 1 << 8;
            if (reg.AutomaticMode != Kkm.AutomaticMode) code |= 1 << (reg.AutomaticMode ? 10 : 9);
            if (reg.BSOMode != Kkm.BSOMode) code |= 1 << (reg.BSOMode ? 11 : 12);
            if (reg.InternetMode != Kkm.InternetMode) code |= 1 << (reg.InternetMode ? 14 : 13);
            return code;
        }

        /// <summary>Unsigned little-endian number from count bytes at start.</summary>
        public static long NumberFromArray(byte[] data, int start, int count)
        {
            long result = 0;
            for (int i = count - 1; i >= 0; i--) result = (result << 8) + data[start + i];
            return result;
        }

        /// <summary>The value a read of the given type gives when nothing was read.</summary>
        public static dynamic LeadToDynamic(Type type)
        {
            if (type == typeof(string)) return string.Empty;
            if (type == typeof(byte[])) return new byte[0];
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }

        /// <summary>The register state; also the Info of a GetDataKKT result.</summary>
        public class KkmInfo
        {
            public bool IsKKT, PaperOver;
            public string NumberKkm = string.Empty, INN = string.Empty, Organization = string.Empty, Fn_Number = string.Empty;
            public string RegNumber = string.Empty, TaxVariant = string.Empty, SignOfAgent = string.Empty, AutomaticNumber = string.Empty;
            public string UrlOfd = string.Empty, UrlServerOfd = string.Empty, PortServerOfd = string.Empty, UrlTax = string.Empty;
            public string InnOfd = string.Empty, NameOFD = string.Empty, AddressSettle = string.Empty, PlaceSettle = string.Empty, SenderEmail = string.Empty;
            public string InfoRegKkt = string.Empty, OFD_Error = string.Empty, LessType1 = string.Empty, LessType2 = string.Empty, LessType3 = string.Empty;
            public int PrintingWidth, FfdSupportVersion, OFD_NumErrorDoc;
            public byte FfdVersion, FfdMinimumVersion, FN_Status;
            public bool EncryptionMode, OfflineMode, AutomaticMode, ServiceMode, BSOMode, InternetMode, PrinterAutomatic;
            public bool SignOfLottery, SaleExcisableGoods, SignOfGambling, FN_IsFiscal, FN_MemOverflowl;
            public DateTime FN_DateEnd, OFD_DateErrorDoc;
            public int SessionState;
            public decimal BalanceCash;
        }

        /// <summary>A command sent to a unit; NumDevice names the unit it is sent to.</summary>
        public class DataCommand
        {
            public int NumDevice;
            public string Command = string.Empty;
            public bool IsFiscalCheck, NotPrint;
            public string CashierName = string.Empty, CashierVATIN = string.Empty, ClientAddress = string.Empty;
            public decimal Amount;
            public CheckString[] CheckStrings = new CheckString[0];
            public TypeRegKkmOfd RegKkmOfd = new TypeRegKkmOfd();

            public class CheckString { public PrintString PrintText; }
            public class PrintString { public int Font, Intensity; public string Text = string.Empty; }
            public class PrintBarcode { public string BarcodeType = string.Empty, Barcode = string.Empty; }
            public class PrintImage { public string Image = string.Empty; }

            public class TypeAgentData
            {
                public string PayingAgentOperation, PayingAgentPhone, ReceivePaymentsOperatorPhone, MoneyTransferOperatorPhone;
                public string MoneyTransferOperatorName, MoneyTransferOperatorAddress, MoneyTransferOperatorVATIN;
            }

            public class TypePurveyorData { public string PurveyorPhone, PurveyorVATIN, PurveyorName; }

            public class TypeRegKkmOfd
            {
                public string Command = string.Empty, RegNumber = string.Empty, InnOrganization = string.Empty, NameOrganization = string.Empty;
                public string AddressSettle = string.Empty, PlaceSettle = string.Empty, SenderEmail = string.Empty, TaxVariant = string.Empty;
                public string SignOfAgent = string.Empty, AutomaticNumber = string.Empty, NameOFD = string.Empty, InnOfd = string.Empty;
                public string UrlOfd = string.Empty, UrlServerOfd = string.Empty, PortServerOfd = string.Empty;
                public bool EncryptionMode, OfflineMode, AutomaticMode, ServiceMode, BSOMode, InternetMode;
                public bool SaleExcisableGoods, SignOfGambling, SignOfLottery, PrinterAutomatic;
                public byte SetFfdVersion;
            }
        }

        public class RezultCommand
        {
            [JsonConverter(typeof(StringEnumConverter))]
            public ExecuteStatus Status;
            public string Error = string.Empty;
        }

        public class RezultCommandKKm : RezultCommand
        {
            public int SessionNumber, LineLength;
            public long CheckNumber;
            public string QRCode = string.Empty;
            public KkmInfo Info;
        }
    }
}
