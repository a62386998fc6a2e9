/*
 * Exchanges frames with the register over a port for two protocol versions and converts numbers
 * and strings into and out of those frames. v2GetFrame runs one protocol 2.0 receive: it waits for
 * the device's opening byte, checks an XOR checksum with up to five retries, and removes byte
 * stuffing. v3SendFrame builds and writes a protocol 3.0 frame with a CRC from AtolCalcCRC and
 * escape bytes, and returns the bytes it wrote. v3GetFrame reads and checks 3.0 answers, can
 * resend those bytes when the device asks for a repeat, and reacts to each status byte, sometimes
 * through RunCommand. PortOpen, PortClose and IsCommandBad wrap port handling and result checks
 * around these calls. All of them share Error, which each exchange clears at its start and sets on
 * failure, along with IsInit, frameCounter and lastCommand.
 */
using System;
using System.Text;
using System.Threading;
using System.IO;
using System.IO.Ports;


namespace NordeTo
{
    /// <summary>
    /// 
    /// Компонент последовательного интерфейса 
    /// 
    /// </summary>
    public partial class Atol : KkmDriverBase
    {
        /// <summary>
        /// Protocol version selector; PortOpen and PortClose compare the Protocol value with
        /// Protocol30 to decide whether to send the 3.0 abort and receipt-closing commands.
        /// </summary>
        public enum enProtocol
        {
            Null = 0x00,
            Protocol20 = 0x02,
            Protocol30 = 0x03
        };

