/*
 * Drives a fiscal cash register over a serial or network link using a length-prefixed binary frame
 * protocol. Most operations follow one sequence. InitDevice runs if needed. Command 0x11 is
 * polled, and 0x88 is sent until the low nibble of reply byte 14 drops below 8. Cashier fields are
 * written into device tables through SendTagCommand. The operation's own command is sent, and the
 * reply is judged by CheckResponseError. ExecuteCommand is the single transport path: it opens the
 * port, calls SendFrame then ReceiveResponse, closes the port again and repeats while the reply
 * status byte is 0x50. Failures mostly travel through the shared Error string, so each call site
 * checks it through CheckResponseError before indexing reply bytes. Multi-byte numbers are
 * little-endian except the 1077 value, and strings are Windows-1251.
 */
using System.Collections.Generic;
using System.IO.Ports;
using System;
using System.IO;
using System.Text;
using System.Threading;

/// <summary>
/// Протокол ИТТ-Логика
/// </summary>
internal sealed class KktDriver : KkmDriverBase
{
    #region переменные
    /// <summary>
    /// Passed as the row argument (intNoUnit) when the cashier name and VATIN are written into
    /// table 2, both here and in SendCashierData.
    /// </summary>
    int cashierNumber; //Для указания кассира
	/// <summary>
	/// код команды регистр кассира
	/// </summary>
	public string CommandAddress = StringTable.ajl(1640650923);
	/// <summary>
	/// код команды регистр ОФД
	/// </summary>
	public string FiscalAddress = StringTable.ajl(1640758646);
    /// <summary>
    /// Code page 1251 is a single-byte encoding, so ReadString and WriteString can treat one
    /// character as one byte when slicing and padding.
    /// </summary>
    Encoding win1251 = Encoding.GetEncoding(1251);
    public SortedList<int, byte> PendingBytes = new SortedList<int, byte>();
    /// <summary>
    /// SendTagCommand looks up its port code here to find which table holds the field-format byte;
    /// a code missing from the map makes the Dictionary indexer throw KeyNotFoundException, which
    /// is not caught there.
    /// </summary>
    public Dictionary<int, int> CommandIndexMap = new Dictionary<int, int>();
    #endregion

    /// <summary>
    /// Конструктор
    /// </summary>
    /// <param name="deviceSettings">Настройки устройства</param>
    /// <param name="unitCode">Код (-я) юнита</param>
    public KktDriver(NordeTo.Global.DeviceSettings deviceSettings, int unitCode)
        : base(deviceSettings, unitCode)
    {
        // Runs after the base constructor, so the flag lands on the Kkm description the base
        // already holds.
        Kkm.IsKKT = true;
    }
    /// <summary>
    /// Загружает основные параметры устройства
    /// </summary>
    public override void LoadParamets()
    {
        // The fields set below describe the unit to the host program; apart from the port list
        // they are fixed values or text from StringTable.
        UnitVersion = NordeTo.Global.Verson;
        NameDevice = StringTable.ajl(1640523576);
        UnitName = SettDr.TypeDevice.Protocol;
        UnitDescription = StringTable.ajl(1640650930) + SettDr.TypeDevice.SupportModels;
        UnitEquipmentType = StringTable.ajl(1640650601);
        UnitInterfaceRevision = 1006;
        UnitIntegrationLibrary = false;
        UnitMainDriverInstalled = true;
        UnitDownloadURL = StringTable.ajl(1640650520);
        // XML template for the settings form; one placeholder inside it is replaced by the
        // serial-port list built below.
        string iml_xml = StringTable.ajl(1640523739);
        // Enumerates the ports present when this runs, so a device attached later only appears
        // after LoadParamets is called again.
        string[] portsnames = SerialPort.GetPortNames();
        string portsns = string.Empty;
        foreach (string s in portsnames)
        {
            // Each port name is written twice between three fixed fragments, giving one list entry
            // per port; with no ports the string stays empty and the placeholder is simply
            // removed.
            portsns = portsns + StringTable.ajl(1640644862) + s + StringTable.ajl(1640644754) + s + StringTable.ajl(1640644779);
        }
        // Replace swaps every occurrence of the placeholder, after which the finished XML is
        // handed to the base parser.
        iml_xml = iml_xml.Replace(StringTable.ajl(1640644789), portsns);
        LoadParametsFromXML(iml_xml);
        LoadAdditionalActionsFromXML(string.Empty);
    }

    /// <summary>
    /// Выполняет (после определенных действий) запись настроек основных параметров устройства
    /// </summary>
    public override void WriteParametsToUnits()
    {
        // The base runs first, so any field it also sets is then overwritten by the values read in
        // this loop.
        base.WriteParametsToUnits();
        // Each setting key is compared against a fixed set of key strings; keys that match none
        // are ignored, and the order of entries does not matter because each key sets a different
        // field.
        foreach (KeyValuePair<string, dynamic> k in UnitParamets)
        {
            string s = k.Key;
            if (s == StringTable.ajl(1640660815))
            {
                // Maps the connection-type value to a mode: one value gives 1 (host and port
                // number), another gives 2 (serial port name), anything else gives 0, which
                // PortOpen and PortClose refuse. Mode 2 also makes SendFrame and ReceiveResponse
                // add the 0x02 start byte, XOR checksum and ACK exchange.
                if (k.Value == StringTable.ajl(1640660795))
                    Connection.Mode = (KkmDriverBase.ConnectionParams.ConnectionState)1;
                else if (k.Value == StringTable.ajl(1640660931))
                    Connection.Mode = (KkmDriverBase.ConnectionParams.ConnectionState)2;
                else
                    Connection.Mode = (KkmDriverBase.ConnectionParams.ConnectionState)0;
            }
            else if (s == StringTable.ajl(1640660829))
                Connection.Host = ((string)k.Value).Trim();
            else if (s == StringTable.ajl(1640660836))
                Connection.PortNumber = ((string)k.Value).Trim();
            else if (s == StringTable.ajl(1640660849))
                Connection.PortName = ((string)k.Value).Trim();
            else if (s == StringTable.ajl(1640660861))
                Connection.BaudRate = int.Parse(((string)k.Value).Trim());
            else if (s == StringTable.ajl(1640660750))
                CommandAddress = ((string)k.Value).Trim();
            else if (s == StringTable.ajl(1640660769))
                FiscalAddress = ((string)k.Value).Trim();
        }
    }

