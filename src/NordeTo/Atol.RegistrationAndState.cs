/*
 * Drives a fiscal cash register over a serial or network port. Registration-type operations are
 * picked by the command text in RegKkmOfd, and a separate state query fills the result object with
 * shift, OFD, paper, limit and cash data. Each device method opens the port, initializes the
 * device, switches modes with EnterMode before table or tag writes, sends raw commands with
 * RunCommand and checks each step with IsCommandBad. The port is closed only when IsOpenIO is set.
 * Results and failures travel through the shared Error field, which many steps clear so that
 * optional settings never stop the whole operation.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Management;
using System.Net.Sockets;
using System.Data.SqlClient;
using System.Runtime.ConstrainedExecution;
using System.Windows.Forms;
using System.Threading;

namespace NordeTo
{
    public partial class Atol : KkmDriverBase
    {

        /// <summary>
        /// Performs the registration operation named by DataCommand.RegKkmOfd.Command. In order, it
        /// may change the stored FFD version and restart the device, sets the clock, writes OFD
        /// server settings and fiscal tags, sends the final command, prints a report, stores the
        /// default tax system and builds a QR string. Most failures return early through
        /// IsCommandBad. Failures of optional tags are cleared and ignored.
        /// </summary>
        public override void KkmRegOfd(DataCommand DataCommand, RezultCommandKKm RezultCommand)
        {

            // Without OFD support the method returns at once with only Error set: the port is not
            // opened and RezultCommand.Status is left unchanged.
            if (!IsOfdSupported)
            {
                Error = "Не используется фисакльный регистратор";
                return;
            }


            bool IsOpenIO;
            IsOpenIO = false;
            byte[] rz;
            byte FfdCurrentVersion;


            //время ожидания перезапуска ККТ после смены версии ФФД
            var PeriodDelayPrint = 0;

            Error = string.Empty;
            // IsOpenIO is passed to every IsCommandBad call and is checked before each PortClose,
            // so the port is closed only when this call opened it.
            IsOpenIO = PortOpen(Parity.None);

            if (IsCommandBad(RezultCommand, null, IsOpenIO, false)) return;

            InitDevice(true, false);
            if (IsCommandBad(RezultCommand, null, IsOpenIO, false)) return;

            // An open shift or one left open too long is reported as an error, and the
            // registration is not attempted.
            if (SessionOpen == 2 || SessionOpen == 3)
            {
                RezultCommand.Status = ExecuteStatus.Error;
                Error = "Ошибка. Закончите работу кассы. Сформируйте и распечатайте отчет о закрытии кассы, выполните печать z-отчета.";
                if (IsCommandBad(RezultCommand, null, IsOpenIO, false)) return;
            }


            byte CurrentVersion = 0;


            #region  УСТАНОВКА В ККТ ТЕХ ВЕРСИИ КОТОРАЯ ИСПОЛЬЗУЕТ ОПЕРАТОР ФДН

            // The version block runs only for these three commands. Any exception or error inside
            // it is swallowed, and Error is cleared at the end, so a failed version change never
            // stops the registration.
            if (DataCommand.RegKkmOfd.Command == "FN_CHANGE" || DataCommand.RegKkmOfd.Command == "KKT_FN_CHANGE" || DataCommand.RegKkmOfd.Command == "KKT_REG_CH_FN")
            {
                try
                {
                    EnterMode(4);
                    // Byte 2 of field 123 in table 2, row 1, is taken as the previously stored
                    // version. It defaults to 1 when nothing was read.
                    byte[] BackDataINn = GetValueInTable(2, 1, 123, typeof(byte[]));
                    byte FfdOfdVersionOld = 1;
                    if (BackDataINn != null)
                        FfdOfdVersionOld = BackDataINn[2];

                    if (Error == string.Empty)
                    {
                        byte[] BackData;
                        // Byte 2 of register 54 gives the device's current version, but only if
                        // the read left no error and returned at least three bytes. Otherwise
                        // CurrentVersion stays 0.
                        BackData = GetValueInRegistr(54, 0, 0, typeof(byte[]), 0);

                        if (Error == string.Empty && BackData.Length >= 3)
                            CurrentVersion = FfdCurrentVersion = BackData[2];

                        // A request of 0 falls back to Kkm.FfdMinimumVersion, so the comparisons
                        // below always see a concrete requested version.
                        if (DataCommand.RegKkmOfd.SetFfdVersion == 0)
                        {
                            DataCommand.RegKkmOfd.SetFfdVersion = Kkm.FfdMinimumVersion;
                        }

                        // CurrentVersion holds the register's current version, 0 when it was not
                        // read; the requested version then decides the value written below.
                        if (CurrentVersion == 1 && DataCommand.RegKkmOfd.SetFfdVersion == 2)
                            CurrentVersion = 0;
                        else if (CurrentVersion == 0 && DataCommand.RegKkmOfd.SetFfdVersion == 1)
                            CurrentVersion = 1;

                        // Example: the table holds 1, the register reads 1 and version 2 is
                        // requested. CurrentVersion becomes 0, which differs from 1, so 0 is
                        // written and a 10000 ms restart delay is armed. A failed write only
                        // clears Error and leaves the delay at 0.
                        if (CurrentVersion != FfdOfdVersionOld)
                        {
                            SetValueInTable(2, 1, 123, CurrentVersion);
                            if (Error == string.Empty)
                                PeriodDelayPrint = 10000;
                            else Error = string.Empty;
                        }
                    }
                     else Error = string.Empty;

                }
                catch { }
                Error = string.Empty;
            }
            #endregion


            // Restart path. The init and reply flags are cleared so the device is treated as not
            // yet initialized. Field 99 of table 2 is set to 1 with its error ignored, then
            // command 206 with byte 0x41 is sent in mode 3 with a 5 s timeout.
            if (PeriodDelayPrint != 0)
            {
                IsInit = false;
                IsReplyPending = false;

                EnterMode(4);
                SetValueInTable(2, 1, 99, (byte)1);
                Error = string.Empty;


                EnterMode(3);
                // Success requires a reply longer than one byte whose byte 1 is zero. Anything
                // else goes to the else branch, which reports an error and ends the method.
                if ((rz = RunCommand(206, new MemoryStream(new byte[] { 0x41 }), false, 0, 5000)).Length > 1 && rz[1] == 0)
                {
                    // The port is closed while the device restarts. The code waits 10 s, then
                    // tries to reopen once a second up to 20 times, so it waits about 30 s in the
                    // worst case before giving up.
                    if (IsOpenIO) PortClose();
                    Thread.Sleep(PeriodDelayPrint);
                    for (int i = 0; i < 20; i++)
                    {
                        Thread.Sleep(1000);
                        IsOpenIO = PortOpen(Parity.None);

                        if (IsOpenIO) break;
                        // After the 20th failed open the method returns with Error set. It does
                        // not close the port, because none is open at that point.
                        if (i == 19)
                        {
                            Error = "Не удалось установить связь с ККТ";
                            return;
                        }
                    }


                    InitDevice(true, false);
                    ReadStatusOFD(true, false);


                    // The version field is written again after the restart so the restarted device
                    // holds CurrentVersion. Its error is ignored.
                    if (DataCommand.RegKkmOfd.Command == "FN_CHANGE" || DataCommand.RegKkmOfd.Command == "KKT_FN_CHANGE" || DataCommand.RegKkmOfd.Command == "KKT_REG_CH_FN")
                    {
                        SetValueInTable(2, 1, 123, CurrentVersion);
                        Error = string.Empty;
                    }
                }
                else
                {
                    Error = "Не удалось перевести ККТ в режим ФН2";
                    if (IsOpenIO) PortClose();
                    return;
                }


            }



            #region ДАТА И ВРЕМЯ
            // DoisTime is captured once, so the date and time commands send the same moment. Each
            // value goes out as a single byte, and the year is sent as year minus 2000.
            DateTime DoisTime = DateTime.Now;

            MemoryStream MemoryStreamTmp = new MemoryStream();
            BinaryWriter BinaryWriterTmp = new BinaryWriter(MemoryStreamTmp);
            IntToStream(BinaryWriterTmp, (byte)DoisTime.Day, 1);
            IntToStream(BinaryWriterTmp, (byte)DoisTime.Month, 1);
            IntToStream(BinaryWriterTmp, (byte)(DoisTime.Year - 2000), 1);
            byte[] responce = RunCommand(0x64, MemoryStreamTmp);

            // A failed date command is retried once. The stream is rewound to position 0 so that
            // the same three bytes are sent again. The result of the retry is not checked.
            if (IsCommandBad(null, responce))
            {
                Error = string.Empty;
                MemoryStreamTmp.Position = 0;
                responce = RunCommand(0x64, MemoryStreamTmp);
                Error = string.Empty;
            }

            MemoryStreamTmp = new MemoryStream();
            BinaryWriterTmp = new BinaryWriter(MemoryStreamTmp);
            IntToStream(BinaryWriterTmp, (byte)DoisTime.Hour, 1);
            IntToStream(BinaryWriterTmp, (byte)DoisTime.Minute, 1);
            IntToStream(BinaryWriterTmp, (byte)DoisTime.Second, 1);
            // Hour, minute and second go out in a fresh stream with command 0x4B. Its error is
            // logged by IsCommandBad and then cleared, so clock failures never abort registration.
            responce = RunCommand(0x4B, MemoryStreamTmp);

            IsCommandBad(null, responce);

            Error = string.Empty;

            #endregion

            SerCashier(DataCommand);

            // Mode 4 must be active before the table 19 writes below. A failure here ends the
            // method.
            EnterMode(4);
            if (IsCommandBad(RezultCommand, null, IsOpenIO, false)) return;

            if (DataCommand.RegKkmOfd.Command == "FN_REPEAT_REG" || DataCommand.RegKkmOfd.Command == "FN_CHANGE")
            {

                // OFD server settings are written only when non-empty. Host strings are padded
                // with NUL characters to exactly 64 bytes, and a failed write aborts with its own
                // error text.
                if (DataCommand.RegKkmOfd.UrlServerOfd != string.Empty)
                {
                    SetValueInTable(19, 1, 1, DataCommand.RegKkmOfd.UrlServerOfd.PadRight(64, '\0'), 64);
                    if (IsCommandBad(RezultCommand, null, IsOpenIO, false, "FN_REPEAT_REG - ОШИБКА ПРИ УСТАНОВКИ КОДА ERR: 1140 ", false)) return;
                }

                if (DataCommand.RegKkmOfd.PortServerOfd != string.Empty)
                {
                    // The port goes out high byte first. Example: "5555" gives 5555 >> 8 = 21 and
                    // 5555 & 0xFF = 179. A non-numeric port string makes int.Parse throw out of
                    // the method.
                    SetValueInTable(19, 1, 2, new byte[] { (byte)(int.Parse(DataCommand.RegKkmOfd.PortServerOfd) >> 8),
                (byte)(int.Parse(DataCommand.RegKkmOfd.PortServerOfd) & 0xFF) },0);

                    if (IsCommandBad(RezultCommand, null, IsOpenIO, false, "FN_REPEAT_REG - ОШИБКА ПРИ УСТАНОВКИ КОДА ERR: 1141 ", false)) return;
                }

                if (DataCommand.RegKkmOfd.UrlOfd != string.Empty)
                {
                    SetValueInTable(19, 1, 6, DataCommand.RegKkmOfd.UrlOfd.PadRight(64, '\0'), 64);
                    if (IsCommandBad(RezultCommand, null, IsOpenIO, false, "FN_REPEAT_REG - ОШИБКА ПРИ УСТАНОВКИ КОДА ERR: 1142 ", false)) return;
                }
            }

            // Mode 6 is entered before the fiscal tag writes, and WriteProp is used from here on.
            EnterMode(6);
            if (IsCommandBad(RezultCommand, null, IsOpenIO, false)) return;

            //Проверка РН и ИНН ККТ
            if (DataCommand.RegKkmOfd.Command == "FN_CHANGE")
            {
                // The organization INN is space-padded to 12 characters. The registration number
                // is space-padded to 20, except on the KktUmka device type, where it is passed
                // unpadded with length 20.
                WriteProp(false, 1018, DataCommand.RegKkmOfd.InnOrganization.PadRight(12,' '), 12, 0);
                if (IsCommandBad(RezultCommand, null, IsOpenIO, false, "FN_REPEAT_REG - ОШИБКА ПРИ УСТАНОВКИ КОДА ERR: 1143 ", false)) return;

                if (SettDr.TypeDevice.UnitDevice == TypeDevice.enUnitDevice.KktUmka)
                    WriteProp(false, 1037, DataCommand.RegKkmOfd.RegNumber, 20, 0);
                else
                    WriteProp(false, 1037, DataCommand.RegKkmOfd.RegNumber.PadRight(20, ' '), 20, 0);
                if (IsCommandBad(RezultCommand, null, IsOpenIO, false, "FN_REPEAT_REG - ОШИБКА ПРИ УСТАНОВКИ КОДА ERR: 1144 ", false)) return;
            }

            if (DataCommand.RegKkmOfd.Command == "FN_REPEAT_REG" || DataCommand.RegKkmOfd.Command == "FN_CHANGE")
            {
                WriteProp(false, 1017, DataCommand.RegKkmOfd.InnOfd.PadRight(12, ' '), 12, 0);
                if (IsCommandBad(RezultCommand, null, IsOpenIO, false, "FN_CHANGE - ОШИБКА ПРИ УСТАНОВКИ КОДА ERR: 1143 ", false)) return;
                // The OFD name is trimmed, and its write error is ignored, unlike the OFD INN
                // write just above, which aborts on failure.
                WriteProp(false, 1046, DataCommand.RegKkmOfd.NameOFD.Trim());
                Error = string.Empty;

            }
            if (DataCommand.RegKkmOfd.Command == "FN_CHANGE_PARAM" || DataCommand.RegKkmOfd.Command == "FN_CHANGE")
            {
                // Name and address are written only when non-empty, and their failures abort. The
                // place and email tags below are always written, and their errors are ignored.
                if (DataCommand.RegKkmOfd.NameOrganization != string.Empty)
                {
                    WriteProp(false, 1048, DataCommand.RegKkmOfd.NameOrganization, 0, 0);
                    if (IsCommandBad(RezultCommand, null, IsOpenIO, false, "FN_CHANGE_PARAM - ОШИБКА ПРИ УСТАНОВКИ КОДА ERR: 1145 ", false)) return;
                }

                if (DataCommand.RegKkmOfd.AddressSettle != string.Empty)
                {
                    WriteProp(false, 1009, DataCommand.RegKkmOfd.AddressSettle.Trim(), 0, 0);
                    if (IsCommandBad(RezultCommand, null, IsOpenIO, false, "FN_CHANGE_PARAM - ОШИБКА ПРИ УСТАНОВКИ КОДА ERR: 1146 ", false)) return;
                }

                WriteProp(false, 1187, DataCommand.RegKkmOfd.PlaceSettle.Trim(), 0, 0);
                Error = string.Empty;

                WriteProp(false, 1117, DataCommand.RegKkmOfd.SenderEmail.Trim(), 0, 0);
                Error = string.Empty;


                byte SNO = 0;
                // The tax systems become a bit mask. Example: "0,2" gives (1 << 0) + (1 << 2) = 5.
                // Empty entries are not removed here, so every comma-separated entry must parse as
                // a number.
                foreach (string Value in DataCommand.RegKkmOfd.TaxVariant.Split(','))
                    SNO = (byte)(SNO + ((byte)1 << (int.Parse(Value))));

                WriteProp(false, 1062, SNO);
                if (IsCommandBad(RezultCommand, null, IsOpenIO, false, "FN_CHANGE_PARAM - ОШИБКА ПРИ УСТАНОВКИ КОДА ERR: 1147 ", false)) return;


                byte SignOfAgent = 0;
                // Agent signs use the same bit-mask rule. Empty entries are dropped, so an empty
                // string yields 0.
                foreach (string Value in DataCommand.RegKkmOfd.SignOfAgent.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    SignOfAgent = (byte)(SignOfAgent + ((byte)1 << (int.Parse(Value))));

                WriteProp(false, 1057, SignOfAgent);
                Error = string.Empty;
            }


            if (DataCommand.RegKkmOfd.Command == "KKT_REG_CH_FN" || DataCommand.RegKkmOfd.Command == "FN_CHANGE")
            {

                // Of these mode flags, only tags 1002 and 1056 abort on failure. The rest have
                // their errors cleared, so they act as best-effort settings.
                WriteProp(false, 1002, DataCommand.RegKkmOfd.OfflineMode ? (byte)1 : (byte)0);
                if (IsCommandBad(RezultCommand, null, IsOpenIO, false, "KKT_REG_CH_FN - ОШИБКА ПРИ УСТАНОВКИ КОДА ERR: 1148 ", false)) return;


                WriteProp(false, 1056, DataCommand.RegKkmOfd.EncryptionMode ? (byte)1 : (byte)0);
                if (IsCommandBad(RezultCommand, null, IsOpenIO, false, "KKT_REG_CH_FN - ОШИБКА ПРИ УСТАНОВКИ КОДА ERR: 1149 ", false)) return;


                WriteProp(false, 1109, DataCommand.RegKkmOfd.ServiceMode ? (byte)1 : (byte)0);
                Error = string.Empty;


                WriteProp(false, 1110, DataCommand.RegKkmOfd.BSOMode ? (byte)1 : (byte)0);
                Error = string.Empty;


                WriteProp(false, 1001, DataCommand.RegKkmOfd.AutomaticMode ? (byte)1 : (byte)0);
                Error = string.Empty;


                WriteProp(false, 1108, DataCommand.RegKkmOfd.InternetMode ? (byte)1 : (byte)0);
                Error = string.Empty;


                WriteProp(false, 1036, DataCommand.RegKkmOfd.AutomaticNumber);
                Error = string.Empty;

                WriteProp(false, 1221, DataCommand.RegKkmOfd.PrinterAutomatic ? (byte)1 : (byte)0);
                Error = string.Empty;


                WriteProp(false, 1193, DataCommand.RegKkmOfd.SignOfGambling ? (byte)1 : (byte)0);
                Error = string.Empty;


                WriteProp(false, 1126, DataCommand.RegKkmOfd.SignOfLottery ? (byte)1 : (byte)0);
                Error = string.Empty;


                WriteProp(false, 1207, DataCommand.RegKkmOfd.SaleExcisableGoods ? (byte)1 : (byte)0);
                Error = string.Empty;


            }


            int DealerAndCryptoFlags;
            // GetCodeChangeKkmReg builds a value from the registration data. It is written as 4
            // bytes under tag 1205 for every command, and its error is ignored, as is the error of
            // the fixed tag 1060 below.
            DealerAndCryptoFlags = GetCodeChangeKkmReg(DataCommand.RegKkmOfd);


            WriteProp(false, 1205, DealerAndCryptoFlags, 4, 0);
            Error = string.Empty;

            WriteProp(false, 1060, "www.e-kassa.ru");
            Error = string.Empty;

            byte cmd = 0;
            // Every registration-type command sends 0xA6 with its own tag 1101 value, from 0 to 4.
            // CLOSE_FN sends 0xA7 and writes no tag 1101. Any other command text leaves cmd at 0
            // and writes no tag 1101.
            switch (DataCommand.RegKkmOfd.Command)
            {
                case "FN_CHANGE":
                    {
                        cmd = 0xA6;
                        WriteProp(false, 1101, (byte)0x00);
                        break;
                    }

                case "KKT_FN_CHANGE":
                    {
                        cmd = 0xA6;
                        WriteProp(false, 1101, (byte)0x01);
                        break;
                    }

                case "FN_REPEAT_REG":
                    {
                        cmd = 0xA6;
                        WriteProp(false, 1101, (byte)0x02);
                        break;
                    }

                case "FN_CHANGE_PARAM":
                    {
                        cmd = 0xA6;
                        WriteProp(false, 1101, (byte)0x03);
                        break;
                    }

                case "KKT_REG_CH_FN":
                    {
                        cmd = 0xA6;
                        WriteProp(false, 1101, (byte)0x04);
                        break;
                    }

                case "CLOSE_FN":
                    {
                        cmd = 0xA7;
                        break;
                    }

            }

            // This checks the error left by the tag 1101 write. For CLOSE_FN, the last write was
            // tag 1060, whose error was already cleared.
            if (IsCommandBad(RezultCommand, null, IsOpenIO, false, "FN_OPERATION(cmd) - ОШИБКА ПРИ УСТАНОВКИ КОДА ERR: 1150 ", false)) return;


            IsReplyPending = false;//Еще не было ни одного ответа

            rz = RunCommand(cmd, new MemoryStream(), true, 0, 5000);

            // If the main command fails, the device is returned to mode 0 and reinitialized before
            // the method ends.
            if (IsCommandBad(RezultCommand, rz, IsOpenIO, false, "FN_OPERATION(cmd) - ОШИБКА ПРИ УСТАНОВКИ КОДА ERR: 1151 "))
            {
                EnterMode(0);
                if (IsCommandBad(RezultCommand, null, IsOpenIO, false)) return;
                InitDevice(true, false);
                return;
            }


            // The report is printed unless NotPrint is set. Its failure is recorded through
            // IsCommandBad but does not stop the method.
            if (!DataCommand.NotPrint)
            {
                rz = RunCommand(0xA8, new MemoryStream(), true, 0, 5000);//отчет о регситрации кассы
                IsCommandBad(RezultCommand, rz, false);
            }


            EnterMode(0);
            if (IsCommandBad(RezultCommand, null, IsOpenIO, false)) return;

            // Clearing the flags forces a full reinitialization, so the cached device and OFD
            // state reflect the new registration.
            IsInit = false;
            IsReplyPending = false;


            InitDevice(true, false);
            ReadStatusOFD(true, false);//Обновление ОФД


            // Only the first entry of TaxVariant is stored as the default, in table 2, field 110,
            // as a single bit. Example: "2,0" gives 1 << 2 = 4. Mode 4 is entered for the write,
            // and mode 0 is restored afterwards.
            if (DataCommand.RegKkmOfd.Command == "FN_CHANGE_PARAM" || DataCommand.RegKkmOfd.Command == "FN_CHANGE")
            {

                string[] taxVariant;
                taxVariant = DataCommand.RegKkmOfd.TaxVariant.Split(',');

                int TaxVar;
                TaxVar = 0;

                if (taxVariant.Length != 0)
                    TaxVar = 1 << int.Parse(taxVariant[0]);

                EnterMode(4);
                SetValueInTable(2, 1, 110, (byte)TaxVar);
                if (IsCommandBad(RezultCommand, null, IsOpenIO, false, "FN_CHANGE_PARAM - ОШИБКА ПРИ УСТАНОВКИ КОДА ERR: 1152 ", false)) return;

                EnterMode(0);
            }





            try
            {
                byte[] ArrivVata;

                ArrivVata = null;
                // Register 52 is polled up to 50 times, 100 ms apart (about 5 s), until it returns
                // at least 17 bytes. If it never does, the parsing below throws, and the catch
                // supplies a zeroed QR string.
                for (int i = 0; i < 50; i++)
                {
                    ArrivVata = GetValueInRegistr(52, 0, 0, typeof(byte[]), 0);
                    Error = string.Empty;
                    if (ArrivVata.Length >= 17)
                        break;
                    Thread.Sleep(100);
                }


                // Fixed offsets are used: document number at 1 (6 bytes), then day, month,
                // two-digit year, hour and minute at 7 through 11 (seconds are taken as 0), and
                // the sign value at 12 (5 bytes).
                UInt32 DocNumber = (UInt32)IntFromStream(ArrivVata, 1, 6);

                DateTime Datedoc = new DateTime(2000 + (int)IntFromStream(ArrivVata, 9, 1), (int)IntFromStream(ArrivVata, 8, 1), (int)IntFromStream(ArrivVata, 7, 1), (int)IntFromStream(ArrivVata, 10, 1), (int)IntFromStream(ArrivVata, 11, 1), 0);

                long Sign = IntFromStream(ArrivVata, 12, 5);

                Error = string.Empty;


                // The format "0000" pads numbers to at least four digits. Example: document 12
                // becomes "i=0012", while longer values are kept in full.
                RezultCommand.QRCode = "t=" + Datedoc.ToString("yyyyMMdd" + "T" + "HHmm") + "&i=" + DocNumber.ToString("0000") + "&fp=" + Sign.ToString("0000");

            }
            catch (System.Exception)
            {
                RezultCommand.QRCode = "t=00000000T0000&i=0000&fp=0000";
            }



            if (IsOpenIO)
                PortClose();


            // Status is Ok from this point, even when the closing notice below is placed in Error.
            RezultCommand.Status = ExecuteStatus.Ok;


            // After a version change, a notice text is returned in Error. IsNotErrorStatus marks
            // it so later commands are not stopped by it.
            if (PeriodDelayPrint != 0)
            {
                Error = "Код регистрационного ККТ. Сообщите о нем в нашу поддержку";
                IsNotErrorStatus = true;//Не прерывать команды по ошибкам.
            }



        }

        /// <summary>
        /// Получение статуса ККТ
        /// </summary>
        /// <param name="DataCommand"></param>
        /// <param name="RezultCommand"></param>
        public override void GetDataKKT(DataCommand DataCommand, RezultCommandKKm RezultCommand)
        {
            byte[] bytttt;


            Error = string.Empty;

            bool IsOpenIO = PortOpen(Parity.None);
            if (IsCommandBad(RezultCommand, null, IsOpenIO, false)) return;

            // Initialization and OFD status reads run only when their flags show they have not
            // been done yet. This keeps repeated polls cheap.
            if (!IsInit)
                InitDevice(false, false);
            if (IsCommandBad(RezultCommand, null, IsOpenIO, false)) return;

            if (!IsInitOfd)
                ReadStatusOFD(true, false);


            byte[] rz;
            // Register 18 supplies the shift state. Byte 2 equal to 0 gives SessionOpen = 1; any
            // other value gives 2. Bytes 3 through 8 hold day, month, two-digit year, hour, minute
            // and second.
            rz = GetValueInRegistr(18, 0, 0, typeof(byte[]), 0);
            SessionOpen = rz[2] == 0 ? 1 : 2;

            DateTime dt = new DateTime();
            try
            {
                dt = new DateTime(2000 + (int)IntFromStream(rz, 5, 1), (int)IntFromStream(rz, 4, 1), (int)IntFromStream(rz, 3, 1), (int)IntFromStream(rz, 6, 1), (int)IntFromStream(rz, 7, 1), (int)IntFromStream(rz, 8, 1));
            }
            catch { }
            // An open shift whose stored moment is earlier than now becomes state 3, which
            // KkmRegOfd refuses. If the date bytes do not parse, dt stays DateTime.MinValue, so
            // any open shift is reported as 3.
            if (SessionOpen != 1 && dt < DateTime.Now)
                SessionOpen = 3;//Закрыта больше 24 часов


            if (IsOfdSupported)
            {//Обновление ошибки ОФД

                // The OFD error counters are reset first, so a failed query leaves 0 and an empty
                // date rather than stale values.
                Kkm.OFD_NumErrorDoc = 0;
                Kkm.OFD_DateErrorDoc = new DateTime();


                rz = RunCommand(0xA4, new MemoryStream(new byte[] { 0x20 }), true, 0, 5000);
                if (!IsCommandBad(null, rz))
                {
                    // The count is little-endian. Example: rz[4] = 0x10 and rz[5] = 0x01 give (1
                    // << 8) + 16 = 272. The date is read as year at 10, then month, day, hour and
                    // minute, with seconds set to 0.
                    Kkm.OFD_NumErrorDoc = (rz[5] << 8) + rz[4];
                    try { Kkm.OFD_DateErrorDoc = new DateTime(2000 + (int)rz[10], (int)rz[11], (int)rz[12], (int)rz[13], (int)rz[14], 0); }
                    catch { }
                }
                else
                    Error = string.Empty;//не обрабаывтаем ошибку при обновлении
            }


            //check paper over
            Kkm.PaperOver = false;
            // Paper state is set only when the reply is longer than 14 bytes. Paper counts as out
            // when bit 0x08 of byte 9 is clear; otherwise PaperOver stays false.
            bytttt = RunCommand(0x3F, new MemoryStream(), true, 0, 5000);
            if (bytttt.Length > 14)
                Kkm.PaperOver = (bytttt[9] & 0x08) == 0;

            //Логика если в ККТ закочилась бумага.
            if (Global.Settings.SetNotActiveOnPaperOver)
                IsInit = !Kkm.PaperOver;


            // If mode 4 cannot be entered, the error is copied to LastError and the method returns
            // without setting Status or filling the rest of the result.
            if (!EnterMode(4))
            {
                LastError = Error;
                if (IsOpenIO)
                    PortClose();
                return;
            }


            // The table 12 rows depend on the FFD version: rows 1, 2 and 3 for version 1, and rows
            // 5, 7 and 8 otherwise. Each value is read from field 1 as a string.
            if (Kkm.FfdVersion == 1)
            {
                Kkm.LessType1 = GetValueInTable(12, 1, 1, typeof(string), 0, false, false);
                Kkm.LessType2 = GetValueInTable(12, 2, 1, typeof(string), 0, false, false);//для непродукта
                Kkm.LessType3 = GetValueInTable(12, 3, 1, typeof(string), 0, false, false);//выдачи наличных
            }
            else
            {
                Kkm.LessType1 = GetValueInTable(12, 5, 1, typeof(string), 0, false, false);//для поступлений 
                Kkm.LessType2 = GetValueInTable(12, 7, 1, typeof(string), 0, false, false);//для непродукта
                Kkm.LessType3 = GetValueInTable(12, 8, 1, typeof(string), 0, false, false);//выдачи наличных 
            }



            // Missing values default to "0.00" before trimming, so the Trim calls below never see
            // null.
            if (Kkm.LessType1 == null)
                Kkm.LessType1 = "0.00";
            if (Kkm.LessType2 == null)
                Kkm.LessType2 = "0.00";
            if (Kkm.LessType3 == null)
                Kkm.LessType3 = "0.00";


            Kkm.LessType1 = Kkm.LessType1.Trim();
            Kkm.LessType2 = Kkm.LessType2.Trim();
            Kkm.LessType3 = Kkm.LessType3.Trim();


            EnterMode(0);




            Error = string.Empty;

            // The base class fills its share of the result after the device is back in mode 0,
            // followed by the check and session data.
            base.GetDataKKT(DataCommand, RezultCommand);

            GetCheckAndSession(RezultCommand, true);

            RezultCommand.Info.SessionState = SessionOpen;


            bytttt = RunCommand(0x4D, new MemoryStream(), true, 0, 5000);
            if (!IsCommandBad(null, bytttt))
            {
                // The cash balance is 7 bytes from offset 1, in hundredths. Example: 123456
                // becomes 1234.56. A failed query leaves the balance unchanged, and its error is
                // cleared.
                long bb = IntFromStream(bytttt, 1, 7);
                RezultCommand.Info.BalanceCash = (decimal)bb / 100;
            }
            Error = string.Empty;


            if (IsOpenIO)
                PortClose();

            RezultCommand.Status = ExecuteStatus.Ok;


        }

        #region КЛАССЫ ДЛЯ ПОДКЛЮЧЕНИЯ К АТОЛ v.2.0
        /// <summary>
        /// Установка тестового соединения
        /// </summary>
        /// <param name="IP">Если пусто то через КОМ</param>
        /// <param name="Port"></param>
        /// <param name="Com"></param>
        /// <returns></returns>
        public static bool TestСommunication(string IP, string Port, string Com)
        {
            // A throwaway instance is built only to probe the link. It uses Ethernet when an IP is
            // given and otherwise the named serial port.
            Atol atol;
            atol = new Atol(null, 0);
            atol.AccessPassword = string.Empty;
            atol.OperatorPasswor = "1";


            if (IP != string.Empty)
            {
                atol.Connection.Mode = ConnectionParams.ConnectionState.Ethernet;
                atol.Connection.Host = IP;
                atol.Connection.PortNumber = Port;
            }
            else
            {
                atol.Connection.Mode = ConnectionParams.ConnectionState.Serial;
                atol.Connection.PortName = Com;
            }


            bool Ret;
            Ret = false;
            bool IsOpen;
            IsOpen = atol.PortOpen(Parity.None);
            // The method returns false when opening the port reports an error.
            if (atol.Error != string.Empty)
                return Ret;

            // The first probe sends command 0x00 with a 300 ms timeout under the current protocol.
            // Any error, including a missing reply, counts as a failure for this step.
            atol.RunCommand(0x00, null, true, Cb_Abort, 300);//Тест без подключения
            if (!atol.IsCommandBad(null, null, false, false, "Протокол V1"))
                Ret = true;//ЕСЛИ НЕТ ОШИБКИ 
            else
            {
                //только если ошибка связи в протоколе v10
                atol.Protocol = enProtocol.Protocol20;
                atol.Error = string.Empty;

                byte[] rz = atol.RunCommand(0xA5, new MemoryStream(), true, 0, 300);
                if (!atol.IsCommandBad(null, rz, false, false, "Протокол V1", true))
                    Ret = true; //ЕСЛИ НЕТ ОШИБКИ 
            }

            if (IsOpen)
                atol.PortClose();

            return Ret;
        }

        /// <summary>
        /// Режим работы ККТ
        /// </summary>
        /// <returns>
        /// До выыполнения операции будет выбран ФН1 или ФН2 выбранному режиму соотвтетсвует 1-й символ 
        /// 2-й символ - режим работы
        /// 0-й - включен ФН2
        /// 1-й - включен ФН1
        /// 9 - Неопределенный режим (ФН)
        /// 
        /// 0 - 'Открыта смена..'
        /// 1 - 'Открыта смена, закончилась память ФН для записи фискальных данных'
        /// 2 - 'Смена закрыта..'
        /// 3 - 'Смена закрыта, закончилась память ФН для записи фискальных данных'
        /// 9 - определить не удалось (ФН не установлен)
        /// </returns>
        public char[] GetMode()
        {



            // '9','0' is the default. It is returned unchanged when the port fails to open or the
            // 0x45 reply is shorter than three bytes.
            char[] Mode = new char[2] { '9', '0' };


            Error = string.Empty;
            PortOpen(Parity.None);
            if (Error != string.Empty)
                return Mode;



            byte[] data = RunCommand(0x45, new MemoryStream(), true, 0, 5000);
            if (data == null || data.Length < 3)
            {
                Error = "Не определен режим работы, возможно отсутствует ФН.";
                return Mode;
            }
            Error = string.Empty;

            #region MODE
            string Val;
            // Byte 1 of the reply is read as a decimal number and padded to two digits. The units
            // digit becomes Mode[0], and the tens digit becomes Mode[1] as a hex character.
            // Example: 23 gives '3','2', and 5 gives "05" and then '5','0'.
            Val = IntFromStream(data, 1, 1).ToString();
            if (Val.Length == 1)
                Val = "0" + Val;

            //фн

            Mode[0] = Val[1];

            //режим
            Mode[1] = int.Parse((Val[0]).ToString()).ToString("x")[0];

            #endregion
            return Mode;
        }
        #endregion
    }

}
