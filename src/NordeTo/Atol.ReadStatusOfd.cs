/*
 * Reads the fiscal storage and data-operator status of a cash register over its serial port and
 * fills the shared Kkm object, which later callers read. The steps run in a fixed order: open the
 * port, read the storage number, switch to mode 4 to read table 19, return to mode 0, then run
 * register, tag and raw 0xA4 queries. Most failed optional reads clear Error so a later check sees
 * only its own failure. Full adds a longer block that runs only while IsReplyPending is false, and
 * ReadInfoGer adds a registration summary. The port is closed at the end only if this call opened
 * it.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;

namespace NordeTo
{
    public partial class Atol : KkmDriverBase
    {
        override public void ReadStatusOFD(bool Full = false, bool ReadInfoGer = false, bool NoInit = false)
        {
            if (!IsOfdSupported)
                return;
            Error = string.Empty;

            byte[] res;

            // The flag is kept so the method closes the port at the end only when this call opened
            // it.
            bool PortClosed = PortOpen(Parity.None);
            // Only the port-state flag is passed, so an early return here comes before any command
            // is sent to the device.
            if (IsCommandBad(null, null, PortClosed))
                return;

            // Register 47 is tried first. If it sets Error, command 0xA4 with argument 49 is the
            // fallback, read as 16 characters from offset 2.
            Kkm.Fn_Number = GetValueInRegistr(47, 0, 0, typeof(string), 16, 0);
            if(Error != string.Empty)
            { 
                res = RunCommand(0xA4, new MemoryStream(new byte[] { 49 }), true);
                if (!IsCommandBad(butRes: res, isPortClose: false, error: "\u0427\u0442\u0435\u043d\u0438\u0435 \u043d\u043e\u043c\u0435\u0440\u0430\u0020\u0424\u041d"))
                    Kkm.Fn_Number = StringFromStream(res, 2, 16, false);
                // Error is cleared whether or not the fallback worked, so a missing number never
                // stops the status read.
                Error = string.Empty;
            }

            // Table 19 is read inside mode 4; leaving early here skips every later field and
            // closes the port if this call opened it.
            if (!EnterMode(4))
            {
                if (PortClosed) PortClose();
                return;
            }

            Kkm.UrlOfd = GetValueInTable(19, 1, 6, typeof(string), 0);

            Kkm.UrlServerOfd = GetValueInTable(19, 1, 1, typeof(string), 0);

            byte[] bPortServer = GetValueInTable(19, 1, 2, typeof(byte[]), 2);
            // The port is big-endian in bytes 2 and 3 of the reply. For example 0x1F, 0x90 gives
            // 31*256+144 = 8080.
            Kkm.PortServerOfd = (bPortServer[2] * 256 + bPortServer[3]).ToString();

            // The result is ignored; the remaining reads go ahead even if the device stays in mode
            // 4.
            EnterMode(0);

            if (SettDr.TypeDevice.UnitDevice == TypeDevice.enUnitDevice.KktUmka)
            {
                // For this one device type, command 0xDC is sent with a single zero byte. Any
                // error it leaves is cleared at the next step after the tag read.
                res = RunCommand(0xDC, new MemoryStream(new byte[1]), true);
                if (!IsCommandBad(butRes: res, isPortClose: false, error: "\u0421\u0442\u0430\u0442\u0443\u0441\u0020\u044d\u043a\u043e\u043d\u043e\u043c\u0438\u0437\u0430\u0446\u0438\u0438"))
                    Error = string.Empty;
            }

            Kkm.UrlTax = ReadProp(1060, typeof(string));
            Error = string.Empty;

            // When tag 1060 gives nothing, field 8 of table 19 is used instead. The value is then
            // trimmed, and null becomes empty.
            if ((Kkm.UrlTax == null) || (Kkm.UrlTax == string.Empty))
            {
                Kkm.UrlTax = GetValueInTable(19, 1, 8, typeof(string), 0);
                Error = string.Empty;
            }

            Kkm.UrlTax = (Kkm.UrlTax ?? string.Empty).Trim();

            if (Full && !IsReplyPending)
            {
                try
                {
                    // Byte 2 of register 54 becomes FfdSupportVersion. An error, a reply under 3
                    // bytes or an exception all fall back to 1.
                    byte[] res1 = GetValueInRegistr(54, 0, 0, typeof(byte[]), 0);
                    if ((Error == string.Empty) && (res1.Length >= 3))
                        Kkm.FfdSupportVersion = (int)res1[2];
                    else
                        Kkm.FfdSupportVersion = (int)1;
                }
                catch
                {
                    Kkm.FfdSupportVersion = (int)1;
                }
                Error = string.Empty;

                res = RunCommand(0xA4, new MemoryStream(new byte[] { 67 }), true);
                // Sub-requests 1 to 19 are sent in turn, and each reply longer than 40 bytes
                // replaces res. The loop stops at the first short reply. If requests 1 and 2 are
                // long and 3 is short, res ends up as the reply to request 2.
                for (int i = 1; i < 20; i++)
                {
                    byte[] Res1 = RunCommand(0xA4, new MemoryStream(new byte[] { 67, (byte)i }), true);
                    if (Res1.Length <= 40)
                        break;
                    res = Res1;
                }
                Error = string.Empty;

                // Index 40 is read further down, so at least 41 bytes are needed.
                if (res.Length > 40)
                {
                    Kkm.TaxVariant = string.Empty;
                    byte b = res[39];
                    // Bits 0 to 5 of byte 39 become a comma list of their indices. For example
                    // 0x05 gives "0,2".
                    for (int index = 0; index <= 5; index++)
                    {
                        if ((b >> index & 1) == 1)
                        {
                            if (Kkm.TaxVariant != string.Empty)
                                Kkm.TaxVariant += (",");
                            Kkm.TaxVariant += (index.ToString());
                        }
                    }
                    Kkm.RegNumber = StringFromStream(res, 18, 20).Trim();

                    // Byte 40 holds six flags, in bits 0 to 5 from EncryptionMode to InternetMode.
                    Kkm.EncryptionMode = (res[40] & 1) > 0;
                    Kkm.OfflineMode = (res[40] & 2) > 0;
                    Kkm.AutomaticMode = (res[40] & 4) > 0;
                    Kkm.ServiceMode = (res[40] & 8) > 0;
                    Kkm.BSOMode = (res[40] & 16) > 0;
                    Kkm.InternetMode = (res[40] & 32) > 0;
                }

                // These thresholds check FfdVersion, not the FfdSupportVersion read above.
                if (Kkm.FfdVersion >= 2)
                {
                    byte? nSignOfAgent = ReadPropReg(1057, typeof(byte));
                    // A missing tag counts as 0, so SignOfAgent becomes empty rather than the
                    // method failing.
                    if (!nSignOfAgent.HasValue)
                    {
                        nSignOfAgent = 0;
                        Error = string.Empty;
                    }
                    Kkm.SignOfAgent = string.Empty;
                    // Bits 0 to 6 are scanned here, one more bit than for TaxVariant.
                    for (int index = 0; index <= 6; index++)
                    {
                        if (((int?)nSignOfAgent >> index & 1) == 1)
                        {
                            if (Kkm.SignOfAgent != string.Empty)
                                Kkm.SignOfAgent += (",");
                            Kkm.SignOfAgent += (index.ToString());
                        }
                    }

                    byte? PrinterAutomatic = ReadPropReg(1221, typeof(byte));
                    if (!PrinterAutomatic.HasValue)
                    {
                        PrinterAutomatic = 0;
                        Error = string.Empty;
                    }
                    Kkm.PrinterAutomatic = (int?)PrinterAutomatic > 0;
                }

                if (Kkm.FfdVersion >= 3)
                {
                    // A lifted comparison of a null byte? with 0 gives false, so a missing tag
                    // reads as false.
                    Kkm.SignOfGambling = ReadPropReg(1193, typeof(byte)) > 0;
                    Kkm.SignOfLottery = ReadPropReg(1126, typeof(byte)) > 0;
                    Kkm.SaleExcisableGoods = ReadPropReg(1207, typeof(byte)) > 0;
                }

                Kkm.InnOfd = ReadProp(1017, typeof(string));

                Kkm.AddressSettle = ReadProp(1009, typeof(string));

                Kkm.AutomaticNumber = ReadProp(1036, typeof(string));

                // Errors from the three tag reads above are dropped here, so they do not reach the
                // checks below.
                Error = string.Empty;
                if (Kkm.FfdVersion >= 2)
                    Kkm.PlaceSettle = ReadProp(1187, typeof(string));
                else
                    Kkm.PlaceSettle = string.Empty;

                if (Kkm.FfdVersion >= 2)
                    Kkm.SenderEmail = ReadProp(1117, typeof(string));
                else
                    Kkm.SenderEmail = string.Empty;

                if (Kkm.FfdVersion >= 2)
                    Kkm.NameOFD = ReadProp(1046, typeof(string));
                else
                    Kkm.NameOFD = string.Empty;

                Kkm.FN_DateEnd = new DateTime();
                res = RunCommand(0xA4, new MemoryStream(new byte[] { 50 }), true);
                if (!IsCommandBad(butRes: res, isPortClose: false, error: string.Empty))
                {
                    try
                    {
                        // Bytes 2 to 4 are year-from-2000, month and day. For example 30, 12, 31
                        // gives 31.12.2030. An invalid date throws, and the default DateTime set
                        // above stays.
                        Kkm.FN_DateEnd = new DateTime((int)2000 + res[2], (int)res[3], (int)res[4]);
                    }
                    catch { }
                }
                else Error = string.Empty;
                // IsInitOfd is set only on this Full path.
                IsInitOfd = true;
            }

            Kkm.FN_IsFiscal = false;
            Kkm.FN_MemOverflowl = false;
            res = RunCommand(0xA4, new MemoryStream(new byte[] { 48 }), true);
            if (!IsCommandBad(butRes: res, isPortClose: false, error: string.Empty))
            {
                // FN_Status keeps only the low nibble. FN_IsFiscal compares the whole byte with 3,
                // so 0x13 gives status 3 but FN_IsFiscal stays false.
                Kkm.FN_Status = (byte)(res[2] & 0b00001111);
                if (res[2] == 3) Kkm.FN_IsFiscal = true;
                if ((res[6] & 4) == 4) Kkm.FN_MemOverflowl = true;
            }
            else
            {
                Kkm.FN_Status = 0;
                Error = string.Empty;
            }

            Kkm.OFD_NumErrorDoc = 0;
            Kkm.OFD_DateErrorDoc = new DateTime();
            res = RunCommand(0xA4, new MemoryStream(new byte[] { 32 }), true);
            if (!IsCommandBad(butRes: res, isPortClose: false, error: string.Empty))
            {
                // The document number is little-endian in bytes 4 and 5. For example 0x2C, 0x01
                // gives 300.
                Kkm.OFD_NumErrorDoc = (res[5] * 256) + res[4];
                try
                {
                    // Bytes 10 to 14 are year-from-2000, month, day, hour and minute. A bad value
                    // leaves the default DateTime.
                    Kkm.OFD_DateErrorDoc = new DateTime((int)2000 + res[10], (int)res[11], (int)res[12], (int)res[13], (int)res[14], 0);
                }
                catch { }
            }
            else
            {
                Error = string.Empty;
            }

            // Only the error state of this reply is used; the reply itself is not read.
            res = RunCommand(0xA4, new MemoryStream(new byte[] { 33, 1 }), true);
            if (IsCommandBad(butRes: res, isPortClose: false, error: string.Empty))
            {
                Error = string.Empty;
            }

            // The register value is zero-padded to six digits and read as three two-digit codes.
            // For example 131000 gives "13", then "10", then "00", which adds the #499 and #508
            // lines.
            String s = GetValueInRegistr(43, 0, 0, typeof(int), 3).ToString("000000");
            StringBuilder sb = new StringBuilder();

            switch (s.Substring(0, 2))
            {
                case "11":
                    sb.Append("#497 ");
                    sb.Append("\u2116ФД неактивный\r\n");
                    break;
                case "10":
                    sb.Append("#498 ");
                    sb.Append("\u2116ФД заркыт\r\n");
                    break;
                case "13":
                    sb.Append("#499 ");
                    sb.Append("Дата и время ФН/ККТ не совпадают\r\n");
                    break;
                case "14":
                    sb.Append("#500 ");
                    sb.Append("Требуется закрыть ФН\r\n");
                    break;
                case "15":
                    sb.Append("#501 ");
                    sb.Append("Обратитесь в ОФД\r\n");
                    break;
                default: break;
            }
            // This separator is always added after the first group, so OFD_Error is at least
            // "\r\n".
            sb.Append("\r\n");

            switch (s.Substring(2, 2))
            {
                case "11":
                    sb.Append("#507 ");
                    sb.Append("Непереданные документы\r\n");
                    break;
                case "10":
                    sb.Append("#508 ");
                    sb.Append("Обратитесь в ОФД\r\n");
                    break;
                case "13":
                    sb.Append("#509 ");
                    sb.Append("Проблемы с обменом в ОФД\r\n");
                    break;
                case "14":
                    sb.Append("#510 ");
                    sb.Append("Тайм аут ОФД\r\n");
                    break;
                case "15":
                    sb.Append("#511 ");
                    sb.Append("Критические ошибки транспортного соединения\r\n");
                    break;
                default: break;
            }

            switch (s.Substring(4, 2))
            {
                case "11":
                    sb.Append("#518 ");
                    sb.Append("На узле имеются чеки являющиеся непереданными\r\n");
                    break;
                case "10":
                    sb.Append("#519 ");
                    sb.Append("Узел не подключился к ОФД\r\n");
                    break;
                case "13":
                    sb.Append("#520 ");
                    sb.Append("Узел имеет ограничение на передачу\r\n");
                    break;
                case "14":
                    sb.Append("#521 ");
                    sb.Append("Узел не обеспечил получения квитанций по переданным чекам\r\n");
                    break;
                case "15":
                    sb.Append("#522 ");
                    sb.Append("Достигнут пороговый таймаут ОФД\r\n");
                    break;
                case "31":
                    sb.Append("#515 ");
                    sb.Append("На узле имеются критические ошибки\r\n");
                    break;
                case "32":
                    sb.Append("#516 ");
                    sb.Append("Узел не подключился к ОФД\r\n");
                    break;
                case "33":
                    sb.Append("#517 ");
                    sb.Append("Узел имеет ограничение на передачу\r\n");
                    break;
                default: break;
            }

            Kkm.OFD_Error = sb.ToString();
            // A string that is only the separator means no code matched, so the result is stored
            // as empty.
            if (Kkm.OFD_Error == "\r\n")
                Kkm.OFD_Error = string.Empty;

            if (ReadInfoGer)
            {
                try
                {
                    res = null;
                    res = RunCommand(0xA4, new MemoryStream(new byte[] { 67, 1 }), true);
                    // A reply too short for index 49, or a bad date, throws. The catch then stores
                    // a fixed message and skips the Error reset.
                    DateTime dtRegFn = new DateTime(2000 + res[2], res[3], res[4], res[5], res[6], 0);
                    // Both counters are little-endian 32-bit values, in bytes 42 to 45 and 46 to
                    // 49.
                    uint reRegistrations = res[42] + ((uint)res[43] << 8) + ((uint)res[44] << 16) + ((uint)res[45] << 24);
                    uint reRegistrationsLeft = res[46] + ((uint)res[47] << 8) + ((uint)res[48] << 16) + ((uint)res[49] << 24);
                    Error = string.Empty;
                    Kkm.InfoRegKkt =
                       "* Дата регистрации ККТ в ФН: " + dtRegFn.ToString("dd.MM.yyyy HH:mm:ss") +
                       "\r\n* Количество перерегистраций ККТ: " + reRegistrations.ToString("0") +
                       "\r\n* Количество доступных перерегистраций ККТ: " + reRegistrationsLeft.ToString("0");
                }
                catch (Exception)
                {
                    Kkm.InfoRegKkt = "Не удалось считать информацию о регистрации ККТ.";
                }
            }

            lastCommandTime = DateTime.Now;
            // After a Full read IsReplyPending is true, so later Full calls skip the Full block as
            // long as it stays true.
            IsReplyPending = Full;
            if (PortClosed) PortClose();
        }    
    }
}