    /// <summary>
    /// Проверка инициализации связи с устройством
    /// </summary>
    /// <param name="portOpenClose">признак выполнения открытия и закрытия порта</param>
	/// <param name="forceRead">только ККТ - принудительное получение данных</param>
    /// <returns>Истина - плагин проинициализирован</returns>
    public override bool InitDevice(bool portOpenClose = false, bool forceRead = false)
    {
        // Initialization is carried out by a handler obtained from EmbeddedResources, which
        // receives this driver and both flags; the object it returns is cast to bool, so anything
        // other than a boxed bool throws InvalidCastException.
        return (bool)EmbeddedResources.CreateResourceHandle().crp(EmbeddedResources.GetResourceStream(), "", new object[] { this, portOpenClose, forceRead });
    }
    /// <summary>
    /// Печатает пробитие (чек) касса уже проинициализирована IsInit=True
    /// </summary>
    /// <param name="dataCommand">Структура с данными чека</param>
    /// <param name="rezultCommand">Результирующая структура</param>
    public override void RegisterCheck(NordeTo.Unit.DataCommand dataCommand, NordeTo.Unit.RezultCommandKKm rezultCommand)
    {
        // Receipt registration is delegated the same way as InitDevice, with the driver, the input
        // data and the result object passed in an array; the handler fills rezultCommand itself.
        EmbeddedResources.CreateResourceHandle().apn(EmbeddedResources.GetResourceStream(), "", new object[] { this, dataCommand, rezultCommand });
    }
    /// <summary>
    /// Открывает смену
    /// </summary>
    /// <param name="dataCommand">Структура с данными</param>
    /// <param name="rezultCommand">Результирующая структура</param>
    public override void OpenShift(NordeTo.Unit.DataCommand dataCommand, NordeTo.Unit.RezultCommandKKm rezultCommand)
    {
        // Cleared first so the CheckResponseError call just below reports only a failure left by
        // InitDevice, not one from an earlier command.
        Error = string.Empty;
        bool port_used = false;
        if (!IsInit) InitDevice();
        // With rx null, CheckResponseError looks only at Error, so this returns when
        // initialization failed and marks the result as an error.
        if (CheckResponseError(rezultCommand, null, port_used, false, string.Empty)) return;
        byte[] rx;
        while (true)
        {
            // Polls the device mode. The low nibble of reply byte 14 is the mode; 0xFF means an
            // unsupported mode and also ends the loop. For example 0x23 gives 3 and the loop ends,
            // while 0x28 gives 8, so 0x88 is sent and the mode is read again. The loop has no
            // attempt limit; it ends only when the mode falls below 8 or a status read fails.
            rx = ExecuteCommand(0x11, CommandAddress, new MemoryStream(), 40000);
            // A null result object here means a failed status read returns without setting
            // rezultCommand.Status or prefixing Error with the message.
            if (CheckResponseError(null, rx, port_used, false, StringTable.ajl(1640739868))) return;
            int per = rx[14] & 0xF;
            if (per < 8 || rx[14] == 0xFF) break;
            else ExecuteCommand(0x88, CommandAddress, new MemoryStream(), 40000);
        }
        //Таблица 1
        if (!SendCashierData(dataCommand)) return;
        // Sent only after the mode has settled and the cashier fields have been written, so the
        // device records this cashier on the document it prints.
        rx = (ExecuteCommand(0xE0, CommandAddress, new MemoryStream(), 40000));
        if (CheckResponseError(rezultCommand, rx, port_used, false, StringTable.ajl(1640658256))) return;
        //получить данные
        rezultCommand.SessionNumber = (int)ReadDecimalValue(rx, 6, 2);
        GetCheckAndSession(rezultCommand);
        //перезагрузить регистры
        InitDevice();
        // false asks BuildFiscalSummary for the short form: date, storage number, document number
        // and fiscal sign, without total or payment type. It runs after InitDevice so the storage
        // number in Kkm is current.
        rezultCommand.QRCode = BuildFiscalSummary(false);

        if (port_used) PortClose();
        rezultCommand.Status = NordeTo.Unit.ExecuteStatus.Ok;

    }
    /// <summary>
    /// Закрывает смену
    /// </summary>
    /// <param name="dataCommand">Структура с данными</param>
    /// <param name="rezultCommand">Результирующая структура</param>
    /// <param name="full_zrep">Полный Zотчет (только ККТ)</param>
    public override void CloseShift(NordeTo.Unit.DataCommand dataCommand, NordeTo.Unit.RezultCommandKKm rezultCommand, bool full_zrep = false)
    {
        Error = string.Empty;
        bool port_used = false;
        if (!IsInit) InitDevice();
        if (CheckResponseError(rezultCommand, null, port_used, false, string.Empty)) return;
        byte[] rx;
        while (true)
        {
            // Same mode-settle loop as in OpenShift: poll 0x11 until the low nibble of byte 14 is
            // below 8 or the byte is 0xFF, sending 0x88 between polls.
            rx = ExecuteCommand(0x11, CommandAddress, new MemoryStream(), 40000);
            if (CheckResponseError(null, rx, port_used, false, StringTable.ajl(1640739868))) return;
            int per = rx[14] & 0xF;
            if (per < 8 || rx[14] == 0xFF) break;
            else ExecuteCommand(0x88, CommandAddress, new MemoryStream(), 40000);
        }
        //Таблица 1
        if (!SendCashierData(dataCommand)) return;
        // 0x41 is the only command in this method that differs from OpenShift; the session number
        // is read from the reply the same way, from bytes 6 and 7, little-endian.
        rx = (ExecuteCommand(0x41, CommandAddress, new MemoryStream(), 40000));
        if (CheckResponseError(rezultCommand, rx, port_used, false, StringTable.ajl(1640658256))) return;
        //получить данные
        rezultCommand.SessionNumber = (int)ReadDecimalValue(rx, 6, 2);
        GetCheckAndSession(rezultCommand);
        //перезагрузить регистры
        InitDevice();
        // Rebuilt after InitDevice so the summary uses the register values reloaded after the
        // shift was closed.
        rezultCommand.QRCode = BuildFiscalSummary(false);

        if (port_used) PortClose();
        rezultCommand.Status = NordeTo.Unit.ExecuteStatus.Ok;
    }
    /// <summary>
    /// Печатает X-отчёт
    /// </summary>
    /// <param name="dataCommand">Структура с данными</param>
    /// <param name="rezultCommand">Результирующая структура</param>
    public override void XReport(NordeTo.Unit.DataCommand dataCommand, NordeTo.Unit.RezultCommandKKm rezultCommand)
    {
        Error = string.Empty;
        bool port_used = false;
        if (!IsInit) InitDevice();
        if (CheckResponseError(rezultCommand, null, port_used, false, string.Empty)) return;

        //Таблица 1
        if (dataCommand.CashierName != null && dataCommand.CashierName != string.Empty)
        {
            // Field 2 of table 2 at row cashierNumber holds the cashier name, the same write
            // SendCashierData makes; the VATIN is not written on this path.
            SendTagCommand(2, cashierNumber, 2, dataCommand.CashierName);

            // onlypaperunit is true, so on failure CheckResponseError also sends 0x88 to the
            // device and then puts the saved Error text back.
            if (CheckResponseError(rezultCommand, null, port_used, true, StringTable.ajl(1640500641))) return;
        }
        if (port_used) PortClose();
        rezultCommand.Status = NordeTo.Unit.ExecuteStatus.Ok;
    }
    /// <summary>
    /// Печатает отчёт OFD
    /// </summary>
    /// <param name="dataCommand">Структура с данными</param>
    /// <param name="rezultCommand">Результирующая структура</param>
    public override void OfdReport(NordeTo.Unit.DataCommand dataCommand, NordeTo.Unit.RezultCommandKKm rezultCommand)
    {
        Error = string.Empty;
        bool port_used = false;
        if (!IsInit) InitDevice();
        if (CheckResponseError(rezultCommand, null, port_used, false, string.Empty)) return;
        byte[] rx;
        while (true)
        {
            // Same mode-settle loop as the shift methods; the OFD report command is only sent once
            // the mode nibble is below 8.
            rx = ExecuteCommand(0x11, CommandAddress, new MemoryStream(), 40000);
            if (CheckResponseError(null, rx, port_used, false, StringTable.ajl(1640739868))) return;
            int per = rx[14] & 0xF;
            if (per < 8 || rx[14] == 0xFF) break;
            else ExecuteCommand(0x88, CommandAddress, new MemoryStream(), 40000);
        }
        //Таблица 1
        if (dataCommand.CashierName != null && dataCommand.CashierName != string.Empty)
        {
            SendTagCommand(2, cashierNumber, 2, dataCommand.CashierName);

            if (CheckResponseError(rezultCommand, null, port_used, true, StringTable.ajl(1640500641))) return;
        }
        //Снятие отчёта OFD
        rx = ExecuteCommand(0xAA10, CommandAddress, new MemoryStream(), 40000);
        // Codes above 0xFF such as 0xAA10 are framed as two command bytes, and their status is
        // read from reply byte 2 rather than byte 1.
        if (CheckResponseError(rezultCommand, rx, port_used, false, StringTable.ajl(1640499821))) return;

        GetCheckAndSession(rezultCommand);
        if (port_used) PortClose();
        rezultCommand.Status = NordeTo.Unit.ExecuteStatus.Ok;
    }
    /// <summary>
    /// Открывает денежный ящик
    /// </summary>
    /// <param name="dataCommand">Структура с данными</param>
    /// <param name="rezultCommand">Результирующая структура</param>
    public override void OpenCashDrawer(NordeTo.Unit.DataCommand dataCommand, NordeTo.Unit.RezultCommandKKm rezultCommand)
    {
        // No device traffic takes place; the method always reports an error with a fixed message.
        Error = StringTable.ajl(1640499906);
        rezultCommand.Status = NordeTo.Unit.ExecuteStatus.Error;
    }
    /// <summary>
    /// Делает работы с наличными в денежном ящике (ВЫПЛАТА или ВНЕСЕНИЕ)
    /// </summary>
    /// <param name="dataCommand">Структура с данными</param>
    /// <param name="rezultCommand">Результирующая структура</param>
    public override void DepositingCash(NordeTo.Unit.DataCommand dataCommand, NordeTo.Unit.RezultCommandKKm rezultCommand)
    {
        Error = string.Empty;
        bool port_used = false;
        if (!IsInit) InitDevice();
        if (CheckResponseError(rezultCommand, null, port_used, false, string.Empty)) return;
        byte[] rx;
        while (true)
        {
            rx = ExecuteCommand(0x11, CommandAddress, new MemoryStream(), 40000);
            if (CheckResponseError(null, rx, port_used, false, StringTable.ajl(1640739868))) return;
            int per = rx[14] & 0xF;
            if (per < 8 || rx[14] == 0xFF) break;
            else ExecuteCommand(0x88, CommandAddress, new MemoryStream(), 40000);
        }
        //Таблица 1
        if (!SendCashierData(dataCommand)) return;
        //Сумма
        MemoryStream stream = new MemoryStream();
        BinaryWriter bw = new BinaryWriter(stream);
        // Amount is scaled to hundredths and WriteNumber truncates any remaining fraction before
        // taking the low five little-endian bytes. For example 12.345 becomes 1234.5, then 1234 =
        // 0x04D2, written as D2 04 00 00 00. A negative amount is written as the low five bytes of
        // its two's-complement form.
        WriteNumber(bw, dataCommand.Amount * 100, 5);
        // This byte is the only difference from PaymentCash, which writes 0 here; both then send
        // the same 0xC7 command with the same amount layout.
        bw.Write((byte)1);
        //Способ оплаты НАЛИЧНЫМИ
        bw.Write((byte)0);
        // The frame data is amount (5 bytes), direction byte, then payment-method byte 0, as built
        // above.
        rx = ExecuteCommand(0xC7, CommandAddress, stream, 40000);
        if (CheckResponseError(rezultCommand, rx, port_used, false, StringTable.ajl(1640658052))) return;

        GetCheckAndSession(rezultCommand);
        if (port_used) PortClose();
        rezultCommand.Status = NordeTo.Unit.ExecuteStatus.Ok;
    }
    /// <summary>
    /// Принять оплату в виде наличности
    /// </summary>
    /// <param name="dataCommand">Структура с данными</param>
    /// <param name="rezultCommand">Результирующая структура</param>
    public override void PaymentCash(NordeTo.Unit.DataCommand dataCommand, NordeTo.Unit.RezultCommandKKm rezultCommand)
    {
        Error = string.Empty;
        bool port_used = false;
        if (!IsInit) InitDevice();
        if (CheckResponseError(rezultCommand, null, port_used, false, string.Empty)) return;
        byte[] rx;
        while (true)
        {
            rx = ExecuteCommand(0x11, CommandAddress, new MemoryStream(), 40000);
            if (CheckResponseError(null, rx, port_used, false, StringTable.ajl(1640739868))) return;
            int per = rx[14] & 0xF;
            if (per < 8 || rx[14] == 0xFF) break;
            else ExecuteCommand(0x88, CommandAddress, new MemoryStream(), 40000);
        }
        //Таблица 1
        if (!SendCashierData(dataCommand)) return;
        //Сумма
        MemoryStream stream = new MemoryStream();
        BinaryWriter bw = new BinaryWriter(stream);
        // Same five-byte hundredths encoding as DepositingCash, so 100.50 goes out as 10050 =
        // 0x2742, written as 42 27 00 00 00.
        WriteNumber(bw, dataCommand.Amount * 100, 5);
        bw.Write((byte)0);
        //Способ оплаты НАЛИЧНЫМИ
        bw.Write((byte)0);
        rx = ExecuteCommand(0xC7, CommandAddress, stream, 40000);
        if (CheckResponseError(rezultCommand, rx, port_used, false, StringTable.ajl(1640658052))) return;

        GetCheckAndSession(rezultCommand);
        if (port_used) PortClose();
        rezultCommand.Status = NordeTo.Unit.ExecuteStatus.Ok;
    }
    /// <summary>
    /// Возвращает количество символов в строке
    /// </summary>
    /// <param name="dataCommand">Структура с данными</param>
    /// <param name="rezultCommand">Результирующая структура</param>
    public override void GetLineLength(NordeTo.Unit.DataCommand dataCommand, NordeTo.Unit.RezultCommandKKm rezultCommand)
    {
        Error = string.Empty;
        if (!IsInit) InitDevice();
        // Returns the width cached on Kkm; no command is sent beyond the InitDevice call when the
        // unit is not yet initialized.
        rezultCommand.LineLength = Kkm.PrintingWidth;
        rezultCommand.Status = NordeTo.Unit.ExecuteStatus.Ok;
        return;
    }
    /// <summary>
    /// Регистрация/перерегистрация кассы в ОФД
    /// </summary>
    /// <param name="dataCommand">Структура с данными</param>
    /// <param name="rezultCommand">Результирующая структура</param>
    public override void KkmRegOfd(NordeTo.Unit.DataCommand dataCommand, NordeTo.Unit.RezultCommandKKm rezultCommand)
    {
        Error = string.Empty;
        bool port_used = false;
        // Initialization is forced with portOpenClose true even when IsInit is already set, so the
        // session state checked next reflects the device now.
        InitDevice(true);
        if (CheckResponseError(rezultCommand, null, port_used, false, string.Empty)) return;
        // GetDataKKT maps mode nibbles 2 and 3 to SessionOpen 2 and 3; registration is refused in
        // those states before anything is written to the device.
        if (SessionOpen == 2 || SessionOpen == 3)
        {
            rezultCommand.Status = NordeTo.Unit.ExecuteStatus.Error;
            Error = StringTable.ajl(1640657747);
            if (port_used) PortClose();
            return;
        }

        //Таблица 1
        if (dataCommand.CashierName != null && dataCommand.CashierName != string.Empty)
        {
            // Table 100 writes go through FiscalAddress, because SendTagCommand switches to it
            // when the port code is 100.
            SendTagCommand(100, 1, 8, dataCommand.CashierName);
            if (CheckResponseError(rezultCommand, null, port_used, true, StringTable.ajl(1640500641))) return;
        }
        //ИНН
        if (dataCommand.CashierVATIN != null && dataCommand.CashierVATIN != string.Empty)
        {
            // Field 11 of table 100 row 1 receives the cashier VATIN; empty or null values skip
            // the write instead of clearing the field.
            SendTagCommand(100, 1, 11, dataCommand.CashierVATIN);
            if (CheckResponseError(rezultCommand, null, port_used, true, StringTable.ajl(1640500320))) return;
        }
        //Устанавливаем время
        DateTime now = DateTime.Now;
        byte[] rx = null;
        // Date bytes are day, month and year minus 2000, so only years whose offset fits in one
        // byte are represented as-is.
        rx = ExecuteCommand(0x22, FiscalAddress, new MemoryStream(new byte[] { (byte)now.Day, (byte)now.Month, (byte)(now.Year - 2000) }), 40000);
        // The clock result is only checked, not acted on; the next line clears Error, so a failed
        // clock setting never stops registration.
        CheckResponseError(null, rx, false, false, StringTable.ajl(1640739763));
        Error = string.Empty;
        // Time bytes are hour, minute, second in that order; the date command is then repeated
        // after the time has been set.
        rx = ExecuteCommand(0x21, FiscalAddress, new MemoryStream(new byte[] { (byte)now.Hour, (byte)now.Minute, (byte)now.Second }), 40000);
        CheckResponseError(null, rx, false, false, StringTable.ajl(1640739763));
        Error = string.Empty;
        rx = ExecuteCommand(0x23, FiscalAddress, new MemoryStream(new byte[] { (byte)now.Day, (byte)now.Month, (byte)(now.Year - 2000) }), 40000);
        CheckResponseError(null, rx, false, false, StringTable.ajl(1640739763));
        Error = string.Empty;
        //Адреса сервера OFD CCT
        if (dataCommand.RegKkmOfd.Command == StringTable.ajl(1640657466) || dataCommand.RegKkmOfd.Command == StringTable.ajl(1640657708))
        {
            // The blocks below are keyed on RegKkmOfd.Command. One command value appears in every
            // block and writes every group of fields; the other values write only the groups
            // listed with them.
            if (dataCommand.RegKkmOfd.UrlServerOfd != string.Empty)
            {
                // Host and port are joined with a separator into one string field; ReadStatusOFD
                // later splits the stored value on ':' to recover Kkm.UrlServerOfd and
                // Kkm.PortServerOfd.
                SendTagCommand(8, 1, 1, dataCommand.RegKkmOfd.UrlServerOfd + StringTable.ajl(1640686951) + dataCommand.RegKkmOfd.PortServerOfd);
                if (CheckResponseError(rezultCommand, null, port_used, false, StringTable.ajl(1640657610))) return;
            }
            //Адреса сайта ОFD
            if (dataCommand.RegKkmOfd.UrlOfd != string.Empty)
            {
                SendTagCommand(8, 2, 1, dataCommand.RegKkmOfd.UrlOfd);
                if (CheckResponseError(rezultCommand, null, port_used, false, StringTable.ajl(1640657248))) return;
            }
        }
        //Полная регистрация
        if (dataCommand.RegKkmOfd.Command == StringTable.ajl(1640657708))
        {
            //Регистрационный номер ККМ
            if (dataCommand.RegKkmOfd.RegNumber != string.Empty)
            {
                // Each field below is written only when non-empty; an empty value leaves the
                // device's stored value unchanged, and a null value fails the comparison and is
                // sent.
                SendTagCommand(100, 1, 3, dataCommand.RegKkmOfd.RegNumber);
                if (CheckResponseError(rezultCommand, null, port_used, false, StringTable.ajl(1640657331))) return;
            }
            //ИНН организациий
            if (dataCommand.RegKkmOfd.InnOrganization != string.Empty)
            {
                SendTagCommand(100, 1, 1, dataCommand.RegKkmOfd.InnOrganization);
                if (CheckResponseError(rezultCommand, null, port_used, false, StringTable.ajl(1640656903))) return;
            }
        }
        //Полная регистрация
        if (dataCommand.RegKkmOfd.Command == StringTable.ajl(1640657466) || dataCommand.RegKkmOfd.Command == StringTable.ajl(1640657708))
        {
            //ИНН ОФД
            if (dataCommand.RegKkmOfd.InnOfd != string.Empty)
            {
                SendTagCommand(100, 1, 9, dataCommand.RegKkmOfd.InnOfd);
                if (CheckResponseError(rezultCommand, null, port_used, false, StringTable.ajl(1640657331))) return;
            }
            //Наименование ОФД
            if (dataCommand.RegKkmOfd.NameOFD != string.Empty)
            {
                SendTagCommand(100, 1, 13, dataCommand.RegKkmOfd.NameOFD);
                if (CheckResponseError(rezultCommand, null, port_used, false, StringTable.ajl(1640499875))) return;
            }
        }
        //Перерегистрация только для ОФД, Полная регистрация
        if (dataCommand.RegKkmOfd.Command == StringTable.ajl(1640657000) || dataCommand.RegKkmOfd.Command == StringTable.ajl(1640657708))
        {
            //Наименование организации
            if (dataCommand.RegKkmOfd.NameOrganization != string.Empty)
            {
                // Name, address and place are trimmed before writing, unlike the OFD fields above,
                // which are sent as given.
                SendTagCommand(100, 1, 6, dataCommand.RegKkmOfd.NameOrganization.Trim());
                if (CheckResponseError(rezultCommand, null, port_used, false, StringTable.ajl(1640656903)))
                    return;
            }
            //Адрес расчётов
            if (dataCommand.RegKkmOfd.AddressSettle != string.Empty)
            {
                SendTagCommand(100, 1, 7, dataCommand.RegKkmOfd.AddressSettle.Trim());
                if (CheckResponseError(rezultCommand, null, port_used, false, StringTable.ajl(1640657104))) return;
            }
            //Место расчётов
            if (dataCommand.RegKkmOfd.PlaceSettle != string.Empty)
            {
                SendTagCommand(100, 1, 12, dataCommand.RegKkmOfd.PlaceSettle.Trim());
                if (CheckResponseError(rezultCommand, null, port_used, false, StringTable.ajl(1640499548))) return;
            }

            //e-mail отправителя
            SendTagCommand(100, 1, 17, dataCommand.RegKkmOfd.SenderEmail.Trim());
            // Unlike the fields above, the sender email is written even when empty; a null
            // SenderEmail throws at Trim before anything is sent.
            if (CheckResponseError(rezultCommand, null, port_used, false, StringTable.ajl(1640499507))) return;
            //Системы налогообложения
            string[] TaxVariant = dataCommand.RegKkmOfd.TaxVariant.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            // Builds a bitmask from the comma list by setting bit n for each number n. For example
            // "0,2" gives 1 + 4 = 5. Because bits are added, a repeated entry such as "1,1" gives
            // 4 instead of 2, and n of 8 or more becomes 0 after the cast to byte. A non-numeric
            // entry makes int.Parse throw.
            byte InTaxVariant = 0;
            foreach (string s in TaxVariant)
                InTaxVariant += (byte)(1 << int.Parse(s));
            // A byte value is accepted by SendTagCommand's numeric branch, and the width comes
            // from the field format the device reports, so a 1-, 2- or 4-byte field all take this
            // mask.
            SendTagCommand(100, 1, 4, InTaxVariant);
            if (CheckResponseError(rezultCommand, null, port_used, false, StringTable.ajl(1640657067))) return;
            //Признаки агента
            string[] SignOfAgent = dataCommand.RegKkmOfd.SignOfAgent.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            // Same bit-per-number encoding as the tax systems, applied to the agent list;
            // ReadStatusOFD reverses it for bits 0 to 6.
            byte InSignOfAgent = 0;
            foreach (string s in SignOfAgent)
                InSignOfAgent += (byte)(1 << int.Parse(s));
            SendTagCommand(100, 1, 14, InSignOfAgent);
            if (CheckResponseError(rezultCommand, null, port_used, false, StringTable.ajl(1640499706))) return;
        }
        if (dataCommand.RegKkmOfd.Command == StringTable.ajl(1640657721) || dataCommand.RegKkmOfd.Command == StringTable.ajl(1640657708))
        {
            //Признак режимов работы
            byte InRegime = 0;
            // One bit per flag, added into one byte. For example encryption plus offline gives 1 +
            // 2 = 3. ReadStatusOFD decodes the same bit positions back into the Kkm flags.
            InRegime += dataCommand.RegKkmOfd.EncryptionMode ? (byte)0b0000_0001 : (byte)0;
            InRegime += dataCommand.RegKkmOfd.OfflineMode ? (byte)0b0000_0010 : (byte)0;
            InRegime += dataCommand.RegKkmOfd.AutomaticMode ? (byte)0b0000_0100 : (byte)0;
            InRegime += dataCommand.RegKkmOfd.ServiceMode ? (byte)0b0000_1000 : (byte)0;
            InRegime += dataCommand.RegKkmOfd.BSOMode ? (byte)0b0001_0000 : (byte)0;
            InRegime += dataCommand.RegKkmOfd.InternetMode ? (byte)0b0010_0000 : (byte)0;
            SendTagCommand(100, 1, 5, InRegime);
            if (CheckResponseError(rezultCommand, null, port_used, false, StringTable.ajl(1640499267))) return;
            //Номер автомата
            SendTagCommand(100, 1, 15, dataCommand.RegKkmOfd.AutomaticNumber.Trim());
            // AutomaticNumber is written even when empty, and a null value throws at Trim.
            if (CheckResponseError(rezultCommand, null, port_used, false, StringTable.ajl(1640499267))) return;
        }

        //Регистрация кассы в ОФД Полная регистрация
        if (dataCommand.RegKkmOfd.Command == StringTable.ajl(1640657708))
            rx = ExecuteCommand(0xAA00, FiscalAddress, new MemoryStream(), 40000);
        //Регистрация кассы в ОФД
        else if (dataCommand.RegKkmOfd.Command == StringTable.ajl(1640656887))
            rx = ExecuteCommand(0xAA20, FiscalAddress, new MemoryStream(), 40000);
        //Перерегистрация для ОФД и Фискального накопителя
        else if (dataCommand.RegKkmOfd.Command == StringTable.ajl(1640657865))
            rx = ExecuteCommand(0xAA01, FiscalAddress, new MemoryStream(), 40000);
        //Перерегистрация только для ОФД
        else
            rx = ExecuteCommand(0xAA02, FiscalAddress, new MemoryStream(), 40000);
        // On failure the message is saved, InitDevice(true) reloads the device state and may
        // change Error, then the saved text is put back so the caller sees the registration error.
        if (CheckResponseError(rezultCommand, rx, port_used, false, StringTable.ajl(1640656474)))
        {
            string error = Error;
            InitDevice(true);
            Error = error;
            return;
        }


        //Сохранение версии ФФД
        if (dataCommand.RegKkmOfd.SetFfdVersion == 0) dataCommand.RegKkmOfd.SetFfdVersion = Kkm.FfdMinimumVersion;
        // The chosen format version is stored in the unit settings, because ReadStatusOFD falls
        // back to this key when the device reports version 0.
        if (UnitParamets.ContainsKey(StringTable.ajl(1640755785))) UnitParamets[StringTable.ajl(1640755785)] = dataCommand.RegKkmOfd.SetFfdVersion.ToString();
        else UnitParamets.Add(StringTable.ajl(1640755785), dataCommand.RegKkmOfd.SetFfdVersion.ToString());
        // Persists the updated UnitParamets so the stored version survives a restart.
        NordeTo.Global.SaveSettings();
        //Получить номер смены и чека
        try
        {
            // Defaults used only if the 0xAA03 read fails; on failure Error is cleared, so a
            // missing summary does not fail the registration.
            uint CheckNumber = 1;
            uint SessionNumber = 0;
            Error = string.Empty;
            rx = ExecuteCommand(0xAA03, FiscalAddress, new MemoryStream(), 40000);
            if (!CheckResponseError(null, rx, false, false, string.Empty))
            {
                // Reply bytes 3 to 7 are day, month, year minus 2000, hour and minute; an invalid
                // value such as month 0 makes the DateTime constructor throw, which the catch
                // turns into fixed text.
                DateTime regDate = new DateTime(2000 + rx[5], rx[4], rx[3], rx[6], rx[7], 0);
                // Bytes 47 to 50 and 43 to 46 hold the two four-byte little-endian counters, the
                // same offsets ReadStatusOFD reads for Kkm.InfoRegKkt.
                SessionNumber = (uint)ReadDecimalValue(rx, 47, 4);
                CheckNumber = (uint)ReadDecimalValue(rx, 43, 4);
                rezultCommand.QRCode = StringTable.ajl(1640656439) + regDate.ToString(StringTable.ajl(1640656580)) + StringTable.ajl(1640656605) + CheckNumber.ToString(StringTable.ajl(1640656626)) + StringTable.ajl(1640656633) + SessionNumber.ToString(StringTable.ajl(1640656626));
            }
            else
                Error = string.Empty;
        }
        catch (Exception)
        {
            // Reached when the reply is too short for the offsets above or holds an invalid date;
            // registration still completes with this text.
            rezultCommand.QRCode = StringTable.ajl(1640697398);
        }
        //Перегрузка регистров
        InitDevice(true);
        //чтение статуса ОФД или подключение к ним
        ReadStatusOFD(true);
        if (port_used)
            PortClose();
        // Reached even if the reload and the OFD status read that follow the registration command
        // failed, since their results are not checked.
        rezultCommand.Status = NordeTo.Unit.ExecuteStatus.Ok;
    }
    /// <summary>
    /// Получить данные по ККТ
    /// </summary>
    /// <param name="dataCommand">Структура с данными</param>
    /// <param name="rezultCommand">Результирующая структура</param>
    public override void GetDataKKT(NordeTo.Unit.DataCommand dataCommand, NordeTo.Unit.RezultCommandKKm rezultCommand)
    {
        Error = string.Empty;
        bool port_used = false;
        if (!IsInit)
            InitDevice();
        if (CheckResponseError(rezultCommand, null, port_used, false, string.Empty)) return;
        // Unlike the shift methods, the mode is read once with no 0x88 loop; a failed read copies
        // Error to LastError and returns without setting rezultCommand.Status.
        byte[] rx = ExecuteCommand(0x11, CommandAddress, new MemoryStream(), 40000);
        //Ошибка режима
        if (CheckResponseError(null, rx, port_used, false, StringTable.ajl(1640739868)))
        {
            LastError = Error;
            return;
        }
        // Bit 1 of status byte 16 is the paper-out flag; ReportErrorCode reads the same byte bit
        // by bit for error 0x39.
        Kkm.PaperOver = (rx[16] & 0b000_00010) > 0;
        //Неподдерживаемый режим
        if (rx[14] == 0xFF)
        {
            // Mode byte 0xFF stops the method with an error text, without setting
            // rezultCommand.Status.
            Error = StringTable.ajl(1640500743);
            if (port_used) PortClose();
            return;
        }
        //Переинициализация статуса открытая смена
        int p1 = rx[14] & 0xF;
        // Mode nibble mapping: 2 becomes 2, 3 becomes 3, both 4 and 0 become 1; any other nibble
        // leaves SessionOpen as it was.
        if (p1 == 2) SessionOpen = 2;
        else if (p1 == 3) SessionOpen = 3;
        else if (p1 == 4) SessionOpen = 1;
        else if (p1 == 0) SessionOpen = 1;
        // When that setting is on, running out of paper marks the unit uninitialized, so the next
        // operation calls InitDevice again first.
        if (NordeTo.Global.Settings.SetNotActiveOnPaperOver) IsInit = !Kkm.PaperOver;
        //Статус ОФД
        if (!IsInitOfd) ReadStatusOFD(true);
        // Three strings come from rows 2 to 4 with code 0x0005 and field 1; a failed read yields
        // an empty string, so Trim below never meets null.
        Kkm.LessType1 = (string)ReadTypedValue(0x0005, 2, 1, typeof(string), 0);
        Kkm.LessType2 = (string)ReadTypedValue(0x0005, 3, 1, typeof(string), 0);
        Kkm.LessType3 = (string)ReadTypedValue(0x0005, 4, 1, typeof(string), 0);
        // ReadString only cuts at NUL, so trailing spaces from fixed-width fields are removed
        // here.
        Kkm.LessType1 = Kkm.LessType1.Trim();
        Kkm.LessType2 = Kkm.LessType2.Trim();
        Kkm.LessType3 = Kkm.LessType3.Trim();
        base.GetDataKKT(dataCommand, rezultCommand);
        GetCheckAndSession(rezultCommand);
        //Попробуем с помощью этой команды при внесении выплати в кассу получать баланс кассы
        rezultCommand.Info.SessionState = SessionOpen;
        // Reads bytes 2 to 7 of the 0x001A reply as a six-byte little-endian count of hundredths;
        // for example 0x0004D2 = 1234 becomes 12.34. A failed read leaves BalanceCash unchanged.
        rx = ExecuteCommand(0x001A, CommandAddress, new MemoryStream(new byte[] { 1 }), 40000);
        if (!CheckResponseError(null, rx, false, false, string.Empty))
        {
            decimal BalanceCash = ReadDecimalValue(rx, 2, 6);
            rezultCommand.Info.BalanceCash = (BalanceCash / 100);
        }
        // Cleared so a failed balance read is not reported, since the method still finishes with
        // Ok.
        Error = string.Empty;
        if (port_used) PortClose();
        rezultCommand.Status = NordeTo.Unit.ExecuteStatus.Ok;
    }

