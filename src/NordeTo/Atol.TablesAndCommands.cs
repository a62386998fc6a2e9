/*
 * Implements the low-level exchange with an Atol cash register. RunCommand is the single entry
 * point: it opens the port when needed, sends one command through the protocol 2.0 or 3.0 framer
 * and returns the raw reply, or an empty array with Error set. GetValueInTable and
 * GetValueInRegistr wrap the 0x46 and 0x91 commands and convert the reply bytes, which start at
 * offset 2, to the requested type. GetUrlDoc, GetLastFiscalNumber and GetRegisterCheck build on
 * those readers to assemble document data. The shared Error field carries failures between calls,
 * so callers clear it after failures they choose to ignore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using System.Management;
using Newtonsoft.Json.Linq;

namespace NordeTo
{
    public partial class Atol : KkmDriverBase
    {
        #region Table/Regitr protocol2

        /// <summary>
        /// Reads one cell of a device table and converts it by Type: byte, int, string, or the
        /// whole reply for byte[]. Any other Type returns null. When IsEnterMode is true, mode 4 is
        /// entered first, and EnterMode(0) below runs only on the paths that did not return a
        /// value.
        /// </summary>
        public dynamic GetValueInTable(int Table, int Row, int Col, Type Type, int Lenght = 0, bool IsEnterMode = true, bool NulTerminate = true)
        {
            // The row is sent as two bytes, high byte first: Row 300 gives rh = 1 and rl = 44.
            byte rh = (byte)(Row >> 8);
            byte rl = (byte)(Row & 0xff);

            if (IsEnterMode) EnterMode(4);
            MemoryStream Stream = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(Stream);
            bw.Write((byte)Table);
            bw.Write(rh);
            bw.Write(rl);
            bw.Write((byte)Col);
            byte[] Result = RunCommand(0x46, Stream);
            if (!IsCommandBad(null, Result, false, false, "Ошибка чтения таблицы", false))
            {
                if (Type == typeof(byte)) return Result[2];
                if (Type == typeof(int)) return IntFromStream(Result, 2, Lenght);
                if (Type == typeof(string)) return KkmStringFromStream(Result, 2, Result.Length - 2, NulTerminate);
                if (Type == typeof(byte[])) return Result;
            }
            else
            {
                // A failed read is reported only by the null result, because Error is cleared here
                // so that later commands are not blocked by this failure.
                Error = string.Empty;
            }
            if (IsEnterMode) EnterMode(0);
            return null;
        }
        /// <summary>
        /// Reads a device register with command 0x91. Unlike the table reader, Row is sent as a
        /// single byte. On failure, a too-short reply or an unhandled length, it returns a typed
        /// default (0, 0L, empty string, empty array, default DateTime) instead of null, so callers
        /// can cast the result directly.
        /// </summary>
        public dynamic GetValueInRegistr(int Table, int Row, int Col, Type Type, int Lenght = 0, int Pos = 0)
        {
            MemoryStream Stream = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(Stream);
            bw.Write((byte)Table);
            bw.Write((byte)Row);
            bw.Write((byte)Col);
            byte[] Result = RunCommand(0x91, Stream);

            // For long with no length given, the whole payload after the two header bytes is used:
            // a 10-byte reply gives Lenght 8.
            if ((Type == typeof(long)) && (Lenght == 0)) Lenght = Result.Length - 2;
            if (!IsCommandBad(null, Result))
            {
                // The reply must hold at least Lenght bytes after the header, or one byte when
                // Lenght is 0.
                if (Result.Length >= 2 + ((Lenght == 0) ? 1 : Lenght))
                {
                    if (Type == typeof(int)) return (int)IntFromStream(Result, Pos + 2, Lenght);
                    if (Type == typeof(long)) return (long)IntFromStream(Result, Pos + 2, Lenght);
                    if (Type == typeof(string)) return StringFromStream(Result, Pos + 2, Lenght, false).ToString().Trim();
                    if (Type == typeof(byte[])) return Result;
                    if (Type == typeof(DateTime))
                    {
                        try
                        {
                            // Five-byte dates are laid out day, month, two-digit year, hour,
                            // minute. The three-byte form has only the day, month and year. Any
                            // other length falls through to the default below.
                            if (Lenght == 5) return new DateTime(2000 + (int)IntFromStream(Result, Pos + 2 + 2, 1),
                                (int)IntFromStream(Result, Pos + 2 + 1, 1), (int)IntFromStream(Result, Pos + 2, 1),
                                (int)IntFromStream(Result, Pos + 2 + 3, 1), (int)IntFromStream(Result, Pos + 2 + 4, 1), 0);
                            if (Lenght == 3) return new DateTime(2000 + (int)IntFromStream(Result, Pos + 2 + 2, 1),
                                (int)IntFromStream(Result, Pos + 2 + 1, 1), (int)IntFromStream(Result, Pos + 2, 1));
                        }
                        catch
                        {
                            // Out-of-range bytes make the DateTime constructor throw, and that
                            // case maps to the default value.
                            return default(DateTime);
                        }
                    }
                }
            }
            if (Type == typeof(int)) return 0;
            if (Type == typeof(long)) return 0L;
            if (Type == typeof(string)) return string.Empty;
            if (Type == typeof(byte[])) return new byte[0];
            if (Type == typeof(DateTime)) return default(DateTime);
            return null;
        }

        /// <summary>
        /// Builds the query-string part used to check a document. With ShekOrDoc true it reads
        /// register 51 and adds a sum and a type. Otherwise it reads register 52 and adds only
        /// date, number and sign fields. An empty string means the feature is disabled, OFD is
        /// unsupported, or the parse failed.
        /// </summary>
        public string GetUrlDoc(bool ShekOrDoc = false)
        {
            if (UnitParamets["DisableUrlDoc"] == true)
                return string.Empty;

            string result = string.Empty;

            if (IsOfdSupported && ShekOrDoc)
            {
                byte[] byte_arr = null;

                try
                {
                    // Polls up to 50 times with 100 ms pauses, about 5 seconds, until the register
                    // reply is long enough to hold every field read below. Error is cleared on
                    // each pass so one failed poll does not stop later ones.
                    for (int i = 0; i < 50; i++)
                    {
                        byte_arr = (byte[])GetValueInRegistr(51, 0, 0, typeof(byte[]));
                        Error = string.Empty;

                        if (byte_arr.Length > 24)
                            break;

                        Thread.Sleep(100);
                    }

                    uint fd_number = (uint)IntFromStream(byte_arr, 1, 6);
                    uint sheck_type = (uint)IntFromStream(byte_arr, 7, 1);
                    // The sum is stored in hundredths: a raw 12345 becomes 123.45.
                    decimal sum = (decimal)(int)(IntFromStream(byte_arr, 8, 7)) / 100;

                    DateTime date = new DateTime(2000 + (int)IntFromStream(byte_arr, 17, 1)
                        , (int)IntFromStream(byte_arr, 16, 1), (int)IntFromStream(byte_arr, 15, 1)
                        , (int)IntFromStream(byte_arr, 18, 1), (int)IntFromStream(byte_arr, 19, 1), 0);

                    long fp = IntFromStream(byte_arr, 20, 5);
                    Error = string.Empty;

                    // The "0.##" format drops trailing zeros, and commas are replaced so that a
                    // locale using a decimal comma still yields "123.45". The document and sign
                    // numbers are written in hexadecimal.
                    result = "dt=" + date.ToString("yyyyMMddTHHmmss") +
                            "&s=" + sum.ToString("0.##").Replace(',', '.') +
                            "&n=" + Kkm.Fn_Number +
                            "&fd=" + fd_number.ToString("X") +
                            "&fp=" + fp.ToString("X") +
                            "&t=" + sheck_type.ToString();
                }
                catch (System.Exception)
                {
                    // Any exception during parsing, such as an invalid date, yields an empty
                    // string rather than a partial query.
                    result = "";
                }
            }
            if (IsOfdSupported && !ShekOrDoc)
            {
                byte[] byte_arr = null;
                try
                {
                    for (int i = 0; i < 50; i++)
                    {
                        byte_arr = (byte[])GetValueInRegistr(52, 0, 0, typeof(byte[]));
                        Error = string.Empty;
                        // Waits for at least 17 bytes, which covers the last field read at offset
                        // 12 with length 5.
                        if (byte_arr.Length >= 8 + 8 + 1)
                            break;

                        Thread.Sleep(100);
                    }
                    uint fp = (uint)IntFromStream(byte_arr, 1, 6);

                    DateTime date = new DateTime(2000 + (int)IntFromStream(byte_arr, 9, 1)
                      , (int)IntFromStream(byte_arr, 8, 1), (int)IntFromStream(byte_arr, 7, 1)
                      , (int)IntFromStream(byte_arr, 10, 1), (int)IntFromStream(byte_arr, 11, 1), 0);

                    long fp_in_doc = IntFromStream(byte_arr, 12, 5);

                    Error = string.Empty;

                    result = "dt=" + date.ToString("yyyyMMddTHHmmss") +
                        "&n=" + Kkm.Fn_Number +
                        "&fd=" + fp.ToString("X") +
                        "&fp=" + fp_in_doc.ToString("X");
                }
                catch (System.Exception)
                {
                    result = "";
                }
            }

            return result;
        }

        /// <summary>
        /// Reads register 51 once, with no polling, and takes the 5 bytes at offset 2 as the
        /// number.
        /// </summary>
        public override uint GetLastFiscalNumber()
        {
            byte[] byte_arr = (byte[])GetValueInRegistr(51, 0, 0, typeof(byte[]));
            uint fd_number = (uint)IntFromStream(byte_arr, 2, 5);
            return fd_number;
        }

        /// <summary>
        /// Fetches a stored fiscal document by number as a map from tag id to converted value. Only
        /// tags listed in Types are kept, each converted to its mapped type. Entry 0 holds two
        /// bytes from the first reply. Entry 1059 holds a list with one dictionary per nested 1059
        /// block. Returns null if the port or the first command fails.
        /// </summary>
        public override Dictionary<int, object> GetRegisterCheck(uint FiscalNumber, Dictionary<int, Type> Types)
        {
            bool IsPortOpenOrig = PortOpen(Parity.None);
            if (IsCommandBad(null, null, IsPortOpenOrig))
                return null;

            var RC = new Dictionary<int, object>(); ;
            RC.Add(1059, new List<Dictionary<int, object>>());
            Dictionary<int, object> SubRC = null;
            List<byte[]> tags;
            byte[] tag, data;

            MemoryStream Command = new MemoryStream();
            BinaryWriter SubCommand = new BinaryWriter(Command);
            SubCommand.Write((byte)0x45);
            // BinaryWriter writes the number as four little-endian bytes after the 0x45
            // sub-command byte.
            SubCommand.Write((int)FiscalNumber);
            data = RunCommand(0xA4, Command);

            if (IsCommandBad(null, data, IsPortOpenOrig)) return null;
            RC.Add(0, (int)Unit.NumberFromArray(data, 2, 2));
            // Each 0x46 request returns the next TLV record. The loop has no other exit: a failing
            // request is treated as the end of the document, and the tags collected so far are
            // returned.
            while (true)
            {
                data = RunCommand(0xA4, new MemoryStream(new byte[] { 0x46 }));
                if (IsCommandBad(null, data, IsPortOpenOrig))
                {
                    Error = string.Empty;
                    return RC;
                }

                byte[] buf = new byte[data.Length - 2];
                Array.Copy(data, 2, buf, 0, buf.Length);
                // The TLV header is a little-endian tag id in bytes 0–1 and a length in bytes 2–3.
                // Bytes 05 01 give length 261, so 265 bytes are expected including the header.
                ushort TagLen = (ushort)((buf[3] << 8) + buf[2]);
                bool IsOk = true;
                // When the record is longer than one reply, further 0x46 replies are appended
                // without their two header bytes until the full length is present.
                while (TagLen + 4 > buf.Length)
                {
                    data = RunCommand(0xA4, new MemoryStream(new byte[] { 0x46 }));
                    if (IsCommandBad(null, data, IsPortOpenOrig)) { Error = string.Empty; IsOk = false; break; }
                    byte[] bn = new byte[data.Length - 2]; Array.Copy(data, 2, bn, 0, bn.Length);
                    buf = buf.Concat(bn).ToArray();
                }
                // If a continuation read failed, the partial record is dropped and the next pass
                // issues a fresh request.
                if (IsOk == false) continue;
                ushort tag_id = (ushort)((buf[1] << 8) + buf[0]);
                tags = new List<byte[]>();
                if (tag_id == 1059)
                {
                    int Pos;
                    // The payload of tag 1059 is itself a series of TLV records, each split out by
                    // its own length field and gathered into a new dictionary.
                    for (Pos = 4; Pos < buf.Length; )
                    {
                        tag = new byte[(buf[Pos + 3] << 8) + buf[Pos + 2] + 4];
                        Array.Copy(buf, Pos, tag, 0, tag.Length);
                        Pos += tag.Length;
                        tags.Add(tag);
                    }
                    SubRC = new Dictionary<int, object>();
                    ((List<Dictionary<int, object>>)RC[1059]).Add(SubRC);
                }
                else
                {
                    // Any other tag is stored directly in the top-level dictionary. Dictionary.Add
                    // throws if the same tag id is stored twice in one dictionary.
                    tags.Add(buf); SubRC = RC;
                }

                foreach (byte[] Tag in tags)
                {
                    tag_id = (ushort)((Tag[1] << 8) + Tag[0]);
                    if (Types.ContainsKey(tag_id))
                    {
                        if (Types[tag_id] == typeof(int))
                            SubRC.Add(tag_id, (int)Unit.NumberFromArray(Tag, 4, Tag.Length - 4));
                        else if (Types[tag_id] == typeof(uint))
                        {
                            SubRC.Add(tag_id, (uint)Unit.NumberFromArray(Tag, 4, Tag.Length - 4));
                            // Tag 1077 overwrites the generic value with four payload bytes
                            // starting at offset 6, read high byte first: bytes 01 02 03 04 give
                            // 0x01020304.
                            if (tag_id == 1077)
                                SubRC[1077] = (uint)((Tag[6] << 24) + (Tag[7] << 16) + (Tag[8] << 8) + Tag[9]);
                        }
                        else if (Types[tag_id] == typeof(byte)) { SubRC.Add(tag_id, Tag[4]); }
                        else if (Types[tag_id] == typeof(decimal))
                        {
                            decimal value = 0;
                            if (tag_id == 1023)
                            {
                                // For tag 1023 the first payload byte is a power of ten: a power
                                // of 3 and a raw value of 1500 give 1.5. All other decimals are in
                                // hundredths.
                                value = (decimal)Unit.NumberFromArray(Tag, 5, Tag.Length - 5);
                                var Pow = Unit.NumberFromArray(Tag, 4, 1);
                                value = value / (decimal)Math.Pow(10, Pow);
                            }
                            else
                            {
                                value = (decimal)Unit.NumberFromArray(Tag, 4, Tag.Length - 4);
                                value = value / 100;
                            }
                            SubRC.Add(tag_id, value);
                        }
                        else if (Types[tag_id] == typeof(string)) { SubRC.Add(tag_id, StringFromStream(Tag, 4, Tag.Length - 4, false)); }
                        else if (Types[tag_id] == typeof(DateTime))
                        {
                            // 32 битная unix time в секундах
                            int Sec = (Tag[7] << 24) + (Tag[6] << 16) + (Tag[5] << 8) + Tag[4];
                            // Tag bytes 4–7 are read little-endian: a value of 86400 gives 2
                            // January 1970.
                            DateTime StartDate = new DateTime(1970, 1, 1, 0, 0, 0, 0);
                            SubRC.Add(tag_id, StartDate.AddSeconds(Sec));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends one command and returns the raw reply, or an empty array with Error set.
        /// NeedResult is forced to true, so the reply flag is always set in protocol 3.0 frames.
        /// TrCommand set to Cb_Abort sends an abort frame instead of Command.
        /// </summary>
        public byte[] RunCommand(byte Command, MemoryStream Msg, bool NeedResult = true, byte TrCommand = 0, int Timeout = 5000)
        {
            NeedResult = true;
            #region Проверяем настройки порта

            if ((int)Connection.Mode == 0)
            {
                Error = "Настройки порта не заданы!";
                return new byte[0];
            }

            #endregion
            #region Открываем порт

            MemoryStream SendFrame = null;
            // PortOpen reports whether this call opened the port. The port is closed on every exit
            // only in that case, so a port opened by the caller stays open.
            bool IsPortOpenOrig = PortOpen(); if (Error != string.Empty) return new byte[0];
            SetReadTimeout(Timeout);
            lastCommand = Command;
            if (Protocol == enProtocol.Protocol20)
                v2SendFrame(Command, Msg);
            else if (Protocol == enProtocol.Protocol30 || Protocol == 0)
            {
                if (TrCommand == 0)
                {
                    byte ctl = 0;
                    if (NeedResult) ctl |= 0b0000_0001; else ctl |= 0b0000_0000;
                    // The frame id cycles from 0 to 222 and then wraps to 0. v3GetFrame receives
                    // it to match the reply, while abort frames use 255 instead.
                    lastErrorByte++;
                    if (lastErrorByte >= 223) lastErrorByte = 0x00;
                    SendFrame = v3SendFrame(Command, Cb_Add, ctl, Msg);
                }
                else if (TrCommand == Cb_Abort) SendFrame = v3SendFrame(0, Cb_Abort, 0, null);
            }
            // A send failure returns before any read, so no reply is awaited for a frame that was
            // never delivered.
            if (Error != string.Empty) { if (IsPortOpenOrig) PortClose(); return new byte[0]; }

            #endregion
            #region Команда и ответ

            byte[] data = null;
            if (Protocol == enProtocol.Protocol20)
                data = v2GetFrame(Timeout);
            else if (Protocol == enProtocol.Protocol30 || Protocol == 0)
            {
                if (TrCommand == 0)
                    data = v3GetFrame(NeedResult, frameCounter, lastErrorByte, SendFrame, Timeout);
                else
                    data = v3GetFrame(NeedResult, frameCounter, 255, SendFrame, Timeout, TrCommand);
            }
            if (Error != string.Empty) { if (IsPortOpenOrig) PortClose(); return new byte[0]; }

            #endregion
            #region Выходные параметры

            if (IsPortOpenOrig) PortClose();
            return data;

            #endregion
        }
        /// <summary>
        /// Sends a protocol 2.0 frame. It asks the device for attention with 0x05, waiting for
        /// 0x06, up to 5 tries. It then sends the frame until it receives 0x06, up to 5 tries, and
        /// ends the exchange with 0x04. On failure it sets Error and returns false, and it clears
        /// IsInit if the settings ask for it.
        /// </summary>
        public bool v2SendFrame(byte Command, MemoryStream Msg)
        {
            byte RByte;
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);
            Error = string.Empty;

            try
            {
                bw.Write((byte)2);     // Преамбула
                // The access password is written as two bytes between the 0x02 preamble and the
                // command byte.
                IntToStream(bw, Global.IntParse(AccessPassword), 2, false);
                bw.Write(Command);
                foreach (byte b in Msg.ToArray())
                {
                    var temp = b;
                    // Any payload byte equal to 0x10 or 0x03 is preceded by 0x10, so a data byte
                    // 0x03 is not taken as the terminator written after the payload.
                    if (temp == (byte)0x10 || temp == (byte)0x03) bw.Write((byte)0x10);
                    bw.Write((byte)temp);
                }
                bw.Write((byte)3);
                {
                    byte[] Packet = ms.ToArray();
                    // The checksum is the XOR of every byte after the preamble, including the
                    // terminator, and it is appended at the end of the frame.
                    byte XOR = 0; for (int i = 1; i < Packet.Length; i++) { byte poscheck = Packet[i]; XOR ^= (byte)poscheck; }
                    bw.Write(XOR);
                    RByte = 0;
                    byte[] write_byte = new byte[] { 0x05 };
                    {
                        for (int i = 1; i <= 5; i++)
                        {
                            WriteBytes(write_byte, 0, 1);
                            // Each handshake wait is 500 ms, which replaces the timeout set in
                            // RunCommand for these reads. A read that throws counts as a missing
                            // acknowledgement.
                            SetReadTimeout(500);

                            try
                            {
                                RByte = ReadByte(false);
                            }
                            catch (Exception)
                            {
                                RByte = 0;
                            }
                            if (RByte == 0x06)
                                break;
                        }
                        if (RByte != 0x06)
                        {
                            // If the device never acknowledged, 0x04 is still sent to end the
                            // session before reporting failure.
                            write_byte[0] = (byte)0x04;
                            WriteBytes(write_byte, 0, 1);
                            Error = "KKM not recieve data next";
                            Log.WriteLine(Error);
                            if (Global.Settings.SetNotActiveOnError) { IsInit = false; }
                            return false;
                        }
                        for (int i = 1; i <= 5; i++)
                        {
                            WriteBytes(ms.ToArray(), 0, (int)ms.Length);
                            SetReadTimeout(500);

                            try
                            {
                                RByte = ReadByte(false);
                            }
                            catch (Exception)
                            {
                                RByte = 0;
                            }
                            if (RByte == 0x06)
                                break;
                        }
                        // 0x04 is sent after the frame attempts whether or not they succeeded.
                        write_byte[0] = (byte)0x04;
                        WriteBytes(write_byte, 0, 1);
                        if (RByte != 0x06)
                        {
                            Error = "KKM not recieve data repeat";
                            Log.WriteLine(Error);
                            if (Global.Settings.SetNotActiveOnError) { IsInit = false; }
                            return false;
                        }
                    }
                }
            }
            catch
            {
                Error = "Unknow error";
                Log.WriteLine(Error);
                if (Global.Settings.SetNotActiveOnError) { IsInit = false; }
                return false;
            }
            return true;
        }
        #endregion
    }
}
