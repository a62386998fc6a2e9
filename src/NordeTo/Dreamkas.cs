/*
 * Drives a fiscal cash register over a serial or network link using a text-framed request/reply
 * protocol, on top of KkmDriverBase. Every device exchange goes through RunCommand. It joins
 * string fields with 0x1C separators, frames them in SendFrame, reads the answer with GetFrame and
 * splits it back into a string array: entry 2 holds the reply code and data fields start at entry
 * 3. IsCommandBad then judges success from the shared Error text and that code. Public operations
 * open the port once, run InitDevice when IsInit is false, clear an unfinished document with
 * ClearOldCheck, issue their commands, and close the port only if their own PortOpen reported
 * opening it. Device state is cached in Kkm, SessionOpen, Nalogs and PrintingWidth for later
 * calls.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Globalization;
using System.Collections.Generic;

namespace NordeTo
{
    /// <summary>
    /// Most methods rely on Error being empty when they start, because RunCommand and IsCommandBad
    /// read a non-empty Error as a failed exchange. Operations therefore clear base.Error before
    /// their first command.
    /// </summary>
    public class Dreamkas : KkmDriverBase

    {
        public byte ModelDevice;
        public byte TypeDevice;

        /// <summary>
        /// Takes the Full argument at the end of ReadStatusOFD. While it is true, a later full read
        /// skips the long registration-parameter block. KkmRegOfd clears it so the next full read
        /// reloads that block after re-registration.
        /// </summary>
        private bool flag_isLoadParam;
        /// <summary>
        /// Filled by GetUrlDoc when it is asked for check data, from the check-number tag of the
        /// last document's record.
        /// </summary>
        private long lastCheckNumber;
        /// <summary>
        /// Reset by PortClose whenever the connection is open at the moment of closing.
        /// </summary>
        private bool flag_GetStatusMarkirovka;

        /// <summary>
        /// Both labels are replaced by the LabelCashier and LabelCheck unit parameters. The default
        /// check label carries %NUM%, %SMENA%, %DATETIME% and %CASHIER% placeholders.
        /// </summary>
        private string LabelCashier = string.Empty;
        private string LabelCheck = "ЧЕК № %NUM% | %SMENA% %DATETIME% | %CASHIER%";
        /// <summary>The register's protocol password, sent in every frame.</summary>
        private const string Password = "PIRI";
        /// <summary>
        /// Sequence byte placed in every outgoing frame. SendFrame post-increments it and sets it
        /// back to 40 once it reaches 200, so the first frames carry 32, 33 and so on, and later
        /// frames cycle through 40 to 199.
        /// </summary>
        private byte packetNum = 32;
        /// <summary>The error code of a reply that reports no error.</summary>
        private const string DeletedHandShakeChar = "00";
        /// <summary>
        /// Code page 866 both encodes request fields and decodes reply bytes, so all field text
        /// passes through this single-byte table in both directions.
        /// </summary>
        private Encoding g_Enc = Encoding.GetEncoding(866);

        /// <summary>
        /// Maps a tax rate, a substitute key (-1, 110, 118) or a tag number (1102 to 1107) to the
        /// row index of the device's tax table. InitDevice rebuilds it on every full
        /// initialization.
        /// </summary>
        public SortedList<int, byte> Nalogs = new SortedList<int, byte>();
        /// <summary>
        /// Holds the width read for each index 0 to 6 in InitDevice. Indexes whose read fails stay
        /// absent, and only index 0 is copied into Kkm.PrintingWidth.
        /// </summary>
        public SortedList<int, int> PrintingWidth = new SortedList<int, int>();

        private string UrlTax = string.Empty;

        /// <summary>
        /// Marks Kkm.IsKKT as true. Connection details arrive later through WriteParametsToUnits.
        /// </summary>
        public Dreamkas(Global.DeviceSettings SettDr, int NumUnit) : base(SettDr, NumUnit)
        {
            this.Kkm.IsKKT = true;
        }

        /// <summary>
        /// Runs the base handling first, then copies the known unit parameters into the label
        /// fields and Connection. Keys not listed in the switch are ignored here.
        /// </summary>
        public override void WriteParametsToUnits()
        {
            base.WriteParametsToUnits();

            foreach (KeyValuePair<string, dynamic> pair in UnitParamets)
            {
                switch ((string)pair.Key)
                {
                    case "LabelCashier":
                        this.LabelCashier = ((string)pair.Value).Trim();
                        break;

                    case "LabelCheck":
                        this.LabelCheck = ((string)pair.Value).Trim();
                        break;

                    // "1" selects Ethernet, "2" selects Serial and any other value selects None.
                    // With None, PortOpen and PortClose refuse to act and set Error.
                    case "PositionFN":
                        if (pair.Value == "1")
                        {
                            Connection.Mode = ConnectionParams.ConnectionState.Ethernet;
                            break;
                        }

                        else if (pair.Value == "2")
                        {
                            Connection.Mode = ConnectionParams.ConnectionState.Serial;
                            break;
                        }
                        Connection.Mode = ConnectionParams.ConnectionState.None;
                        break;

                    // Text1, Text2 and Text3 carry the network host, the network port number and
                    // the serial port name, each with surrounding spaces trimmed.
                    case "Text1":
                        Connection.Host = ((string)pair.Value).Trim();
                        break;

                    case "Text2":
                        Connection.PortNumber = ((string)pair.Value).Trim();
                        break;

                    case "Text3":
                        Connection.PortName = ((string)pair.Value).Trim();
                        break;

                    // int.Parse throws FormatException for a non-numeric speed. That exception
                    // leaves the remaining parameters of the loop unapplied.
                    case "PortSpeed":
                        Connection.BaudRate = int.Parse(((string)pair.Value).Trim());
                        break;
                }
            }
        }

        /// <summary>
        /// Publishes the unit metadata and its settings form. The form XML comes from a global
        /// template, with the serial-port choices filled in before it is loaded.
        /// </summary>
        public override void LoadParamets()
        {
            UnitVersion = Global.Verson;
            UnitName = SettDr.TypeDevice.Protocol;
            UnitDescription = Global.Description;
            UnitEquipmentType = "ККМ";
            UnitInterfaceRevision = 1006.0;
            UnitIntegrationLibrary = false;
            UnitMainDriverInstalled = true;
            UnitDownloadURL = "http://drivers.example/drivers_kassa/DreamdPOS_6.6.16.0.exe";
            string param = Global.DreamkasParametersXml;
            // Each serial port on the machine becomes one SwitchOption whose text and value are
            // both the port name. With ports COM1 and COM3 the placeholder turns into two option
            // lines; with no ports it is replaced by an empty string.
            string[] buff = SerialPort.GetPortNames();
            string portOptions = string.Empty;
            foreach (string portName in buff)
            {
                portOptions = portOptions + "    <SwitchOption Text=\"" + portName + "\" Value=\"" + portName + "\" />\r\n";
            }
            param = param.Replace("<--Port-->", portOptions);
            LoadParametsFromXML(param);
            // No additional actions are offered, so an empty definition is loaded.
            LoadAdditionalActionsFromXML(string.Empty);
        }

        /// <summary>
        /// Refreshes the cached device picture and returns false as soon as a required read fails.
        /// The order is: status, optional clock set, model/serial/INN/width reads, session and
        /// fault bits, paper state, clock sync and width table. With FullInit false and IsInit
        /// already true it stops there. Otherwise it continues with organization, tax systems,
        /// format version, FN number, tax table and OFD data, plus table writes when Program is
        /// true.
        /// </summary>
        public override bool InitDevice(bool FullInit = false, bool Program = false)
        {
            base.InitDevice(FullInit, Program);
            base.Error = string.Empty;
            // needClose is true when this call opened the port. Each early failure passes it to
            // IsCommandBad, which then closes the port again.
            bool needClose = PortOpen(Parity.None);
            if (Error != string.Empty)
            {
                LastError = Error;
                return false;
            }
            // Command 0 is the status request, also used by ClearOldCheck, GetSessionStatus and
            // GetDataKKT. Entry 4 of its reply holds state flags and entry 3 holds fault bits.
            string[] vs = RunCommand(0, new string[0]);
            if (IsCommandBad(null, vs, needClose, false, "Проверка готовности ККТ"))
            {
                // On the first failure after a good initialization, the moment is recorded in
                // IsInitDate and IsInit is cleared. The next operation therefore runs InitDevice
                // again.
                if (IsInit)
                {
                    IsInitDate = DateTime.Now;
                    IsInit = false;
                }
                Error = "Ошибка проверки готовности ККТ." + Error + "\r\n";
                return false;
            }
            // When bit 0 of the state flags is set, command 16 is sent with today's date and the
            // current time in protocol format before the reads continue.
            if ((IntFromStream(vs[4]) & 1) > 0)
            {
                vs = RunCommand(16, new string[] { DateToStream(DateTime.Now), TimeToStream(DateTime.Now) });
                if (IsCommandBad(null, vs, needClose, false, "Проверка готовности ККТ"))
                {
                    if (IsInit)
                    {
                        IsInitDate = DateTime.Now;
                        IsInit = false;
                    }
                    Error = "Ошибка проверки готовности ККТ." + Error + "\r\n";
                    return false;
                }
            }
            Kkm.NumberKkm = "Нет данных";
            // Four reads of command 2, one per parameter name. The value arrives in reply entry 4
            // and is stored by the second switch.
            for (int j = 0; j <= 3; j++)
            {
                string paramName = string.Empty;
                switch (j)
                {
                    case 0:
                        paramName = "Подтипа модели устройства";
                        break;

                    case 1:
                        paramName = "Серийного номера";
                        break;

                    case 2:
                        paramName = "ИНН";
                        break;

                    case 3:
                        paramName = "Системы налогооблажения";
                        break;
                }
                vs = RunCommand(2, new string[] { paramName });
                if (IsCommandBad(null, vs, needClose, false, "Проверка готовности ККТ"))
                {
                    Error = "Ошибка проверки готовности ККТ." + Error + "\r\n";
                    if (IsInit)
                    {
                        IsInitDate = DateTime.Now;
                        IsInit = false;
                    }
                    LastError = Error;
                    return false;
                }
                switch (j)
                {
                    case 0:
                        // int.Parse throws if the device answers with a non-numeric subtype.
                        this.IdModel = int.Parse(vs[4]);
                        break;

                    case 1:
                        // The first four characters of the serial number select the display name
                        // stored in NameDevice, and any unlisted prefix gets the generic name. A
                        // serial number shorter than four characters makes Substring throw.
                        this.Kkm.NumberKkm = vs[4];
                        switch (this.Kkm.NumberKkm.Substring(0, 4))
                        {
                            case "0042":
                                this.NameDevice = "КАССА ПРО 100RUS";
                                break;

                            case "0043":
                                this.NameDevice = "КАССА ПРО 100USB";
                                break;

                            case "004E":
                                this.NameDevice = "КАССА ПРО 100SmartRUS";
                                break;

                            case "0051":
                                this.NameDevice = "КАССА ПРО 100PetrolRUS";
                                break;

                            case "0058":
                                this.NameDevice = "КАССА ПРО 100PetrolUSB";
                                break;

                            case "004F":
                                this.NameDevice = "КАССА ПРО 100PetrolSmartRUS";
                                break;

                            case "0055":
                                this.NameDevice = "КАССА ПРО 100LightUSB";
                                break;

                            case "00B2":
                                this.NameDevice = "КАССА ПРО 100UZ";
                                break;

                            default:
                                this.NameDevice = "КАССА ПРО 100";
                                break;
                        }
                        break;

                    case 2:
                        // RunCommand drops empty fields, so an empty INN produces no entry 4 at
                        // all. The length check guards the index and stores a placeholder text
                        // instead.
                        if (vs.Length > 4)
                        {
                            this.Kkm.INN = vs[4];
                        }
                        else
                        {
                            this.Kkm.INN = "Нет данных";
                        }
                        break;

                    case 3:
                        // "OCH" gives 48 characters per line and "A" gives 32. Any other answer
                        // keeps the previous width, which the width-table read further down may
                        // still replace.
                        if (vs[4] == "OCH")
                        {
                            this.Kkm.PrintingWidth = 48;
                        }
                        else if (vs[4] == "A")
                        {
                            this.Kkm.PrintingWidth = 32;
                        }
                        break;
                }
            }
            SessionOpen = 1;
            vs = RunCommand(0, new string[0]);
            if (IsCommandBad(null, vs, needClose, false, "Проверка готовности ККТ"))
            {
                Error = "Ошибка проверки готовности ККТ." + Error + "\r\n";
                if (IsInit)
                {
                    IsInitDate = DateTime.Now;
                    IsInit = false;
                }
                LastError = Error;
                return false;
            }
            // Session state codes used across the class: 3 when flag value 8 is set, 2 when flag
            // value 4 is set, otherwise 1. Value 8 is tested first, so flags 12 give 3.
            if ((int.Parse(vs[4]) & 8) > 0)
            {
                SessionOpen = 3;
            }
            else if ((int.Parse(vs[4]) & 4) > 0)
            {
                SessionOpen = 2;
            }
            else
            {
                SessionOpen = 1;
            }
            // Only the first matching fault is reported, tested in the order 1, 2, 32, 64. Fault
            // bits 96 therefore produce the message for 32.
            if ((int.Parse(vs[3]) & 1) > 0)
            {
                Error = "Фатальная ошибка. Необходима перезагрузка ККТ";
            }
            else if ((int.Parse(vs[3]) & 2) > 0)
            {
                Error = "Ошибка печатающей головки. Необходима перезагрузка ККТ";
            }
            else if ((int.Parse(vs[3]) & 32) > 0)
            {
                Error = "Неверная передача данных в реализации протокола";
            }
            else if ((int.Parse(vs[3]) & 64) > 0)
            {
                Error = "Недоступность ФН";
            }
            // These faults come from status bits rather than from a reply code, so the port is
            // closed here directly instead of through IsCommandBad.
            if (Error != string.Empty)
            {
                if (IsInit)
                {
                    IsInitDate = DateTime.Now;
                    IsInit = false;
                }
                LastError = Error;
                if (needClose)
                {
                    PortClose();
                }
                return false;
            }
            Kkm.PaperOver = false;
            // Command 4 reports printer state. Value 2 in its entry 3 marks the paper as out.
            vs = RunCommand(4, new string[0]);
            if (IsCommandBad(null, vs, needClose, false, "Проверка готовности ККТ"))
            {
                Error = "Ошибка проверки готовности ККТ." + Error + "\r\n";
                if (IsInit)
                {
                    IsInitDate = DateTime.Now;
                    IsInit = false;
                }
                LastError = Error;
                return false;
            }
            if ((int.Parse(vs[3]) & 2) > 0)
            {
                Kkm.PaperOver = true;
            }
            // The clock is adjusted only while the session state is 1. A device time earlier than
            // the PC time is overwritten with the PC time; a later one is left alone.
            if (SessionOpen == 1)
            {
                vs = RunCommand(19, new string[0]);
                if (!IsCommandBad(null, vs, needClose, false, "Проверка текущих даты и времени ККТ"))
                {
                    if (DateTimeFromStream(vs[3], vs[4]) < DateTime.Now)
                    {
                        vs = RunCommand(20, new string[] { DateToStream(DateTime.Now), TimeToStream(DateTime.Now) });
                        if (IsCommandBad(null, vs, needClose, false, "Устаноаки текущих даты и времени ККТ"))
                        {
                            return false;
                        }
                    }
                }
            }
            // Command 2 is read with each index 0 to 6. A failed read is simply skipped, so
            // PrintingWidth holds only the indexes the device answered.
            for (int i = 0; i <= 6; i++)
            {
                vs = RunCommand(2, new string[] { "Системы налогооблажения", i.ToString() });
                if (!IsCommandBad(null, vs, needClose, false, ""))
                {
                    PrintingWidth[i] = int.Parse(vs[4]);
                }
            }
            if (PrintingWidth.ContainsKey(0)) Kkm.PrintingWidth = PrintingWidth[0];
            // Quick path: a status refresh on an already initialized unit stops here. It keeps the
            // organization, tax and registration data read earlier.
            if (!FullInit && IsInit)
            {
                if (needClose)
                {
                    PortClose();
                }
                return true;
            }
            // The organization name is kept in table 30 rows 0 and 1, which KkmRegOfd fills with
            // two 44-character pieces. The pieces are joined back without a separator.
            Kkm.Organization = string.Empty;
            Kkm.Organization += GetValueInTable(30, 0, typeof(string));
            Kkm.Organization += GetValueInTable(30, 1, typeof(string));
            if (Kkm.Organization == string.Empty)
            {
                Kkm.Organization = "Нет данных";
            }
            Kkm.TaxVariant = string.Empty;
            vs = RunCommand(2, new string[] { "Системы налогообложения" });
            if (!IsCommandBad(null, vs, false, false, "Чтение системы налогообложения"))
            {
                // Tax systems arrive as a bit mask, and each set bit 0 to 5 adds its bit number to
                // a comma list. Mask 5 (binary 101) becomes "0,2". byte.Parse throws on values
                // above 255 or non-numeric text.
                byte taxSystems = byte.Parse(vs[4]);
                for (int k = 0; k <= 5; k++)
                {
                    if (((taxSystems >> k) & 1) == 1)
                    {
                        if (Kkm.TaxVariant != string.Empty)
                        {
                            Kkm.TaxVariant = Kkm.TaxVariant + ",";
                        }
                        Kkm.TaxVariant = Kkm.TaxVariant + k.ToString();
                    }
                }
            }
            // The format version defaults to 1 and takes reply entry 8 only when the reply has
            // more than eight entries. The minimum version follows it only on success.
            Kkm.FfdVersion = 1;
            Kkm.FfdSupportVersion = 1;
            vs = RunCommand(120, new string[] { "Версия", "\0", "\0" });
            if (!IsCommandBad(null, vs, false, false, "Чтение текущей версии ФФД") && (vs.Length > 8))
            {
                Kkm.FfdVersion = byte.Parse(vs[8]);
                Kkm.FfdSupportVersion = byte.Parse(vs[8]);
                Kkm.FfdMinimumVersion = Kkm.FfdVersion;
            }
            Kkm.Fn_Number = "Нет данных";
            vs = RunCommand(120, new string[] { "ФН", "\0", "\0" });
            if (!IsCommandBad(null, vs, false, false, "Чтение серийного номера ФН"))
            {
                Kkm.Fn_Number = vs[4];
            }
            // Rebuilds the tax map from table 41 rows 0 to 5. A repeated rate gets a substitute
            // key so both rows stay reachable: a second 0 becomes -1, a second 10 becomes 110, a
            // second 18 becomes 118. For rows 18, 10, 0, 0 the map gets 18→0, 10→1, 0→2, -1→3,
            // plus 1102→0, 1103→1, 1104→2, 1105→3. Existing keys are never overwritten, so the
            // first row wins.
            Nalogs.Clear();
            for (int j = 0; j <= 5; j++)
            {
                // GetValueInTable returns 0 when the read fails, so an unreadable row is handled
                // like a 0% row.
                decimal taxRate = (decimal)GetValueInTable(41, j, typeof(decimal));
                if ((taxRate == 0M) && Nalogs.ContainsKey(0))
                {
                    taxRate = -1M;
                }
                if ((taxRate == 10M) && Nalogs.ContainsKey(10))
                {
                    taxRate = 110M;
                }
                if ((taxRate == 18M) && Nalogs.ContainsKey(18))
                {
                    taxRate = 118M;
                }
                if (!Nalogs.ContainsKey((int)taxRate))
                {
                    Nalogs.Add((int)taxRate, (byte)j);
                }
                // A rate other than 0, 10, 18 or the substitutes leaves vatTag at 0. Such a row is
                // then also registered under key 0 if that key is still free.
                int vatTag = 0;
                if (taxRate == 0M)
                {
                    vatTag = 1104;
                }
                else if (taxRate == 10M)
                {
                    vatTag = 1103;
                }
                else if (taxRate == 18M)
                {
                    vatTag = 1102;
                }
                else if (taxRate == decimal.MinusOne)
                {
                    vatTag = 1105;
                }
                else if (taxRate == 110M)
                {
                    vatTag = 1106;
                }
                else if (taxRate == 118M)
                {
                    vatTag = 1107;
                }
                if (!Nalogs.ContainsKey(vatTag))
                {
                    Nalogs.Add(vatTag, (byte)j);
                }
            }
            // Passes the same FullInit flag on, so a full initialization also reads the
            // registration parameters unless flag_isLoadParam is already set.
            ReadStatusOFD(FullInit, false, false);
            if (Program)
            {
                // Program mode writes the TypeMode, ForFieldMode and TypeTransferMode parameters
                // into table 32 columns 2 to 4. These are the cells GetDataKKT reads back as
                // LessType1 to LessType3.
                SetValueInTable(32, 2, UnitParamets["TypeMode"]);
                SetValueInTable(32, 3, UnitParamets["ForFieldMode"]);
                SetValueInTable(32, 4, UnitParamets["TypeTransferMode"]);
            }
            // With SetNotActiveOnPaperOver enabled, a printer without paper stays uninitialized.
            // Every operation then retries InitDevice until paper is loaded.
            if (Global.Settings.SetNotActiveOnPaperOver)
            {
                IsInit = !Kkm.PaperOver;
            }
            else
            {
                IsInit = true;
            }
            IsFullInitDate = DateTime.Now;
            if (needClose)
            {
                PortClose();
            }
            return true;
        }

        /// <summary>
        /// Hands check printing to the shared SendCommand dispatcher with this driver as the
        /// target. OfdReport also uses it to print its status lines.
        /// </summary>
        public override void RegisterCheck(Unit.DataCommand DataCommand, Unit.RezultCommandKKm RezultCommand)
        {
            SendCommand("RegisterCheck", this, DataCommand, RezultCommand);
        }

        /// <summary>
        /// Follows the common operation pattern, then sends command 35 with the cashier string. The
        /// result is filled with the session and check numbers and a document query string from
        /// GetUrlDoc.
        /// </summary>
        public override void OpenShift(Unit.DataCommand DataCommand, Unit.RezultCommandKKm RezultCommand)
        {
            base.Error = string.Empty;
            bool needClose = PortOpen(Parity.None);
            // A null buffer makes IsCommandBad test only the Error text, which is how a failed
            // PortOpen is caught here.
            if (IsCommandBad(RezultCommand, null, needClose, false, ""))
            {
                return;
            }
            if (!IsInit)
            {
                InitDevice(false, false);
            }
            // InitDevice reports failure through Error, so the same null-buffer check catches a
            // failed initialization.
            if (IsCommandBad(RezultCommand, null, needClose, false, ""))
            {
                return;
            }
            // Sends the document-clearing command when the status shows a document in progress, so
            // the shift command does not run against it.
            ClearOldCheck();
            string[] vs = RunCommand(35, new string[] { CashierToStream(DataCommand.CashierName, DataCommand.CashierVATIN) });
            if (IsCommandBad(RezultCommand, vs, needClose, false, "Открытие смены"))
            {
                return;
            }
            GetCheckAndSession(RezultCommand, true);
            RezultCommand.QRCode = GetUrlDoc(false);
            if (needClose)
            {
                PortClose();
            }
            RezultCommand.Status = Unit.ExecuteStatus.Ok;
        }

        /// <summary>
        /// The session number is read before command 33 and the check number after it. The result
        /// therefore pairs the session being closed with the check counter the device reports once
        /// it is closed.
        /// </summary>
        public override void CloseShift(Unit.DataCommand DataCommand, Unit.RezultCommandKKm RezultCommand, bool ClearText = false)
        {
            base.Error = string.Empty;
            bool needClose = PortOpen(Parity.None);
            if (IsCommandBad(RezultCommand, null, needClose, false, ""))
            {
                return;
            }
            if (!IsInit)
            {
                InitDevice(false, false);
            }
            if (IsCommandBad(RezultCommand, null, needClose, false, ""))
            {
                return;
            }
            ClearOldCheck();
            GetCheckAndSession(RezultCommand, true, false);
            string[] vs = RunCommand(33, new string[] { CashierToStream(DataCommand.CashierName, DataCommand.CashierVATIN) });
            if (IsCommandBad(RezultCommand, vs, needClose, false, "Закрытие смены"))
            {
                return;
            }
            GetCheckAndSession(RezultCommand, false, true);
            RezultCommand.QRCode = GetUrlDoc(false);
            if (needClose)
            {
                PortClose();
            }
            RezultCommand.Status = Unit.ExecuteStatus.Ok;
        }

        /// <summary>
        /// Same pattern with command 32. Nothing is read back; only success or failure is reported.
        /// </summary>
        public override void XReport(Unit.DataCommand DataCommand, Unit.RezultCommandKKm RezultCommand)
        {
            base.Error = string.Empty;
            bool needClose = PortOpen(Parity.None);
            if (IsCommandBad(RezultCommand, null, needClose, false, ""))
            {
                return;
            }
            if (!IsInit)
            {
                InitDevice(false, false);
            }
            if (IsCommandBad(RezultCommand, null, needClose, false, ""))
            {
                return;
            }
            ClearOldCheck();
            string[] vs = RunCommand(32, new string[] { CashierToStream(DataCommand.CashierName, DataCommand.CashierVATIN) });
            if (IsCommandBad(RezultCommand, vs, needClose, false, "Снятие Х-отчета"))
            {
                return;
            }
            if (needClose)
            {
                PortClose();
            }
            RezultCommand.Status = Unit.ExecuteStatus.Ok;
        }

        public override void OfdReport(Unit.DataCommand DataCommand, Unit.RezultCommandKKm RezultCommand)
        {
            base.Error = string.Empty;
            bool needClose = PortOpen(Parity.None);
            if (IsCommandBad(RezultCommand, null, needClose, false, ""))
            {
                return;
            }
            if (!IsInit)
            {
                InitDevice(false, false);
            }
            if (IsCommandBad(RezultCommand, null, needClose, false, ""))
            {
                return;
            }
            ClearOldCheck();
            string[] vs = RunCommand(120, new string[] { "Статус", "\0", "\0" });
            if (IsCommandBad(RezultCommand, vs, needClose, false, "Чтение статуса ОФД"))
            {
                return;
            }
            int ofdStatus = IntFromStream(vs[3]);
            Unit.DataCommand command = new Unit.DataCommand();
            command.Command = "LINE";
            command.IsFiscalCheck = false;
            command.NotPrint = false;
            // The array size matches the fifteen entries filled below. Separator lines are
            // PrintingWidth dashes, for example 32 on a 32-character printer.
            command.CheckStrings = new Unit.DataCommand.CheckString[15];
            command.CheckStrings[0] = new Unit.DataCommand.CheckString();
            command.CheckStrings[0].PrintText = new Unit.DataCommand.PrintString();
            command.CheckStrings[0].PrintText.Font = 1;
            command.CheckStrings[0].PrintText.Intensity = 15;
            command.CheckStrings[0].PrintText.Text = "Статус ОФД";
            command.CheckStrings[1] = new Unit.DataCommand.CheckString();
            command.CheckStrings[1].PrintText = new Unit.DataCommand.PrintString();
            command.CheckStrings[1].PrintText.Text = string.Empty.PadRight(Kkm.PrintingWidth, '-');
            command.CheckStrings[2] = new Unit.DataCommand.CheckString();
            command.CheckStrings[2].PrintText = new Unit.DataCommand.PrintString();
            command.CheckStrings[2].PrintText.Text = "Транспортное соединение установленно " + ((ofdStatus & 1) > 0 ? "Да" : "Нет");
            command.CheckStrings[3] = new Unit.DataCommand.CheckString();
            command.CheckStrings[3].PrintText = new Unit.DataCommand.PrintString();
            command.CheckStrings[3].PrintText.Text = "ОФД получил сообщение от ККТ         " + ((ofdStatus & 2) > 0 ? "Да" : "Нет");
            command.CheckStrings[4] = new Unit.DataCommand.CheckString();
            command.CheckStrings[4].PrintText = new Unit.DataCommand.PrintString();
            command.CheckStrings[4].PrintText.Text = "ККТ получила ответ от ОФД         " + ((ofdStatus & 4) > 0 ? "Да" : "Нет");
            command.CheckStrings[5] = new Unit.DataCommand.CheckString();
            command.CheckStrings[5].PrintText = new Unit.DataCommand.PrintString();
            command.CheckStrings[5].PrintText.Text = "Ошибка транспортного соединения   " + ((ofdStatus & 8) > 0 ? "Да" : "Нет");
            command.CheckStrings[6] = new Unit.DataCommand.CheckString();
            command.CheckStrings[6].PrintText = new Unit.DataCommand.PrintString();
            command.CheckStrings[6].PrintText.Text = "Ресурс ключей криптографии истек " + ((ofdStatus & 0x10) > 0 ? "Да" : "Нет");
            command.CheckStrings[7] = new Unit.DataCommand.CheckString();
            command.CheckStrings[7].PrintText = new Unit.DataCommand.PrintString();
            command.CheckStrings[7].PrintText.Text = "Ошибка криптографии               " + ((ofdStatus & 0x20) > 0 ? "Да" : "Нет");
            command.CheckStrings[8] = new Unit.DataCommand.CheckString();
            command.CheckStrings[8].PrintText = new Unit.DataCommand.PrintString();
            command.CheckStrings[8].PrintText.Text = string.Empty.PadRight(Kkm.PrintingWidth, '-');
            command.CheckStrings[9] = new Unit.DataCommand.CheckString();
            command.CheckStrings[9].PrintText = new Unit.DataCommand.PrintString();
            command.CheckStrings[9].PrintText.Text = "Сообщение будет передаваться   " + ((ofdStatus & 0x40) > 0 ? "Да" : "Нет");
            command.CheckStrings[10] = new Unit.DataCommand.CheckString();
            command.CheckStrings[10].PrintText = new Unit.DataCommand.PrintString();
            command.CheckStrings[10].PrintText.Text = "Номер документа                " + vs[4];
            command.CheckStrings[11] = new Unit.DataCommand.CheckString();
            command.CheckStrings[11].PrintText = new Unit.DataCommand.PrintString();
            command.CheckStrings[11].PrintText.Text = "Дата обмена                     " + vs[5];
            command.CheckStrings[12] = new Unit.DataCommand.CheckString();
            command.CheckStrings[12].PrintText = new Unit.DataCommand.PrintString();
            command.CheckStrings[12].PrintText.Text = "С момента последнего обмена с ОФД";
            command.CheckStrings[13] = new Unit.DataCommand.CheckString();
            command.CheckStrings[13].PrintText = new Unit.DataCommand.PrintString();
            // DateFromStream turns the device's "--/--/--" placeholder into the default DateTime,
            // which is then printed in the same short format.
            command.CheckStrings[13].PrintText.Text = DateFromStream(vs[7]).ToString("dd.MM.yy");
            command.CheckStrings[14] = new Unit.DataCommand.CheckString();
            command.CheckStrings[14].PrintText = new Unit.DataCommand.PrintString();
            command.CheckStrings[14].PrintText.Text = string.Empty.PadRight(Kkm.PrintingWidth, '-');
            RegisterCheck(command, RezultCommand);
            if (needClose)
            {
                PortClose();
            }
            RezultCommand.Status = Unit.ExecuteStatus.Ok;
        }

        /// <summary>
        /// Sends command 128 with a single zero-character field. The reply is checked only for an
        /// error code.
        /// </summary>
        public override void OpenCashDrawer(Unit.DataCommand DataCommand, Unit.RezultCommandKKm RezultCommand)
        {
            base.Error = string.Empty;
            bool needClose = PortOpen(Parity.None);
            if (IsCommandBad(RezultCommand, null, needClose, false, ""))
            {
                return;
            }
            if (!IsInit)
            {
                InitDevice(false, false);
            }
            if (IsCommandBad(RezultCommand, null, needClose, false, ""))
            {
                return;
            }
            ClearOldCheck();
            BinaryWriter writer = new BinaryWriter(new MemoryStream());
            writer.Write((byte)0);
            string[] vs = RunCommand(128, new string[] { "\0" });
            if (IsCommandBad(RezultCommand, vs, needClose, false, "Выполнение команды открытия ящика"))
            {
                return;
            }
            if (needClose)
            {
                PortClose();
            }
            RezultCommand.Status = Unit.ExecuteStatus.Ok;
        }

        public override void DepositingCash(Unit.DataCommand DataCommand, Unit.RezultCommandKKm RezultCommand)
        {
            base.Error = string.Empty;
            bool needClose = PortOpen(Parity.None);
            if (IsCommandBad(RezultCommand, null, needClose, false, ""))
            {
                return;
            }
            if (!IsInit)
            {
                InitDevice(false, false);
            }
            if (IsCommandBad(RezultCommand, null, needClose, false, ""))
            {
                return;
            }
            ClearOldCheck();
            // A cash-in document takes three commands in order. Command 48 opens it with the
            // document type text and cashier, 0x48 adds the amount, and 0x31 completes it with
            // ClientAddress. A failure after the first step returns with the document open; a
            // later ClearOldCheck sends the clearing command when status reports it.
            string[] vs = RunCommand(48, new string[] { "Открыть чек внесения", "\0", CashierToStream(DataCommand.CashierName, DataCommand.CashierVATIN), "\0", string.Empty });
            if (IsCommandBad(RezultCommand, vs, needClose, false, "Выполнение команды открытия чека внесения кассу"))
            {
                return;
            }
            decimal amount = DataCommand.Amount;
            // DecimalToStream uses the invariant culture, so 1500.5 is sent as "1500.5" with a dot
            // whatever the system locale.
            vs = RunCommand(0x48, new string[] { string.Empty, DecimalToStream(amount) });
            if (IsCommandBad(RezultCommand, vs, needClose, false, "Выполнение команды открытия чека внесения кассу"))
            {
                return;
            }
            vs = RunCommand(0x31, new string[] { "\0", DataCommand.ClientAddress, "\0" });
            if (IsCommandBad(RezultCommand, vs, needClose, false, "Выполнение команды открытия чека внесения кассу"))
            {
                return;
            }
            if (needClose)
            {
                PortClose();
            }
            RezultCommand.Status = Unit.ExecuteStatus.Ok;
        }

        public override void PaymentCash(Unit.DataCommand DataCommand, Unit.RezultCommandKKm RezultCommand)
        {
            base.Error = string.Empty;
            bool needClose = PortOpen(Parity.None);
            if (IsCommandBad(RezultCommand, null, needClose, false, ""))
            {
                return;
            }
            if (!IsInit)
            {
                InitDevice(false, false);
            }
            if (IsCommandBad(RezultCommand, null, needClose, false, ""))
            {
                return;
            }
            ClearOldCheck();
            // Identical to DepositingCash apart from the document type text given to command 48
            // and the error captions.
            string[] vs = RunCommand(48, new string[] { "Открыть чек выплаты", "\0", CashierToStream(DataCommand.CashierName, DataCommand.CashierVATIN), "\0", string.Empty });
            if (IsCommandBad(RezultCommand, vs, needClose, false, "Выполнение команды открытия чека выплаты из кассы"))
            {
                return;
            }
            decimal amount = DataCommand.Amount;
            vs = RunCommand(0x48, new string[] { string.Empty, DecimalToStream(amount) });
            if (IsCommandBad(RezultCommand, vs, needClose, false, "Выполнение команды открытия чека выплаты из кассы"))
            {
                return;
            }
            vs = RunCommand(0x31, new string[] { "\0", DataCommand.ClientAddress, "\0" });
            if (IsCommandBad(RezultCommand, vs, needClose, false, "Выполнение команды открытия чека выплаты из кассы"))
            {
                return;
            }
            if (needClose)
            {
                PortClose();
            }
            RezultCommand.Status = Unit.ExecuteStatus.Ok;
        }

        /// <summary>
        /// Opens no port itself; InitDevice opens and closes its own when initialization is needed.
        /// The cached PrintingWidth is returned even if that initialization failed.
        /// </summary>
        public override void GetLineLength(Unit.DataCommand DataCommand, Unit.RezultCommandKKm RezultCommand)
        {
            base.Error = string.Empty;
            if (!IsInit)
            {
                InitDevice(false, false);
            }
            RezultCommand.LineLength = Kkm.PrintingWidth;
            RezultCommand.Status = Unit.ExecuteStatus.Ok;
        }

        /// <summary>
        /// Writes registration data for the command codes 51, 52, 53, 341 and 161, then reads the
        /// registration record back and refreshes all cached data. A full InitDevice runs first
        /// because the session state it reads decides whether registration may proceed.
        /// </summary>
        public override void KkmRegOfd(Unit.DataCommand DataCommand, Unit.RezultCommandKKm RezultCommand)
        {
            base.Error = string.Empty;
            bool needClose = PortOpen(Parity.None);
            if (IsCommandBad(RezultCommand, null, needClose, false, ""))
            {
                return;
            }

            InitDevice(true, false);
            if (IsCommandBad(RezultCommand, null, needClose, false, ""))
            {
                return;
            }

            // Registration is refused while a session is open (state 2 or 3). The port is closed
            // here directly because no device reply is involved.
            if ((SessionOpen == 2) || (SessionOpen == 3))
            {
                RezultCommand.Status = Unit.ExecuteStatus.Error;
                base.Error = "Необходимо закрыть смену";
                if (needClose)
                {
                    PortClose();
                }
                return;
            }
            // The device clock only moves forward. Command 19 returns date and time in entries 3
            // and 4, and command 0x14 writes the PC time when the device is behind.
            string[] vs = RunCommand(19, new string[0]);
            if (!IsCommandBad(null, vs, needClose, false, "Проверка текущих даты и времени ККТ") &&
                (DateTimeFromStream(vs[3], vs[4]) < DateTime.Now))
            {
                vs = RunCommand(0x14, new string[] { DateToStream(DateTime.Now), TimeToStream(DateTime.Now) });
                if (IsCommandBad(null, vs, needClose, false, "Устаноаки текущих даты и времени ККТ"))
                {
                    return;
                }
            }
            string[] vsNew;
            // With format version 1, organization, address, place, sender e-mail, OFD name, OFD
            // INN and automatic-device number go into tables beforehand. With later versions they
            // travel inside the registration command instead.
            if (Kkm.FfdSupportVersion == 1)
            {
                if ((DataCommand.RegKkmOfd.Command == "51") ||
                    (DataCommand.RegKkmOfd.Command == "53") ||
                    (DataCommand.RegKkmOfd.Command == "52"))
                {
                    if (DataCommand.RegKkmOfd.NameOrganization != string.Empty)
                    {
                        // StrToArrayLen cuts the text into 44-character pieces, and only the first
                        // two are written to rows 0 and 1, so at most 88 characters are stored. A
                        // 50-character name becomes a 44-character row 0 and a 6-character row 1.
                        string[] strArray = this.StrToArrayLen(DataCommand.RegKkmOfd.NameOrganization.Trim(), 0x2c);
                        this.SetValueInTable(30, 0, strArray[0], 0);
                        this.SetValueInTable(30, 1, strArray[1], 0);
                    }
                    if (DataCommand.RegKkmOfd.AddressSettle != string.Empty)
                    {
                        string[] strArray = this.StrToArrayLen(DataCommand.RegKkmOfd.AddressSettle.Trim(), 0x2c);
                        this.SetValueInTable(30, 2, strArray[0], 0);
                        this.SetValueInTable(30, 3, strArray[1], 0);
                    }
                    if (DataCommand.RegKkmOfd.PlaceSettle != string.Empty)
                    {
                        this.SetValueInTable(0x55, 0, DataCommand.RegKkmOfd.PlaceSettle.Trim(), 0);
                    }
                    if (DataCommand.RegKkmOfd.SenderEmail != string.Empty)
                    {
                        this.SetValueInTable(0x52, 0, DataCommand.RegKkmOfd.SenderEmail.Trim(), 0);
                    }
                }
                if ((DataCommand.RegKkmOfd.Command == "52") ||
                    (DataCommand.RegKkmOfd.Command == "53"))
                {
                    if (DataCommand.RegKkmOfd.NameOFD != string.Empty)
                    {
                        this.SetValueInTable(0x51, 0, DataCommand.RegKkmOfd.NameOFD.Trim(), 0);
                    }
                    if (DataCommand.RegKkmOfd.InnOfd != string.Empty)
                    {
                        this.SetValueInTable(0x47, 0, DataCommand.RegKkmOfd.InnOfd.Trim(), 0);
                    }
                }
                if ((DataCommand.RegKkmOfd.Command == "53") ||
                    (DataCommand.RegKkmOfd.Command == "341"))
                {
                    this.SetValueInTable(70, 0, DataCommand.RegKkmOfd.AutomaticNumber.Trim(), 0);
                }
            }
            // OFD server address and port are written for codes 52 and 341 whatever the format
            // version. int.Parse throws if PortServerOfd is not numeric.
            if ((DataCommand.RegKkmOfd.Command == "52") ||
                (DataCommand.RegKkmOfd.Command == "341"))
            {
                if (DataCommand.RegKkmOfd.UrlServerOfd != string.Empty)
                {
                    this.SetValueInTable(0x4d, 0, DataCommand.RegKkmOfd.UrlServerOfd.Trim(), 0);
                }
                if (DataCommand.RegKkmOfd.PortServerOfd != string.Empty)
                {
                    this.SetValueInTable(0x4e, 0, int.Parse(DataCommand.RegKkmOfd.PortServerOfd), 0);
                }
            }
            // Table 83 column 0, which ReadStatusOFD reads into Kkm.UrlTax, is set to an empty
            // string before registration.
            SetValueInTable(83, 0, "", 0);
            // The condition comes down to codes 51, 52, 53 and 341. Code 161 skips the
            // registration command and only runs the fiscalization command below.
            if ((((DataCommand.RegKkmOfd.Command == "53") ||
                    (DataCommand.RegKkmOfd.Command == "51")) ||
                       ((DataCommand.RegKkmOfd.Command == "52") ||
                       (DataCommand.RegKkmOfd.Command == "341"))
                    )
                      ||
                   (DataCommand.RegKkmOfd.Command == "52")
               )
            {
                string[] regData;
                if (Kkm.FfdSupportVersion == 1)
                {
                    // Format version 1 sends eight fields. Later versions send nineteen, adding
                    // name, address, place, automatic number, OFD, e-mail and printer fields.
                    regData = new string[8];
                }
                else
                {
                    regData = new string[0x13];
                }
                // Field 0 is "1" only for code 341 and a zero character otherwise.
                regData[0] = (DataCommand.RegKkmOfd.Command == "341") ? "1" : "\0";
                regData[1] = DataCommand.RegKkmOfd.RegNumber.Trim();
                regData[2] = DataCommand.RegKkmOfd.InnOrganization.Trim();
                // Each comma-separated tax system number adds its bit: "0,2" gives 1 + 4 = 5. A
                // repeated number such as "1,1" adds 2 twice, giving 4. int.Parse throws on an
                // empty or non-numeric entry, and an empty TaxVariant splits into one empty entry.
                string[] taxVariants = DataCommand.RegKkmOfd.TaxVariant.Split(new char[] { ',' });
                byte taxSystems = 0;
                foreach (string str in taxVariants)
                {
                    taxSystems = (byte)(taxSystems + (1 << int.Parse(str)));
                }
                regData[3] = IntToStream(taxSystems);
                // Mode flags fill bits 0 to 5 in the order encryption, offline, automatic,
                // service, BSO, internet. Version 2 or later adds excise goods (0x40), gambling
                // (0x80), agent types 1 to 7 (0x100 to 0x4000) and lottery (0x8000). SignOfAgent
                // "1,3" gives 0x100 + 0x400 = 0x500. ReadStatusOFD decodes the same layout.
                int workModes = 0;
                workModes += DataCommand.RegKkmOfd.EncryptionMode ? 1 : 0;
                workModes += DataCommand.RegKkmOfd.OfflineMode ? 2 : 0;
                workModes += DataCommand.RegKkmOfd.AutomaticMode ? 4 : 0;
                workModes += DataCommand.RegKkmOfd.ServiceMode ? 8 : 0;
                workModes += DataCommand.RegKkmOfd.BSOMode ? 0x10 : 0;
                workModes += DataCommand.RegKkmOfd.InternetMode ? 0x20 : 0;
                if (Kkm.FfdSupportVersion >= 2)
                {
                    workModes += DataCommand.RegKkmOfd.SaleExcisableGoods ? 0x40 : 0;
                    workModes += DataCommand.RegKkmOfd.SignOfGambling ? 0x80 : 0;
                    workModes += DataCommand.RegKkmOfd.SignOfAgent.IndexOf("1") != -1 ? 0x100 : 0;
                    workModes += DataCommand.RegKkmOfd.SignOfAgent.IndexOf("2") != -1 ? 0x200 : 0;
                    workModes += DataCommand.RegKkmOfd.SignOfAgent.IndexOf("3") != -1 ? 0x400 : 0;
                    workModes += DataCommand.RegKkmOfd.SignOfAgent.IndexOf("4") != -1 ? 0x800 : 0;
                    workModes += DataCommand.RegKkmOfd.SignOfAgent.IndexOf("5") != -1 ? 0x1000 : 0;
                    workModes += DataCommand.RegKkmOfd.SignOfAgent.IndexOf("6") != -1 ? 0x2000 : 0;
                    workModes += DataCommand.RegKkmOfd.SignOfAgent.IndexOf("7") != -1 ? 0x4000 : 0;
                    workModes += DataCommand.RegKkmOfd.SignOfLottery ? 0x8000 : 0;
                }
                regData[4] = IntToStream(workModes);
                regData[5] = CashierToStream(DataCommand.CashierName, DataCommand.CashierVATIN);
                regData[6] = DateToStream(DateTime.Now);
                regData[7] = TimeToStream(DateTime.Now);
                if (Kkm.FfdSupportVersion >= 2)
                {
                    string[] items = this.StrToArrayLen(DataCommand.RegKkmOfd.NameOrganization.Trim(), 0x2c);
                    regData[8] = items[0];
                    regData[9] = items[1];
                    items = this.StrToArrayLen(DataCommand.RegKkmOfd.AddressSettle.Trim(), 0x2c);
                    regData[10] = items[0];
                    regData[11] = items[1];
                    regData[12] = DataCommand.RegKkmOfd.PlaceSettle.Trim();
                    regData[13] = DataCommand.RegKkmOfd.AutomaticNumber.Trim();
                    regData[14] = DataCommand.RegKkmOfd.NameOFD.Trim();
                    regData[15] = DataCommand.RegKkmOfd.InnOfd.Trim();
                    regData[0x10] = DataCommand.RegKkmOfd.SenderEmail.Trim();
                    regData[0x11] = "\0";
                    regData[0x12] = DataCommand.RegKkmOfd.PrinterAutomatic ? "1" : "0";
                }
                // Registration uses a 10000 ms reply timeout. On failure the device is fully
                // re-read, and the error text is saved around InitDevice because InitDevice clears
                // Error at its start.
                vsNew = RunCommand(0x60, regData, 0x2710, null);

                if (IsCommandBad(null, vsNew, false, false, "Выполнение команды записи регистрационных данных ККТ"))
                {
                    string error = base.Error;
                    this.InitDevice(true, false);
                    base.Error = error;
                    if (needClose) PortClose();
                    return;
                }
            }
            // Code 161 sends command 0x71 with the cashier string. A failure is handled like a
            // failed registration write.
            if (DataCommand.RegKkmOfd.Command == "161")
            {
                vsNew = RunCommand(0x71, new string[] { CashierToStream(DataCommand.CashierName, DataCommand.CashierVATIN) });
                if (IsCommandBad(null, vsNew, false, false, "Выполнение команды фискализации ККТ"))
                {
                    string error = base.Error;
                    this.InitDevice(true, false);
                    base.Error = error;
                    if (needClose) PortClose();
                    return;
                }
            }
            // Reads back the registration record: first the document reference from command 0x78,
            // then each TLV entry until the three wanted tags have been seen. Any exception
            // inside, including those thrown on failed reads, becomes a message in QRCode and the
            // method still completes.
            try
            {
                vsNew = RunCommand(0x78, new string[] { "Версия", "\0", "\0" });
                if (this.IsCommandBad(RezultCommand, vsNew, needClose, false, "Чтение текущей версии ФФД"))
                {
                    throw new ArgumentException(base.Error);
                }
                string fiscalName = vsNew[4];
                string documentNumber = string.Empty;
                DateTime regDate = new DateTime();
                string fiscalSign = string.Empty;
                vsNew = RunCommand(120, new string[] { "Регистрация ККТ", fiscalName, string.Empty });
                if (IsCommandBad(null, vsNew, false, false, "Чтение информации о регистрации ККТ"))
                {
                    // A failed record read is not fatal. Error is cleared, and InfoRegKkt gets a
                    // notice unless the reply code entry is "04".
                    Error = string.Empty;
                    if (vsNew[2] != "04")
                    {
                        Kkm.InfoRegKkt = "Нет регистраций изменения настроек фискализации";
                    }
                }
                else
                {
                    // Entry 5 carries the TLV count. Each TLV is fetched by index as a hex string:
                    // tag in characters 0 to 3, length in 4 to 7, value from 8 on.
                    int tlvCount = int.Parse(vsNew[5]);
                    int found = 0;
                    for (int i = 0; i < tlvCount; i++)
                    {
                        vsNew = RunCommand(0x78, new string[] { "TLV", i.ToString(), string.Empty });
                        if (IsCommandBad(null, vsNew, false, false, "Запрос TLV-структуры"))
                        {
                            throw new ArgumentException(Error);
                        }
                        int tag = IntFromTLV(vsNew[3], 0, 2);
                        int len = IntFromTLV(vsNew[3], 4, 2);
                        switch (tag)
                        {
                            case 0x410:
                                documentNumber = LongFromTLV(vsNew[3], 8, len).ToString();
                                found++;
                                break;
                            case 0x3f4:
                                regDate = DateTimeFromTLV(vsNew[3], 8, len);
                                found++;
                                break;

                            case 0x431:
                                // The fiscal sign is eight hex characters from position 12, read
                                // in written order without byte reversal and padded to 16 digits.
                                // "1A2B3C4D" gives 439041101, printed as 0000000439041101.
                                fiscalSign = Convert.ToInt64(vsNew[3].Substring(12, 8), 16).ToString("D16");
                                found++;
                                break;
                        }
                        if (found == 3)
                        {
                            break;
                        }
                    }
                    // InfoRegKkt is pipe-separated: RNM carries the registration date as
                    // dd.MM.yyyy, FN the document number and FM the fiscal sign. A tag that was
                    // not found leaves the default date or an empty text in its place.
                    Kkm.InfoRegKkt = "RNM=" + regDate.ToString("dd.MM.yyyy") + "|FN=" + documentNumber + "|FM=" + fiscalSign;
                }
            }
            catch (Exception)
            {
                RezultCommand.QRCode = "Данные считать не удалось";
            }
            // Clearing the flag makes the next full ReadStatusOFD, normally the one inside
            // InitDevice(true), reload the parameters that registration just changed.
            flag_isLoadParam = false;
            this.InitDevice(true, false);
            this.ReadStatusOFD(true, false, false);
            if (needClose)
            {
                this.PortClose();
            }

            RezultCommand.Status = Unit.ExecuteStatus.Ok;
        }

        /// <summary>
        /// Fills RezultCommand with a fresh device picture. It initializes if needed and loads OFD
        /// data once, then re-reads session state, fault bits, paper, OFD queue status and the
        /// three LessType cells. The base then adds its part before the check and session numbers,
        /// session state and cash balance are set.
        /// </summary>
        public override void GetDataKKT(Unit.DataCommand DataCommand, Unit.RezultCommandKKm RezultCommand)
        {
            base.Error = string.Empty;
            bool needClose = PortOpen(Parity.None);
            if (IsCommandBad(RezultCommand, null, needClose, false, ""))
            {
                return;
            }
            if (!IsInit)
            {
                InitDevice(false, false);
            }
            if (IsCommandBad(RezultCommand, null, needClose, false, ""))
            {
                return;
            }
            // ReadStatusOFD sets IsInitOfd after a full read, so the full OFD read is repeated
            // only until it has succeeded once.
            if (!IsInitOfd)
            {
                ReadStatusOFD(true, false, false);
            }
            SessionOpen = 1;
            string[] vs = RunCommand(0, new string[0]);
            // A failed status read leaves SessionOpen at 1 and continues. Only a reported fault
            // bit stops the method early, with the port closed.
            if (!IsCommandBad(null, vs, needClose, false, "Проверка готовности ККТ"))
            {
                if ((int.Parse(vs[4]) & 8) > 0)
                {
                    SessionOpen = 3;
                }
                else if ((int.Parse(vs[4]) & 4) > 0)
                {
                    SessionOpen = 2;
                }
                else
                {
                    SessionOpen = 1;
                }
                if ((int.Parse(vs[3]) & 1) > 0)
                {
                    Error = "Фатальная ошибка. Необходима перезагрузка ККТ";
                }
                else if ((int.Parse(vs[3]) & 2) > 0)
                {
                    Error = "Ошибка печатающей головки. Необходима перезагрузка ККТ";
                }
                else if ((int.Parse(vs[3]) & 32) > 0)
                {
                    Error = "Неверная передача данных в реализации протокола";
                }
                else if ((int.Parse(vs[3]) & 64) > 0)
                {
                    Error = "Недоступность ФН";
                }
                if (Error != string.Empty)
                {
                    if (IsInit)
                    {
                        IsInitDate = DateTime.Now;
                        IsInit = false;
                    }
                    LastError = Error;
                    if (needClose)
                    {
                        PortClose();
                    }
                    return;
                }
            }
            Kkm.PaperOver = false;
            vs = RunCommand(4, new string[0]);
            if (!IsCommandBad(null, vs, needClose, false, "Проверка готовности ККТ") && ((int.Parse(vs[3]) & 2) > 0))
            {
                Kkm.PaperOver = true;
            }
            // OFD values are reset first, so a failed status read leaves zero, the default date
            // and an empty error text.
            Kkm.OFD_NumErrorDoc = 0;
            Kkm.OFD_DateErrorDoc = new DateTime();
            Kkm.OFD_Error = string.Empty;
            vs = RunCommand(120, new string[] { "Статус", "\0", "\0" });
            if (!IsCommandBad(null, vs, false, false, "Чтение статуса ОФД"))
            {
                Kkm.OFD_NumErrorDoc = IntFromStream(vs[5]);
                Kkm.OFD_DateErrorDoc = DateFromStream(vs[7]);
                // Each set bit from value 2 to 0x40 appends one fixed-width message, and value 1
                // adds nothing. Status 10 (8 + 2) yields the no-connection message followed by the
                // transport-error message.
                int ofdStatus = IntFromStream(vs[4]);
                StringBuilder builder = new StringBuilder();
                if ((ofdStatus & 2) > 0)
                {
                    builder.Append("Транспортное соединение не установленно  ");
                }
                if ((ofdStatus & 4) > 0)
                {
                    builder.Append("Нет неотправленных сообщений в ККТ        ");
                }
                if ((ofdStatus & 8) > 0)
                {
                    builder.Append("Ошибка транспортного соединения           ");
                }
                if ((ofdStatus & 0x10) > 0)
                {
                    builder.Append("Ресурс ключей криптографии истек          ");
                }
                if ((ofdStatus & 0x20) > 0)
                {
                    builder.Append("Ошибка криптографии                       ");
                }
                if ((ofdStatus & 0x40) > 0)
                {
                    builder.Append("Ошибка чтения BST модема                  ");
                }
                Kkm.OFD_Error = builder.ToString();
                if (Kkm.OFD_Error == "Нет")
                {
                    Kkm.OFD_Error = string.Empty;
                }
            }
            // Unlike InitDevice, this only changes IsInit when the paper setting is enabled;
            // otherwise IsInit keeps its value.
            if (Global.Settings.SetNotActiveOnPaperOver)
            {
                IsInit = !Kkm.PaperOver;
            }
            // Reads back table 32 columns 2 to 4, the cells InitDevice writes in Program mode. A
            // failed read gives an empty string.
            Kkm.LessType1 = Convert.ToString(GetValueInTable(0x20, 2, typeof(string)));
            Kkm.LessType2 = Convert.ToString(GetValueInTable(0x20, 3, typeof(string)));
            Kkm.LessType3 = Convert.ToString(GetValueInTable(0x20, 4, typeof(string)));
            base.GetDataKKT(DataCommand, RezultCommand);
            GetCheckAndSession(RezultCommand, true);
            RezultCommand.Info.SessionState = SessionOpen;
            // The cash balance comes from command 2 entry 4, parsed with the invariant culture. On
            // failure BalanceCash keeps whatever value it already had.
            vs = RunCommand(2, new string[] { "Сумма наличности в кассе" });
            if (!IsCommandBad(null, vs, false, false, "Чтение суммы наличности кассе"))
            {
                RezultCommand.Info.BalanceCash = DecimalFromStream(vs[4]);
            }
            if (needClose)
            {
                PortClose();
            }
            RezultCommand.Status = Unit.ExecuteStatus.Ok;
        }

        /// <summary>
        /// Refreshes the FN and OFD fields of Kkm. FN number, OFD server address and port, tax URL,
        /// FN status and OFD queue status are read on every call. The registration block runs only
        /// when Full is true and flag_isLoadParam is false, and ReadInfoGer adds the registration
        /// record walk. flag_isLoadParam takes the value of Full at the end.
        /// </summary>
        public override void ReadStatusOFD(bool Full = false, bool ReadInfoGer = false, bool NoInit = false)
        {
            string[] vs = null;
            bool needClose = PortOpen(Parity.None);
            if (IsCommandBad(null, null, needClose, false, ""))
            {
                return;
            }
            Kkm.Fn_Number = "Нет данных";
            vs = RunCommand(120, new string[] { "ФН", "\0", "\0" });
            if (!IsCommandBad(null, vs, false, false, "Чтение серийного номера ФН"))
            {
                Kkm.Fn_Number = vs[4];
            }
            Kkm.UrlOfd = string.Empty;
            // Server address, port and tax URL come from tables 0x4d, 0x4e and 0x53, the cells
            // KkmRegOfd writes. A failed read gives an empty string.
            Kkm.UrlServerOfd = GetValueInTable(0x4d, 0, typeof(string)).ToString();
            Kkm.PortServerOfd = GetValueInTable(0x4e, 0, typeof(string)).ToString();
            Kkm.UrlTax = GetValueInTable(0x53, 0, typeof(string)).ToString();
            if (Full && !flag_isLoadParam)
            {
                Kkm.FfdVersion = 1;
                Kkm.FfdSupportVersion = 1;
                vs = RunCommand(120, new string[] { "Версия", "\0", "\0" });
                if (!IsCommandBad(null, vs, false, false, "Чтение текущей версии ФФД") && (vs.Length > 8))
                {
                    Kkm.FfdVersion = byte.Parse(vs[8]);
                    Kkm.FfdSupportVersion = byte.Parse(vs[8]);
                }
                Kkm.RegNumber = "Нет данных";
                vs = RunCommand(2, new string[] { "Регистрационный номер ККТ" });
                if (!IsCommandBad(null, vs, false, false, "Чтение регнома"))
                {
                    Kkm.RegNumber = vs[4];
                }
                Kkm.TaxVariant = string.Empty;
                vs = RunCommand(2, new string[] { "Системы налогообложения" });
                if (!IsCommandBad(null, vs, false, false, "Чтение системы налогообложения"))
                {
                    byte taxSystems = byte.Parse(vs[4]);
                    for (int i = 0; i <= 5; i++)
                    {
                        if (((taxSystems >> i) & 1) == 1)
                        {
                            if (Kkm.TaxVariant != string.Empty)
                            {
                                Kkm.TaxVariant = Kkm.TaxVariant + ",";
                            }
                            Kkm.TaxVariant = Kkm.TaxVariant + i.ToString();
                        }
                    }
                }

                Kkm.TaxVariant = string.Empty;
                vs = RunCommand(2, new string[] { "Системы налогообложения" });
                if (!IsCommandBad(null, vs, false, false, "Чтение системы налогообложения"))
                {
                    byte taxSystems = byte.Parse(vs[4]);
                    for (int i = 0; i <= 5; i++)
                    {
                        if (((taxSystems >> i) & 0x1) == 0x1)
                        {
                            if (Kkm.TaxVariant != string.Empty)
                            {
                                Kkm.TaxVariant = Kkm.TaxVariant + ",";
                            }
                            Kkm.TaxVariant = Kkm.TaxVariant + i.ToString();
                        }
                    }
                    // Entry 5 carries the work-mode mask in the layout KkmRegOfd builds. For
                    // example, 0x25 sets encryption, automatic and internet mode.
                    long workModes = long.Parse(vs[5]);

                    Kkm.EncryptionMode = (workModes & 0x1L) > 0L;
                    Kkm.OfflineMode = (workModes & 0x2L) > 0L;
                    Kkm.AutomaticMode = (workModes & 0x4L) > 0L;
                    Kkm.ServiceMode = (workModes & 0x8L) > 0L;
                    Kkm.BSOMode = (workModes & 0x10L) > 0L;
                    Kkm.InternetMode = (workModes & 0x20L) > 0L;
                    Kkm.AutomaticNumber = Convert.ToString(GetValueInTable(70, 0, typeof(string)));
                    // PrinterAutomatic is derived rather than read: it is true whenever table 70
                    // holds a non-empty automatic-device number.
                    Kkm.PrinterAutomatic = Kkm.AutomaticNumber.Length > 0;
                    if (Kkm.FfdVersion >= 2)
                    {
                        // Agent types are listed in bit order from 0x100 (type 1) to 0x4000 (type
                        // 7). Mask 0x500 gives "1,3".
                        Kkm.SignOfAgent = string.Empty;
                        if ((workModes & 0x100L) > 0L)
                        {
                            Kkm.SignOfAgent = Kkm.SignOfAgent + ((Kkm.SignOfAgent == string.Empty) ? string.Empty : ",") + "1";
                        }
                        if ((workModes & 0x200L) > 0L)
                        {
                            Kkm.SignOfAgent = Kkm.SignOfAgent + ((Kkm.SignOfAgent == string.Empty) ? string.Empty : ",") + "2";
                        }
                        if ((workModes & 0x400L) > 0L)
                        {
                            Kkm.SignOfAgent = Kkm.SignOfAgent + ((Kkm.SignOfAgent == string.Empty) ? string.Empty : ",") + "3";
                        }
                        if ((workModes & 0x800L) > 0L)
                        {
                            Kkm.SignOfAgent = Kkm.SignOfAgent + ((Kkm.SignOfAgent == string.Empty) ? string.Empty : ",") + "4";
                        }
                        if ((workModes & 0x1000L) > 0L)
                        {
                            Kkm.SignOfAgent = Kkm.SignOfAgent + ((Kkm.SignOfAgent == string.Empty) ? string.Empty : ",") + "5";
                        }
                        if ((workModes & 0x2000L) > 0L)
                        {
                            Kkm.SignOfAgent = Kkm.SignOfAgent + ((Kkm.SignOfAgent == string.Empty) ? string.Empty : ",") + "6";
                        }
                        if ((workModes & 0x4000L) > 0L)
                        {
                            Kkm.SignOfAgent = Kkm.SignOfAgent + ((Kkm.SignOfAgent == string.Empty) ? string.Empty : ",") + "7";
                        }
                    }
                    if (Kkm.FfdVersion >= 3)
                    {
                        Kkm.SignOfLottery = (workModes & 0x8000L) > 0L;
                        Kkm.SaleExcisableGoods = (workModes & 0x40L) > 0L;
                        Kkm.SignOfGambling = (workModes & 0x80L) > 0L;
                    }
                }
                Kkm.InnOfd = Convert.ToString(GetValueInTable(0x47, 0, typeof(string)));
                // The address is rejoined from table 30 rows 2 and 3, the two 44-character pieces
                // KkmRegOfd stores.
                Kkm.AddressSettle = GetValueInTable(30, 2, typeof(string)).ToString();
                Kkm.AddressSettle = Kkm.AddressSettle + GetValueInTable(30, 3, typeof(string));
                if (Kkm.FfdVersion >= 2)
                {
                    Kkm.PlaceSettle = Convert.ToString(GetValueInTable(0x55, 0, typeof(string)));
                }
                else
                {
                    Kkm.PlaceSettle = string.Empty;
                }
                if (Kkm.FfdVersion >= 2)
                {
                    Kkm.SenderEmail = Convert.ToString(GetValueInTable(0x52, 0, typeof(string)));
                }
                else
                {
                    Kkm.SenderEmail = string.Empty;
                }
                if (Kkm.FfdVersion >= 2)
                {
                    Kkm.NameOFD = Convert.ToString(GetValueInTable(0x51, 0, typeof(string)));
                }
                else
                {
                    Kkm.NameOFD = string.Empty;
                }
                // The version is read once more at the end of the block. Both version fields end
                // with this read's value, or 1 when it fails.
                Kkm.FfdVersion = 1;
                Kkm.FfdSupportVersion = 1;
                vs = RunCommand(120, new string[] { "Версия", "\0", "\0" });
                if (!IsCommandBad(null, vs, false, false, "Чтение текущей версии ФФД") && (vs.Length > 8))
                {
                    Kkm.FfdVersion = byte.Parse(vs[8]);
                    Kkm.FfdSupportVersion = byte.Parse(vs[8]);
                }
                Kkm.FN_DateEnd = new DateTime();
                // FN_DateEnd takes the date in entry 4 of this command 2 reply. A "--/--/--" value
                // yields the default DateTime.
                vs = RunCommand(2, new string[] { "Версия" });
                if (!IsCommandBad(null, vs, needClose, false, "Чтение времени до окончания срока действия ФН"))
                {
                    Kkm.FN_DateEnd = DateFromStream(vs[4]);
                }
                IsInitOfd = true;
            }
            Kkm.FN_IsFiscal = false;
            Kkm.FN_MemOverflowl = false;
            vs = RunCommand(120, new string[] { "Статус", "\0", "\0" });
            if (!IsCommandBad(null, vs, false, false, "Чтение статуса ОФД"))
            {
                // FN status 3 marks the FN as fiscal, and value 4 in the same byte sets the
                // memory-overflow flag. byte.Parse throws for values above 255.
                byte fnStatus = byte.Parse(vs[4]);
                Kkm.FN_Status = fnStatus;
                if (fnStatus == 3)
                {
                    Kkm.FN_IsFiscal = true;
                }
                if ((byte.Parse(vs[4]) & 4) > 0)
                {
                    Kkm.FN_MemOverflowl = true;
                }
            }
            Kkm.OFD_NumErrorDoc = 0;
            Kkm.OFD_DateErrorDoc = new DateTime();
            Kkm.OFD_Error = string.Empty;
            vs = RunCommand(120, new string[] { "Статус", "\0", "\0" });
            if (!IsCommandBad(null, vs, false, false, "Чтение статуса ОФД"))
            {
                Kkm.OFD_NumErrorDoc = IntFromStream(vs[5]);
                Kkm.OFD_DateErrorDoc = DateFromStream(vs[7]);
                int ofdStatus = IntFromStream(vs[4]);
                StringBuilder builder = new StringBuilder();
                if ((ofdStatus & 2) > 0)
                {
                    builder.Append("Транспортное соединение не установленно  ");
                }
                if ((ofdStatus & 4) > 0)
                {
                    builder.Append("Нет неотправленных сообщений в ККТ        ");
                }
                if ((ofdStatus & 8) > 0)
                {
                    builder.Append("Ошибка транспортного соединения           ");
                }
                if ((ofdStatus & 0x10) > 0)
                {
                    builder.Append("Ресурс ключей криптографии истек          ");
                }
                if ((ofdStatus & 0x20) > 0)
                {
                    builder.Append("Ошибка криптографии                       ");
                }
                if ((ofdStatus & 0x40) > 0)
                {
                    builder.Append("Ошибка чтения BST модема                  ");
                }
                Kkm.OFD_Error = builder.ToString();
                if (Kkm.OFD_Error == "Нет")
                {
                    Kkm.OFD_Error = string.Empty;
                }
            }
            // The same TLV walk as in KkmRegOfd, asking for the record with a zero-character
            // document reference. A failing TLV read throws ArgumentException out of this method,
            // since nothing here catches it.
            if (ReadInfoGer)
            {
                string documentNumber = string.Empty;
                long tlvValue = 0L;
                DateTime time = new DateTime();
                string fiscalSign = string.Empty;
                vs = RunCommand(120, new string[] { "Регистрация ККТ", "\0", string.Empty });
                if (IsCommandBad(null, vs, false, false, "Чтение информации о регистрации"))
                {
                    Error = string.Empty;
                    if (vs[2] != "04")
                    {
                        Kkm.InfoRegKkt = "Нет регистраций изменения настроек фискализации";
                    }
                }
                else
                {
                    int tlvCount = int.Parse(vs[5]);
                    int found = 0;
                    for (int i = 0; i < tlvCount; i++)
                    {
                        int len;
                        int tag;
                        vs = RunCommand(120, new string[] { "TLV", i.ToString(), string.Empty });
                        if (IsCommandBad(null, vs, false, false, "Запрос TLV-структуры"))
                        {
                            throw new ArgumentException(Error);
                        }
                        tag = IntFromTLV(vs[3], 0, 2);
                        len = IntFromTLV(vs[3], 4, 2);
                        switch (tag)
                        {
                            case 0x410:
                                tlvValue = LongFromTLV(vs[3], 8, len);
                                documentNumber = tlvValue.ToString();
                                found++;
                                break;

                            case 0x3f4:
                                time = DateTimeFromTLV(vs[3], 8, len);
                                found++;
                                break;

                            case 0x431:
                                tlvValue = Convert.ToInt64(vs[3].Substring(12, 8), 16);
                                fiscalSign = tlvValue.ToString("D16");
                                found++;
                                break;
                        }
                        if (found == 3)
                        {
                            break;
                        }
                    }
                    Kkm.InfoRegKkt = "RNM=" + time.ToString("dd.MM.yyyy") + "|FN=" + documentNumber + "|FM=" + fiscalSign;
                }
            }
            // Remembers whether this call was a full read, so the next full read skips the
            // registration block until KkmRegOfd clears the flag.
            flag_isLoadParam = Full;
            if (needClose)
            {
                PortClose();
            }
        }

        /// <summary>
        /// Reads the check number from command 3 entry 6 and the value in entry 4 of the command
        /// 120 "Документ" reply as the session number. Only the requested values are copied into
        /// the result, and a failed read gives 0. It opens no port itself, so callers normally hold
        /// the port open across these two exchanges.
        /// </summary>
        public override void GetCheckAndSession(Unit.RezultCommandKKm RezultCommand, bool IsSessionNumber = true, bool IsCheckNumber = true)
        {
            long checkNumber = 0L;
            int sessionNumber = 0;
            string[] vs = RunCommand(3, new string[] { "Состояние ругулярного чека" });
            if (!IsCommandBad(null, vs, false, false, "Чтения наомера чека из памяти БСО"))
            {
                checkNumber = longFromStream(vs[6]);
            }
            vs = RunCommand(120, new string[] { "Документ", "\0", "\0" });
            if (!IsCommandBad(null, vs, false, false, "Чтения наомера смены из памяти БСО"))
            {
                sessionNumber = IntFromStream(vs[4]);
            }
            if (IsSessionNumber)
            {
                RezultCommand.SessionNumber = sessionNumber;
            }
            if (IsCheckNumber)
            {
                RezultCommand.CheckNumber = checkNumber;
            }
        }


        #region Функции разбора пакетов

        /// <summary>Преобразование даты в строку протокола</summary>
        public string DateToStream(DateTime Date)
        {
            // Day, month and two-digit year separated by dots, the layout DateFromStream parses
            // back.
            return Date.ToString("dd.MM.yy");
        }

        /// <summary>Преобразование времени в строку протокола</summary>
        public string TimeToStream(DateTime Date)
        {
            // 24-hour hours and minutes; DateTimeFromStream expects this text appended directly to
            // the date.
            return Date.ToString("HH:mm");
        }

        /// <summary>Преобразование суммы в строку протокола</summary>
        public string DecimalToStream(decimal Val)
        {
            // The invariant culture keeps a dot as decimal separator: 12.5m is sent as "12.5".
            return Val.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Преобразование целого числа в строку протокола</summary>
        public string IntToStream(int Val)
        {
            return Val.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Строка Оператора в строку протокола</summary>
        public string CashierToStream(string CashierName, string CashierVATIN)
        {
            // With both values present the result is the VATIN, four spaces and then the name. A
            // missing name gives an empty string even when a VATIN is given, and a missing VATIN
            // gives just the name.
            if ((CashierName != null) && (CashierName != string.Empty))
            {
                return (((CashierVATIN != null) && (CashierVATIN != string.Empty)) ? (CashierVATIN + "    ") : string.Empty) + CashierName;
            }
            return string.Empty;
        }

        /// <summary>Преобразование строки в дату (Строка протокола в DateTime)</summary>
        public DateTime DateFromStream(string StDate)
        {
            // The device reports an unset date as "--/--/--", which maps to the default DateTime.
            // Any other text must match dd.MM.yy exactly, or ParseExact throws FormatException.
            if (StDate == "--/--/--")
            {
                return new DateTime();
            }
            return DateTime.ParseExact(StDate, "dd.MM.yy", CultureInfo.InvariantCulture);
        }

        /// <summary>Преобразование строки во время (Строка протокола в DateTime)</summary>
        public DateTime TimeFromStream(string StTime)
        {
            return DateTime.ParseExact(StTime, "HH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>Преобразование строки в дату и время(Строка протокола в DateTime)</summary>
        public DateTime DateTimeFromStream(string StDate, string StTime)
        {
            if (StDate == "--/--/--")
            {
                return new DateTime();
            }
            // Date and time texts are concatenated without a separator and parsed as one value.
            // The same "--/--/--" date gives the default DateTime whatever the time text holds.
            return DateTime.ParseExact(StDate + StTime, "dd.MM.yyHH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>Преобразование строки в целое (Строка протокола в Int)</summary>
        public int IntFromStream(string Val)
        {
            return int.Parse(Val);
        }
        /// <summary>Преобразование строки в целое (Строка протокола в long)</summary>
        public long longFromStream(string Val)
        {
            return long.Parse(Val);
        }

        /// <summary>Преобразование строки в сумму (Строка протокола в decimal)</summary>
        public decimal DecimalFromStream(string Val)
        {
            return decimal.Parse(Val, CultureInfo.InvariantCulture);
        }

        /// <summary>Integer из тэга в пакете (разворачивает и переводит из hex) </summary>
        public int IntFromTLV(string Data, int Pos, int Len = 2)
        {
            // TLV values are little-endian hex text, so the loop takes the Len two-character byte
            // pairs from last to first. Pos counts characters and Len counts bytes. With Data
            // "1004", Pos 0 and Len 2, the pairs "04" and "10" give "0410", that is 1040.
            string newHex = string.Empty;
            for (int i = 0; i < Len; i++)
            {
                newHex += Data.Substring(Pos + ((Len - 1) * 2) - (i * 2), 2);
            }
            return Convert.ToInt32(newHex, 16);
        }

        /// <summary>Long из тэга в пакете (разворачивает и переводит из hex) </summary>
        public long LongFromTLV(string Data, int Pos, int Len = 2)
        {
            // Same byte reversal as IntFromTLV, but the result is a long, so values of up to eight
            // bytes fit.
            string newHex = string.Empty;
            for (int i = 0; i < Len; i++)
            {
                newHex += Data.Substring(Pos + ((Len - 1) * 2) - (i * 2), 2);
            }
            return Convert.ToInt64(newHex, 16);
        }

        /// <summary>DateTime из тэга в пакете (разворачивает и переводит из hex) </summary>
        public DateTime DateTimeFromTLV(string Data, int Pos, int Len = 2)
        {
            // The value counts seconds from the Unix epoch written here, with no time-zone
            // adjustment; 86400 gives the following midnight. Going through IntFromTLV limits it
            // to the int range.
            int sec = IntFromTLV(Data, Pos, Len);
            return new DateTime(1970, 1, 1).AddSeconds(sec);
        }

        /// <summary>Пересчет строки из HEX-представления (тэг в пакете) </summary>
        public string StringFromTLV(string Data, int Pos, int Len = 2)
        {
            // Unlike the numeric readers, this keeps bytes in written order and decodes them with
            // code page 866. Trailing zero characters are trimmed, so "414200" with Len 3 gives
            // "AB".
            byte[] newHex = new byte[Len];
            for (int i = 0; i < Len; i++)
            {
                newHex[i] = Convert.ToByte((Data.Substring(Pos + (i * 2), 2)), 16);
            }
            return g_Enc.GetString(newHex, 0, Len).TrimEnd('\0');
        }

        /// <summary>Разделение строки на подстроки заданной длины в массив из 6 </summary>
        public string[] StrToArrayLen(string Val, int len)
        {
            // Always returns six entries, and pieces after the text runs out are empty strings.
            // "ABCDE" with len 2 gives "AB", "CD", "E", "", "", "". Text beyond six pieces is cut
            // off.
            string[] strs = new string[6];
            for (int i = 0; i < 6; i++)
            {
                if (Val.Length >= len)
                {
                    strs[i] = Val.Substring(0, len);
                    if (Val.Length > len)
                    {
                        Val = Val.Substring(len);
                    }
                    else
                    {
                        Val = string.Empty;
                    }
                }
                else
                {
                    strs[i] = Val.Substring(0, Val.Length);
                    Val = string.Empty;
                }
            }
            return strs;
        }

        /// <summary>Запись значения в таблицу ККМ</summary>
        public bool SetValueInTable(int Table, int Col, object Value, int Lenght = 0)
        {
            // Numbers become plain text, decimals with the invariant culture. A string is cut to
            // Lenght characters when Lenght is non-zero and the text is not shorter, so "ABCDEFG"
            // with 5 becomes "ABCDE". Any other type is sent as an empty value.
            string val = string.Empty;
            if (Value is byte)
            {
                val = ((byte)Value).ToString();
            }
            else if (Value is int)
            {
                val = ((int)Value).ToString();
            }
            else if (Value is decimal)
            {
                val = ((decimal)Value).ToString(CultureInfo.InvariantCulture);
            }
            else if (Value is string)
            {
                if (Lenght == 0)
                {
                    val = (string)Value;
                }
                else if (((string)Value).Length < Lenght)
                {
                    val = (string)Value;
                }
                else
                {
                    val = ((string)Value).Substring(0, Lenght);
                }
            }
            // Command 18 carries table, column and value as three text fields. A failure clears
            // Error and returns false, so a rejected write never stops the caller's later
            // commands.
            string[] vs = RunCommand(18, new string[] { Table.ToString(), Col.ToString(), val });
            if (IsCommandBad(null, vs, false, false, "Установка значения в таблице"))
            {
                Error = string.Empty;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads a table cell with command 17 and converts entry 3 to the requested type. A reply
        /// without a data entry, or a failed read (which clears Error), yields 0, an empty string
        /// or 0M for the supported types. Any other requested type yields null.
        /// </summary>
        public dynamic GetValueInTable(int Table, int Col, Type Type)
        {
            string[] vs = RunCommand(17, new string[] { Table.ToString(), Col.ToString() });
            if (!IsCommandBad(null, vs, false, false, "Чтение значения из таблицы"))
            {
                // RunCommand drops empty fields, so an empty cell arrives as a reply holding only
                // the three header entries.
                bool noValue = vs.Length <= 3;
                if (Type == typeof(byte))
                {
                    if (noValue)
                    {
                        return (byte)0;
                    }
                    return byte.Parse(vs[3]);
                }
                if (Type == typeof(int))
                {
                    if (noValue)
                    {
                        return 0;
                    }
                    return int.Parse(vs[3]);
                }
                if (Type == typeof(string))
                {
                    if (noValue)
                    {
                        return string.Empty;
                    }
                    return vs[3];
                }
                if (Type == typeof(decimal))
                {
                    if (noValue)
                    {
                        return 0M;
                    }
                    return decimal.Parse(vs[3], CultureInfo.InvariantCulture);
                }
            }
            else
            {
                Error = string.Empty;
                if (Type == typeof(byte))
                {
                    return (byte)0;
                }
                if (Type == typeof(int))
                {
                    return 0;
                }
                if (Type == typeof(string))
                {
                    return string.Empty;
                }
                if (Type == typeof(decimal))
                {
                    return 0M;
                }
            }
            return null;
        }

        /// <summary>Запись данных платежного агента в ККМ</summary>
        public bool SetAgentData(Unit.DataCommand.TypeAgentData AgentData, bool OpenSerial)
        {
            // Sends up to seven agent attributes as tag/value pairs with command 0x57. A property
            // that throws leaves its value empty; a null VATIN also ends up empty because PadRight
            // throws. Empty values are skipped. The first failing send stops the loop:
            // IsCommandBad with ClearCheck sends the clearing command, and closes the port when
            // OpenSerial is true.
            for (int i = 1; i <= 7; i++)
            {
                string value = string.Empty;
                int tag = 0;
                string caption = string.Empty;
                switch (i)
                {
                    case 1:
                        try
                        {
                            value = AgentData.PayingAgentOperation;
                        }
                        catch
                        {
                        }
                        tag = 1044;
                        caption = "Операция платежного агента";
                        break;

                    case 2:
                        try
                        {
                            value = AgentData.PayingAgentPhone;
                        }
                        catch
                        {
                        }
                        tag = 1073;
                        caption = "Телефон платежного агента";
                        break;

                    case 3:
                        try
                        {
                            value = AgentData.ReceivePaymentsOperatorPhone;
                        }
                        catch
                        {
                        }
                        tag = 1074;
                        caption = "Телефон оператора по приему платежей";
                        break;

                    case 4:
                        try
                        {
                            value = AgentData.MoneyTransferOperatorPhone;
                        }
                        catch
                        {
                        }
                        tag = 1075;
                        caption = "Телефон оператора перевода";
                        break;

                    case 5:
                        try
                        {
                            value = AgentData.MoneyTransferOperatorName;
                        }
                        catch
                        {
                        }
                        tag = 1026;
                        caption = "Наименование оператора перевода";
                        break;

                    case 6:
                        try
                        {
                            value = AgentData.MoneyTransferOperatorAddress;
                        }
                        catch
                        {
                        }
                        tag = 1005;
                        caption = "Адрес оператора перевода";
                        break;

                    case 7:
                        try
                        {
                            value = AgentData.MoneyTransferOperatorVATIN.PadRight(12, ' ');
                        }
                        catch
                        {
                        }
                        tag = 1016;
                        caption = "ИНН оператора перевода";
                        break;
                }
                if ((tag != 0) && (value != string.Empty))
                {
                    // The four fields are the tag number, "1", the caption followed by " <= ", and
                    // the value. The VATIN arrives padded with spaces to 12 characters.
                    string[] vs = RunCommand(0x57, new string[] { tag.ToString(), "1", caption + " <= ", value });
                    if (IsCommandBad(null, vs, OpenSerial, true, "Установка данных платежного агента"))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>Запись данных поставщика в ККМ</summary>
        public bool SetPurveyorData(Unit.DataCommand.TypePurveyorData PurveyorData, bool OpenSerial)
        {
            // Same scheme as SetAgentData, applied to the three supplier attributes.
            for (int i = 1; i <= 3; i++)
            {
                string value = string.Empty;
                int tag = 0;
                string caption = string.Empty;
                switch (i)
                {
                    case 1:
                        try
                        {
                            value = PurveyorData.PurveyorPhone;
                        }
                        catch
                        {
                        }
                        tag = 1171;
                        caption = "Телефон поставщика";
                        break;

                    case 2:
                        try
                        {
                            value = PurveyorData.PurveyorVATIN.PadRight(12, ' ');
                        }
                        catch
                        {
                        }
                        tag = 1226;
                        caption = "ИНН поставщика";
                        break;

                    case 3:
                        try
                        {
                            value = PurveyorData.PurveyorName;
                        }
                        catch
                        {
                        }
                        tag = 1225;
                        caption = "Наименование поставщика";
                        break;
                }
                if ((tag != 0) && (value != string.Empty))
                {
                    string[] vs = RunCommand(0x57, new string[] { tag.ToString(), "1", caption + " <= ", value });
                    if (IsCommandBad(null, vs, OpenSerial, true, "Установка данных платежного агента"))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Converts a base64 image into a 1-bit bitmap and sends it with command 0x55. Width and
        /// height are rounded up to multiples of 8, so a 100×50 image becomes 104×56. The source
        /// width may not exceed 336 pixels on a 32-character printer, or 512 otherwise.
        /// </summary>
        public bool PrintImage(Unit.DataCommand.PrintImage PrintImage)
        {

            byte[] imageBytes = Convert.FromBase64String(PrintImage.Image);
            MemoryStream ms = new MemoryStream(imageBytes, 0, imageBytes.Length);

            ms.Write(imageBytes, 0, imageBytes.Length);
            ms.Position = 0;
            System.Drawing.Image image = System.Drawing.Image.FromStream(ms, true);
            System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(image);

            int PRINT_WIDTH = Kkm.PrintingWidth == 32 ? 336 : 512;
            int print_width_loc = image.Width / 8;

            if (print_width_loc * 8 < image.Width)
            {
                print_width_loc++;
            }

            print_width_loc *= 8;

            int print_height_loc = image.Height / 8;

            if (print_height_loc * 8 < image.Height)
            {
                print_height_loc++;
            }

            print_height_loc *= 8;

            if (bmp.Width > PRINT_WIDTH)
            {
                Error = "Недопустимая ширина картинки!" + PRINT_WIDTH + "\r\n";
                bmp.Dispose();
                image.Dispose();
                return false;
            }

            MemoryStream buffer = new MemoryStream();
            BinaryWriter imageBuffer = new BinaryWriter(buffer);

            // Each row takes n_bytes bytes, most significant bit first; 104×56 gives 13 bytes per
            // row and 728 bytes in all. Padding pixels outside the source image stay 0.
            int n_bytes = print_width_loc / 8;

            for (int j = 0; j < print_height_loc; j++)
            {
                for (int k = 0; k < n_bytes; k++)
                {
                    int result_byte = 0;
                    for (int i = 0; i < 8; i++)
                    {
                        if ((k * 8 + i < image.Width) && (j < image.Height))
                        {
                            System.Drawing.Color pixColor = bmp.GetPixel(k * 8 + i, j);

                            // A pixel brighter than 0.5 prints white (0). Darker pixels, including
                            // exactly 0.5, print black (1).
                            int BlackWhite = pixColor.GetBrightness() > 0.5 ? 0x0 : 0x1;

                            result_byte += (byte)(BlackWhite << (7 - i));
                        }
                    }

                    imageBuffer.Write((byte)result_byte);
                }
            }
            bmp.Dispose();
            image.Dispose();

            byte[] data = buffer.ToArray();
            // The bitmap goes as Buff. SendFrame waits for a 0x06 byte before writing it, and
            // RunCommand then reads one trailing byte, ignoring a timeout.
            string[] vs = RunCommand(0x55, new string[] { print_width_loc.ToString(), print_height_loc.ToString(), "1" }, 10000, data);

            if (IsCommandBad(null, vs, false, false, "Выполнение команды печати картинки"))
            {
                return false;
            }
            return true;
        }

        /// <summary>Печать штрих-кода</summary>
        public bool PrintBarCode(Unit.DataCommand.PrintBarcode PrintBarCode)
        {
            // Each barcode type name sets the four parameters of command 0x41, and names other
            // than the five listed leave all four empty. CODE 128 leaves the first parameter
            // empty, and QR leaves the first and third empty.
            string tipe = string.Empty;
            string contentsAllocation = string.Empty;
            string highlightCodes = string.Empty;
            string recovery = string.Empty;
            if (PrintBarCode.BarcodeType == "EAN-13")
            {
                tipe = "4";
                contentsAllocation = "3";
                highlightCodes = "2";
                recovery = "2";
            }
            else if (PrintBarCode.BarcodeType == "EAN-8")
            {
                tipe = "4";
                contentsAllocation = "2";
                highlightCodes = "2";
                recovery = "4";
            }
            else if (PrintBarCode.BarcodeType == "CODE 128")
            {
                contentsAllocation = "0";
                highlightCodes = "0";
                recovery = "0";
            }
            else if (PrintBarCode.BarcodeType == "QR")
            {
                contentsAllocation = "3";
                recovery = "2";
            }
            else if (PrintBarCode.BarcodeType == "ITF")
            {
                contentsAllocation = "2";
                highlightCodes = "0";
                recovery = "4";
            }
            string[] vs = RunCommand(0x41, new string[] { tipe, contentsAllocation, highlightCodes, recovery, PrintBarCode.Barcode });
            if (IsCommandBad(null, vs, false, false, "Выполнение команды печати штрих-кода"))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Status entry 5 packs the document type in its low four bits and the stage in its high
        /// four bits; if either is non-zero, command 0x32 is sent. Value 0x21 gives type 1, stage 2
        /// and triggers it. The reply to 0x32 is not checked, and a failed status read clears Error
        /// so callers carry on.
        /// </summary>
        public void ClearOldCheck()
        {
            string[] vs = RunCommand(0, new string[0]);
            if (IsCommandBad(null, vs, false, false, "Проверка готовности ККТ"))
            {
                Error = string.Empty;
                return;
            }
            int documentState = IntFromStream(vs[5]);
            int documentType = documentState & 0xf;
            int documentStage = (documentState >> 4) & 0xf;
            if ((documentType != 0) || (documentStage != 0))
            {
                vs = RunCommand(0x32, new string[0]);
            }
        }

        /// <summary>
        /// Same session-state decoding as InitDevice. A failed status read leaves SessionOpen
        /// unchanged.
        /// </summary>
        public void GetSessionStatus()
        {
            string[] vs = RunCommand(0, new string[0]);
            if (!IsCommandBad(null, vs, false, false, "Проверка готовности ККТ"))
            {
                if ((int.Parse(vs[4]) & 8) > 0)
                {
                    SessionOpen = 3;
                    return;
                }
                if ((int.Parse(vs[4]) & 4) > 0)
                {
                    SessionOpen = 2;
                    return;
                }
                SessionOpen = 1;
            }
        }

        /// <summary>
        /// Builds a query string for the last fiscal document from its TLV record, or returns an
        /// empty string when the NotReadQRCode parameter is true. With ShekOrDoc true it also
        /// collects the sum, check number and document type. Any failure inside becomes a fixed
        /// message instead of an exception.
        /// </summary>
        public string GetUrlDoc(bool ShekOrDoc = false)
        {
            if (UnitParamets["NotReadQRCode"] == true)
            {
                return string.Empty;
            }

            string urlDoc = string.Empty;
            try
            {
                string[] vs = RunCommand(120, new string[] { "Документ", "\0", "\0" });
                if (IsCommandBad(null, vs, false, false, "Чтения наомера смены из памяти БСО"))
                {
                    throw new ArgumentException(Error);
                }
                string numberDoc = vs[4];
                decimal sumDoc = 0M;
                long typeDoc = 0L;
                DateTime dateDoc = new DateTime();
                string fiscalSign = string.Empty;
                vs = RunCommand(120, new string[] { "Регистрация ККТ", numberDoc, string.Empty });
                if (IsCommandBad(null, vs, false, false, "Чтение информации о регистрации ККТ"))
                {
                    Error = string.Empty;
                    if (vs[2] != "04")
                    {
                        Kkm.InfoRegKkt = "Нет регистраций изменения настроек фискализации";
                    }
                }
                else
                {
                    int countTLV = int.Parse(vs[5]);
                    int countItem = 0;
                    for (int j = 0; j < countTLV; j++)
                    {
                        vs = RunCommand(120, new string[] { "TLV", j.ToString(), string.Empty });
                        if (IsCommandBad(null, vs, false, false, "Запрос TLV-структуры"))
                        {
                            throw new ArgumentException(Error);
                        }

                        int numberDescriptor = IntFromTLV(vs[3], 0, 2);
                        int Len = IntFromTLV(vs[3], 4, 2);

                        if (ShekOrDoc)
                        {
                            switch (numberDescriptor)
                            {
                                case 1020:
                                    // The sum is stored in hundredths: 12345 becomes 123.45.
                                    // Formatting with "0.00" and replacing commas keeps a dot
                                    // separator under any culture.
                                    sumDoc = (decimal)LongFromTLV(vs[3], 8, Len) / 100m;
                                    countItem++;
                                    break;
                                case 1042:
                                    lastCheckNumber = LongFromTLV(vs[3], 8, Len);
                                    countItem++;
                                    break;
                                case 1054:
                                    typeDoc = LongFromTLV(vs[3], 8, Len);
                                    countItem++;
                                    break;
                            }
                        }

                        switch (numberDescriptor)
                        {
                            case 0x3f4:
                                dateDoc = DateTimeFromTLV(vs[3], 8, Len);
                                countItem++;
                                break;
                            case 0x431:
                                fiscalSign = Convert.ToInt64(vs[3].Substring(12, 8), 16).ToString("D16");
                                countItem++;
                                break;
                        }
                        // Stops once all wanted tags have been seen: five with check data, two
                        // (date and fiscal sign) without.
                        if ((ShekOrDoc && countItem >= 5) || (!ShekOrDoc && countItem >= 2))
                        {
                            break;
                        }
                    }

                    // The parts are t (document time as yyyyMMddTHHmm), s (sum with two decimals),
                    // f (FN number cached in Kkm.Fn_Number), i (document number) and m (fiscal
                    // sign). For checks a second t with the document type is added.
                    urlDoc = "t=" + dateDoc.ToString("yyyyMMddTHHmm") +
                       (ShekOrDoc ? "&s=" + sumDoc.ToString("0.00").Replace(',', '.') : string.Empty) +
                       "&f=" + Kkm.Fn_Number +
                       "&i=" + numberDoc +
                       "&m=" + fiscalSign +
                       (ShekOrDoc ? "&t=" + typeDoc.ToString() : string.Empty);
                }
            }
            catch (Exception)
            {
                urlDoc = "Данные считать не удалось";
            }
            return urlDoc;
        }

        /// <summary>
        /// Returns entry 4 of the command 120 "Документ" reply, or 0 when the read fails. The long
        /// is cast to uint, so only its low 32 bits survive.
        /// </summary>
        public override uint GetLastFiscalNumber()
        {
            string[] vs = RunCommand(120, new string[] { "Документ", string.Empty, string.Empty });
            if (IsCommandBad(null, vs, false, false, "Чтение номера последнего фискального документа"))
            {
                return 0;
            }
            return (uint)long.Parse(vs[4]);
        }

        /// <summary>
        /// Reads the stored record of one fiscal document into a dictionary keyed by tag. Key 0x423
        /// always holds a list with one nested dictionary per compound entry, and key 0 holds entry
        /// 4 of the header reply. Only tags present in Types are stored, converted to the mapped
        /// type. A failed read clears Error and returns what has been collected so far.
        /// </summary>
        public override Dictionary<int, object> GetRegisterCheck(uint FiscalNumber, Dictionary<int, Type> Types)
        {
            int offset;
            bool needClose = PortOpen(Parity.None);
            if (IsCommandBad(null, null, needClose, false, ""))
            {
                return null;
            }
            Dictionary<int, object> check = new Dictionary<int, object>();
            check.Add(0x423, new List<Dictionary<int, object>>());
            Dictionary<int, object> items = null;
            string[] vs = RunCommand(0x78, new string[] { "Состояние ругулярного чека", FiscalNumber.ToString(), string.Empty });
            if (IsCommandBad(null, vs, needClose, false, "Чтения параметров регистрации открытого чека"))
            {
                Error = string.Empty;
                return check;
            }
            int tlvCount = int.Parse(vs[5]);
            check.Add(0, int.Parse(vs[4]));
            for (int i = 0; i < tlvCount; i++)
            {
                int tag;
                int length;
                vs = RunCommand(0x78, new string[] { "TLV", i.ToString(), string.Empty });
                if (IsCommandBad(null, vs, needClose, false, "Запрос TLV-структуры"))
                {
                    Error = string.Empty;
                    return check;
                }
                string item = vs[3];
                length = IntFromTLV(item, 4, 2);
                tag = IntFromTLV(item, 0, 2);
                List<string> list = new List<string>();
                // Tag 0x423 is a container whose value holds nested TLVs back to back. Each takes
                // 8 header characters plus two per value byte, so a nested entry of length 4 uses
                // 16 characters. The nested dictionary is placed in the list before being filled;
                // it is the same object, so later additions show up there.
                if (tag == 0x423)
                {
                    offset = 8;
                    while (offset < item.Length)
                    {
                        int strLen = IntFromTLV(item, offset + 4, 2);
                        string substitutionItem = item.Substring(offset, (strLen * 2) + 8);
                        offset += (strLen * 2) + 8;
                        list.Add(substitutionItem);
                    }
                    items = new Dictionary<int, object>();
                    ((List<Dictionary<int, object>>)check[0x423]).Add(items);
                }
                else
                {
                    list.Add(item);
                    items = check;
                }
                foreach (string tlv in list)
                {
                    tag = IntFromTLV(tlv, 0, 2);
                    length = IntFromTLV(tlv, 4, 2);
                    // Entries are added with Add, so a tag appearing twice at the same level
                    // throws ArgumentException.
                    if (Types.ContainsKey(tag))
                    {
                        if (Types[tag] == typeof(int))
                        {
                            items.Add(tag, IntFromTLV(tlv, 8, length));
                        }
                        else if (Types[tag] == typeof(uint))
                        {
                            items.Add(tag, (uint)LongFromTLV(tlv, 8, length));
                            // For tag 0x431 the little-endian value is replaced by the eight hex
                            // characters from position 12, read in written order. This is the same
                            // fiscal-sign reading used in GetUrlDoc.
                            if (tag == 0x431)
                            {
                                items[0x431] = (uint)Convert.ToInt64(tlv.Substring(12, 8), 16);
                            }
                        }
                        else if (Types[tag] == typeof(byte))
                        {
                            items.Add(tag, (byte)IntFromTLV(tlv, 8, length));
                        }
                        else if (Types[tag] == typeof(decimal))
                        {
                            decimal amount = 0M;
                            // Tag 0x3ff keeps its decimal places in the first value byte and the
                            // number in the remaining bytes: places 3 with bytes 39 30 give 0x3039
                            // = 12345, so 12.345. Other decimal tags are hundredths: 10000 gives
                            // 100.
                            if (tag == 0x3ff)
                            {
                                amount = LongFromTLV(tlv, 10, length - 1);
                                long decimalPlaces = LongFromTLV(tlv, 8, 1);
                                amount = amount / (decimal)Math.Pow(10.0, decimalPlaces);
                            }
                            else
                            {
                                amount = LongFromTLV(tlv, 8, length);
                                amount = amount / 100M;
                            }
                            items.Add(tag, amount);
                        }
                        else if (Types[tag] == typeof(string))
                        {
                            items.Add(tag, StringFromTLV(tlv, 8, length));
                        }
                        else if (Types[tag] == typeof(DateTime))
                        {
                            items.Add(tag, DateTimeFromTLV(tlv, 8, length));
                        }
                    }
                }
            }
            if (needClose)
            {
                PortClose();
            }
            return check;
        }

        /// <summary>Отправка команды на устройство с получением ответа</summary>
        public string[] RunCommand(byte Command, string[] Msg, int TimeOut = 10000, byte[] Buff = null)
        {
            // Default reply returned on any transport failure, with Error describing it. Callers
            // recognise the failure through Error, not through these values.
            string[] vsRes = new string[] { "04", "10", "10" };
            byte[] vs = null;
            MemoryStream StreamMsg;
            BinaryWriter vBinWr;
            bool needClose;
            int i;
            bool flagWalk;

            StreamMsg = new MemoryStream();
            vBinWr = new BinaryWriter(StreamMsg);
            // Every field, including the last, is followed by a 0x1C separator byte. An empty
            // array sends no payload.
            for (i = 0; i < Msg.Length; i++)
            {
                vBinWr.Write(g_Enc.GetBytes(Msg[i]));
                vBinWr.Write((byte)0x1c);
            }
            needClose = PortOpen(Parity.None);
            if (Error != string.Empty)
            {
                return vsRes;
            }

            SetReadTimeout(TimeOut);
            try
            {
                SendFrame(Command, StreamMsg, Buff);
            }
            catch (Exception)
            {
                Error = "Ошибка при отправке данных: порт не открыт";
                if (needClose)
                {
                    PortClose();
                }
                return vsRes;
            }
            if (Error != string.Empty)
            {
                if (needClose)
                {
                    PortClose();
                }
                return vsRes;
            }
            vs = GetFrame(TimeOut);
            if (Error != string.Empty)
            {
                if (needClose)
                {
                    PortClose();
                }
                return vsRes;
            }
            // Commands carrying a raw data block get one more byte after their reply. It is read
            // with a one-second timeout and discarded, and a timeout is ignored.
            if (Buff != null)
            {
                SetReadTimeout(1000);
                try
                {
                    ReadByte(false);
                }
                catch (Exception)
                {
                    Error = string.Empty;
                }
            }
            if (Error != string.Empty)
            {
                if (needClose)
                {
                    PortClose();
                }
                return vsRes;
            }
            if (needClose)
            {
                PortClose();
            }
            // The frame holds the bytes after STX up to ETX. Byte 0 becomes entry 0, bytes 1–2
            // entry 1, and bytes 3–4 entry 2, the reply code IsCommandBad compares with "00". A
            // frame shorter than five bytes keeps the defaults.
            if (vs.Length >= 5)
            {
                vsRes[0] = g_Enc.GetString(vs, 0, 1);
                vsRes[1] = g_Enc.GetString(vs, 1, 2);
                vsRes[2] = g_Enc.GetString(vs, 3, 2);
            }
            // Bytes from 5 up to, but not including, the final ETX are split at 0x1C. Only
            // non-empty runs become entries, so an empty field produces nothing and later fields
            // move down: data "A", "", "B" arrives as entry 3 = "A" and entry 4 = "B".
            flagWalk = false;
            for (i = 5; i < (vs.Length - 1); i++)
            {
                if (vs[i] != 0x1c)
                {
                    if (!flagWalk)
                    {
                        Array.Resize(ref vsRes, vsRes.Length + 1);
                        vsRes[vsRes.Length - 1] = string.Empty;
                        flagWalk = true;
                    }
                    vsRes[vsRes.Length - 1] = vsRes[vsRes.Length - 1] + g_Enc.GetString(vs, i, 1);
                }
                else
                {
                    flagWalk = false;
                }
            }
            return vsRes;
        }

        /// <summary>Отправка пакета</summary>
        public bool SendFrame(byte Command, MemoryStream Msg, byte[] Buff = null)
        {
            // Assembles and writes one request frame: STX (0x02), the password, the sequence byte,
            // the command as two uppercase hex digits, the payload, ETX (0x03), and a checksum as
            // two hex digits. Returns false with Error set when writing fails or when the device
            // does not acknowledge a raw block.
            BinaryWriter writer;
            MemoryStream basestream = new MemoryStream();
            writer = new BinaryWriter(basestream);
            Error = string.Empty;
            int i;
            try
            {
                writer.Write((byte)0x02);
                writer.Write(g_Enc.GetBytes(Password));
                writer.Write(packetNum++);
                if (packetNum == 200)
                {
                    packetNum = 40;
                }

                // Command 120 goes out as "78" and command 0 as "00".
                writer.Write(g_Enc.GetBytes(String.Format("{0:X2}", Command)));
                writer.Write(Msg.ToArray());
                writer.Write((byte)0x03);
                byte[] buff = basestream.ToArray();
                // The checksum XORs every byte after STX up to and including ETX; bytes 0x41,
                // 0x42, 0x03 give 0x00, sent as "00". GetFrame checks replies in the same way.
                int LRC = 0;
                for (i = 1; i < buff.Length; i++)
                {
                    LRC = LRC ^ buff[i];
                }
                writer.Write(g_Enc.GetBytes(String.Format("{0:X2}", LRC)));
                WriteBytes(basestream.ToArray(), 0, (int)basestream.Length);
                // For a raw block the device must first answer 0x06 within 5 seconds. Only then is
                // the block written, without framing.
                if (Buff != null)
                {
                    SetReadTimeout(5000);
                    byte signal = 0;
                    try
                    {
                        signal = ReadByte(false);
                    }
                    catch (Exception)
                    {
                        Error = "Нет ответа";
                        return false;
                    }
                    if (signal != 0x06)
                    {
                        Error = "На линии изображения можно записывать только последовательность нулей и единиц. В качестве изображения можно передавать только 0 или 1.";
                        return false;
                    }
                    WriteBytes(Buff.ToArray(), 0, Buff.Length);
                }
            }
            catch
            {
                Error = "Ошибка при отправке данных: порт не открыт";
                return false;
            }
            return true;
        }

        /// <summary>Получение пакета</summary>
        public byte[] GetFrame(int TimeOut)
        {
            // Reads one reply frame. The first byte must arrive within TimeOut and be STX; 5 or
            // 0x43 is reported as refusal or repeat. Each further byte must arrive within 500 ms,
            // up to and including ETX, followed by two checksum characters. The returned array
            // holds the bytes after STX including ETX; on a checksum mismatch Error is set but the
            // bytes are still returned.
            MemoryStream buffer = new MemoryStream();
            Error = string.Empty;
            byte b = 0;
            MemoryStream frame;
            BinaryWriter outframe;
            int i;
            byte LRC_p = 0;
            byte LRC_h;
            frame = new MemoryStream();
            int LRC;
            byte[] buff;
            BinaryWriter infromPort = new BinaryWriter(frame);
            outframe = new BinaryWriter(buffer);
            SetReadTimeout(TimeOut);
            try
            {
                b = ReadByte(false);
                outframe.Write(b);
            }
            catch (Exception)
            {
                Error = "Не удалось считать состояние";
                return frame.ToArray();
            }
            if ((b == 5) || (b == 0x43))
            {
                Error = "Отказ или повтор от ККТ";
                return frame.ToArray();
            }
            if (b != 2)
            {
                Error = "Получен неверный пакет. Ожидался пакет.";
                return frame.ToArray();
            }
            do
            {
                SetReadTimeout(500);
                try
                {
                    b = ReadByte(false);
                    outframe.Write(b);
                }
                catch (Exception)
                {
                    Error = "Не удалось считать пакет";
                    return frame.ToArray();
                }
                infromPort.Write(b);
            } while (b != 3);
            try
            {
                b = ReadByte(false);
                outframe.Write(b);
                LRC_p = ReadByte(false);
                outframe.Write(LRC_p);
            }
            catch (Exception)
            {
                Error = "Ошибка LRC пакета";
                return frame.ToArray();
            }
            // The two checksum characters are read as one hex byte, so '3' and 'F' give 0x3F. That
            // byte is compared with the XOR of the collected bytes.
            LRC_h = Convert.ToByte(Convert.ToInt32(((char)b).ToString() + ((char)LRC_p).ToString(), 16));
            buff = frame.ToArray();
            LRC = 0;
            for (i = 0; i < buff.Length; i++)
            {
                LRC = LRC ^ buff[i];
            }
            if (LRC != LRC_h)
            {
                Error = "Неверная контрольная сумма пакета";
            }
            return frame.ToArray();
        }

        /// <summary>Открытие устройства</summary>
        public override bool PortOpen(Parity Parity = Parity.None)
        {
            // With connection mode None, opening and closing both fail with Error set and a log
            // line. RunCommand then returns its default reply because Error is no longer empty.
            if (Connection.Mode == ConnectionParams.ConnectionState.None)
            {
                Error = "Устройство отключено";
                Log.WriteLine(Error);
                return false;
            }
            return base.PortOpen(Parity);
        }

        public override bool PortClose()
        {
            if (Connection.Mode == ConnectionParams.ConnectionState.None)
            {
                Error = "Устройство отключено";
                Log.WriteLine(Error);
                return false;
            }
            if (Connection.IsOpen)
            {
                flag_GetStatusMarkirovka = false;
            }
            return base.PortClose();
        }

        /// <summary>Проверка ответа ККТ на ошибку</summary>
        public bool IsCommandBad(Unit.RezultCommandKKm RezultCommand, string[] Buffer, bool OpenSerial, bool ClearCheck, string ErrorText)
        {
            // Returns true when the last exchange failed: first on a non-empty Error (transport
            // level), then on a reply code in entry 2 other than "00". ClearCheck sends clearing
            // command 50 while keeping the error text, OpenSerial closes the port, and a given
            // result object is marked failed with the message. ErrorText is prefixed to transport
            // errors only when RezultCommand is given; reply-code errors always get it through
            // CreateTextError.
            string error;
            if (Error != string.Empty)
            {
                if (ClearCheck)
                {
                    error = Error;
                    Error = string.Empty;
                    RunCommand(50, new string[0], 5000, null);
                    Error = error;
                }
                if (OpenSerial)
                {
                    PortClose();
                }
                if (RezultCommand != null)
                {
                    RezultCommand.Status = Unit.ExecuteStatus.Error;
                    Error = ErrorText + Error;
                    RezultCommand.Error = Error;
                }
                return true;
            }
            // A null or short buffer skips the code check, which lets callers pass null to test
            // only Error.
            if ((Buffer != null) && (Buffer.Length >= 3) && (Buffer[2] != DeletedHandShakeChar))
            {
                CreateTextError(Buffer[2], ErrorText);
                if (ClearCheck)
                {
                    error = Error;
                    Error = string.Empty;
                    RunCommand(50, new string[0], 5000, null);
                    Error = error;
                }
                if (OpenSerial)
                {
                    PortClose();
                }
                if (RezultCommand != null)
                {
                    RezultCommand.Status = Unit.ExecuteStatus.Error;
                    RezultCommand.Error = Error;
                }
                return true;
            }
            return false;
        }

        /// <summary>Генерация ошибки из строки ответа ККТ</summary>
        public bool CreateTextError(string ErrorByte, string TextError)
        {
            // Looks up a description for the reply code text and always overwrites Error with
            // ErrorText, the code and the description. Codes without an entry get the default
            // description. Code "5" also queries command 6 and appends the text for the number in
            // entry 4 of that reply.
            string errDescription = "Причина ошибки не определена";
            switch (ErrorByte)
            {
                case "0":
                    errDescription = "Нет ошибки.";
                    break;

                case "1":
                    errDescription = "Недопустимая команда.";
                    break;

                case "2":
                    errDescription = "Внутренняя ошибка ККТ.";
                    break;

                case "3":
                    errDescription = "Ошибка в формате кадра.";
                    break;

                case "4":
                    errDescription = "Идентификатор протокола ККТ.";
                    break;

                case "5":
                    errDescription = "Неверный пароль.";
                    break;

                case "6":
                    errDescription = "Ошибка связи с ФП.";
                    break;

                case "8":
                    errDescription = "В ККТ нет ФП.";
                    break;

                case "9":
                    errDescription = "В ФП запрошенные данные не обнаружены.";
                    break;

                case "A":
                    errDescription = "Переполнение ФП. Невозможно осуществить последнюю фискализацию.";
                    break;

                case "B":
                    errDescription = "Неверное состояние ФП.";
                    break;

                case "C":
                    errDescription = "Код ошибки ФП. general catastrophe. The exact reason - in unraveling the FP";
                    break;

                case "D":
                    errDescription = "ККТ заблокирована, ждет ввода пароля налогового инспектора.";
                    break;

                case "E":
                    errDescription = "Блокировка по неправильному вводу пароля налогового инспектора.";
                    break;

                case "F":
                    errDescription = "Сбой часов ККТ.";
                    break;

                case "10":
                    errDescription = "Неверная дата.";
                    break;

                case "11":
                    errDescription = "Нужно провести фискализацию.";
                    break;

                case "12":
                    errDescription = "Переполнение накопления в ЭКЛЗ.";
                    break;

                case "13":
                    errDescription = "В ЭКЛЗ отсутствует действующий ключ защиты.";
                    break;

                case "14":
                    errDescription = "Исчерпан временной ресурс ЭКЛЗ.";
                    break;

                case "16":
                    errDescription = "Исчерпан ресурс хранения ЭКЛЗ.";
                    break;

                case "17":
                    errDescription = "Переполнение ЭКЛЗ.";
                    break;

                case "18":
                    errDescription = "Ошибка связи с ЭКЛЗ.";
                    break;

                case "19":
                    errDescription = "ЭКЛЗ окончательно заблокирована.";
                    break;

                case "1A":
                    errDescription = "ЭКЛЗ отсутствует.";
                    break;

                case "1B":
                    errDescription = "ЭКЛЗ в запрошенном режиме работать не может.";
                    break;

                case "1C":
                    errDescription = "Переполнение ЭКЛЗ (попытка отправить больше 255 записей активизаций).";
                    break;

                case "1D":
                    errDescription = "ЭКЛЗ: неверная активная дата.";
                    break;

                case "1E":
                    errDescription = "Нет запрошенных данных.";
                    break;

                case "20":
                    errDescription = "Связь с ЭКЛЗ прервана.";
                    break;

                case "21":
                    errDescription = "Переполнение ЭКЛЗ (вендинг).";
                    break;

                case "22":
                    errDescription = "В ККТ отсутсвует память активизаций вендинга.";
                    break;

                case "23":
                    errDescription = "Вендинг заблокирован.";
                    break;

                case "24":
                    errDescription = "Вендинг в ЭКЛЗ уже был.";
                    break;

                case "25":
                    errDescription = "В ККТ отсутствует проверяемый по ИНН налогоплательщик.";
                    break;

                case "26":
                    errDescription = "Конец длинных данных";
                    break;

                case "27":
                    errDescription = "В ЭКЛЗ отсутствует проверяемый по ИНН налогоплательщик.";
                    break;

                case "28":
                    errDescription = "В ЭКЛЗ отсутствует запрошенный платежный агент.";
                    break;

                case "29":
                    errDescription = "В ЭКЛЗ отсутствует запрашиваемый супер агент.";
                    break;

                case "2A":
                    errDescription = "Вендинг в документе \"Z-отчет\" не обнаружен.";
                    break;

                case "2B":
                    errDescription = "Неверный номер первого возврата.";
                    break;

                case "2C":
                    errDescription = "!!! Зарезервированная ошибка Штриха.";
                    break;

                case "2D":
                    errDescription = "Не удалось открыть соединение с ОФД.";
                    break;

                case "2E":
                    errDescription = "Нет ответа от ОФД.";
                    break;

                case "2F":
                    errDescription = "Команда не может быть выполнена.";
                    break;

                case "30":
                    errDescription = "Истек срок подключения к ОФД.";
                    break;

                case "33":
                    errDescription = "ФН не обнаружен.";
                    break;

                case "34":
                    errDescription = "Данные в памяти не сохранены.";
                    break;

                case "40":
                    errDescription = "Выполняется генерация ключа.";
                    break;
            }
            // The extra query is a further exchange on the same connection through RunCommand.
            // byte.Parse throws if entry 4 is not a number up to 255.
            if (ErrorByte == "5")
            {
                string[] vs = RunCommand(6, new string[] { "Состояние приемника купюр" });
                if (vs.Length > 4)
                {
                    switch (byte.Parse(vs[4]))
                    {
                        case 0:
                            errDescription = errDescription + "НЕТ ОШИБОК";
                            break;

                        case 1:
                            errDescription = errDescription + "ОШИБКА ДАТЧИКА КУПЮР";
                            break;

                        case 2:
                            errDescription = errDescription + "КУПЮРА ЗАСТРЯЛА В БЛОКЕ ВАЛИДАЦИИ ИЛИ ОТСУТСТВУЕТ";
                            break;

                        case 3:
                            errDescription = errDescription + "КУПЮРА ЗАСТРЯЛА ВО ВХОДНОМ ТРАКТЕ";
                            break;

                        case 4:
                            errDescription = errDescription + "КУПЮРА ЗАСТРЯЛА В БЛОКЕ РАСПРЕДЕЛЕНИЯ";
                            break;

                        case 5:
                            errDescription = errDescription + "ОШИБКА ДАТЧИКА НА ВЫХОДЕ ПРИЕМНИКА";
                            break;

                        case 7:
                            errDescription = errDescription + "ОШИБКА ПЬЕЗО А";
                            break;

                        case 8:
                            errDescription = errDescription + "ОШИБКА ПЬЕЗО Б";
                            break;

                        case 9:
                            errDescription = errDescription + "ОШИБКА ПЬЕЗО В";
                            break;

                        case 10:
                            errDescription = errDescription + "ПРИЕМНИК КУПЮР ОТКЛЮЧЕН";
                            break;

                        case 11:
                            errDescription = errDescription + "БЛОК ЗАЩИТЫ ОТКРЫТ";
                            break;

                        case 12:
                            errDescription = errDescription + "КУПЮРА ЗАСТРЯЛА В БЛОКЕ РАСПРЕДЕЛЕНИЯ (С)";
                            break;

                        case 13:
                            errDescription = errDescription + "КУПЮРА ЗАСТРЯЛА В КАССЕТЕ 1";
                            break;

                        case 14:
                            errDescription = errDescription + "КУПЮРА ЗАСТРЯЛА В КАССЕТЕ 2";
                            break;

                        case 15:
                            errDescription = errDescription + "ПОЛНАЯ КАССЕТА 1";
                            break;

                        case 0x10:
                            errDescription = errDescription + "ПОЛНАЯ КАССЕТА 2";
                            break;

                        case 0x11:
                            errDescription = errDescription + "ОТСУТСТВУЕТ КАССЕТА 1";
                            break;

                        case 0x12:
                            errDescription = errDescription + "ОТСУТСТВУЕТ КАССЕТА 2";
                            break;

                        case 0x13:
                            errDescription = errDescription + "УДЕРЖАННАЯ КУПЮРА В БЛОКЕ ВАЛИДАЦИИ";
                            break;

                        case 0x14:
                            errDescription = errDescription + "УДЕРЖАННАЯ КУПЮРА ВО ВХОДНОМ ТРАКТЕ";
                            break;

                        case 0x15:
                            errDescription = errDescription + "Недоступность ФН";
                            break;

                        case 0x21:
                            errDescription = errDescription + "ОШИБКА ВНУТРУННЕЙ БАЗЫ";
                            break;

                        case 0x22:
                            errDescription = errDescription + " НЕОТСЛЕЖИВАЕМАЯ ОШИБКА";
                            break;
                    }
                }
            }
            Error = TextError + ". Код ошибки ККМ: " + ErrorByte + ". Расшифровка: " + errDescription + ".";
            return true;
        }
        #endregion
    }
}