    /// <summary>
    /// Проверяет, не стоит ли на данном порту другая kkm 
    /// </summary>
    /// <param name="model">Модель устройства</param>
    /// <param name="version">Версия ККТ</param>
    /// <param name="portCom">Название порта</param>
    /// <returns></returns>
    public static bool ProbeDevice(string model, string version, string portCom)
    {
        // A throwaway driver built with null settings; only its Connection and address fields are
        // set before one command is sent.
        KktDriver pie = new KktDriver(null, 0);
        // Reset to the default value, so the probe does not depend on settings another instance
        // may have applied.
        pie.CommandAddress = StringTable.ajl(1640650923);
        if (model != string.Empty)
        {
            // A non-empty model switches to mode 1, with model used as the host and version as the
            // port number; otherwise mode 2 uses the serial port name.
            pie.Connection.Mode = (KkmDriverBase.ConnectionParams.ConnectionState)1;
            pie.Connection.Host = model;
            pie.Connection.PortNumber = version;
        }
        else
        {
            pie.Connection.Mode = (KkmDriverBase.ConnectionParams.ConnectionState)2;
            pie.Connection.PortName = portCom;
        }
        bool ok = false;
        // The 200 ms timeout keeps a probe of a silent port short; the reply is discarded.
        pie.ExecuteCommand(0x11, pie.FiscalAddress, new MemoryStream(), 200);
        // rx is passed as null, so only Error is checked: success means the frame exchange
        // finished without a transport error, whatever status the reply carried.
        if (!pie.CheckResponseError(null, null, false, false, StringTable.ajl(1640660974))) ok = true;
        return ok;
    }

