/*
 * Drives the device through numbered commands sent with RunCommand, whose reply bytes are checked
 * with IsCommandBad or read directly at index 1 as a result code, with the Error string as the
 * shared channel for failures. EnterMode opens the port with no parity and reads the current state
 * from GetMode. It settles any pending state, resets to mode 0 with command 72, then enters the
 * requested mode with command 86. PrintBarCode sends CODE128, PDF417 and DATAMATRIX as native
 * barcode commands and hands other types, or a device refusal with code 122, to PrintBarCodeGR.
 * PrintBarCodeGR draws the barcode with BarcodeFactory and prints it as raster rows through
 * command 142, and PrintImage prints a Base64 picture the same way. Callers read Error after a
 * false return, and most steps clear it so that an earlier tolerated failure does not leak into
 * later checks.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Drawing;

namespace NordeTo
{
    /// <summary>
    /// Класс для работы с драйвером ККМ Атол
    /// </summary>
    public partial class Atol : KkmDriverBase
    {
        #region Команды ККМ

        /// <summary>
        /// Метод переключения режимов ККМ
        /// </summary>
        /// <param name="pMode">Режим</param>
        /// <returns>Результат команды</returns>
        public bool EnterMode(int pMode)
        {
            // lResult decides whether the returns below that call PortClose actually close it; the
            // early return just after relies only on Error to detect a failed open.
            bool lResult = this.PortOpen(Parity.None);
            if (this.Error != string.Empty) 
            {
                return false;
            }
            // The retry budget is shared by both failure points of the outer loop, the reset to
            // mode 0 and the entry with command 86. Two retries mean at most three passes, each
            // started after a 200 ms pause.
            int lErrCount = 2;
            byte[] lRegisters;
            MemoryStream lStream;
            BinaryWriter lWriter;
            // Each pass runs in the same order: settle the current state in the inner loop, force
            // mode 0, then enter pMode if it is not 0. Leaving a pass by continue starts over from
            // a fresh GetMode reading.
            while (true)
            {
                // Bounds the wait for states flagged lIsEnter to 15 one-second sleeps, about 15
                // seconds, before the inner loop gives up and moves on to the reset.
                int lWaitCount = 15;
                // lIsReady and lIsTimeSet live outside the inner loop. Command 89 and the
                // date/time setting therefore run at most once per pass, and the next iteration
                // that sees the same kind of state leaves the loop.
                bool lIsReady = false;
                bool lIsTimeSet = false;
                while (true)
                {
                    bool lIsWaitReady = false;
                    bool lIsEnter = false;
                    string lErrMessage = string.Empty;
                    bool lIsSetTime = false;
                    bool lIsCompleted = false;
                    // The first character is the mode digit and the second the sub-state. Example:
                    // a reading of '2','0' gives "2.0", which returns true at once when pMode is
                    // 2.
                    char[] lMode = this.GetMode();
                    string lSResult = lMode[0].ToString() + "." + lMode[1].ToString();
                    // The early exit needs sub-state 0 and excludes "1.0", so a request for mode 1
                    // in state "1.0" still goes through the reset and the entry command.
                    if (pMode == int.Parse(lMode[0].ToString()) && lMode[1] == '0' && lSResult != "1.0")
                    {
                        if (lResult)
                        {
                            this.PortClose();
                        }
                        return true;
                    }
                    // Each state maps to one action: wait, run command 89 once, set the clock,
                    // stop polling, or fail with a text. Any state not listed, such as "0.0",
                    // counts as completed and goes straight to the reset.
                    switch (lSResult)
                    {
                        case "1.0":
                            lIsWaitReady = true;
                            break;
                        case "1.1":
                            lIsWaitReady = true;
                            break;
                        case "1.2":
                            lIsWaitReady = true;
                            break;
                        case "1.3":
                            lIsWaitReady = true;
                            break;
                        case "1.4":
                            lIsWaitReady = true;
                            break;
                        case "2.2":
                            lIsEnter = true;
                            lIsWaitReady = true;
                            break;
                        case "3.2":
                            lIsEnter = true;
                            lIsWaitReady = true;
                            break;
                        case "5.2":
                            lIsEnter = true;
                            break;
                        case "6.4":
                            lIsEnter = true;
                            break;
                        case "7.1":
                            lIsEnter = true;
                            break;
                        case "4.1":
                            lErrMessage = "ККМ не находится в режиме регистрации";
                            break;
                        case "4.2":
                            lErrMessage = "ККМ не находится в режиме регистрации с закрытой сменой";
                            break;
                        case "0.1":
                            lIsSetTime = true;
                            break;
                        case "0.2":
                            lIsSetTime = true;
                            break;
                        case "6.1":
                            lErrMessage = "ККМ не находится в режиме активизации";
                            break;
                        case "6.2":
                            lErrMessage = "ККМ не находится в режиме блокировки принтера";
                            break;
                        case "6.3":
                            lErrMessage = "ККМ не находится в состоянии печать данных ЭКЛЗ";
                            break;
                        case "7.2":
                            lErrMessage = "ККМ не находится в состоянии выплаты срандтотала";
                            break;
                        case "0.3":
                            lIsSetTime = true;
                            break;
                        case "7.3":
                            lErrMessage = "ККМ не находится в режиме диагностики принтера под protokol mode=4";
                            break;
                        case "7.4":
                            lErrMessage = "ККМ не находится в режиме закрытия архива ЭКЛЗ";
                            break;
                        case "7.5":
                            lIsCompleted = true;
                            break;
                        default:
                            lIsCompleted = true;
                            break;
                    }
                    // The enter checks come before the wait-ready ones. For "2.2" and "3.2" the
                    // loop therefore sleeps until GetMode reports another state or the 15 waits
                    // run out. Since the mode is read again on every iteration, a state that
                    // changes during the wait is classified afresh.
                    if (lIsEnter && lWaitCount == 0) 
                    {
                        break;
                    }
                    if (lIsEnter && lWaitCount > 0) 
                    {
                        Thread.Sleep(1000);
                        lWaitCount--;
                    }
                    else if (lIsWaitReady && !(lIsReady)) 
                    {
                        // Command 89 is sent with an empty payload. A result code of 103 turns
                        // into the text "Отмена документа запрещена" and ends the polling, but the
                        // method still goes on to the reset.
                        lRegisters = this.RunCommand(89, new MemoryStream(), true);
                        if (lRegisters != null && lRegisters.Length >= 2 && lRegisters[1] == 103) 
                        {
                            this.Error = "Отмена документа запрещена";
                            break;
                        }
                        // Any other failure of command 89 is discarded here. The next reading of a
                        // wait-ready state then takes the branch that leaves the loop.
                        this.Error = string.Empty;
                        lIsReady = true;
                    }
                    else if (lIsWaitReady && lIsReady) 
                    {
                        break;
                    }
                    else if (lIsSetTime && !(lIsTimeSet)) 
                    {
                        // lNow is read once, so the date and the time sent below come from the
                        // same moment. Example: 5 March 2024 goes out as the bytes 5, 3, 24 with
                        // command 100.
                        DateTime lNow = DateTime.Now;
                        lStream = new MemoryStream();
                        lWriter = new BinaryWriter(lStream);
                        this.IntToStream(lWriter, (byte)lNow.Day, 1);
                        this.IntToStream(lWriter, (byte)lNow.Month, 1);
                        this.IntToStream(lWriter, (byte)(lNow.Year - 2000), 1);
                        byte[] lAnswer = this.RunCommand(100, lStream, true);
                        // A failed date command is sent once more after clearing Error. The stream
                        // is rewound so the repeat sends the same three bytes from the start.
                        if (this.IsCommandBad(null, lAnswer, false, false, string.Empty)) 
                        {
                            this.Error = string.Empty;
                            lStream.Position = 0;
                            lAnswer = this.RunCommand(100, lStream, true);
                            this.Error = string.Empty;
                        }
                        // The time goes out as one byte each for hour, minute and second with
                        // command 75. Its result is checked and then discarded, so a clock failure
                        // never stops the mode change.
                        lStream = new MemoryStream();
                        lWriter = new BinaryWriter(lStream);
                        this.IntToStream(lWriter, (byte)lNow.Hour, 1);
                        this.IntToStream(lWriter, (byte)lNow.Minute, 1);
                        this.IntToStream(lWriter, (byte)lNow.Second, 1);
                        lAnswer = this.RunCommand(75, lStream, true);
                        this.IsCommandBad(null, lAnswer, false, false, string.Empty);
                        this.Error = string.Empty;
                        lIsTimeSet = true;
                    }
                    else if (lIsSetTime && lIsTimeSet) 
                    {
                        break;
                    }
                    else if (lIsCompleted) 
                    {
                        break;
                    }
                    else if (lErrMessage != string.Empty) 
                    {
                        // Error now holds the text of the state, and the method returns false
                        // without reaching the reset or entry commands.
                        this.Error = lErrMessage;
                        return false;
                    }
                }
                // After polling, command 72 is tried once. Result code 137 leads to command 89 and
                // a second command 72, and both of their errors are cleared.
                lRegisters = this.RunCommand(72, new MemoryStream(), true);
                if (lRegisters != null && lRegisters.Length >= 2 && lRegisters[1] == 137) 
                {
                    lRegisters = this.RunCommand(89, new MemoryStream(), true);
                    if (lRegisters != null && lRegisters.Length >= 2 && lRegisters[1] == 103) 
                    {
                        this.Error = "Отмена документа запрещена";
                        return false;
                    }
                    this.Error = string.Empty;
                    lRegisters = this.RunCommand(72, new MemoryStream(), true);
                    this.Error = string.Empty;
                }
                // Anything other than "0.0" requires a successful command 72 to continue. A
                // transport error closes the port and returns false. A non-zero result code
                // triggers one command 89 plus another command 72 before the outer retry is
                // considered.
                char[] lCurMode = this.GetMode();
                if (lCurMode[0] != '0' || lCurMode[1] != '0') 
                {
                    lRegisters = this.RunCommand(72, new MemoryStream(), true);
                    if (this.Error != string.Empty) 
                    {
                        if (lResult) 
                        {
                            this.PortClose();
                        }
                        return false;
                    }
                    // A result code other than 0 in reply byte 1 means the reset did not take.
                    // After command 89 is sent, 103 again means cancelling is refused.
                    if (lRegisters[1] != 0) 
                    {
                        lRegisters = this.RunCommand(89, new MemoryStream(), true);
                        if (lRegisters != null && lRegisters.Length >= 2 && lRegisters[1] == 103) 
                        {
                            this.Error = "Отмена документа запрещена";
                            return false;
                        }
                        this.Error = string.Empty;
                        lRegisters = this.RunCommand(72, new MemoryStream(), true);
                        if (this.Error != string.Empty) 
                        {
                            if (lResult) 
                            {
                                this.PortClose();
                            }
                            return false;
                        }
                    }
                    // A non-zero code still present after the second attempt either uses up one
                    // shared retry or, once both are gone, becomes the text built by
                    // CreateTextError.
                    if (lRegisters[1] != 0) 
                    {
                        if (lErrCount > 0) 
                        {
                            lErrCount--;
                            Thread.Sleep(200);
                            continue;
                        }
                        if (lResult) 
                        {
                            this.PortClose();
                        }
                        this.CreateTextError(lRegisters[1], "Ошибка смены режима ККМ");
                        return false;
                    }
                }
                // pMode 0 skips the entry command, so a successful reset alone completes that
                // request.
                if (pMode != 0) 
                {
                    lStream = new MemoryStream();
                    lWriter = new BinaryWriter(lStream);
                    // The payload is one byte of mode followed by four bytes of the operator
                    // password, parsed from OperatorPasswor with Global.IntParse.
                    this.IntToStream(lWriter, pMode, 1);
                    this.IntToStream(lWriter, Global.IntParse(this.OperatorPasswor), 4);
                    this.Error = string.Empty;
                    lRegisters = this.RunCommand(86, lStream, true);
                    // A reply of one byte or less is taken as success here. Only a result code
                    // other than 0 at index 1 triggers a retry or an error.
                    if (lRegisters.Length > 1 && lRegisters[1] != 0) 
                    {
                        if (lErrCount > 0) 
                        {
                            lErrCount--;
                            Thread.Sleep(200);
                            continue;
                        }
                        if (lResult) 
                        {
                            this.PortClose();
                        }
                        this.CreateTextError(lRegisters[1], "Ошибка входа в режим ККМ");
                        return false;
                    }
                }
                if (lResult) 
                {
                    this.PortClose();
                }
                return true;
            }
        }

        /// <summary>
        /// Метод печати штриход кода
        /// </summary>
        /// <param name="PrintBarCode">Структура печати штриход кода</param>
        /// <returns>Результат команды</returns>
        public bool PrintBarCode(Unit.DataCommand.PrintBarcode PrintBarCode)
        {
            // Only these three types use the native barcode commands. Any other type, QRCODE and
            // EAN13 included, is drawn as a raster picture by PrintBarCodeGR.
            if (PrintBarCode.BarcodeType != "CODE128" && PrintBarCode.BarcodeType != "PDF417" && PrintBarCode.BarcodeType != "DATAMATRIX") 
            {
                return this.PrintBarCodeGR(PrintBarCode);
            }
            MemoryStream lStream = new MemoryStream();
            BinaryWriter lWriter = new BinaryWriter(lStream);
            string lBarCode = PrintBarCode.Barcode;
            string lSBarCode = string.Empty;
            // The data goes out in chunks of at most 100 characters. The first chunk travels with
            // command 193 and the rest with command 194. Example: 250 characters are sent as 100
            // with 193, then 100 and 50 with 194.
            if (lBarCode.Length > 100) 
            {
                lSBarCode = lBarCode.Substring(0, 100);
                lBarCode = lBarCode.Substring(100);
            }
            else
            {
                lSBarCode = lBarCode;
                lBarCode = string.Empty;
            }
            // Flag 128 marks that more chunks follow. It is added to the first header byte, whose
            // base value differs by type: 2 for CODE128, 0 for PDF417 and 1 for DATAMATRIX.
            byte lC = (byte)(lBarCode.Length == 0 ? 0 : 128);
            if (PrintBarCode.BarcodeType == "CODE128") 
            {
                // Every type writes a header of exactly 14 bytes before the text. Only the values
                // differ between the branches.
                lWriter.Write((byte)(2 + lC));
                lWriter.Write((byte)2);
                lWriter.Write((byte)2);
                lWriter.Write((byte)30);
                lWriter.Write((byte)0);
                lWriter.Write((byte)6);
                lWriter.Write((byte)0);
                lWriter.Write((byte)0);
                lWriter.Write((byte)0);
                lWriter.Write((byte)0);
                lWriter.Write((byte)0);
                lWriter.Write((byte)0);
                lWriter.Write((byte)0);
                lWriter.Write((byte)0);
            }
            else if (PrintBarCode.BarcodeType == "PDF417") 
            {
                lWriter.Write((byte)lC);
                lWriter.Write((byte)2);
                lWriter.Write((byte)4);
                lWriter.Write((byte)0);
                lWriter.Write((byte)0);
                lWriter.Write((byte)1);
                lWriter.Write((byte)1);
                lWriter.Write((byte)0);
                lWriter.Write((byte)0);
                lWriter.Write((byte)0);
                lWriter.Write((byte)0);
                lWriter.Write((byte)0);
                lWriter.Write((byte)0);
                lWriter.Write((byte)0);
            }
            else if (PrintBarCode.BarcodeType == "DATAMATRIX") 
            {
                lWriter.Write((byte)(1 + lC));
                lWriter.Write((byte)2);
                lWriter.Write((byte)4);
                lWriter.Write((byte)0);
                lWriter.Write((byte)0);
                lWriter.Write((byte)3);
                lWriter.Write((byte)0);
                lWriter.Write((byte)8);
                lWriter.Write((byte)0);
                lWriter.Write((byte)0);
                lWriter.Write((byte)0);
                lWriter.Write((byte)0);
                lWriter.Write((byte)90);
                lWriter.Write((byte)0);
            }
            this.StringToStream(lWriter, lSBarCode, 500);
            byte[] lRegisters = this.RunCommand(193, lStream, true);
            // An empty reply is treated as success. Only a non-empty reply is checked with
            // IsCommandBad.
            if (lRegisters.Length > 0 && this.IsCommandBad(null, lRegisters, false, false, "Ошибка печати штриход кода")) 
            {
                // Error code 122 from command 193 makes it retry as a raster picture through
                // PrintBarCodeGR. Any other error ends with false, and this.Error keeps its text.
                if (lRegisters.Length > 1 && lRegisters[1] == 122) 
                {
                    this.Error = string.Empty;
                    return this.PrintBarCodeGR(PrintBarCode);
                }
                return false;
            }
            // Each later chunk carries a single flag byte before its text, 128 while more remains
            // and 0 on the last one. The first failure stops the sending and returns false.
            while (lBarCode.Length != 0)
            {
                lStream = new MemoryStream();
                lWriter = new BinaryWriter(lStream);
                lSBarCode = string.Empty;
                if (lBarCode.Length > 100) 
                {
                    lSBarCode = lBarCode.Substring(0, 100);
                    lBarCode = lBarCode.Substring(100);
                }
                else
                {
                    lSBarCode = lBarCode;
                    lBarCode = string.Empty;
                }
                lWriter.Write((byte)(lBarCode.Length == 0 ? 0 : 128));
                this.StringToStream(lWriter, lSBarCode, 500);
                lRegisters = this.RunCommand(194, lStream, true);
                if (this.IsCommandBad(null, lRegisters, false, false, "Ошибка печати штриход кода")) 
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Метод печати штриход кода
        /// </summary>
        /// <param name="PrintBarCode">Структура печати штриход кода</param>
        /// <returns>Результат команды</returns>
        public bool PrintBarCodeGR(Unit.DataCommand.PrintBarcode PrintBarCode)
        {
            BarcodeResult lBarcode;
            byte[] lRegisters;
            // A null or empty type prints nothing and returns true.
            if (PrintBarCode.BarcodeType != null && PrintBarCode.BarcodeType != string.Empty) 
            {
                byte lDeviceFont = 1;
                short lMaxWidth = 0;
                // lMaxWidth is the printable line width in bytes, which is dots divided by 8.
                // Models 30, 31, 32, 33 and 35 also switch lDeviceFont from 1 to 32, and that
                // value changes the output further down.
                switch (this.IdModel)
                {
                    case 30:
                        lMaxWidth = 34;
                        lDeviceFont = 32;
                        break;
                    case 31:
                        lMaxWidth = 42;
                        lDeviceFont = 32;
                        break;
                    case 32:
                        lMaxWidth = 57;
                        lDeviceFont = 32;
                        break;
                    case 33:
                        lMaxWidth = 40;
                        lDeviceFont = 32;
                        break;
                    case 35:
                        lMaxWidth = 48;
                        lDeviceFont = 32;
                        break;
                    case 47:
                        lMaxWidth = 48;
                        break;
                    case 52:
                        lMaxWidth = 66;
                        break;
                    case 51:
                        lMaxWidth = 42;
                        break;
                    case 53:
                        lMaxWidth = 66;
                        break;
                    default:
                        // Models not listed read register 24 and take the two-byte value at offset
                        // 3, divided by 8. Example: 576 gives 72 bytes. A reply shorter than 6
                        // bytes ends the method with true and prints nothing.
                        lRegisters = this.GetValueInRegistr(24, 0, 0, typeof(byte[]), 0, 0);
                        if (lRegisters.Length >= 0x6) 
                        {
                            lMaxWidth = (short)(this.IntFromStream(lRegisters, 3, 2) / 8);
                        }
                        else
                        {
                            return true;
                        }
                        break;
                }
                lBarcode = null;
                string lBarCode = PrintBarCode.BarcodeType.ToUpper();
                int lCodeWidth;
                int lCodeHeight;
                int lQrWidth;
                int lQrHeight;
                int lEanWidth;
                int lEanHeight;
                int lMatrixWidth;
                int lMatrixHeight;
                int lPdfWidth;
                int lPdfHeight;
                // The size tier depends on the line width in dots. Example: model 30 has 34 × 8 =
                // 272 and gets the middle tier, while model 33 has 40 × 8 = 320 and gets the
                // largest.
                if (lMaxWidth * 8 >= 320) 
                {
                    lCodeWidth = 240;
                    lCodeHeight = 80;
                    lQrWidth = 320;
                    lQrHeight = 80;
                    lEanWidth = 320;
                    lEanHeight = 80;
                    lMatrixWidth = 320;
                    lMatrixHeight = 136;
                    lPdfWidth = 200;
                    lPdfHeight = 200;
                }
                else if (lMaxWidth * 8 >= 272) 
                {
                    lCodeWidth = 240;
                    lCodeHeight = 80;
                    lQrWidth = 272;
                    lQrHeight = 64;
                    lEanWidth = 272;
                    lEanHeight = 64;
                    lMatrixWidth = 272;
                    lMatrixHeight = 120;
                    lPdfWidth = 200;
                    lPdfHeight = 200;
                }
                else
                {
                    lCodeWidth = 200;
                    lCodeHeight = 72;
                    lQrWidth = 240;
                    lQrHeight = 56;
                    lEanWidth = 240;
                    lEanHeight = 56;
                    lMatrixWidth = 240;
                    lMatrixHeight = 104;
                    lPdfWidth = 160;
                    lPdfHeight = 160;
                }
                // With lDeviceFont 32, PDF417 and DATAMATRIX are skipped and true is returned
                // without printing.
                if (lDeviceFont != 1 && (lBarCode == "PDF417" || lBarCode == "DATAMATRIX")) 
                {
                    return true;
                }
                int i;
                int lTopLabel;
                int lLast;
                MemoryStream lStream;
                // The type is compared in upper case, but BarcodeFactory receives the type string
                // as given. Types outside these five leave lBarcode null, and the method then
                // returns true.
                if (lBarCode == "CODE128") 
                {
                    lBarcode = BarcodeFactory.GenerateBarcode(PrintBarCode.BarcodeType, PrintBarCode.Barcode, lCodeWidth, lCodeHeight);
                }
                else if (lBarCode == "QRCODE") 
                {
                    lBarcode = BarcodeFactory.GenerateBarcode(PrintBarCode.BarcodeType, PrintBarCode.Barcode, lQrWidth, lQrHeight);
                }
                else if (lBarCode == "EAN13") 
                {
                    lBarcode = BarcodeFactory.GenerateBarcode(PrintBarCode.BarcodeType, PrintBarCode.Barcode, lEanWidth, lEanHeight);
                }
                else if (lBarCode == "DATAMATRIX") 
                {
                    lBarcode = BarcodeFactory.GenerateBarcode(PrintBarCode.BarcodeType, PrintBarCode.Barcode, lMatrixWidth, lMatrixHeight);
                }
                else if (lBarCode == "PDF417") 
                {
                    lBarcode = BarcodeFactory.GenerateBarcode(PrintBarCode.BarcodeType, PrintBarCode.Barcode, lPdfWidth, lPdfHeight);
                }
                if (lBarcode != null) 
                {
                    // Each line of the picture is Width/8 bytes long, and Height is the number of lines.
                    // Each line goes out with command 142, with a left offset that centres it:
                    // (width in dots − Width) / 2.
                    int lRow = lBarcode.Width / 8;
                    i = 0;
                    lLast = lBarcode.Height;
                    if (lDeviceFont != 1) 
                    {
                        // With lDeviceFont other than 1, only two rows from the middle of the
                        // picture are sent. Example: a height of 80 prints rows 40 and 41.
                        i = lLast / 2;
                        lLast = i + 2;
                    }
                    for (lTopLabel = i; lTopLabel < lLast; lTopLabel++)
                    {
                        lStream = new MemoryStream();
                        BinaryWriter lWriter = new BinaryWriter(lStream);
                        // Every row has a five-byte header of 1, 0, the font value, 0 and the left
                        // offset, followed by the row bytes. Example: a width of 48 bytes gives
                        // 384 dots, so a 320-dot picture gets an offset of 32.
                        lWriter.Write((byte)0x1);
                        lWriter.Write((byte)0x0);
                        lWriter.Write(lDeviceFont);
                        lWriter.Write((byte)0x0);
                        lWriter.Write((byte)((lMaxWidth * 8 - lBarcode.Width) / 2));
                        for (int j = 0; j < lRow; j++)
                        {
                            // Bits holds the picture row by row, so byte j of row r sits at r ×
                            // lRow + j.
                            int lB1 = lBarcode.Bits[lTopLabel * lRow + j];
                            int lADD = 0;
                            // These eight steps reverse the bit order within the byte: bit 0
                            // becomes 0x80 and bit 7 becomes 0x01. Example: 0x03 becomes 0xC0.
                            lADD += (lB1 & 0x1) != 0 ? 0x80 : 0;
                            lADD += (lB1 & 0x2) != 0 ? 0x40 : 0;
                            lADD += (lB1 & 0x4) != 0 ? 0x20 : 0;
                            lADD += (lB1 & 0x8) != 0 ? 0x10 : 0;
                            lADD += (lB1 & 0x10) != 0 ? 0x8 : 0;
                            lADD += (lB1 & 0x20) != 0 ? 0x4 : 0;
                            lADD += (lB1 & 0x40) != 0 ? 0x2 : 0;
                            lADD += (lB1 & 0x80) == 0 ? 0 : 1;
                            lWriter.Write((byte)lADD);
                        }
                        lRegisters = this.RunCommand(142, lStream, true);
                        // As with the native command, an empty reply is not checked. The first row
                        // that fails ends the printing with false, and the rows already sent stay
                        // printed.
                        if (lRegisters.Length > 0)
                        {
                            if (this.IsCommandBad(null, lRegisters, false, true, "Ошибка печати огтрисовки"))
                            {
                                return false;
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Метод печати картинки
        /// </summary>
        /// <param name="PrintImage">Структура печати картинки</param>
        /// <returns>Результат команды</returns>
        public bool PrintImage(Unit.DataCommand.PrintImage PrintImage)
        {
            int i;
            short lMaxWidth;
            int lBitIndex;
            byte lDeviceFont = 1;
            lMaxWidth = 0;
            // This width table matches the one in PrintBarCodeGR. The two switch blocks must
            // change together, or barcodes and pictures will be centred differently.
            switch (this.IdModel)
            {
                case 30:
                    lMaxWidth = 34;
                    lDeviceFont = 32;
                    break;
                case 31:
                    lMaxWidth = 42;
                    lDeviceFont = 32;
                    break;
                case 32:
                    lMaxWidth = 57;
                    lDeviceFont = 32;
                    break;
                case 33:
                    lMaxWidth = 40;
                    lDeviceFont = 32;
                    break;
                case 35:
                    lMaxWidth = 48;
                    lDeviceFont = 32;
                    break;
                case 47:
                    lMaxWidth = 48;
                    break;
                case 52:
                    lMaxWidth = 66;
                    break;
                case 51:
                    lMaxWidth = 42;
                    break;
                case 53:
                    lMaxWidth = 66;
                    break;
                default:
                    byte[] lByteArray = this.GetValueInRegistr(24, 0, 0, typeof(byte[]), 0, 0);
                    if (lByteArray.Length >= 0x6) 
                    {
                        lMaxWidth = (short)(this.IntFromStream(lByteArray, 3, 2) / 8);
                    }
                    else
                    {
                        return true;
                    }
                    break;
            }
            // Convert.FromBase64String throws FormatException on text that is not Base64, and
            // Image.FromStream throws on data that is not a readable image. Neither is caught
            // here.
            byte[] lDecodeByteArray = Convert.FromBase64String(PrintImage.Image);
            MemoryStream FromStream = new MemoryStream(lDecodeByteArray, 0, lDecodeByteArray.Length);
            FromStream.Write(lDecodeByteArray, 0, lDecodeByteArray.Length);
            // The Bitmap copy supplies GetPixel. Both objects are disposed when the block ends.
            using (Image lBitMap = Image.FromStream(FromStream, true))
            using (Bitmap lConvert = new Bitmap(lBitMap))
            {
                // Only whole bytes are sent, so the last Width mod 8 columns are dropped. Example:
                // a width of 203 sends 25 bytes, which is 200 pixels.
                int lRow = lBitMap.Width / 8;
                int lStart = 0;
                int lLast = lBitMap.Height;
                // Unlike PrintBarCodeGR, a model with lDeviceFont 32 returns false here and sends
                // nothing.
                if (lDeviceFont != 0x1) 
                {
                    return false;
                }
                int lJ = lStart;
                while (lJ < lLast)
                {
                    MemoryStream lStream = new MemoryStream();
                    BinaryWriter lWriter = new BinaryWriter(lStream);
                    lWriter.Write((byte)1);
                    lWriter.Write((byte)0);
                    lWriter.Write(lDeviceFont);
                    lWriter.Write((byte)0);
                    lWriter.Write((byte)((lMaxWidth * 8 - lBitMap.Width) / 2));
                    i = 0;
                    while (i < lRow)
                    {
                        int lByte = 0;
                        lBitIndex = 0;
                        while (lBitIndex < 8)
                        {
                            // A pixel brighter than 0.5 is left blank and anything darker is
                            // printed. The pixel at x = i × 8 + bit goes to that bit position, so
                            // the leftmost pixel lands in bit 0.
                            int lBit = lConvert.GetPixel((i * 8 + lBitIndex), lJ).GetBrightness() > 0.5 ? (0) : (1);
                            lByte = (byte)(lByte + (lBit << lBitIndex));
                            lBitIndex++;
                        }
                        int lADD = 0;
                        // Reversing the bits moves the leftmost pixel to the top bit. Example: one
                        // dark pixel followed by seven light ones gives 0x01, which is sent as
                        // 0x80.
                        lADD += (lByte & 0x1) != 0 ? 0x80 : 0;
                        lADD += (lByte & 0x2) != 0 ? 0x40 : 0;
                        lADD += (lByte & 0x4) != 0 ? 0x20 : 0;
                        lADD += (lByte & 0x8) != 0 ? 0x10 : 0;
                        lADD += (lByte & 0x10) != 0 ? 0x8 : 0;
                        lADD += (lByte & 0x20) != 0 ? 0x4 : 0;
                        lADD += (lByte & 0x40) != 0 ? 0x2 : 0;
                        lADD += (lByte & 0x80) == 0 ? 0 : 1;
                        lWriter.Write((byte)lADD);
                        i++;
                    }
                    // The reply array takes over the variable that held the decoded picture, which
                    // is no longer needed once the Bitmap exists. The RunCommand call here passes
                    // false as its third argument, where every other call in this document passes
                    // true.
                    lDecodeByteArray = this.RunCommand(142, lStream, false);
                    if (lDecodeByteArray.Length > 0)
                    {
                        if (this.IsCommandBad(null, lDecodeByteArray, false, true, "Ошибка печати огтрисовки"))
                        {
                            return false;
                        }
                    }
                    lJ++;
                }
                return true;
            }
        }

        #endregion Команды ККМ
    }
}
