// Stand-in for a Dreamkas fiscal register, which cannot be had here: it listens on 127.0.0.1 and
// answers the frames that the Dreamkas driver sends (STX, password, packet id, command in hex,
// arguments each ended by 0x1C, ETX, LRC) with frames of the form the driver parses (STX, id,
// command, error code, fields split by 0x1C, ETX, LRC). It keeps a little register state: the shift,
// the document and shift numbers, the cash in the drawer, the registration data and tables, and the
// fiscal documents with their TLVs, so that each reply follows from the commands before it.
// Sub-requests are told apart by the literal text the driver sends as their first argument. A frame
// whose password is not the register's is refused with an error code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DreamkasStandIn
{
    public class DreamkasRegister
    {
        /// <summary>Error code of a command that the register cannot run in its present state.</summary>
        public const string CannotExecute = "2F";
        private const string NoData = "1E";
        private const string BadCommand = "01";
        private const string Password = "PIRI";
        private static readonly Encoding Cp866 = Encoding.GetEncoding(866);
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private class Document
        {
            public int Number, Type;
            public DateTime Date;
            public uint Sign;
            public List<string> Tlvs = new List<string>();
        }

        private readonly object sync = new object();
        private readonly TcpListener listener;
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public bool ShiftOpen;
        public int ShiftNumber, CheckNumber, DrawerOpened;
        public decimal Cash;
        public string RegNumber = "0000000000000000", Inn = string.Empty, SerialNumber = "0042000000000001";
        public string FnNumber = "9999078900000001", FfdVersion = "2";
        public int TaxBits, ModeBits, FnStatus = 1;
        /// <summary>The line width of each font; a font with none is refused.</summary>
        public string[] Widths = { "48", "32", "24", "48", "64", "48", "32" };
        /// <summary>Milliseconds the register takes before its next answer, once.</summary>
        public int ReplyDelay;
        private readonly Dictionary<string, string> tables = new Dictionary<string, string>
        {
            { "41,0", "20" }, { "41,1", "10" }, { "41,2", "0" }, { "41,3", "0" }, { "41,4", "0" }, { "41,5", "0" }
        };
        private readonly List<Document> documents = new List<Document>();
        private Document selected, lastRegistration;
        private string openDocument;
        private decimal openAmount;

        public DreamkasRegister(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
                catch (InvalidOperationException) { }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        public string Table(int table, int col)
        {
            string value;
            lock (sync) return tables.TryGetValue(table + "," + col, out value) ? value : string.Empty;
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        int b = stream.ReadByte();
                        if (b < 0) return;
                        if (b != 0x02) continue;
                        List<byte> frame = new List<byte>();
                        while ((b = stream.ReadByte()) != 0x03)
                        {
                            if (b < 0) return;
                            frame.Add((byte)b);
                        }
                        frame.Add(0x03);
                        string lrc = ((char)stream.ReadByte()).ToString() + (char)stream.ReadByte();
                        byte[] answer = Answer(frame.ToArray(), lrc);
                        Thread.Sleep(Interlocked.Exchange(ref ReplyDelay, 0));
                        stream.Write(answer, 0, answer.Length);
                    }
                }
                catch (IOException) { }
            }
        }

        private static string Lrc(IEnumerable<byte> bytes)
        {
            return bytes.Aggregate(0, (x, y) => x ^ y).ToString("X2");
        }

        /// <summary>The reply to one frame (without its STX and LRC).</summary>
        private byte[] Answer(byte[] frame, string lrc)
        {
            byte id = frame[4];
            string command = Encoding.ASCII.GetString(frame, 5, 2);
            List<string> args = new List<string>();
            for (int start = 7, end; (end = Array.IndexOf(frame, (byte)0x1C, start)) >= 0; start = end + 1)
                args.Add(end == start + 1 && frame[start] == 0 ? "\0" : Cp866.GetString(frame, start, end - start));
            string error = "00";
            string[] fields;
            if (Lrc(frame) != lrc.ToUpperInvariant())
            {
                error = "03";
                fields = new string[0];
            }
            else if (Encoding.ASCII.GetString(frame, 0, 4) != Password)
            {
                fields = Fail(BadCommand, ref error);
            }
            else
            {
                lock (sync) fields = Run(Convert.ToInt32(command, 16), args.ToArray(), ref error);
            }
            List<byte> reply = new List<byte> { id };
            reply.AddRange(Encoding.ASCII.GetBytes(command + error));
            foreach (string field in fields)
            {
                reply.AddRange(field == "\0" ? new byte[] { 0 } : Cp866.GetBytes(field));
                reply.Add(0x1C);
            }
            reply.Add(0x03);
            List<byte> result = new List<byte> { 0x02 };
            result.AddRange(reply);
            result.AddRange(Encoding.ASCII.GetBytes(Lrc(reply)));
            return result.ToArray();
        }

        private static string Arg(string[] args, int i)
        {
            return i < args.Length ? args[i] : string.Empty;
        }

        private string[] Run(int command, string[] args, ref string error)
        {
            DateTime now = DateTime.Now;
            switch (command)
            {
                case 0x00:
                    return new[] { "0", (ShiftOpen ? 4 : 0).ToString(), openDocument == null ? "0" : "1" };
                case 0x02:
                    return Info(args, ref error);
                case 0x03:
                    return new[] { "0", "0", "0", CheckNumber.ToString() };
                case 0x04:
                    return new[] { "0" };
                case 0x10:
                case 0x14:
                    return new string[0];
                case 0x13:
                    return new[] { now.ToString("dd.MM.yy", Inv), now.ToString("HH:mm", Inv) };
                case 0x11:
                    string value = Table(int.Parse(Arg(args, 0)), int.Parse(Arg(args, 1)));
                    return value == string.Empty ? new string[0] : new[] { value };
                case 0x12:
                    tables[Arg(args, 0) + "," + Arg(args, 1)] = Arg(args, 2);
                    return new string[0];
                case 0x20:
                    return new string[0];
                case 0x21:
                case 0x23:
                    if (ShiftOpen == (command == 0x23)) return Fail(CannotExecute, ref error);
                    ShiftOpen = command == 0x23;
                    if (ShiftOpen)
                    {
                        ShiftNumber++;
                        CheckNumber = 0;
                    }
                    AddDocument(ShiftOpen ? 2 : 5);
                    return new string[0];
                case 0x30:
                    if (!ShiftOpen || openDocument != null) return Fail(CannotExecute, ref error);
                    openDocument = Arg(args, 0);
                    openAmount = 0;
                    return new string[0];
                case 0x48:
                    decimal amount = decimal.Parse(Arg(args, 1), Inv);
                    if (openDocument == null || (openDocument == "Открыть чек выплаты" && openAmount + amount > Cash)) return Fail(CannotExecute, ref error);
                    openAmount += amount;
                    return new string[0];
                case 0x31:
                    if (openDocument == null) return Fail(CannotExecute, ref error);
                    Cash += openDocument == "Открыть чек выплаты" ? -openAmount : openAmount;
                    openDocument = null;
                    return new string[0];
                case 0x32:
                    openDocument = null;
                    return new string[0];
                case 0x60:
                    return Register(args, ref error);
                case 0x71:
                    if (ShiftOpen || lastRegistration == null) return Fail(CannotExecute, ref error);
                    AddDocument(6);
                    FnStatus = 7;
                    return new string[0];
                case 0x78:
                    return Storage(args, ref error);
                case 0x80:
                    DrawerOpened++;
                    return new string[0];
                default:
                    return Fail(BadCommand, ref error);
            }
        }

        private static string[] Fail(string code, ref string error)
        {
            error = code;
            return new string[0];
        }

        /// <summary>Command 02: register information, by the text of its first argument.</summary>
        private string[] Info(string[] args, ref string error)
        {
            switch (Arg(args, 0))
            {
                case "Подтипа модели устройства": return new[] { "0", "1" };
                case "Серийного номера": return new[] { "0", SerialNumber };
                case "ИНН": return Inn == string.Empty ? new[] { "0" } : new[] { "0", Inn };
                case "Системы налогооблажения":
                    if (args.Length == 1) return new[] { "0", "OCH" };
                    string width = Widths[int.Parse(args[1]) % Widths.Length];
                    return width == null ? Fail(NoData, ref error) : new[] { "0", width };
                case "Системы налогообложения": return new[] { "0", TaxBits.ToString(), ModeBits.ToString() };
                case "Регистрационный номер ККТ": return new[] { "0", RegNumber };
                case "Версия": return new[] { "0", DateTime.Today.AddYears(3).ToString("dd.MM.yy", Inv) };
                case "Сумма наличности в кассе": return new[] { "0", Cash.ToString("0.00", Inv) };
                default: return Fail(BadCommand, ref error);
            }
        }

        /// <summary>Command 78: the fiscal storage, by the text of its first argument.</summary>
        private string[] Storage(string[] args, ref string error)
        {
            Document last = documents.LastOrDefault();
            switch (Arg(args, 0))
            {
                case "ФН": return new[] { "0", FnNumber };
                case "Версия":
                    string[] version = { "0", (lastRegistration == null ? 0 : lastRegistration.Number).ToString(), "0", "0", "0", FfdVersion };
                    return FfdVersion == null ? version.Take(5).ToArray() : version;
                case "Статус":
                    return new[] { "1", FnStatus.ToString(), "0", "0", "--/--/--" };
                case "Документ": return new[] { "0", (last == null ? 0 : last.Number).ToString() };
                case "Регистрация ККТ":
                case "Состояние ругулярного чека":
                    string number = Arg(args, 1);
                    selected = number == "\0" ? lastRegistration : documents.FirstOrDefault(d => d.Number.ToString() == number);
                    if (selected == null) return Fail(NoData, ref error);
                    return new[] { selected.Number.ToString(), selected.Type.ToString(), selected.Tlvs.Count.ToString() };
                case "TLV":
                    int index = int.Parse(Arg(args, 1));
                    if (selected == null || index >= selected.Tlvs.Count) return Fail(NoData, ref error);
                    return new[] { selected.Tlvs[index] };
                default: return Fail(BadCommand, ref error);
            }
        }

        /// <summary>Command 60: registration data (8 fields, or 19 with the FFD 1.05 names).</summary>
        private string[] Register(string[] args, ref string error)
        {
            if (ShiftOpen || args.Length < 8 || args[1].Length != 16) return Fail(CannotExecute, ref error);
            RegNumber = args[1];
            Inn = args[2];
            TaxBits = int.Parse(args[3]);
            ModeBits = int.Parse(args[4]);
            string[] keys = { "30,0", "30,1", "30,2", "30,3", "85,0", "70,0", "81,0", "71,0", "82,0" };
            for (int i = 0; i < keys.Length && 8 + i < args.Length; i++) tables[keys[i]] = args[8 + i];
            FnStatus = 3;
            lastRegistration = AddDocument(1);
            return new string[0];
        }

        private Document AddDocument(int type)
        {
            Document doc = new Document { Number = documents.Count + 1, Type = type, Date = DateTime.Now };
            long unix = (long)(doc.Date.ToUniversalTime() - new DateTime(1970, 1, 1)).TotalSeconds;
            doc.Sign = (uint)((doc.Number * 2654435761L) ^ unix);
            doc.Tlvs.Add(Tlv(1040, BitConverter.GetBytes(doc.Number)));
            doc.Tlvs.Add(Tlv(1012, BitConverter.GetBytes((int)unix)));
            doc.Tlvs.Add(Tlv(0x431, new byte[] { 0, 0 }.Concat(BitConverter.GetBytes(doc.Sign).Reverse()).ToArray()));
            documents.Add(doc);
            return doc;
        }

        /// <summary>A TLV as hex: tag and length little-endian, then the value.</summary>
        private static string Tlv(int tag, byte[] value)
        {
            byte[] head = BitConverter.GetBytes((ushort)tag).Concat(BitConverter.GetBytes((ushort)value.Length)).ToArray();
            return BitConverter.ToString(head.Concat(value).ToArray()).Replace("-", string.Empty);
        }
    }
}