        /// <summary>
        /// 
        /// Принимает фрейм (по протоколу 2.0)
        /// 
        /// </summary>
        /// <param name="TimeOut"></param>
        /// <returns></returns>
        public byte[] v2GetFrame(int TimeOut)
        {
            MemoryStream AWrite = new MemoryStream();
            Error = string.Empty;
            byte B = 0;
            // MS collects the frame as received, still stuffed, from the byte after the 0x02 start
            // byte through the 0x03 end byte; the checksum is computed over it and it is unstuffed
            // only at the end.
            MemoryStream MS = new MemoryStream();
            BinaryWriter BW = new BinaryWriter(MS);
            BinaryWriter BWWrite = new BinaryWriter(AWrite);
            // The first read uses the caller's timeout and the later ones wait 500 ms each, so a
            // device that answers late still gets up to five chances to send 0x05.
            SetReadTimeout(TimeOut);
            int I;
            for (I = 1; I <= 5; I++)
            {
                try
                {
                    // A read failure counts as a wrong byte, so a timeout simply uses up one of
                    // the five attempts.
                    B = ReadByte(false);
                }
                catch (Exception)
                {
                    B = 0;
                }
                if (B == 0x05)
                    break;
                SetReadTimeout(500);
            }

            // Error is set on every failure path, and later failures can return partly filled data
            // rather than an empty array, so callers have to check Error rather than the length of
            // the result.
            if (B != 0x05)
            {
                Error = "Не удалось инициализировать команду. Нет подтверждения ККМ";
                Log.WriteLine(Error);
                // When the setting asks for it, any protocol failure marks the driver as not
                // initialised.
                if (Global.Settings.SetNotActiveOnError)
                    IsInit = false;
                return MS.ToArray();
            }
            // The device's 0x05 is answered with a single 0x06 byte; the same one-byte buffer
            // later answers each frame with 0x06 or 0x15, and its final value tells whether any
            // checksum matched.
            byte[] Ack = new byte[] { 0x06 };
            WriteBytes(Ack, 0, 1);

            // Up to five frames are accepted; each one with a bad checksum is answered with 0x15
            // and read again from its start byte.
            for (int w = 1; w <= 5; w++)
            {
                // Each attempt is checked on its own bytes only.
                MS.SetLength(0);
                SetReadTimeout(2000);
                try
                {
                    B = ReadByte(false);
                    BWWrite.Write(B);
                }
                catch (Exception)
                {
                    Error = "Не удалось получить первый байт ответа на команду.";
                    Log.WriteLine(Error);
                    if (Global.Settings.SetNotActiveOnError)
                        IsInit = false;
                    return MS.ToArray();
                }
                // The frame must begin with 0x02; anything else ends the exchange at once, without
                // using up another attempt.
                if (B != 2)
                {
                    Error = "Первый символ в ответе отсутствует STX. Ответ от ККМ для разбора не может быть использован.";
                    Log.WriteLine(Error);
                    if (Global.Settings.SetNotActiveOnError)
                        IsInit = false;
                    return MS.ToArray();
                }
                SetReadTimeout(500);

                // lCompensate is true right after an unescaped 0x10, so an 0x03 that follows it is
                // data and does not end the frame. Example: 31 10 03 03 ends at the second 03,
                // while 31 10 10 03 ends at that 03, because the second 10 was itself escaped.
                bool lCompensate = false;
                while (true)
                {
                    try
                    {
                        B = ReadByte(false);
                        BWWrite.Write(B);
                    }
                    catch (Exception)
                    {
                        Error = "Не удалось получить данные.";
                        Log.WriteLine(Error);
                        if (Global.Settings.SetNotActiveOnError)
                            IsInit = false;
                        return MS.ToArray();
                    }

                    // Escape bytes and the closing 0x03 are stored too, since the checksum covers
                    // the frame as it was sent.
                    BW.Write(B);
                    if (B == 3)
                        if (!lCompensate)
                            break;
                    lCompensate = !lCompensate && B == 0x10;
                }
                try
                {
                    // The byte after the end byte is the checksum.
                    B = ReadByte(false);
                }
                catch (Exception)
                {
                    Error = "Не получен контрольный байт.";
                    Log.WriteLine(Error);
                    if (Global.Settings.SetNotActiveOnError)
                        IsInit = false;
                    return MS.ToArray();
                }
                // The checksum is the XOR of every byte between the start byte and the checksum,
                // end byte included. Example: payload 31 followed by 03 gives 0x31 ^ 0x03 = 0x32.
                byte[] X = MS.ToArray();
                int Y = 0;
                for (int i = 0; i < X.Length; i++)
                {
                    int A = X[i];
                    Y = Y ^ A;
                }
                if (Y == B)
                {
                    Ack[0] = 0x06;
                    WriteBytes(Ack, 0, 1);
                    break;
                }
                Ack[0] = 0x15;
                WriteBytes(Ack, 0, 1);
            }
            // Five frames with a wrong checksum: nothing verified is returned as an answer.
            if (Ack[0] != 0x06)
            {
                Error = "Неверная контрольная сумма ответа ККМ.";
                Log.WriteLine(Error);
                if (Global.Settings.SetNotActiveOnError)
                    IsInit = false;
                return MS.ToArray();
            }
            try
            {
                // After a good frame one more byte is read before returning; its value is not
                // checked.
                B = ReadByte(false);
                BWWrite.Write(B);
            }
            catch (Exception)
            {
                Error = "Не получен последний байт.";
                Log.WriteLine(Error);
                if (Global.Settings.SetNotActiveOnError)
                    IsInit = false;
                return MS.ToArray();
            }
            // Removes the stuffing: an unescaped 0x10 is dropped and the byte after it is kept as
            // is, so 31 10 03 10 10 03 becomes 31 03 10 03. The closing 0x03 stays in the result.
            MemoryStream MSN = new MemoryStream();
            BinaryWriter BWn = new BinaryWriter(MSN);
            byte[] A1 = MS.ToArray();
            bool lIsCompensate = false;
            for (int i = 0; i < MS.Length; i++)
            {
                byte A = A1[i];
                if (!(A == 0x10) | lIsCompensate)
                    BWn.Write(A);
                lIsCompensate = !lIsCompensate && A == 0x10;
            }
            return MSN.ToArray();
        }
        /// <summary>
        /// 
        /// Отправка фрейма на порт (по протоколу 3.0)
        /// 
        /// </summary>
        /// <param name="Command">Номер команды</param>
        /// <param name="TrCommand">Тип фрейма</param>
        /// <param name="TrFlag">Флаг, параметры команды</param>
        /// <param name="Data">Данные</param>
        /// <returns>Массив отправленных данных</returns>
        public MemoryStream v3SendFrame(byte Command, byte TrCommand, byte TrFlag, MemoryStream Data)
        {
            // Data is rewound so its whole content is sent, wherever the caller left its position.
            if (Data != null)
                Data.Position = 0;
            MemoryStream MS = new MemoryStream();
            BinaryWriter BW = new BinaryWriter(MS);
            Error = string.Empty;

            // The frame counter advances before every frame, acknowledgements and aborts included,
            // and wraps to 0 once it reaches 223.
            frameCounter++;
            if (frameCounter >= 223)
                frameCounter = 0;
            try
            {
                // The CRC starts at 0xFF and covers the counter, the frame type and everything
                // after them, but neither the start byte nor the two length bytes.
                int CRC = 0xFF;
                BW.Write(Upr_STX);
                // Length counts the bytes from the frame type through the payload, before escaping
                // and without the CRC: for Cb_Add the type, flag, lastErrorByte, two password
                // bytes and command make 6, plus the data; Ack and Req carry type and flag; Abort
                // only the type. Cb_Add needs Data, and a null Data throws here, which the catch
                // turns into a null result.
                int TrCountByte = 0;
                if (TrCommand == Cb_Add)
                    TrCountByte = 6 + (int)Data.Length;
                else if (TrCommand == Cb_Ack | TrCommand == Cb_Req)
                    TrCountByte = 2;
                else if (TrCommand == Cb_Abort)
                    TrCountByte = 1;
                else if (TrCommand == Cb_AckAdd)
                    TrCountByte = 4;
                // The length is split into its low 7 bits and the rest, which moves to the second
                // byte. Example: 200 (0xC8) gives 0x148, written as 0x48 then 0x01; v3GetFrame
                // rebuilds it as 0x48 + (0x01 << 7) = 200.
                TrCountByte = (TrCountByte >> 7 << 8) + (TrCountByte & 0x7F);
                BW.Write((byte)(TrCountByte & 0xFF));
                BW.Write((byte)(TrCountByte >> 8));
                // The counter byte is written without escaping.
                BW.Write(frameCounter);
                CRC = AtolCalcCRC(CRC, frameCounter);
                BW.Write(TrCommand);
                CRC = AtolCalcCRC(CRC, TrCommand);
                if (TrCommand == Cb_Add)
                {
                    BinaryReader BR = new BinaryReader(Data);
                    BW.Write(TrFlag);
                    CRC = AtolCalcCRC(CRC, TrFlag);
                    BW.Write(lastErrorByte);
                    CRC = AtolCalcCRC(CRC, lastErrorByte);
                    // The access password goes into the frame as two BCD bytes written directly by
                    // IntToStream, which also returns them so they can be fed into the CRC; they
                    // are not escaped.
                    byte[] lP = IntToStream(BW, Global.IntParse(AccessPassword), 2, true);
                    CRC = AtolCalcCRC(CRC, lP[0]);
                    CRC = AtolCalcCRC(CRC, lP[1]);
                    BW.Write(Command);
                    CRC = AtolCalcCRC(CRC, Command);
                    while (true)
                    {
                        // Payload bytes are read one at a time until Data is used up.
                        byte[] Buf = BR.ReadBytes(1);
                        if (Buf.Length == 0) break;
                        byte B = Buf[0];
                        // A payload byte equal to Upr_STX or Upr_ESC is sent as Upr_ESC followed
                        // by Upr_TSTX or Upr_TESC, so the start byte never appears inside a frame;
                        // the CRC is still computed on the original byte.
                        if (B == Upr_STX)
                        {
                            BW.Write(Upr_ESC);
                            BW.Write(Upr_TSTX);
                            CRC = AtolCalcCRC(CRC, B);
                        }
                        else
                            if (B == Upr_ESC)
                            {
                                BW.Write(Upr_ESC);
                                BW.Write(Upr_TESC);
                                CRC = AtolCalcCRC(CRC, B);
                            }
                            else
                            {
                                BW.Write(B);
                                CRC = AtolCalcCRC(CRC, B);
                            }
                    }
                }
                else
                    if (TrCommand == Cb_Ack | TrCommand == Cb_Req)
                    {
                        BW.Write(TrFlag);
                        CRC = AtolCalcCRC(CRC, TrFlag);
                    }
                // Only the low byte of the CRC is sent, escaped by the same rule as the payload.
                if ((byte)CRC == Upr_STX)
                {
                    BW.Write(Upr_ESC);
                    BW.Write(Upr_TSTX);
                }
                else
                    if ((byte)CRC == Upr_ESC)
                    {
                        BW.Write(Upr_ESC);
                        BW.Write(Upr_TESC);
                    }
                    else
                    {
                        BW.Write((byte)CRC);
                    }
                SetWriteTimeout(3000);


                // The finished frame is written in a single call.
                WriteBytes(MS.ToArray(), 0, (int)MS.Length);


            }
            catch (Exception E)
            {
                Error = "Не удалось отправить фрейм в ККМ по протоколу 3.0." + Global.GetErrorMessagee(E);
                Log.WriteLine(Error);
                if (Global.Settings.SetNotActiveOnError)
                    IsInit = false;
                return null;
            }
            // The returned stream holds the frame exactly as sent, so it can be passed to
            // v3GetFrame as OldMs and rewritten unchanged when the device asks for a repeat.
            return MS;

        }
        /// <summary>
        /// 
        /// Получение фрейма с порта (по протоколу 3.0)
        /// 
        /// </summary>
        /// <param name="NeedResult">Необходимость ожидания результата</param>
        /// <param name="IdFrame">Номер принимаемого фрейма</param>
        /// <param name="TIdFrame">Номер передаваемого фрейма</param>
        /// <param name="OldMs">Фрейм который надо повторить, при приеме состояния "начать передачу фрейма повторно"</param>
        /// <param name="Timeout">Таймаут</param>
        /// <param name="TrCommand">Тип отправленного фрейма</param>
        /// <returns></returns>
        public byte[] v3GetFrame(bool NeedResult, byte IdFrame, byte TIdFrame, MemoryStream OldMs = null, int Timeout = 5000, byte TrCommand = 0)
        {
            Error = string.Empty;
            byte B;
            int CountByte;
            // BS is a six-byte zero array returned whenever no usable answer is obtained, and also
            // when a pending answer is not awaited.
            byte[] BS = new byte[6];

            SetReadTimeout(Timeout);
            // OpenPortErr tracks recovery: 1 at the start, 2 once a pending status was seen, 3
            // once a repeat request was sent or a failure was handled; with TIdFrame other than
            // 0xFF, a failure in state 3 ends the call.
            int OpenPortErr = 1;
            // SendENQ means the previous read ended with a good CRC, so its status byte BSF must
            // be handled; LException means the previous read failed.
            bool SendENQ = false;
            Exception E = null;
            B = 0;
            byte TeP;
            byte PacketId;
            bool LException;
            int ReCount = 0;
            byte BSF = 0;
            LException = false;
            MemoryStream MS = new MemoryStream();
            BinaryWriter BW = new BinaryWriter(MS);
            TeP = 0;
            PacketId = 0;

            int CRC;
            // LC counts failed reads; a good frame resets it to 0.
            int LC = 0;
            byte LeE;

            // Each pass first reacts to the outcome of the previous read, then clears the
            // per-frame state and reads the next frame.
            while (true)
            {
                if (LException)
                {
                    // With a known frame number, the first failure asks the device to repeat that
                    // frame by sending Cb_Req carrying it, and reading starts over.
                    if (TIdFrame != 0xFF & (OpenPortErr == 1 | OpenPortErr == 2))
                    {
                        Log.WriteLine("ККМ не отвечает, повторная отправка NACK.");
                        v3SendFrame(0, Cb_Req, TIdFrame, null);
                        OpenPortErr = 3;
                        LC++;
                    }
                    else if (TIdFrame == 0xFF & (OpenPortErr == 1 | OpenPortErr == 2))
                    {
                        OpenPortErr = 3;
                        LC++;
                        Log.WriteLine("ККМ не отвечает. Отправка фрейма ENQ");
                    }
                    else if (TIdFrame == 0xFF & OpenPortErr == 3 & LC < 5)
                    {
                        LC++;
                        Log.WriteLine("ККМ не отвечает. Отправка фрейма ENQ");
                    }
                    else
                    {
                        // Every other failure ends the call with Error set, using the exception
                        // message when there is one, and returns the zero array.
                        if (E != null)
                        {
                            Error = "Обнаружена ошибка при разборе ответа от ККМ: " + E.Message;
                            Log.WriteLine(Error);
                            if (Global.Settings.SetNotActiveOnError)
                                IsInit = false;
                        }
                        else
                        {
                            Error = "Обнаружена ошибка при разборе данных, полученных от ККМ.";
                            Log.WriteLine(Error);
                            if (Global.Settings.SetNotActiveOnError)
                                IsInit = false;
                        }
                        // With three or more failed reads the time goes into IsInitDate, but only
                        // if IsInit is still true at this point.
                        if (LC >= 3)
                            if (Global.Settings.SetNotActiveOnError)
                                if (IsInit)
                                {
                                    IsInitDate = DateTime.Now;
                                    IsInit = false;
                                }
                        Log.WriteLine(Error);
                        return BS;
                    }
                }
                else if (SendENQ)
                {
                    // Pending, in-progress and waiting statuses: with NeedResult the loop keeps
                    // reading until the final answer arrives; otherwise the zero array is returned
                    // at once.
                    if (BSF == St_Pending | BSF == St_InProgress | BSF == St_Waiting)
                    {
                        if (OpenPortErr != 3)
                            OpenPortErr = 2;
                        if (!NeedResult)
                            return BS;
                    }
                    else if (BSF == St_Result)
                        return MS.ToArray();
                    else if (BSF == St_AsyncResult)
                    {
                        // An asynchronous result is taken only if TeP matches the frame number
                        // that was sent. It is acknowledged and one more frame is read by a nested
                        // call whose return value is not used, and this frame's payload is
                        // returned. On a mismatch reading simply goes on.
                        if (TeP == TIdFrame)
                        {
                            v3SendFrame(0, Cb_Ack, TeP, null);
                            v3GetFrame(true, IdFrame, TIdFrame, null);

                            return MS.ToArray();
                        }
                    }
                    else if (BSF == St_Error | BSF == St_AsyncError)
                    {
                        // On an error status the command is aborted through RunCommand.
                        // lastCommand is saved and restored around that call so the abort does not
                        // replace it, and the error frame's payload is returned for the caller to
                        // inspect.
                        byte M = lastCommand;
                        RunCommand(0, null, true, Cb_Abort, 5000);
                        lastCommand = M;
                        return MS.ToArray();
                    }
                    else if (BSF == St_Stopped)
                    {
                        // A stopped status ends the call when the frame sent was an abort;
                        // otherwise the device is asked to repeat frame TeP and reading resumes.
                        if (TrCommand == Cb_Abort)
                            return MS.ToArray();
                        Log.WriteLine("Ошибка приема фрейма ККМ");
                        v3SendFrame(0, Cb_Req, TeP, null);
                        OpenPortErr = 3;
                    }
                    else if (BSF == E_AlreadyExists | BSF == E_NotFound | BSF == E_IllegalValue)
                    {
                        Error = "Обнаружена ошибка при разборе данных, полученных от ККМ.";

                        if (Global.Settings.SetNotActiveOnError)
                            IsInit = false;
                        Log.WriteLine(Error);
                        return BS;
                    }
                    else if (BSF == E_Overflow)
                    {
                        // E_Overflow asks for the last frame again, and OldMs is rewritten after
                        // 200 ms; once more than ten repeats have happened, an abort frame is also
                        // sent before each repeat.
                        if (OldMs != null)
                        {
                            Log.WriteLine("Запрошен повтор фрейма.");
                            Thread.Sleep(200);
                            ReCount++;
                            if (ReCount > 10)
                                v3SendFrame(0, Cb_Abort, 0, null);
                            OldMs.Position = 0;
                            WriteBytes(OldMs.ToArray(), 0, (int)OldMs.Length);
                        }
                        else
                        {
                            Error = "Запрошен повтор фрейма, но фрейм не указан.";
                            Log.WriteLine(Error);
                            if (Global.Settings.SetNotActiveOnError)
                                IsInit = false;
                            Log.WriteLine(Error);
                            return BS;
                        }
                    }
                    else if (BSF != 0)
                    {
                        // Any other nonzero status is treated as an unusable answer; a zero status
                        // leads to another read.
                        Error = "Первый символ в ответе отсутствует STX3. Ответ от ККМ для разбора не может быть использован.";
                        Log.WriteLine(Error);
                        if (Global.Settings.SetNotActiveOnError)
                            IsInit = false;
                        Log.WriteLine(Error);
                        return BS;
                    }
                }
                // Per-frame state is reset before every read, and MS is replaced, so a failed
                // frame leaves no bytes in the next one.
                LException = false;
                E = null;
                CRC = 255;
                MS = new MemoryStream();
                BW = new BinaryWriter(MS);
                PacketId = 0;
                TeP = 0;
                BSF = 0;
                SendENQ = false;
                try
                {

                    // Bytes before the start byte are skipped; a read that times out throws, and
                    // the catch below treats it as a failed read.
                    do
                    {
                        B = ReadByte(false);
                    } while (B != Upr_STX);

                    // The two length bytes combine as low + (high << 7), matching v3SendFrame. The
                    // packet id follows and is the first byte fed into the CRC, which was reset to
                    // 255.
                    B = ReadByte(false);
                    LeE = ReadByte(false);
                    CountByte = B + (LeE << 7);

                    PacketId = ReadByte(false);
                    CRC = AtolCalcCRC(CRC, PacketId);
                    bool FlagDC = false;
                    bool FlagRead = false;
                    // While CountByte is above 0 the bytes read are counted frame content; the
                    // byte read when it has reached 0 is the CRC, which ends the loop.
                    while (CountByte > -1)
                    {
                        FlagDC = false;
                        while (true)
                        {
                            // An ESC is dropped and only sets FlagDC, and the next byte becomes
                            // STX after TSTX or ESC after TESC. Any other byte after ESC marks the
                            // frame as failed, but reading continues.
                            B = ReadByte(false);
                            if (B == Upr_ESC)
                                FlagDC = true;
                            else
                            {
                                if (FlagDC & B == Upr_TSTX)
                                {
                                    B = Upr_STX;
                                    break;
                                }
                                if (FlagDC & B == Upr_TESC)
                                {
                                    B = Upr_ESC;
                                    break;
                                }
                                if (!FlagDC)
                                    break;
                                LException = true;
                                Error = "Ошибка получениия фрейма от ККМ. ККМ вернула команду 'DLE', но следующий байт не является '0x1E' или '0x1D'";
                                Log.WriteLine(Error);
                            }
                        }
                        // The CRC covers the status, TeP and payload after unescaping, but not the
                        // CRC byte itself, which is read when CountByte is 0.
                        if (CountByte > 0)
                            CRC = AtolCalcCRC(CRC, B);
                        // The first byte of the content is the status, kept in BSF for the
                        // dispatch at the top of the loop.
                        if (BSF == 0)
                        {
                            BSF = B;
                            CountByte--;
                        }
                        else
                        {
                            // For these statuses the byte after the status is a frame number kept
                            // in TeP, not payload.
                            if (!FlagRead)
                                switch (BSF)
                                {
                                    case St_Stopped:
                                    case E_IllegalValue:
                                    case E_Overflow:
                                    case St_AsyncResult:
                                    case St_AsyncError:
                                        TeP = B;
                                        FlagRead = true;
                                        CountByte--;
                                        continue;
                                }
                            // The remaining counted bytes are the payload that is returned to the
                            // caller.
                            if (CountByte > 0)
                            {
                                BW.Write(B);
                                CountByte--;
                            }
                            else
                            {
                                // A CRC mismatch marks the frame as failed, so the next pass takes
                                // the failure path.
                                if ((byte)CRC != B)
                                {
                                    LException = true;
                                    Error = "Ошибка получениия фрейма от ККМ. Неверная контрольная сумма";
                                    Log.WriteLine(Error);
                                    break;
                                }
                                else
                                {
                                    // A good frame resets LC and the error of a failed attempt, and
                                    // hands control to the BSF dispatch at the top of the loop.
                                    SendENQ = true;
                                    LC = 0;
                                    Error = string.Empty;
                                    break;
                                }
                            }
                        }
                    }
                }
                catch (Exception E1)
                {
                    // A timeout or any other exception counts as a failed read; the partial frame
                    // is discarded on the next pass.
                    E = E1;
                    LException = true;
                    LC++;
                }
            }
        }
        /// <summary>
        /// Расчет контрольной суммы
        /// </summary>
        /// <param name="CRC"></param>
        /// <param name="Data"></param>
        /// <returns></returns>
        public int AtolCalcCRC(int CRC, byte Data)
        {
            // Bitwise CRC-8 with polynomial 0x31, most significant bit first. Only the low byte of
            // the incoming value is used, and bits shifted above bit 7 stay in the result, which
            // is why callers cast it to byte. Example: CRC 0x00 with Data 0x01 moves the bit up to
            // 0x80 in seven steps, and the eighth gives 0x100 ^ 0x31 = 0x131, whose low byte is
            // 0x31.
            CRC = ((byte)CRC) ^ Data;
            for (int i = 0; i < 8; i++)
            {
                if ((CRC & 0x80) != 0)
                    CRC = (CRC << 1) ^ 0x31;
                else
                    CRC = CRC << 1;
            }
            return CRC;
        }
        /// <summary>
        /// Открытие порта с ККМ
        /// </summary>
        /// <param name="Parity"></param>
        /// <returns></returns>
        public override bool PortOpen(Parity Parity = Parity.None)
        {
            // With the register switched off in the settings nothing is opened, and Error explains
            // why.
            if (Connection.Mode == ConnectionParams.ConnectionState.None)
            {
                Error = "Нельзя открыть порт с кассой. В настройках программы отключено использование ККМ.";
                Log.WriteLine(Error);
                return false;
            }
            // Whether the port was already open is noted first, so the step below runs only when
            // this call actually opened the port.
            bool OS = Connection.IsOpen;
            bool R = base.PortOpen(Parity);

            if (!OS & Connection.IsOpen & Protocol == enProtocol.Protocol30)
            {
                // Under protocol 3.0 an abort is sent through RunCommand right after opening, and
                // no receipt is considered open afterwards.
                RunCommand(0, null, true, Cb_Abort, 5000);
                isCheckOpen = false;
            }
            return R;
        }
        /// <summary>
        /// Закрытие порта с ККМ
        /// </summary>
        /// <returns></returns>
        public override bool PortClose()
        {
            if (Connection.Mode == ConnectionParams.ConnectionState.None)
            {
                Error = "Нельзя закрыть порт с кассой. В настройках программы отключено использование ККМ.";
                Log.WriteLine(Error);
                return false;
            }

            if (Connection.IsOpen & Protocol == enProtocol.Protocol30)
            {
                // While a receipt is open, command 0x59 is run first; Error is saved and restored
                // so that its outcome does not replace an earlier error.
                if (isCheckOpen)
                {
                    String OE = Error;
                    RunCommand(0x59, new MemoryStream(), true, 0, 1000);
                    Error = OE;
                }
                // Under protocol 3.0 an abort is always sent before the port is closed.
                RunCommand(0, null, true, Cb_Abort, 1000);
            }
            if (Connection.IsOpen)
                isCheckOpen = false;
            return base.PortClose();
        }
        /// <summary>
        /// Short form: no result object is filled, the error code is read from byte 1, and
        /// isPortClose decides whether the port is closed on failure.
        /// </summary>
        public bool IsCommandBad(byte[] butRes, bool isPortClose, string error) => IsCommandBad(null, butRes, isPortClose, false, error);
        /// <summary>
        /// Проверка результата выполнения команды для протокола 3.0
        /// </summary>
        /// <param name="RezultCommand">Параметр - указатель на результат выполнения команды</param>
        /// <param name="Buffer">Буфер разобранных данных, полученных от ККМ. Требуется только для определения кода ошибки по команде, иначе byte[] null</param>
        /// <param name="OpenSerial">True - закрыть порт в случае ошибки при выполнении команды, иначе false</param>
        /// <param name="fClearCheck">True - очистить чек ккм, если его закрыть нельзя</param>
        /// <param name="ErrorText">Требуется только для заполнения свойства RezultCommand.Error , иначе string.Empty</param>
        /// <param name="ErrorInFistByte">True - код команды ошибки содержится в нулевом байте буфера полученных данных, False - в первом байте буфера.</param>
        /// <returns></returns>
        public bool IsCommandBad(Unit.RezultCommand RezultCommand, byte[] Buffer, bool OpenSerial = false, bool fClearCheck = false, string ErrorText = "", bool ErrorInFistByte = false)
        {
            // Checks run in order: a pending Error, a missing buffer, a buffer that is too short,
            // then the error byte; the first check that fails decides the result.
            string OE;


            // A non-empty Error from the exchange means failure before the buffer is even looked
            // at.
            if (Error != string.Empty)
            {
                if (isCheckOpen)//если открыт чек
                {
                    // With a receipt open, command 0x59 runs with Error cleared, and both
                    // lastCommand and Error are restored afterwards.
                    OE = Error;
                    Error = string.Empty;
                    byte FLR = lastCommand;
                    RunCommand(0x59, new MemoryStream(), true, 0, 5000);
                    lastCommand = FLR;
                    Error = OE;
                }
                if (OpenSerial)//если команда выполнялась на закрытом порту и надо его закрыть
                    PortClose();
                if (RezultCommand != null)//задаем результат выполнения команды
                {
                    RezultCommand.Status = Unit.ExecuteStatus.Error;
                    // Here the reason is written into Error itself, prefixed with ErrorText; the
                    // result object only receives its status.
                    Error = ErrorText + " Причина: " + Error + ". Выполнение операции не продолжено.";
                }
                return true;
            }
            // Without a buffer, an empty Error means success.
            if (Buffer == null)
                return false;

            if (Buffer.Length < 2)//если длина полученных данных меньше двух байт
            {
                if (OpenSerial)//если команда выполнялась на закрытом порту и надо его закрыть
                    PortClose();
                if (RezultCommand != null)//задаем результат выполнения команды
                {
                    RezultCommand.Status = Unit.ExecuteStatus.Error;
                    RezultCommand.Error = ErrorText + " Причина: полученные данные не верны. Выполнение операции не продолжено.";
                }
                return true;
            }

            // The error code is byte 1 by default and byte 0 with ErrorInFistByte; zero means
            // success.
            int c = 1;
            if (ErrorInFistByte)
                c = 0;

            if (Buffer != null)
                if (Buffer[c] != 0)//если команда возвратила код ошибки, отличный от 0
                {
                    // CreateTextError turns the code into a message; with fClearCheck, command
                    // 0x59 then runs while Error and lastCommand are preserved, as above.
                    CreateTextError(Buffer[c], ErrorText);

                    if (fClearCheck)//если требуется 
                    {
                        OE = Error;
                        Error = string.Empty;
                        byte FLR = lastCommand;
                        RunCommand(0x59, new MemoryStream(), true, 0, 5000);
                        lastCommand = FLR;
                        Error = OE;
                    }
                    if (OpenSerial)//если команда выполнялась на закрытом порту и надо его закрыть
                        PortClose();
                    if (RezultCommand != null)//задаем результат выполнения команды
                        RezultCommand.Status = Unit.ExecuteStatus.Error;
                    return true;
                }
            return false;
        }
        /// <summary>
        /// Преобразование целого числа в Bcd-код
        /// </summary>
        /// <param name="bw">Запись в поток</param>
        /// <param name="Value">Число</param>
        /// <param name="CountByte">Количество байт, необходимо для Bcd-кода. Число пробелов = CountByte * 2. Недостающие для записи числа пробелы заполняются нулями.</param>
        /// <param name="retArr">True - метод возвращает массив байт, False - метод возвращает null</param>
        /// <returns></returns>
        public byte[] IntToStream(BinaryWriter bw, int Value, byte CountByte, bool retArr = false)
        {
            // Only the decimal digits of Value are kept, so a minus sign is dropped and -42 is
            // written as 42.
            StringBuilder S = new StringBuilder();
            string SS = Value.ToString();
            for (int i = 0; i < SS.Length; i++)
            {
                char SSS = SS[i];
                if (SSS == '0' | SSS == '1' | SSS == '2' | SSS == '3' | SSS == '4' | SSS == '5' | SSS == '6' | SSS == '7' | SSS == '8' | SSS == '9')
                    S.Append(SSS);
            }
            // The digit string is padded on the left with zeros so that it fills CountByte bytes.
            // Example: 1234 with CountByte 3 becomes "001234", written as 00 12 34; 5 with
            // CountByte 1 becomes "05".
            while (S.Length < (int)CountByte * 2)
                S.Insert(0, "0");
            byte[] b = null;
            if (retArr)
                b = new byte[(int)CountByte];
            // Each pair of digits becomes one byte, with the first digit in the upper nibble. If
            // Value has more than CountByte * 2 digits, only the leading ones are written: 12345
            // with CountByte 2 gives 12 34.
            for (int i = 0; i < (int)CountByte; i++)
            {
                long A = int.Parse(S.ToString(i * 2, 1));
                long A1 = int.Parse(S.ToString(i * 2 + 1, 1));
                long A3 = A * 16 + A1;
                bw.Write((byte)A3);
                if (retArr)
                    b[i] = (byte)A3;
            }
            // The bytes are always written to bw; the array is returned only when retArr is set.
            if (retArr)
                return b;
            else
                return null;
        }
        /// <summary>
        /// Запись строки в поток по протоколу 3.0
        /// </summary>
        /// <param name="bw">Поток</param>
        /// <param name="Value">Строка для записи</param>
        /// <param name="PrintingWidth">Задает требуемое количество символов на строке. Если длина строки меньше то byte дополняется пробелами. -1 - не использовать, т.е. byte записывается так, как есть. </param>
        /// <param name="Fill">Значение для записи, если PrintingWidth больше чем длина строки, Fill записывается в поток. -1 - не использовать, т.е. byte записывается так, как есть.</param>
        /// <param name="MaxPrintingWidth">Обрезает byte слева до значения MaxPrintingWidth. -1 - не использовать, т.е. byte записывается так, как есть.</param>
        public void StringToStream(BinaryWriter bw, string Value, int PrintingWidth = -1, int Fill = -1, int MaxPrintingWidth = -1)
        {
            // MaxPrintingWidth and PrintingWidth both cut from the end, keeping the first
            // characters.
            if (MaxPrintingWidth != -1)
                if (Value.Length > MaxPrintingWidth)
                    Value = Value.Substring(0, MaxPrintingWidth);
            // Without PrintingWidth the field is exactly as long as the string, so no fill is
            // written.
            if (PrintingWidth == -1)
                PrintingWidth = Value.Length;
            if (Value.Length > PrintingWidth)
                Value = Value.Substring(0, PrintingWidth);
            // Bytes come from the driver's encoding field.
            byte[] bytes = encoding.GetBytes(Value);
            bw.Write(bytes);
            // One Fill byte is added per missing character, counted in characters rather than
            // encoded bytes. Example: "AB" with width 5 and Fill 0x20 writes the encoded two
            // characters followed by three 0x20 bytes.
            if (PrintingWidth != -1)
                if (Fill != -1)
                    for (int i = Value.Length; i < PrintingWidth; i++)
                        bw.Write((byte)Fill);
        }
        /// <summary>
        /// Преобразует Bcd-код в целое число
        /// </summary>
        /// <param name="Data">Массив Bcd-данных</param>
        /// <param name="Pos">Начало в массиве, с которого происходит преобразование</param>
        /// <param name="Length">Количество byte для преобразования в целое число</param>
        /// <returns></returns>
        public long IntFromStream(byte[] Data, int Pos, int Length)
        {
            // Decodes BCD, two digits per byte, most significant byte first. Example: bytes 12 34
            // give 1*10+2 = 12, then 12*100 + 3*10 + 4 = 1234; a Length of 0 gives 0.
            long v = 0;
            for (int i = 0; i < Length; i++)
            {
                byte bs = Data[i + Pos];
                byte high = (byte)(bs >> 4);
                // low is the lower nibble, found by subtracting the upper nibble times 16.
                byte low = (byte)(bs - high * 16);
                v = (v * 100) + (high * 10) + low;
            }
            return v;
        }
        /// <summary>
        /// Получение строки из массива по протоколу 3.0
        /// </summary>
        /// <param name="Data">Массив byte для декодирования</param>
        /// <param name="index">Индекс в массиве, начиная с которого производится декодирование byte</param>
        /// <param name="count">Длина byte, которую требуется декодировать</param>
        /// <param name="NulTerminate">True - прерывать чтение byte в случае, если 0 найден в Data</param>
        /// <returns></returns>
        public string StringFromStream(byte[] Data, int index, int count, bool NulTerminate = false)
        {
            // All count bytes are decoded with the encoding field, and the text is then cut at the
            // first NUL when NulTerminate is set.
            string v = encoding.GetString(Data, index, count);
            if (NulTerminate)
                if (v.IndexOf('\0') != -1)
                    v = v.Substring(0, v.IndexOf('\0'));
            return v;
        }
        /// <summary>
        /// Получение строки из массива по протоколу 2.0
        /// </summary>
        /// <param name="Data">Массив byte для декодирования</param>
        /// <param name="index">Индекс в массиве, начиная с которого производится декодирование byte</param>
        /// <param name="count">Длина byte, которую требуется декодировать</param>
        /// <param name="NulTerminate">True - прерывать чтение byte в случае, если 0 найден в Data</param>
        /// <returns></returns>
        public string KkmStringFromStream(byte[] Data, int index, int count, bool NulTerminate = false)
        {
            // Each byte is moved to another byte value and then decoded on its own with the
            // encoding field.
            StringBuilder v = new StringBuilder();
            byte[] ddd = new byte[1];
            // A count of 0 means everything up to the end of Data.
            if (count == 0) count = Data.Length - index;
            for (int i = index; i < index + count; i++)
            {
                ddd[0] = Data[i];
                // With NulTerminate a zero byte ends the string; without it, zero falls into the
                // first range and is moved like the others.
                if (ddd[0] == 0 & NulTerminate)
                    break;
                // Ranges move by fixed offsets: 0x00..0x1F by 128, 0x80..0x8F by 32, 0x90..0x9F by
                // 80. 0x24 and 0xA0..0xA2 are replaced by single values, while 0x20..0x7F, 0xF0
                // and 0xF1 pass through unchanged.
                if (ddd[0] >= 0 & ddd[0] <= 0x1F)
                {
                    ddd[0] = (byte)(ddd[0] + 128);
                    v.Append(encoding.GetString(ddd));
                    continue;
                }
                if (ddd[0] == 0x24)
                {
                    ddd[0] = 0xFC;
                    v.Append(encoding.GetString(ddd));
                    continue;
                }
                if (ddd[0] == 0xA0)
                {
                    ddd[0] = 0x24;
                    v.Append(encoding.GetString(ddd));
                    continue;
                }
                if (ddd[0] == 0xA1)
                {
                    ddd[0] = 0xF2;
                    v.Append(encoding.GetString(ddd));
                    continue;
                }
                if (ddd[0] == 0xA2)
                {
                    ddd[0] = 0xC4;
                    v.Append(encoding.GetString(ddd));
                    continue;
                }
                if (ddd[0] == 0xF0)
                {
                    ddd[0] = 0xF0;
                    v.Append(encoding.GetString(ddd));
                    continue;
                }
                if (ddd[0] == 0xF1)
                {
                    ddd[0] = 0xF1;
                    v.Append(encoding.GetString(ddd));
                    continue;
                }
                if (ddd[0] >= 0x20 & ddd[0] <= 0x7F)
                {
                    ddd[0] = ddd[0];
                    v.Append(encoding.GetString(ddd));
                    continue;
                }
                if (ddd[0] >= 0x80 & ddd[0] <= 0x8F)
                {
                    ddd[0] = (byte)(ddd[0] + 32);
                    v.Append(encoding.GetString(ddd));
                    continue;
                }
                if (ddd[0] >= 0x90 & ddd[0] <= 0x9F)
                {
                    ddd[0] = (byte)(ddd[0] + 80);
                    v.Append(encoding.GetString(ddd));
                    continue;
                }
            }
            // Bytes that match no case, 0xA3..0xEF and 0xF2..0xFF, add nothing to the result.
            return v.ToString();
        }
    }
}