    /// <summary>
    /// Статус OFD
    /// </summary>
    /// <param name="fullRead">Полное чтение</param>
    public override void ReadStatusOFD(bool fullRead = false, bool readInfoGer = false, bool noInit = false)
    {
        byte[] rx;
        byte[] status = null;
        rx = null;
        bool port_used = false;

        // Ошибка режима
        Error = string.Empty;
        // Any exception in this block is swallowed, so a short status reply or failed read skips
        // every field after it while keeping the ones already set.
        try
        {
            //Заводской номер ФН
            Kkm.Fn_Number = (string)ReadTypedValue(0x0064, 1, 16, typeof(string), 0);
            // Read on every call; the remaining OFD and registration fields are read only when
            // fullRead is set.
            Kkm.UrlOfd = (string)ReadTypedValue(0x0008, 2, 1, typeof(string), 0);
            if (fullRead)
            {

                // Rebuilds the comma-style list from the stored bitmask, the reverse of KkmRegOfd.
                // For example mask 0b000101 gives "0", separator, "2". Bits above 5 are not
                // reported.
                Kkm.TaxVariant = string.Empty;
                byte taxSystems = (byte)ReadTypedValue(0x0064, 1, 0x04, typeof(byte), 0);
                for (int i = 0; i <= 5; i++)
                {
                    //Проверка по каждоиу бит установлена ли система налогообложения
                    if (((taxSystems >> i) & 1) == 1)
                    {
                        if (Kkm.TaxVariant != string.Empty) Kkm.TaxVariant += StringTable.ajl(1640660504);
                        Kkm.TaxVariant += i.ToString();
                    }
                }
                Kkm.SignOfAgent = string.Empty;
                // Same decoding for agent signs over bits 0 to 6.
                byte agentSigns = (byte)ReadTypedValue(0x0064, 1, 0x0E, typeof(byte), 0);
                for (int i = 0; i <= 6; i++)
                {
                    //Проверка по каждому биту установлен ли признак агента
                    if (((agentSigns >> i) & 1) == 1)
                    {
                        if (Kkm.SignOfAgent != string.Empty) Kkm.SignOfAgent += StringTable.ajl(1640660504);
                        Kkm.SignOfAgent += i.ToString();
                    }
                }
                string ofdServer = (string)ReadTypedValue(0x0008, 1, 1, typeof(string), 0);
                // A value without ':' keeps the whole string as the host with an empty port; with
                // several colons only the first two parts are used.
                string[] hostAndPort = ofdServer.Split(new char[] { ':' });
                if (hostAndPort.Length >= 2)
                {
                    Kkm.UrlServerOfd = hostAndPort[0];
                    Kkm.PortServerOfd = hostAndPort[1];
                }
                else
                {
                    Kkm.UrlServerOfd = ofdServer;
                    Kkm.PortServerOfd = string.Empty;
                }
                Kkm.RegNumber = (string)ReadTypedValue(0x0064, 1, 0x03, typeof(string), 0);
                Kkm.InnOfd = (string)ReadTypedValue(0x0064, 1, 0x09, typeof(string), 0);
                Kkm.AddressSettle = (string)ReadTypedValue(0x0064, 1, 0x07, typeof(string), 0);
                Kkm.PlaceSettle = (string)ReadTypedValue(0x0064, 1, 0x0C, typeof(string), 0);
                Kkm.SenderEmail = (string)ReadTypedValue(0x0064, 1, 0x11, typeof(string), 0);
                byte workModes = (byte)ReadTypedValue(0x0064, 1, 0x05, typeof(byte), 1);
                Kkm.EncryptionMode = (workModes & 0b0000_0001) == 0b0000_0001;
                Kkm.OfflineMode = (workModes & 0b0000_0010) == 0b0000_0010;
                Kkm.AutomaticMode = (workModes & 0b0000_0100) == 0b0000_0100;
                Kkm.InternetMode = (workModes & 0b0010_0000) == 0b0010_0000;
                Kkm.BSOMode = (workModes & 0b0001_0000) == 0b0001_0000;
                Kkm.ServiceMode = (workModes & 0b0000_1000) == 0b0000_1000;
                Kkm.NameOFD = (string)ReadTypedValue(0x0064, 1, 0x0D, typeof(string), 0);
                // Set only after every field above has been read, so GetDataKKT retries the full
                // read when this block failed part way.
                IsInitOfd = true;
            }
            // Status byte 15 low nibble is the storage state, 3 meaning fiscal mode; bytes 17 to
            // 19 are day, month and year minus 2000 of the end date, and bit 2 of byte 20 is the
            // memory-overflow flag.
            status = ExecuteCommand(0x11, CommandAddress, new MemoryStream(), 40000);
            if (CheckResponseError(null, status, port_used, false, StringTable.ajl(1640739868))) return;
            Kkm.FN_Status = (byte)(status[15] & 0x0F);
            Kkm.FN_IsFiscal = (Kkm.FN_Status == 3);
            // A zero year byte leaves FN_DateEnd untouched instead of building a date from empty
            // bytes.
            if ((status[19]) != 0)
                Kkm.FN_DateEnd = new DateTime(2000 + status[19], status[18], status[17]);
            Kkm.FN_MemOverflowl = ((status[20] & 4) == 4);
            // Reset before the conditional read, so a non-fiscal storage reports no pending OFD
            // document.
            Kkm.OFD_DateErrorDoc = DateTime.MinValue;
            Kkm.OFD_NumErrorDoc = 0;
            if (Kkm.FN_IsFiscal)
            {
                // Reply bytes 3 to 6 are the four-byte little-endian count of documents not yet
                // sent, and bytes 9 to 13 the day, month, year offset, hour and minute of the
                // oldest one.
                byte[] ofdState = ExecuteCommand(0xAA14, CommandAddress, new MemoryStream(), 40000);
                if (CheckResponseError(null, ofdState, port_used, false, StringTable.ajl(1640499322))) return;
                Kkm.OFD_NumErrorDoc = (int)ReadDecimalValue(ofdState, 3, 4);
                if (ofdState[11] != 0)
                    Kkm.OFD_DateErrorDoc = new DateTime(2000 + ofdState[11], ofdState[10], ofdState[9], ofdState[12], ofdState[13], 0);
                // Dates past the limit in this check are treated as no date, returning to
                // DateTime.MinValue.
                if (Kkm.OFD_DateErrorDoc > new DateTime(2220, 1, 1)) Kkm.OFD_DateErrorDoc = DateTime.MinValue;
            }
        }
        catch { }
        try
        {
            // Runs even when the first block returned early, because the return above only leaves
            // that try block, not the method.
            Error = string.Empty;
            rx = ExecuteCommand(0xAA03, FiscalAddress, new MemoryStream(), 40000);
            if (!CheckResponseError(null, rx, false, false, string.Empty))
            {
                uint CheckNumber = 1;
                uint SessionNumber = 0;
                DateTime regDate = default(DateTime);
                Error = string.Empty;
                regDate = new DateTime(2000 + rx[5], rx[4], rx[3], rx[6], rx[7], 0);
                SessionNumber = (uint)ReadDecimalValue(rx, 47, 4);
                CheckNumber = (uint)ReadDecimalValue(rx, 43, 4);
                Kkm.InfoRegKkt = StringTable.ajl(1640656439) + regDate.ToString(StringTable.ajl(1640656580)) + StringTable.ajl(1640656605) + CheckNumber.ToString(StringTable.ajl(1640656626)) + StringTable.ajl(1640656633) + SessionNumber.ToString(StringTable.ajl(1640656626));
                // Overwrites the end date read from status bytes 17 to 19 with the registration
                // date plus 13 months; for example a registration in March gives April of the
                // following year.
                Kkm.FN_DateEnd = regDate.AddMonths(13);
            }
            else
                Error = string.Empty;
        }
        catch (Exception)
        {
            // Reached when the reply holds an invalid date or is shorter than the offsets read
            // above.
            Kkm.InfoRegKkt = StringTable.ajl(1640653043);
        }
        // Версия ФФД
        try
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(stream);
            // Document number 1 is written as four little-endian bytes, 01 00 00 00, to select the
            // document that the 0xAA16 query below reads from.
            WriteNumber(bw, 1M, 4);
            rx = ExecuteCommand(0xAA15, CommandAddress, stream, 40000);
            //Статус ФН
            if (!CheckResponseError(null, status, false, false, string.Empty))
            {
                // Если команда не поддерживается то ФФД 1.0
                Kkm.FfdVersion = 0x00;
                // Defaults set before the version query, so they stay in place if that query
                // fails.
                Kkm.FfdMinimumVersion = 0x01;
                Kkm.OFD_DateErrorDoc = DateTime.MinValue;
                stream = new MemoryStream();
                bw = new BinaryWriter(stream);
                // The four-byte identifier selects which value 0xAA16 returns; reply byte 3 is
                // taken as the version code.
                WriteNumber(bw, 1209M, 4);
                rx = ExecuteCommand(0xAA16, CommandAddress, stream, 40000);
                //Версия ФН
                if (!CheckResponseError(null, rx, false, false, string.Empty))
                {
                    Kkm.FfdVersion = rx[3];
                    // Device codes 1 and 2 are folded into 0, which then falls back to the version
                    // stored by KkmRegOfd or to 1 when none is stored.
                    if (Kkm.FfdVersion == 0x01 || Kkm.FfdVersion == 0x02) Kkm.FfdVersion = 0x00;
                }
                if (Kkm.FfdVersion == 0x00)
                {
                    // Convert.ToByte throws on a stored value that is not a number from 0 to 255;
                    // the catch below then sets InfoRegKkt rather than a version.
                    if (UnitParamets.ContainsKey(StringTable.ajl(1640755785))) Kkm.FfdVersion = Convert.ToByte(UnitParamets[StringTable.ajl(1640755785)]);
                    else Kkm.FfdVersion = 0x01;
                }

                Kkm.FfdSupportVersion = 0x02;
                Error = string.Empty;
            }
            else
                Error = string.Empty;
        }
        catch (Exception)
        {
            Kkm.InfoRegKkt = StringTable.ajl(1640653043);
        }
        if (port_used) PortClose();

    }
    /// <summary>
    /// Получить данные о сессии и чеке
    /// </summary>
    /// <param name="dr">Результирующая структура</param>
    /// <param name="session">Запрашивать сессию</param>
    /// <param name="check">Запрашивать чек</param>
    public override void GetCheckAndSession(NordeTo.Unit.RezultCommandKKm dr, bool session = true, bool check = true)
    {
        // Fills the result from local values only; no device command is sent.
        string checkNumber = StringTable.ajl(1640650915);
        int sessionNumber = 0;
        if (session) dr.SessionNumber = sessionNumber;
        if (check) dr.CheckNumber = int.Parse(checkNumber);
		return;
    }
    /// <summary>
	/// Передаёт данные кассира
	/// </summary>
	/// <param name="dataCommand">Структура с данными</param>
    public bool SendCashierData(NordeTo.Unit.DataCommand dataCommand)
    {
        #region регистр00 -кассира

        // The bool from SendTagCommand is not used; a failure is detected because it leaves Error
        // set, which CheckResponseError checks first. The result object is null here, so a failing
        // caller returns without rezultCommand.Status being set.
        if (dataCommand.CashierName != null && dataCommand.CashierName != string.Empty)
        {
            SendTagCommand(2, cashierNumber, 2, dataCommand.CashierName);
            if (CheckResponseError(null, null, false, true, StringTable.ajl(1640500641))) return false;
        }

        if (dataCommand.CashierVATIN != null && dataCommand.CashierVATIN != string.Empty)
        {
            // Field 3 of the same table 2 row holds the VATIN; the name write must have succeeded
            // for this to run.
            SendTagCommand(2, cashierNumber, 3, dataCommand.CashierVATIN);
            if (CheckResponseError(null, null, false, true, StringTable.ajl(1640500320))) return false;
        }
        #endregion
        return true;
    }
    /// <summary>
    /// установка информации об операции (тэг 1044) и имени и телефоне приема денежных средств (тэги 1026 и 1075), операторе перевода (тэги 1016, 1005, 1075 и 1073)
    /// </summary>
    /// <param name="agentData">данные агента</param>
    /// <param name="portUsed">Надо закрывать порт</param>
    /// <returns></returns>
    public bool SendAgentData(NordeTo.Unit.DataCommand.TypeAgentData agentData, bool portUsed)
    {
        string s;
        // Sends up to seven fields one by one, each as a one-byte field code (Murks) followed by
        // the string bytes, using command 0x90. The first failing field ends the loop and returns
        // false, leaving later fields unsent.
        for (int i = 1; i <= 7; i++)
        {
            s = string.Empty;
            byte Murks = 0xFF;
            switch (i)
            {
                case 1:
                    // The try only guards reading the property; each property must be non-null,
                    // because s.Length below throws on null.
                    try { s = agentData.PayingAgentOperation; } catch { }
                    Murks = 1;
                    break;
                case 2:
                    try { s = agentData.PayingAgentPhone; } catch { }
                    Murks = 3;
                    break;
                case 3:
                    try { s = agentData.ReceivePaymentsOperatorPhone; } catch { }
                    Murks = 4;
                    break;
                case 4:
                    try { s = agentData.MoneyTransferOperatorPhone; } catch { }
                    Murks = 0;
                    break;
                case 5:
                    try { s = agentData.MoneyTransferOperatorName; } catch { }
                    Murks = 5;
                    break;
                case 6:
                    try { s = agentData.MoneyTransferOperatorAddress; } catch { }
                    Murks = 6;
                    break;
                case 7:
                    try { s = agentData.MoneyTransferOperatorVATIN; } catch { }
                    Murks = 7;
                    break;
            }
            MemoryStream stream = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(stream);
            // Frame data example: code 3 and "123" give 03 31 32 33; the string length sets the
            // byte count, so no padding is added.
            WriteNumber(bw, Murks, 1);
            WriteString(bw, s, s.Length);
            byte[] rx = ExecuteCommand(0x90, CommandAddress, stream, 40000);
            if (CheckResponseError(null, rx, portUsed, true, StringTable.ajl(1640636356))) return false;
        }
        return true;
    }
    /// <summary>
    /// установка данные поставщика платежного агента (тэги 1171, 1225, 1226)
    /// </summary>
    /// <param name="purveyorData">данные поставщика</param>
    /// <param name="portUsed">Надо закрывать порт</param>
    /// <returns></returns>
    public bool SendPurveyorData(NordeTo.Unit.DataCommand.TypePurveyorData purveyorData, bool portUsed)
    {
        string s;
        // Only the phone has a real field code; name and VATIN keep 0xFF, which the check below
        // treats as skip, so at most one command is sent.
        for (int i = 1; i <= 3; i++)
        {
            s = string.Empty;
            byte Murks = 0xFF;
            switch (i)
            {
                case 1:
                    try { s = purveyorData.PurveyorPhone; } catch { }
                    Murks = 8;
                    break;
                case 2:
                    try { s = purveyorData.PurveyorName; } catch { }
                    Murks = 0xFF;
                    break;
                case 3:
                    try { s = purveyorData.PurveyorVATIN; } catch { }
                    Murks = 0xFF;
                    break;
            }
            MemoryStream stream = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(stream);
            if (Murks != 0xFF)
            {
                WriteNumber(bw, Murks, 1);
                WriteString(bw, s, s.Length);
                byte[] rx = ExecuteCommand(0x90, CommandAddress, stream, 40000);
                if (CheckResponseError(null, rx, portUsed, true, StringTable.ajl(1640636317))) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Печать штрх кода
    /// </summary>
    /// <param name="printBarcode">Структура с данными</param>
    /// <returns></returns>
    public bool PrintBarcode(NordeTo.Unit.DataCommand.PrintBarcode printBarcode)
    {
        MemoryStream stream = null;
        BinaryWriter writer = null;
        byte[] rx = null;
        try
        {
            // Only one barcode type string is handled; any other type returns true without sending
            // anything.
            if (printBarcode.BarcodeType == StringTable.ajl(1640654994))
            {
                stream = new MemoryStream();
                writer = new BinaryWriter(stream);
                // The barcode text must parse as a long, and only its low five little-endian bytes
                // are sent; for example 12345 = 0x3039 goes out as 39 30 00 00 00. A parse failure
                // is swallowed by the catch and the method still returns true.
                WriteNumber(writer, long.Parse(printBarcode.Barcode), 5);
                rx = ExecuteCommand(0xC2, FiscalAddress, stream, 40000);
                if (CheckResponseError(null, rx, false, false, StringTable.ajl(1640499263))) return false;
            }
        }
        catch (Exception) { }
        return true;
    }
    /// <summary>
    /// Читает настройки из регистра кассира
    /// </summary>
    /// <param name="intShifrPort">Шифр порта 1-USB, 2-COM</param>
    /// <param name="intNoUnit">Номер таблицы кассира</param>
    /// <param name="bytNoRow">Номер строки и ряда в таблице кассира</param>
    /// <param name="typeType">Тип читаемой информации</param>
    /// <param name="objInfo">Не используется</param>
    /// <returns></returns>
    public object ReadTypedValue(int intShifrPort, int intNoUnit, int bytNoRow, System.Type typeType, int objInfo)
    {
        // Request layout: code byte, table number as a little-endian Int16, field byte. For
        // example code 0x64, table 1, field 3 gives 64 01 00 03.
        MemoryStream stream = new MemoryStream();
        BinaryWriter bw = new BinaryWriter(stream);
        bw.Write((byte)intShifrPort);        //4 шифр порта
        bw.Write((short)intNoUnit);   //5-6 номер таблицы
        bw.Write((byte)bytNoRow);   //7 номер строки и ряда
        byte[] rx = ExecuteCommand(0xAA1F, CommandAddress, stream, 40000);

        // The value starts at reply byte 4: byte reads one byte, int reads two bytes
        // little-endian, string reads from byte 4 to the end and stops at the first NUL, and
        // byte[] returns the whole reply including its header bytes.
        if (!CheckResponseError(null, rx, false, false, StringTable.ajl(1640499440)))
        {
            if (typeType == typeof(byte)) return (byte)ReadDecimalValue(rx, 4, 1);
            else if (typeType == typeof(int)) return (Int32)ReadDecimalValue(rx, 4, 2);
            else if (typeType == typeof(string)) return (string)ReadString(rx, 4, 0, true);
            else if (typeType == typeof(byte[])) return (byte[])rx;
        }
        else
        {
            // On failure a typed empty value is returned instead of null, so callers can cast and
            // Trim without checks; Error stays set for the caller to see.
            if (typeType == typeof(byte)) return (byte)0;
            else if (typeType == typeof(int)) return 0;
            else if (typeType == typeof(string)) return (string)string.Empty;
            else if (typeType == typeof(byte[])) return new byte[0];
        }
        // Reached only for a type not listed above, in which case the caller's cast receives null.
        return null;
    }

    /// <summary>
    /// Записывает значение в регистр кассира
    /// </summary>
    /// <param name="intShifrPort">Шифр порта 1-USB, 2-COM</param>
    /// <param name="intNoUnit">Номер таблицы кассира</param>
    /// <param name="bytNoRow">Номер строки и ряда в таблице кассира</param>
    /// <param name="objInfo">Записываемая информация</param>
    /// <param name="intNoUnit2">Длина строкового значения</param>
    /// <returns></returns>
    public bool SendTagCommand(int intShifrPort, int intNoUnit, int bytNoRow, dynamic objInfo, int intNoUnit2 = 0)
    {
        //Узнаем формат поля
        byte byte1 = (byte)ReadTypedValue(1, CommandIndexMap[intShifrPort], 4 + bytNoRow, typeof(byte), 0);
        // Maps the device's field format to a byte width: 1 gives 1, 2 gives 2, 3 gives 4. Formats
        // 4 and 0 are strings; any other format leaves the width at 0, so the numeric branch
        // writes no value bytes.
        int int1 = 0;
        switch (byte1)
        {
            case 1:
                int1 = 1;
                break;
            case 2:
                int1 = 2;
                break;
            case 3:
                int1 = 4;
                break;
        }
        MemoryStream stream = new MemoryStream();
        BinaryWriter bw = new BinaryWriter(stream);
        // Write frame: code byte, table as Int16, field byte, then the format byte just read,
        // followed by the value.
        bw.Write((byte)intShifrPort);        //4 шифр порта
        bw.Write((short)intNoUnit);   //5-6 номер таблицы
        bw.Write((byte)bytNoRow);   //7 номер строки и ряда
        bw.Write(byte1);   //8 тип поля
        if (byte1 != 4 && byte1 != 0)
        {
            // Only byte and int values are written on the numeric path; any other type, such as a
            // string sent to a numeric field, leaves the frame without a value.
            if (objInfo.GetType() == typeof(byte)) WriteNumberField(bw, objInfo, (byte)int1);
            else if (objInfo.GetType() == typeof(int)) WriteNumberField(bw, objInfo, (byte)int1);
        }
        else if (byte1 == 4 || byte1 == 0)
        {
            // Non-string values are converted with ToString. With intNoUnit2 left at 0,
            // WriteString uses the string's own length, so no padding is added.
            if (objInfo.GetType() != typeof(string))
                WriteStringField(bw, objInfo.ToString(), intNoUnit2, 0);
            else
                WriteStringField(bw, objInfo, intNoUnit2, 0);
        }
        byte[] rx = null;
        // Table 100 writes use FiscalAddress as the password; all other codes use CommandAddress.
        if (intShifrPort == 100) rx = ExecuteCommand(0xAA1E, FiscalAddress, stream, 40000);
        else rx = ExecuteCommand(0xAA1E, CommandAddress, stream, 40000);
        if (CheckResponseError(null, rx, false, false, StringTable.ajl(1640635900))) return false;
        return true;
    }

    /// <summary>
    /// Конвертирует из массива байт в число
    /// </summary>
    /// <param name="arrayByte">Массив байт</param>
    /// <param name="startIndex">Индекс начала чтения в массиве </param>
    /// <param name="countByte">Количество байт для чтения</param>
    /// <returns>Число</returns>
    public decimal ReadDecimalValue(byte[] arrayByte, byte startIndex, byte countByte)
    {
        // Reads countByte bytes little-endian into a decimal. For example bytes D2 04 give 0xD2 +
        // 0x04 * 256 = 1234. A count of 0 returns 0, and an index past the end of the array throws
        // IndexOutOfRangeException.
        decimal Result = 0;
        decimal multiplier = 1;
        for (int index = startIndex; index < startIndex + countByte; index++)
        {
            Result += arrayByte[index] * multiplier;
            multiplier *= 256;
        }
        return Result;
    }
    /// <summary>
    /// Конвертирует из массива байт строку
    /// </summary>
    /// <param name="arrayByte">Массив байт</param>
    /// <param name="startIndex">Индекс начала чтения в массиве </param>
    /// <param name="countByte">Количество байт для чтения</param>
    /// <param name="convertToNulClose">Использовать признак конца строки NUL</param>
    /// <returns>Строка</returns>
    public string ReadString(byte[] arrayByte, byte startIndex, int countByte, bool convertToNulClose)
    {
        // A count of 0 means read to the end of the array. TrimEnd drops trailing NULs first; with
        // the flag set the text is also cut at the first inner NUL, so "AB\0CD\0\0" gives "AB",
        // and without it "AB\0CD".
        if (countByte == 0) countByte = arrayByte.Length - startIndex;
        string text = win1251.GetString(arrayByte, (int)startIndex, countByte).TrimEnd('\0');
        if (convertToNulClose && text.IndexOf((char)0) != -1)
            text = text.Substring(0, text.IndexOf((char)0));
        return text;
    }

    /// <summary>
    /// Записывает число в поток
    /// </summary>
    /// <param name="bw">Поток</param>
    /// <param name="Numeral">Число</param>
    /// <param name="countByteToWrite">Количество байт для записи</param>
    public void WriteNumber(BinaryWriter bw, decimal Numeral, byte countByteToWrite)
    {
        MemoryStream stream = new MemoryStream();
        BinaryWriter writer = new BinaryWriter(stream);
        // The decimal is cast to long, which drops the fraction, and BinaryWriter writes the long
        // as eight little-endian bytes; only the first countByteToWrite of them are copied. For
        // example 0x0102 with a count of 1 writes only 02, and a count above 8 throws
        // IndexOutOfRangeException.
        writer.Write((long)Numeral);
        byte[] arrayByte = stream.ToArray();
        for (int index = 0; index < countByteToWrite; index++)
        {
            bw.Write(arrayByte[index]);
        }
    }
    /// <summary>
    /// Записывает строку в поток
    /// </summary>
    /// <param name="bw">Поток</param>
    /// <param name="Str">Строка</param>
    /// <param name="countByteToWrite">Количество байт для записи</param>
    /// <param name="paddingChar">Символ дополнения</param>
    public void WriteString(BinaryWriter bw, string Str, int countByteToWrite, byte paddingChar = 32)
    {
        // A count of 0 means the string's own length; longer strings are cut to the count, shorter
        // ones are padded. For example "AB" with a count of 4 writes 41 42 20 20 using the default
        // space padding.
        if (countByteToWrite == 0)
            countByteToWrite = Str.Length;
        if (Str.Length > countByteToWrite)
            Str = Str.Substring(0, countByteToWrite);
        byte[] arrayByte = win1251.GetBytes(Str);
        for (int index = 0; index < Str.Length; index++)
        {
            bw.Write(arrayByte[index]);
        }
        for (int padIndex = arrayByte.Length; padIndex < countByteToWrite; padIndex++)
        {
            bw.Write(paddingChar);
        }
    }
    /// <summary>
    /// Формирует строку с данными последнего фискального документа закрытой смены
    /// </summary>
    /// <param name="withTotals">Добавлять сумму и номер чека</param>
    /// <returns></returns>
    public string BuildFiscalSummary(bool withTotals)
    {
        // A true value under this settings key turns the summary off; the key is read outside the
        // try, so a missing key throws KeyNotFoundException to the caller.
        if (UnitParamets[StringTable.ajl(1640635407)] == true) return string.Empty;
        byte[] tagReply = null;
        MemoryStream stream = null;
        BinaryWriter bw = null;
        byte[] rx = null;
        string summary = string.Empty;
        UInt32 SesstionNumberClose = 0;
        try
        {
            // Bytes 3 to 6 of the 0xAA11 reply are the last fiscal document number, the same value
            // GetLastFiscalNumber returns; on failure it stays 0.
            rx = ExecuteCommand(0xAA11, CommandAddress, new MemoryStream(), 40000);
            if (!CheckResponseError(null, rx, false, false, StringTable.ajl(1640697612))) SesstionNumberClose = (UInt32)ReadDecimalValue(rx, 3, 4);
            stream = new MemoryStream();
            bw = new BinaryWriter(stream);
            // That document number is sent to 0xAA15 to select the document that the following
            // 0xAA16 queries read from; the 0xAA15 reply itself is ignored and any error it left
            // is cleared.
            WriteNumber(bw, SesstionNumberClose, 4);
            rx = ExecuteCommand(0xAA15, CommandAddress, stream, 40000);
            Error = string.Empty;
            UInt32 CheckNumber = 0;
            UInt32 FiscalSignCheck = 0;
            decimal check = 0;
            DateTime documentDate = default(DateTime);
            Kkm.OFD_DateErrorDoc = default(DateTime);
            stream = new MemoryStream();
            bw = new BinaryWriter(stream);
            WriteNumber(bw, 1012, 4);
            // Each 0xAA16 query sends a four-byte little-endian identifier and reads the value
            // from byte 3 onward; for 1012 bytes 3 to 7 are day, month, year offset, hour and
            // minute.
            tagReply = ExecuteCommand(0xAA16, CommandAddress, stream, 40000);
            //Дата
            if (!CheckResponseError(null, tagReply, false, false, string.Empty))
                documentDate = new DateTime(2000 + tagReply[5], tagReply[4], tagReply[3], tagReply[6], tagReply[7], 0);
            //Получаем общую сумму чеков и скидок
            if (withTotals)
            {
                Kkm.OFD_DateErrorDoc = default(DateTime);
                stream = new MemoryStream();
                bw = new BinaryWriter(stream);
                WriteNumber(bw, 1020, 4);
                tagReply = ExecuteCommand(0xAA16, CommandAddress, stream, 40000);
                if (!CheckResponseError(null, tagReply, false, false, string.Empty))
                    check = ReadDecimalValue(tagReply, 3, 5) / 100;
            }
            //Получаем признак расчёта
            if (withTotals)
            {
                Kkm.OFD_DateErrorDoc = default(DateTime);
                stream = new MemoryStream();
                bw = new BinaryWriter(stream);
                WriteNumber(bw, 1054, 4);
                tagReply = ExecuteCommand(0xAA16, CommandAddress, stream, 40000);
                if (!CheckResponseError(null, tagReply, false, false, string.Empty))
                    CheckNumber = (UInt32)ReadDecimalValue(tagReply, 3, 1);
            }
            //Получаем фискальный признак документа
            Kkm.OFD_DateErrorDoc = default(DateTime);
            stream = new MemoryStream();
            bw = new BinaryWriter(stream);
            WriteNumber(bw, 1077, 4);
            tagReply = ExecuteCommand(0xAA16, CommandAddress, stream, 40000);
            if (!CheckResponseError(null, tagReply, false, false, string.Empty))
                FiscalSignCheck = (UInt32)(((int)tagReply[5] << 24) + ((int)tagReply[6] << 16) + ((int)tagReply[7] << 8) + (int)tagReply[8]);
            // The amount's decimal comma is replaced with a point, so the output does not depend
            // on the current culture's separator. Values whose query failed appear as their
            // defaults: DateTime.MinValue, 0, or an empty number.
            summary = StringTable.ajl(1640635420) + documentDate.ToString(StringTable.ajl(1640635435))
                + (withTotals ? StringTable.ajl(1640635453) + check.ToString(StringTable.ajl(1640635595)).Replace(',', '.') : string.Empty)
                + StringTable.ajl(1640635600) + Kkm.Fn_Number
                + StringTable.ajl(1640635613) + SesstionNumberClose.ToString(StringTable.ajl(1640656626))
                + StringTable.ajl(1640635627) + FiscalSignCheck.ToString(StringTable.ajl(1640656626))
                + (withTotals ? StringTable.ajl(1640635632) + CheckNumber.ToString() : string.Empty);
        }
        catch (Exception) { summary = StringTable.ajl(1640499048); }
        return summary;
    }
    /// <summary>
    /// Возвращает номер номер последнего фискального документа в ФН
    /// </summary>
    public override uint GetLastFiscalNumber()
    {
        // Returns 0 on any failure, so callers cannot tell an error apart from an empty storage.
        byte[] rx = ExecuteCommand(0xAA11, CommandAddress, new MemoryStream(), 40000);
        if (CheckResponseError(null, rx, false, false, StringTable.ajl(1640498997))) return 0;
        return (uint)ReadDecimalValue(rx, 3, 4);
    }
    /// <summary>
    /// Читает зарегистрированную информацию для активации ККМ
    /// </summary>
    /// <param name="DocNumber">номер запрашиваемого документа</param>
    /// <param name="SelectValues">Tаблица номеров полей с их типами</param>
    public override System.Collections.Generic.Dictionary<int, object> GetRegisterCheck(uint DocNumber, Dictionary<int, System.Type> SelectValues)
    {
        // Opened here and closed only at the end if this call opened it; error returns before that
        // close it through CheckResponseError's port_used argument.
        bool CloseAtPort = PortOpen();
        if (CheckResponseError(null, null, CloseAtPort, false, string.Empty)) return null;
        byte[] rx;
        Dictionary<int, object> ReturnData = new Dictionary<int, object>();
        ReturnData.Add(1059, new List<Dictionary<int, object>>());
        // Читаем заголовок  фискального документа из фискального накопителя
        byte[] header = null;
        MemoryStream stream = new MemoryStream();
        BinaryWriter bw = new BinaryWriter(stream);
        // The document number is written as a four-byte little-endian Int32 to select the document
        // that the per-field queries read.
        bw.Write((Int32)DocNumber);          //Номер фискального документа
        header = ExecuteCommand(0xAA15, FiscalAddress, stream, 40000);
        if (CheckResponseError(null, header, CloseAtPort, false, string.Empty)) return null;
        // Читаем фискальный документ из фискального накопителя по всем номерам
        foreach (KeyValuePair<int, System.Type> row in SelectValues)
        {
            //Номера полей
            stream = new MemoryStream();
            bw = new BinaryWriter(stream);
            bw.Write((int)row.Key);
            rx = ExecuteCommand(0xAA16, FiscalAddress, stream, 40000);
            // A failed query or a reply of three bytes or fewer skips that field and clears Error,
            // so one missing field does not block the rest.
            if (CheckResponseError(null, rx, false, false, string.Empty) || rx.Length <= 3)
            {
                Error = string.Empty;
                continue;
            }
            // The value starts at reply byte 3; numeric types pass everything after byte 3 to
            // NumberFromArray.
            if (row.Value == typeof(byte)) ReturnData[row.Key] = (byte)rx[3];
            else if (row.Value == typeof(uint))
            {
                ReturnData[row.Key] = (uint)NordeTo.Unit.NumberFromArray(rx, 3, rx.Length - 3);
                if (row.Key == 1077)
                {
                    // Overrides the generic decode for 1077 with big-endian bytes 5 to 8, matching
                    // BuildFiscalSummary.
                    ReturnData[1077] = (uint)(((UInt32)rx[5] << 24) + ((UInt32)rx[6] << 16) + ((UInt32)rx[7] << 8) + rx[8]);
                }
            }
            else if (row.Value == typeof(int)) ReturnData[row.Key] = (int)NordeTo.Unit.NumberFromArray(rx, 3, rx.Length - 3);
            else if (row.Value == typeof(decimal))
            {
                // Key 1023 is scaled by 1000 and every other decimal key by 100; for example 1500
                // gives 1.5 for 1023 and 15 for the others.
                decimal check = (decimal)NordeTo.Unit.NumberFromArray(rx, 3, rx.Length - 3);
                if (row.Key == 1023)
                    ReturnData[row.Key] = check / 1000;
                else ReturnData[row.Key] = check / 100;
            }
            else if (row.Value == typeof(string)) ReturnData[row.Key] = (string)ReadString(rx, 3, rx.Length - 3, false);
            else if (row.Value == typeof(DateTime)) ReturnData[row.Key] = new DateTime(2000 + rx[5], rx[4], rx[3], rx[6], rx[7], 0);
        }
        // Читаем тег фискального документа из фискального накопителя
        stream = new MemoryStream();
        bw = new BinaryWriter(stream);
        bw.Write((Int32)DocNumber);	//Номер фискального документа
        // A failure here still returns the fields gathered so far, but without key 0.
        rx = ExecuteCommand(0xAA17, FiscalAddress, stream, 40000);
        if (CheckResponseError(null, rx, CloseAtPort, false, string.Empty)) return ReturnData;
        // Key 0 receives the single byte at reply offset 3 of the 0xAA17 reply.
        ReturnData[0] = (Int32)NordeTo.Unit.NumberFromArray(rx, 3, 1);
        if (CloseAtPort) PortClose();
        return ReturnData;
    }
    /// <summary>
    /// Выполняет одиночную команду по протоколу (короткого посылания)
    /// </summary>
    /// <param name="comand">Код команды</param>
    /// <param name="password">Пароль оператора для команд ККТ</param>
    /// <param name="data">Данные для кассы</param>
    /// <param name="timeout">Таймаут на ожидание</param>
    /// <returns>Принятую информацию</returns>
    public byte[] ExecuteCommand(uint comand, string password, MemoryStream data, int timeout)
    {
        // Counts retries triggered by reply status 0x50: up to 50 more attempts 100 ms apart,
        // about five seconds of waiting on top of the commands themselves.
        int ctf = 0;
        byte[] rx = null;
        while (true)
        {
            bool close_port = false;
            int i = 0;
            // Up to ten PortOpen attempts, with Error cleared before each; the loop stops on the
            // first true. If every attempt returns false without setting Error, the command is
            // still sent and the port is not closed here afterwards.
            for (; i < 10; i++)
            {
                Error = string.Empty;
                close_port = PortOpen();
                if (close_port) break;
            }
            if (i > 0)
                Log.WriteLine(StringTable.ajl(1640499196) + i.ToString());
            // Every early return in this method sends back an empty array with Error set, so
            // callers must let CheckResponseError test Error before reading reply bytes.
            if (Error != string.Empty)
            {
                return new byte[0];
            }
            rx = null;
            try
            {
                // The caller's timeout applies to the wait for the reply; SendFrame sets its own
                // 500 ms timeouts, and ReceiveResponse sets this value again before reading.
                SetReadTimeout(timeout);
                SendFrame(comand, password, data);
                if (Error != string.Empty)
                {
                    return new byte[0];
                }
                rx = ReceiveResponse(timeout);
                if (Error != string.Empty)
                {
                    return new byte[0];
                }

            }
            catch (Exception ex)
            {
                // The original exception is replaced by a new Exception carrying only a message,
                // so its type and stack trace do not reach the caller.
                throw new Exception(NordeTo.Global.GetErrorMessagee(ex));
            }
            finally
            {
                // Closes only a port this call opened, so a port opened earlier by a caller such
                // as GetRegisterCheck stays open.
                if (close_port) PortClose();
            }
            byte status = 0;
            // The reply starts with the echoed command code, so the status byte follows it: byte 1
            // for one-byte codes, byte 2 for two-byte codes.
            if (comand <= 0xFF)
            {
                if (rx.Length >= 2)
                    status = rx[1];
            }
            else
            {
                if (rx.Length >= 3)
                    status = rx[2];
            }
            // Status 0x50 triggers another full open-send-receive cycle after the sleep; any other
            // status, including an error code, is returned for CheckResponseError to judge.
            if (status != 0x50 || ctf >= 50) break;
            ctf++;
            Thread.Sleep(100);
        }
        return rx;
    }
    /// <summary>
    /// Отправка пакета
    /// </summary>
    /// <param name="comand">Код комманды</param>
    /// <param name="password">Пароль оператора для команд ККТ</param>
    /// <param name="data">Данные для кассы</param>
    /// <returns></returns>
    public bool SendFrame(uint comand, string password, MemoryStream data)
    {
        try
        {
            MemoryStream frame = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(frame);
            int checksum;
            int passwordValue = 0;
            // A null or empty password gives the value 0; a non-numeric one sets Error and returns
            // before anything is sent.
            if (password != string.Empty && password != null)
            {
                try
                {
                    passwordValue = int.Parse(password);
                }
                catch
                {
                    Error = StringTable.ajl(1640498773);
                    return false;
                }
            }
            Error = string.Empty;
            // Mode 2 (serial) frames start with 0x02 and end with an XOR checksum; mode 1 sends
            // only the length byte, command, password and data.
            if (Connection.Mode == (KkmDriverBase.ConnectionParams.ConnectionState)(2))
                bw.Write((byte)0x02);
            if (comand <= 0xFF)
            {
                // The length counts the command bytes, the four password bytes and the data, but
                // not the start, length or checksum bytes; the cast to byte wraps any total above
                // 255.
                bw.Write((byte)(1 + (password != null ? 4 : 0) + data.Length));
                bw.Write((byte)comand);
            }
            else
            {
                bw.Write((byte)(2 + (password != null ? 4 : 0) + data.Length));
                // Two-byte codes go high byte first, so 0xAA1E is sent as AA 1E, while the
                // password and data that follow are little-endian.
                bw.Write((byte)((comand & 0xFF00) >> 8));
                bw.Write((byte)(comand & 0xFF));
            }
            if (password != null)
                bw.Write(passwordValue);
            bw.Write(data.ToArray());
            if (Connection.Mode == (KkmDriverBase.ConnectionParams.ConnectionState)(2))
            {
                byte[] buf = frame.ToArray();
                checksum = 0;
                // The XOR runs from the length byte to the end, skipping the start byte. For
                // example command 0x11, password 0 and no data give 02 05 11 00 00 00 00, and 05
                // XOR 11 = 0x14 is appended.
                for (int index = 1; index < buf.Length; index++)
                {
                    int val = buf[index];
                    checksum ^= val;
                }
                bw.Write((byte)checksum);
            }
            byte received = 0;
            SetReadTimeout(500);
            SetWriteTimeout(500);
            // Before sending, stale bytes are read until a read times out after 500 ms; if any
            // arrived, an ACK (0x06) is sent so the device stops resending them.
            if (Connection.Mode == (KkmDriverBase.ConnectionParams.ConnectionState)(2))
            {
                int ctf = 0;
                StringBuilder dt = new StringBuilder();
                try
                {
                    while (true)
                    {
                        received = ReadByte(true);
                        ctf++;
                        dt.Append(received.ToString(StringTable.ajl(1640498704)));
                        dt.Append(' ');
                    }
                }
                catch (Exception)
                {
                    if (ctf > 0) WriteBytes(new byte[] { 6 }, 0, 1);
                    received = 0;
                }
            }
            // In mode 2 the device must answer with 0x06 within 500 ms, otherwise Error is set and
            // the reply is never read.
            WriteBytes(frame.ToArray(), 0, (int)frame.Length);
            if (Connection.Mode == (KkmDriverBase.ConnectionParams.ConnectionState)(2))
            {
                try
                {
                    received = ReadByte(false);
                }
                catch (Exception)
                {
                    received = 0;
                }
                if (received != 6)
                {
                    Error = StringTable.ajl(1640635331);
                    Log.WriteLine(Error);
                    return false;
                }
            }
        }
        catch
        {
            // Any exception in building or sending the frame becomes an error text; with that
            // setting on, it also marks the unit uninitialized so the next operation runs
            // InitDevice again.
            Error = StringTable.ajl(1640695987);
            Log.WriteLine(Error);
            if (NordeTo.Global.Settings.SetNotActiveOnError) IsInit = false;
            return false;
        }
        return true;
    }
    /// <summary>
    /// Чтение пакета после отправки
    /// </summary>
    /// <param name="timeout">Таймаут</param>
    /// <returns>Байты из пакета</returns>
    public byte[] ReceiveResponse(int timeout)
    {
        // Returns the payload only, without the start, length and checksum bytes, so index 0 is
        // the echoed command code. Every failure returns the bytes read so far with Error set.
        Error = string.Empty;
        MemoryStream response = new MemoryStream();
        byte received = 0;
        byte[] rx;
        int index;
        byte length = 0;
        response = new MemoryStream();
        BinaryWriter bw = new BinaryWriter(response);
        SetReadTimeout(timeout);
        SetWriteTimeout(500);
        if (Connection.Mode == (KkmDriverBase.ConnectionParams.ConnectionState)(2))
        {
            try
            {
                // The first byte waits up to the caller's timeout; the payload bytes after the
                // length get only 500 ms each.
                received = ReadByte(false);
            }
            catch (Exception)
            {
                Error = StringTable.ajl(1640635327);
                Log.WriteLine(Error);
                if (NordeTo.Global.Settings.SetNotActiveOnError) IsInit = false;
                return response.ToArray();
            }
            if (received != 0x02)
            {
                Error = StringTable.ajl(1640634886);
                Log.WriteLine(Error);
                if (NordeTo.Global.Settings.SetNotActiveOnError) IsInit = false;
                return response.ToArray();
            }
        }
        try
        {
            // In mode 1 the first byte is the length; a length of 0 returns an empty array without
            // Error being set.
            length = ReadByte(false);
        }
        catch (Exception e)
        {
            Error = StringTable.ajl(1640498719) + e.Message;
            Log.WriteLine(Error);
            if (NordeTo.Global.Settings.SetNotActiveOnError) IsInit = false;
            return response.ToArray();
        }
        SetReadTimeout(500);
        byte checksum;
        for (index = 0; index < length; index++)
        {
            try
            {
                received = ReadByte(false);
            }
            catch (Exception)
            {
                Error = StringTable.ajl(1640635028);
                Log.WriteLine(Error);
                if (NordeTo.Global.Settings.SetNotActiveOnError) IsInit = false;
                return response.ToArray();
            }
            bw.Write(received);
        }
        if (Connection.Mode == (KkmDriverBase.ConnectionParams.ConnectionState)(2))
        {
            try
            {
                received = ReadByte(false);
            }
            catch (Exception)
            {
                Error = StringTable.ajl(1640634723);
                Log.WriteLine(Error);
                if (NordeTo.Global.Settings.SetNotActiveOnError) IsInit = false;
                return response.ToArray();
            }
            rx = response.ToArray();
            // Checksum is the XOR of the length and all payload bytes, the same rule SendFrame
            // uses. For example length 03 with payload 11 00 05 gives 03 XOR 11 XOR 00 XOR 05 =
            // 0x17.
            checksum = (byte)((0 ^ length));
            for (int i = 0; i < rx.Length; i++)
            {
                checksum ^= rx[i];
            }
            // A match is acknowledged with 0x06; a mismatch sets Error without an ACK, and the
            // payload is still returned.
            if (checksum == received)
            {
                byte[] buf = new byte[] { 6 };
                WriteBytes(buf, 0, 1);
            }
            else
            {
                Error = StringTable.ajl(1640695791);
                Log.WriteLine(Error);
            }
        }
        return response.ToArray();
    }

    /// <summary>
    /// Открывает порт
    /// </summary>
    /// <param name="par">Проверка чётности</param>
    /// <returns></returns>
    public override bool PortOpen(Parity par = Parity.None)
    {
		// Mode 0 means WriteParametsToUnits found no known connection type, so no port is opened
		// and an error is logged.
		if ((int)Connection.Mode == 0)
		{
			Error = StringTable.ajl(1640635203);
			Log.WriteLine(Error);
			return false;
		}
		return base.PortOpen(par);
	}
    /// <summary>
    /// Закрывает порт
    /// </summary>
    public override bool PortClose()
    {
        // Same mode-0 refusal as PortOpen.
        if ((int)Connection.Mode == 0)
        {
            Error = StringTable.ajl(1640635203);
            Log.WriteLine(Error);
            return false;
        }
        return base.PortClose();
    }
    /// <summary>
    /// Проверяет поля на наличие ошибок или статуса не "Ожидание печати следующего документа"
    /// </summary>
    /// <param name="rezultCommand">Результирующая структура</param>
    /// <param name="rx">Ответ устройства</param>
    /// <param name="port_used">Надо закрывать порт</param>
    /// <param name="onlypaperunit">Проверяет наличие бумаги после проверки основных параметров</param>
    /// <param name="message">Сообщение об ошибке</param>
    /// <returns>Да - есть ошибка</returns>
    public bool CheckResponseError(NordeTo.Unit.RezultCommandKKm rezultCommand, byte[] rx, bool port_used, bool onlypaperunit, string message)
    {
        // Checks in two stages: a transport error in Error wins first, and only then is the status
        // byte inside rx examined. It returns true on error and false otherwise.
        string error = string.Empty;
        if (Error != string.Empty)
        {
            //Запрашиваем полный статус устройства
            if (onlypaperunit)
            {
                // Error is saved and cleared around the 0x88 call, whose reply is discarded, and
                // then restored so the original failure text survives.
                error = Error;
                Error = string.Empty;
                //Доливаем его в ошибку
                ExecuteCommand(0x88, CommandAddress, new MemoryStream(), 40000);
                Error = error;
            }
            //Печать прервана
            if (port_used) PortClose();
            // Only with a result object is Error wrapped with the message; calls with null leave
            // the raw text, and their message argument has no effect in this stage.
            if (rezultCommand != null)
            {
                rezultCommand.Status = NordeTo.Unit.ExecuteStatus.Error;
                Error = message + StringTable.ajl(1640633860) + Error + StringTable.ajl(1640660548);
            }
            return true;
        }
        // A null rx means the caller wanted only the transport check, so no status byte is read.
        if (rx == null) return false;
        int codeIndex = 1;
        // Replies starting with 0x00, 0xAA or 0xFF echo a two-byte command code, so the status
        // sits at byte 2; otherwise at byte 1.
        if (rx != null) { if (rx[0] == 255 || rx[0] == 0 || rx[0] == 0xAA) codeIndex = 2; }
        if (rx != null && rx[codeIndex] != 0)
        {
            // ReportErrorCode replaces Error with the full text, so the message argument ends up
            // there even when the result object is null.
            ReportErrorCode(rx[codeIndex], message, rx);
            //Запрашиваем полный статус устройства
            if (onlypaperunit)
            {
                error = Error;
                Error = string.Empty;
                //Доливаем его в ошибку
                ExecuteCommand(0x88, CommandAddress, new MemoryStream(), 40000);
                Error = error;
            }
            //Печать прервана
            if (port_used) PortClose();
            if (rezultCommand != null) rezultCommand.Status = NordeTo.Unit.ExecuteStatus.Error;
            return true;
        }
        return false;
    }
    /// <summary>
    /// Формирует текст ошибки по коду ответа устройства
    /// </summary>
    /// <param name="positionData">Код ошибки</param>
    /// <param name="messageError">Сообщение об ошибки</param>
    /// <param name="mes">Ответ устройства</param>
    /// <returns>Да - есть ошибка</returns>
    public bool ReportErrorCode(byte positionData, string messageError, byte[] mes)
    {
        string extraLines;
        // Fallback text for status codes not listed in the switch.
        string errorText = StringTable.ajl(1640634050);
        switch (positionData)
        {
            case 0x00:
                errorText = StringTable.ajl(1640731640);
                break;
            case 0x01:
                errorText = StringTable.ajl(1640731203);
                break;
            case 0x02:
                errorText = StringTable.ajl(1640498916);
                break;
            case 0x03:
                errorText = StringTable.ajl(1640730463);
                break;
            case 0x04:
                errorText = StringTable.ajl(1640730494);
                break;
            case 0x05:
                errorText = StringTable.ajl(1640730561);
                break;
            case 0x06:
                errorText = StringTable.ajl(1640730504);
                break;
            case 0x07:
                errorText = StringTable.ajl(1640730179);
                break;
            case 0x08:
                errorText = StringTable.ajl(1640730118);
                break;
            case 0x09:
                errorText = StringTable.ajl(1640730265);
                break;
            case 0x10:
                errorText = StringTable.ajl(1640729984);
                break;
            case 0x11:
                errorText = StringTable.ajl(1640729677);
                break;
            case 0x12:
                errorText = StringTable.ajl(1640729622);
                break;
            case 0x14:
                errorText = StringTable.ajl(1640729435);
                break;
            case 0x15:
                errorText = StringTable.ajl(1640729542);
                break;
            case 0x16:
                errorText = StringTable.ajl(1640729141);
                break;
            case 0x17:
                errorText = StringTable.ajl(1640729234);
                break;
            case 0x20:
                errorText = StringTable.ajl(1640729045);
                break;
            case 0x26:
                errorText = StringTable.ajl(1640729010);
                break;
            case 0x28:
                errorText = StringTable.ajl(1640728599);
                break;
            case 0x29:
                errorText = StringTable.ajl(1640728722);
                break;
            case 0x33:
                errorText = StringTable.ajl(1640728445);
                break;
            case 0x34:
                errorText = StringTable.ajl(1640728524);
                break;
            case 0x37:
                errorText = StringTable.ajl(1640728567);
                break;
            case 0x39:
                errorText = StringTable.ajl(1640728164);
                break;
            case 0x3C:
                errorText = StringTable.ajl(1640728107);
                break;
            case 0x3D:
                errorText = StringTable.ajl(1640498553);
                break;
            case 0x45:
                errorText = StringTable.ajl(1640727831);
                break;
            case 0x46:
                errorText = StringTable.ajl(1640728052);
                break;
            case 0x49:
                errorText = StringTable.ajl(1640727617);
                break;
            case 0x4A:
                errorText = StringTable.ajl(1640727600);
                break;
            case 0x4D:
                errorText = StringTable.ajl(1640727687);
                break;
            case 0x4F:
                errorText = StringTable.ajl(1640727422);
                break;
            case 0x50:
                errorText = StringTable.ajl(1640727343);
                break;
            case 0x55:
                errorText = StringTable.ajl(1640727460);
                break;
            case 0x5A:
                errorText = StringTable.ajl(1640727163);
                break;
            case 0x5E:
                errorText = StringTable.ajl(1640727232);
                break;
            case 0x5F:
                errorText = StringTable.ajl(1640727287);
                break;
            case 0x6D:
                errorText = StringTable.ajl(1640742897);
                break;
            case 0x72:
                errorText = StringTable.ajl(1640742836);
                break;
            case 0x73:
                errorText = StringTable.ajl(1640742435);
                break;
            case 0x7C:
                errorText = StringTable.ajl(1640742528);
                break;
            case 0x7D:
                errorText = StringTable.ajl(1640742581);
                break;
            case 0x8E:
                errorText = StringTable.ajl(1640742252);
                break;
            case 0xC0:
                errorText = StringTable.ajl(1640742177);
                break;
            case 0xC4:
                errorText = StringTable.ajl(1640742294);
                break;
            case 0xC8:
                errorText = StringTable.ajl(1640741979);
                break;
            case 0xCF:
                errorText = StringTable.ajl(1640741904);
                break;
            case 0xD0:
                errorText = StringTable.ajl(1640498644);
                break;
            case 0xF1:
                errorText = StringTable.ajl(1640498609);
                break;
            case 0xF2:
                errorText = StringTable.ajl(1640498296);
                break;
            case 0xF3:
                errorText = StringTable.ajl(1640498213);
                break;
            case 0xF4:
                errorText = StringTable.ajl(1640498318);
                break;
            case 0xF5:
                errorText = StringTable.ajl(1640498011);
                break;
            case 0xF6:
                errorText = StringTable.ajl(1640498128);
                break;
            case 0xF7:
                errorText = StringTable.ajl(1640498083);
                break;
            case 0xF8:
                errorText = StringTable.ajl(1640497754);
                break;
            case 0xF9:
                errorText = StringTable.ajl(1640742017);
                break;
            case 0xFA:
                errorText = StringTable.ajl(1640741646);
                break;
            case 0xFC:
                errorText = StringTable.ajl(1640741867);
                break;
            case 0xFD:
                errorText = StringTable.ajl(1640741818);
                break;
            case 0xFE:
                errorText = StringTable.ajl(1640741493);
                break;
            case 0xFF:
                errorText = StringTable.ajl(1640741416);
                break;
        }
        extraLines = string.Empty;
        // Extra text lines are fetched with 0x010022 until the reply is short, carries a non-zero
        // status or returns line code 0; there is no count limit. Bytes 3 and 4 are the line code,
        // little-endian, and the rest is a separator-split argument list.
        while (true)
        {
            byte[] rx = ExecuteCommand(0x010022, FiscalAddress, new MemoryStream(), 40000);
            if (rx.Length < 3 || rx[2] != 0) break;
            int lineCode = (int)ReadDecimalValue(rx, 3, 2);
            if (lineCode == 0) break;
            string[] lineArgs = ReadString(rx, 5, rx.Length - 5, false).Split(new string[] { StringTable.ajl(1640497709) }, StringSplitOptions.RemoveEmptyEntries);
            string lineText = string.Empty;
            // Line codes not listed, such as 38, give empty text, which is still appended with a
            // separator.
            switch (lineCode)
            {
                case 1:
                    lineText = StringTable.ajl(1640497722);
                    break;
                case 2:
                    lineText = StringTable.ajl(1640497797);
                    break;
                case 3:
                    lineText = StringTable.ajl(1640497484);
                    break;
                case 4:
                    lineText = StringTable.ajl(1640497423);
                    break;
                case 5:
                    lineText = StringTable.ajl(1640497468);
                    break;
                case 6:
                    lineText = StringTable.ajl(1640497555);
                    break;
                case 7:
                    lineText = StringTable.ajl(1640497226);
                    break;
                case 8:
                    lineText = StringTable.ajl(1640497153);
                    break;
                case 9:
                    lineText = StringTable.ajl(1640497350);
                    break;
                case 10:
                    lineText = StringTable.ajl(1640497287);
                    break;
                case 11:
                    lineText = StringTable.ajl(1640513346);
                    break;
                case 12:
                    lineText = StringTable.ajl(1640513399);
                    break;
                case 13:
                    lineText = StringTable.ajl(1640513502);
                    break;
                case 14:
                    lineText = StringTable.ajl(1640513101);
                    break;
                case 15:
                    lineText = StringTable.ajl(1640513244);
                    break;
                case 16:
                    lineText = StringTable.ajl(1640513199);
                    break;
                case 17:
                    lineText = StringTable.ajl(1640512888);
                    break;
                case 18:
                    lineText = StringTable.ajl(1640512989);
                    break;
                case 19:
                    lineText = StringTable.ajl(1640512936);
                    break;
                case 20:
                    lineText = StringTable.ajl(1640512523);
                    break;
                case 21:
                    lineText = StringTable.ajl(1640512756);
                    break;
                case 22:
                    lineText = StringTable.ajl(1640512693);
                    break;
                case 23:
                    lineText = StringTable.ajl(1640512382);
                    break;
                case 24:
                    lineText = StringTable.ajl(1640512455);
                    break;
                case 25:
                    lineText = StringTable.ajl(1640512432);
                    break;
                case 26:
                    lineText = StringTable.ajl(1640512027);
                    break;
                case 27:
                    lineText = StringTable.ajl(1640512230);
                    break;
                case 28:
                    lineText = StringTable.ajl(1640512191);
                    break;
                case 29:
                    lineText = StringTable.ajl(1640511912);
                    break;
                case 30:
                    lineText = StringTable.ajl(1640511589);
                    break;
                case 31:
                    lineText = StringTable.ajl(1640511530);
                    break;
                case 32:
                    lineText = StringTable.ajl(1640511741);
                    break;
                case 33:
                    lineText = StringTable.ajl(1640511310);
                    break;
                case 34:
                    lineText = StringTable.ajl(1640511273);
                    break;
                case 35:
                    lineText = StringTable.ajl(1640511360);
                    break;
                case 36:
                    lineText = StringTable.ajl(1640511079);
                    break;
                case 37:
                    lineText = StringTable.ajl(1640511036);
                    break;
                case 39:
                    lineText = StringTable.ajl(1640511131);
                    break;
                case 40:
                    lineText = StringTable.ajl(1640510836);
                    break;
                case 41:
                    lineText = StringTable.ajl(1640510939);
                    break;
                case 42:
                    lineText = StringTable.ajl(1640510880);
                    break;
                case 43:
                    lineText = StringTable.ajl(1640510471);
                    break;
                case 44:
                    lineText = StringTable.ajl(1640510656);
                    break;
                case 45:
                    lineText = StringTable.ajl(1640510613);
                    break;
                case 46:
                    lineText = StringTable.ajl(1640510220);
                    break;
                case 47:
                    lineText = StringTable.ajl(1640510375);
                    break;
                case 48:
                    lineText = StringTable.ajl(1640510066);
                    break;
                case 49:
                    lineText = StringTable.ajl(1640510145);
                    break;
                case 50:
                    lineText = StringTable.ajl(1640509726);
                    break;
                case 51:
                    lineText = StringTable.ajl(1640509937);
                    break;
                case 52:
                    lineText = StringTable.ajl(1640509554);
                    break;
                case 53:
                    lineText = StringTable.ajl(1640509589);
                    break;
                case 54:
                    lineText = StringTable.ajl(1640509196);
                    break;
                case 55:
                    lineText = StringTable.ajl(1640509415);
                    break;
                case 56:
                    lineText = StringTable.ajl(1640509346);
                    break;
                case 57:
                    lineText = StringTable.ajl(1640508939);
                    break;
                case 58:
                    lineText = StringTable.ajl(1640509166);
                    break;
                case 59:
                    lineText = StringTable.ajl(1640508755);
                    break;
                case 60:
                    lineText = StringTable.ajl(1640508722);
                    break;
                case 61:
                    lineText = StringTable.ajl(1640508905);
                    break;
                case 62:
                    lineText = StringTable.ajl(1640508840);
                    break;
                case 63:
                    lineText = StringTable.ajl(1640508539);
                    break;
                case 64:
                    lineText = StringTable.ajl(1640508624);
                    break;
                case 65:
                    lineText = StringTable.ajl(1640508607);
                    break;
                case 66:
                    lineText = StringTable.ajl(1640508202);
                    break;
                case 67:
                    lineText = StringTable.ajl(1640508309);
                    break;
                case 68:
                    lineText = StringTable.ajl(1640507920);
                    break;
                case 69:
                    lineText = StringTable.ajl(1640508101);
                    break;
            }
            // Each argument replaces the next '?' in order; for a template "a ? b ?" with
            // arguments 1 and 2 the result is "a 1 b 2". Extra arguments with no '?' left are
            // ignored.
            foreach (string arg in lineArgs)
            {
                int mark = lineText.IndexOf('?');
                if (mark != -1)
                    lineText = lineText.Substring(0, mark) + arg + lineText.Substring(mark + 1);
            }
            extraLines = extraLines + (extraLines.Length == 0 ? string.Empty : StringTable.ajl(1640651377)) + lineText;
        }
        // When extra lines exist they make up the whole message, and the numeric code and
        // command-specific details below are not added.
        if (extraLines != string.Empty)
        {
            Error = errorText + StringTable.ajl(1640636943) + extraLines + StringTable.ajl(1640660548);
            return true;
        }

        string details = string.Empty;
        UInt32 replyCommand = 0;
        if (mes != null)
        {
            // Rebuilds the replied command code: for a reply starting AA 00 this gives (0xAA << 8)
            // | 0x00 = 0xAA00, while a one-byte code such as 0x8D stays as read.
            replyCommand = mes[0];
            if (replyCommand == 0x00 || replyCommand == 0xAA || replyCommand == 0xFF)
                replyCommand = (replyCommand << 8) | mes[1];
        }
        // For code 0x33 several detail texts are added depending on the replied command; one is
        // added for every command.
        if (positionData == 0x33)
        {
            if (replyCommand == 0x80 || replyCommand == 0x81 || replyCommand == 0x82 || replyCommand == 0x83)
                details += StringTable.ajl(1640508144);
        }
        if (positionData == 0x33 && replyCommand == 0x8D)
        {
            details += StringTable.ajl(1640507771);
        }
        if (positionData == 0x33 && replyCommand == 0xAA36)
        {
            details += StringTable.ajl(1640507771);
        }
        if (positionData == 0x33)
        {
            details += StringTable.ajl(1640507710);
        }
        if (positionData == 0x33)
        {
            if (replyCommand == 0xAA00 || replyCommand == 0xAA01)
            {
                details += StringTable.ajl(1640507827);
                details += StringTable.ajl(1640507406);
                details += StringTable.ajl(1640507623);
                details += StringTable.ajl(1640507236);
                details += StringTable.ajl(1640507325);
                details += StringTable.ajl(1640506934);
            }
        }
        if (positionData == 0x39)
        {
            // For code 0x39, bits 0 to 6 of status byte 16 each add one detail text; if the status
            // read fails, no details are added.
            byte[] status = ExecuteCommand(0x0011, CommandAddress, new MemoryStream(), 40000);
            if (!CheckResponseError(null, status, false, false, StringTable.ajl(1640500055)))
            {
                if ((status[16] & 0b0000_0001) > 0) details += StringTable.ajl(1640506733);
                if ((status[16] & 0b0000_0010) > 0) details += StringTable.ajl(1640506652);
                if ((status[16] & 0b0000_0100) > 0) details += StringTable.ajl(1640506835);
                if ((status[16] & 0b0000_1000) > 0) details += StringTable.ajl(1640506760);
                if ((status[16] & 0b0001_0000) > 0) details += StringTable.ajl(1640506437);
                if ((status[16] & 0b0010_0000) > 0) details += StringTable.ajl(1640506382);
                if ((status[16] & 0b0100_0000) > 0) details += StringTable.ajl(1640506585);
            }
        }
        // The code is added to the string as a number, so it appears in decimal: 0x33 shows as 51.
        Error = messageError + StringTable.ajl(1640636943) + positionData + StringTable.ajl(1640636949) + errorText + details + StringTable.ajl(1640636971);
        return true;
    }

    /// <summary>
    /// Выводит текст на устройство
    /// </summary>
    /// <returns></returns>
    public void SendDisplayText()
    {
        MemoryStream stream = new MemoryStream();
        BinaryWriter bw = new BinaryWriter(stream);
        bw.Write((byte)1);
        WriteStringField(bw, StringTable.ajl(1640506502), 17);
        ExecuteCommand(0x010020, FiscalAddress, stream, 40000);
    }
    /// <summary>
    /// Записывает строку в поток
    /// </summary>
    /// <param name="bw">Поток</param>
    /// <param name="Str">Строка</param>
    /// <param name="countByteToWrite">Количество байт для записи</param>
    /// <param name="paddingChar">Символ дополнения</param>
    void WriteStringField(BinaryWriter bw, string Str, int countByteToWrite, byte paddingChar = 32)
    {
        // Passes through to WriteString with the same count and padding rules.
        WriteString(bw, Str, countByteToWrite, paddingChar);
    }
    /// <summary>
    /// Записывает число в поток
    /// </summary>
    /// <param name="bw">Поток</param>
    /// <param name="Numeral">Число</param>
    /// <param name="countByteToWrite">Количество байт для записи</param>
    void WriteNumberField(BinaryWriter bw, decimal Numeral, byte countByteToWrite)
    {
        // Passes through to WriteNumber, so the same fraction truncation and little-endian byte
        // order apply.
        WriteNumber(bw, Numeral, countByteToWrite);
    }
    /// <summary>
    /// Записывает настройки в регистр кассира
    /// </summary>
    /// <returns></returns>
    bool SendTagField(int intShifrPort, int intNoUnit, int bytNoRow, object objInfo, int intNoUnit2 = 0)
    {
        // Passes straight through, returning SendTagCommand's result unchanged.
        return SendTagCommand(intShifrPort, intNoUnit, bytNoRow, objInfo, intNoUnit2);
    }
}
