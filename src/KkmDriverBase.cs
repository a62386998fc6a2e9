/*
 * Provides a device driver with one byte-level channel over either a serial port or a TCP socket,
 * chosen by Connection.Mode, and keeps a hex log for each command. ExecuteCommand clears that log
 * and resets the delimiter before the base class runs the command. PortOpen and PortClose then
 * pick the serial or TCP open and close methods, which set Connection.IsOpen and write status
 * lines. WriteBytes and ReadByte check user cancellation and the command time limit before each
 * transfer, so a long exchange can stop with CommandAbortedException between bytes. ConnectionLog
 * puts each sent block on its own line and joins received bytes on one line until the next line is
 * written.
 */
using NordeTo;
using System;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Threading;

public partial class KkmDriverBase : Unit
{
    /// <summary>
    /// Holds the settings and live handles for both transports, and only the ones that match Mode
    /// are used below. Serial or TcpSocket stays null until the matching Open method creates it.
    /// </summary>
    public sealed class ConnectionParams
    {
        /// <summary>
        /// With None, PortOpen and PortClose return false, the timeout setters do nothing and the
        /// getters return 0, and no handle is touched.
        /// </summary>
        public enum ConnectionState
        {
            None = 0,
            Ethernet = 1,
            Serial = 2
        }

        private KkmDriverBase owner;
        public ConnectionState Mode;
        /// <summary>
        /// OpenTcp and OpenSerial set this true or false, and the close methods set it false. It is
        /// not read back from the handle.
        /// </summary>
        public bool IsOpen;
        public SerialPort Serial;
        public Socket TcpSocket;

        public string Host = String.Empty;
        /// <summary>
        /// Kept as text. OpenTcp treats an empty value as not configured, and otherwise int.Parse
        /// reads it.
        /// </summary>
        public string PortNumber = String.Empty;

        public string PortName = "COM2";
        /// <summary>
        /// With -1, OpenSerial uses the SerialPort constructor that takes only the port name, so
        /// the library's default rate applies.
        /// </summary>
        public int    BaudRate = 115200;

        /// <summary>
        /// Replaces the dashes from BitConverter.ToString in logged hex and joins received chunks.
        /// ClearLog sets it back to a space at the start of each command.
        /// </summary>
        public char Delimiter = ' ';

        public ConnectionParams(KkmDriverBase owner)
        {
            this.owner = owner;
        }
    }
    public sealed partial class ConnectionLog
    {
        private KkmDriverBase owner;
        /// <summary>
        /// Counts the received bytes on the current log line. Zero means no received line is open.
        /// </summary>
        private int counter;

        public ConnectionLog(KkmDriverBase owner)
        {
            this.owner = owner;
        }
        /// <summary>A line of text into the command's log.</summary>
        public void WriteLine(string text)
        {
            // Closes any pending line of received bytes first, so this text starts on its own
            // line.
            EndLine();
            owner.NetLogs.AppendLine(text);
        }
        /// <summary>Bytes sent, as one line.</summary>
        public void WriteSent(byte[] data)
        {
            EndLine();
            // With the default space delimiter, the bytes {0x02, 0x10} are logged as ">> 02 10".
            owner.NetLogs.AppendLine(">> " + BitConverter.ToString(data).Replace('-', owner.Connection.Delimiter));
        }
        /// <summary>Bytes received; they run on one line until the next line is written.</summary>
        public void WriteReceived(byte[] data)
        {
            // The first chunk opens the line with "<<" and later chunks are joined by the
            // delimiter. For example, bytes 0x06 then 0x15 read "<< 06 15".
            owner.NetLogs.Append(counter == 0 ? "<< " : owner.Connection.Delimiter.ToString());
            owner.NetLogs.Append(BitConverter.ToString(data).Replace('-', owner.Connection.Delimiter));
            counter += data.Length;
        }
        private void EndLine()
        {
            // A newline is added only when received bytes are pending, so written lines that
            // follow one another get no blank lines between them.
            if (counter > 0) owner.NetLogs.AppendLine();
            counter = 0;
        }
    }
    /// <summary>
    /// Thrown both for user cancellation and for going over the command time limit. ReadByte
    /// reports communication errors as a plain Exception, so the two can be told apart.
    /// </summary>
    [Serializable]
    public sealed class CommandAbortedException : Exception
    {
        public CommandAbortedException(string s) : base(s) { }
    }
    public ConnectionParams Connection;
    public ConnectionLog Log;
    private int bytesRead;
    /// <summary>
    /// Passed to every socket Send and Receive in this class.
    /// </summary>
    private SocketFlags socketFlags;

    /// <summary>
    /// A one-byte buffer reused by every TCP read, so ReadByte allocates only the copy it logs.
    /// </summary>
    private byte[] readBuffer = new byte[1];

    public KkmDriverBase(Global.DeviceSettings settings, int actionTimeout) : base(settings, actionTimeout) 
    {
        Connection = new ConnectionParams(this);
        Log = new ConnectionLog(this);        
    }
    public override void ExecuteCommand(DataCommand data, RezultCommand rezult)
    {
        // Cleared before the base runs the command, so each command's log holds only its own
        // traffic.
        ClearLog();     
        
        base.ExecuteCommand(data, rezult);
    }
    public void ThrowIfCancelled()
    {
        // Checked at the start of the port, read and write calls, so a cancel takes effect at the
        // next call and not in the middle of one.
        if (Global.AllCancellationToken.Token.IsCancellationRequested)
        {
            throw new CommandAbortedException("Прервано пользователем");            
        }
    }
    public override bool PortOpen(Parity parity = Parity.None)
    {
        ThrowIfCancelled();
        if (Connection.Mode == ConnectionParams.ConnectionState.Serial)
        {
            return OpenSerial(parity);
        }
        // With Mode None, false is returned and nothing is opened.
        return Connection.Mode == ConnectionParams.ConnectionState.Ethernet && OpenTcp();
    }
    public override bool PortClose()
    {
        ThrowIfCancelled();
        if (Connection.Mode == ConnectionParams.ConnectionState.Serial)
        {
            return CloseSerial();
        }
        return Connection.Mode == ConnectionParams.ConnectionState.Ethernet && CloseTcp();
    }
    public virtual bool OpenTcp()
    {
        // An already connected socket is kept: IsOpen becomes true and false is returned without
        // reconnecting.
        if (Connection.TcpSocket != null && Connection.TcpSocket.Connected)
        {
            Connection.IsOpen = true;
            return false;
        }
        if (Connection.Host == string.Empty || Connection.PortNumber == string.Empty)
        {
            Connection.IsOpen = false;
            return false;
        }

        IPAddress ipAddress = null;
        // A literal address is used as it is. Anything IPAddress.Parse rejects is treated as a
        // host name and resolved through DNS, and the first address returned is taken.
        try
        {
            ipAddress = IPAddress.Parse(Connection.Host);
        }
        catch
        {
            IPAddress[] array = null;
            try
            {
                array = Dns.GetHostAddresses(Connection.Host);
            }
            catch
            {
                Error = "Не удается установить адрес DNS: " + Connection.Host;
                return false;
            }
            if (array.Length != 0)
            {
                ipAddress = array[0];
            }
            else
            {
                Error = "Не удается установить адрес DNS: " + Connection.Host;
                return false;
            }
        }
        // The socket matches the resolved address's family. Its 2000 ms send and receive timeouts
        // hold until SetReadTimeout or SetWriteTimeout changes them.
        IPEndPoint remoteEP = new IPEndPoint(ipAddress, int.Parse(Connection.PortNumber));
        Connection.TcpSocket = new Socket(ipAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
        {
            ReceiveTimeout = 2000,
            SendTimeout = 2000
        };
        string text = string.Empty;
        try
        {
            // A failed connect does not throw. It sets Error, clears IsInit and IsOpen, logs the
            // text and returns false.
            Connection.TcpSocket.Connect(remoteEP);
        }
        catch (SecurityException)
        {
            text = "Ошибка связи с оборудованием из-за нарушения прав доступа. Скорее всего ошибка доступа к Socket в браузере";
            IsInit = false;
        }
        catch (Exception ex)
        {
            text = "Ошибка связи с оборудованием: " + Global.GetErrorMessagee(ex);
            IsInit = false;
        }
        if (text != string.Empty)
        {
            Error = text;
            Log.WriteLine(Error);
            Connection.IsOpen = false;
            return false;
        }
        Connection.IsOpen = true;
        Log.WriteLine("Подключено");
        return true;
    }
    public virtual bool CloseTcp()
    {
        // Only a connected socket is shut down, and errors during shutdown are swallowed. IsOpen
        // is cleared and true is returned either way.
        if (Connection.TcpSocket != null && Connection.TcpSocket.Connected)
        {
            try
            {
                Connection.TcpSocket.Shutdown(SocketShutdown.Both);
                Connection.TcpSocket.Close();
                Connection.TcpSocket.Dispose();
                Log.WriteLine("Остановлено");
            }
            catch (Exception)
            {
            }
        }
        Connection.IsOpen = false;
        return true;
    }
    public virtual bool OpenSerial(Parity parity)
    {
        if (Connection.Serial != null && Connection.Serial.IsOpen)
        {
            Connection.IsOpen = true;
            return false;
        }
        if (Connection.PortName == string.Empty)
        {
            Connection.IsOpen = false;
            return false;
        }
        // Picks the constructor. Even parity also sets 8 data bits and one stop bit explicitly,
        // while the other parities keep the constructor defaults for those.
        if (Connection.BaudRate == -1)
        {
            Connection.Serial = new SerialPort(Connection.PortName);
        }
        else if (parity == Parity.None)
        {
            Connection.Serial = new SerialPort(Connection.PortName, Connection.BaudRate);
        }
        else if (parity == Parity.Even)
        {
            Connection.Serial = new SerialPort(Connection.PortName, Connection.BaudRate, parity, 8, StopBits.One);
        }
        else
        {
            Connection.Serial = new SerialPort(Connection.PortName, Connection.BaudRate, parity);
        }
        string text = string.Empty;
        // Makes up to three attempts, with 200 ms between failed ones. text is reset on each pass,
        // so only the last attempt's error decides the result: busy, busy, then success returns
        // true.
        for (int i = 0; i < 3; i++)
        {
            text = string.Empty;
            try
            {
                Connection.Serial.Open();
                if (Connection.Serial.IsOpen)
                {
                    break;
                }
                continue;
            }
            catch (UnauthorizedAccessException)
            {
                text = "Порт занят.";
                Thread.Sleep(200);
                continue;
            }
            catch (Exception ex)
            {
                text = "Ошибка связи с оборудованием: " + Global.GetErrorMessagee(ex);
                Thread.Sleep(200);
                continue;
            }
        }
        // A failure clears IsInit, as in OpenTcp.
        if (text != string.Empty)
        {
            IsInit = false;
        }
        if (text != string.Empty)
        {
            Error = text;
            Log.WriteLine(Error);
            Connection.IsOpen = false;
            return false;
        }
        Connection.IsOpen = true;
        Log.WriteLine("Порт открыт");
        return true;
    }
    public virtual bool CloseSerial()
    {
        if (Connection.Serial != null && Connection.Serial.IsOpen)
        {
            Connection.Serial.Close();
            Connection.Serial.Dispose();
            Log.WriteLine("Порт закрыт");
        }
        Connection.IsOpen = false;
        return true;
    }
    public void SetReadTimeout(int msec)
    {
        // The setters change the live handle, so the matching port must already be open. With Mode
        // None they do nothing.
        if (Connection.Mode == ConnectionParams.ConnectionState.Serial)
        {
            Connection.Serial.ReadTimeout = msec;
            return;
        }
        if (Connection.Mode == ConnectionParams.ConnectionState.Ethernet)
        {
            Connection.TcpSocket.ReceiveTimeout = msec;
        }
    }
    public int GetReadTimeout()
    {
        if (Connection.Mode == ConnectionParams.ConnectionState.Serial)
        {
            return Connection.Serial.ReadTimeout;
        }
        if (Connection.Mode == ConnectionParams.ConnectionState.Ethernet)
        {
            return Connection.TcpSocket.ReceiveTimeout;
        }
        return 0;
    }
    public void SetWriteTimeout(int msec)
    {
        if (Connection.Mode == ConnectionParams.ConnectionState.Serial)
        {
            Connection.Serial.WriteTimeout = msec;
            return;
        }
        if (Connection.Mode == ConnectionParams.ConnectionState.Ethernet)
        {
            Connection.TcpSocket.SendTimeout = msec;
        }
    }
    public int GetWriteTimeout()
    {
        if (Connection.Mode == ConnectionParams.ConnectionState.Serial)
        {
            return Connection.Serial.WriteTimeout;
        }
        if (Connection.Mode == ConnectionParams.ConnectionState.Ethernet)
        {
            return Connection.TcpSocket.SendTimeout;
        }
        return 0;
    }
    /// <summary>
    /// Log.WriteSent receives the whole array, regardless of offset and size.
    /// </summary>
    public virtual void WriteBytes(byte[] data, int offset, int size)
    {
        ThrowIfCancelled();
        CheckCommandTimeout();
        if (Connection.Mode == ConnectionParams.ConnectionState.Serial)
        {
            Connection.Serial.Write(data, offset, size);
        }
        else if (Connection.Mode == ConnectionParams.ConnectionState.Ethernet)
        {
            Connection.TcpSocket.Send(data, offset, size, socketFlags);
        }
        Log.WriteSent(data);
    }
    /// <summary>
    /// Reads one byte, logs it and returns it. When fast is set, the timeout is shortened for this
    /// read only: 0 for serial and 1 ms for TCP. The earlier value is put back in finally, even
    /// when the read fails. Any read error, timeouts included, is rethrown as a plain Exception
    /// with a communication-error message.
    /// </summary>
    public virtual byte ReadByte(bool fast)
    {
        ThrowIfCancelled();
        CheckCommandTimeout();
        if (Connection.Mode == ConnectionParams.ConnectionState.Serial)
        {
            int readTimeout = Connection.Serial.ReadTimeout;
            if (fast)
            {
                Connection.Serial.ReadTimeout = 0;
            }
            byte result = 0;
            try
            {
                result = (byte)Connection.Serial.ReadByte();
                Log.WriteReceived(new byte[]
                {
                    result
                });
            }
            catch (Exception ex)
            {
                throw new Exception("Ошибка связи с оборудованием: " + Global.GetErrorMessagee(ex));
            }
            finally
            {
                if (fast)
                {
                    Connection.Serial.ReadTimeout = readTimeout;
                }
            }
            return result;
        }
        if (Connection.Mode == ConnectionParams.ConnectionState.Ethernet)
        {
            int receiveTimeout = Connection.TcpSocket.ReceiveTimeout;
            if (fast)
            {
                // 1 ms is used and not 0, because a socket ReceiveTimeout of 0 means no timeout at
                // all.
                Connection.TcpSocket.ReceiveTimeout = 1;
            }
            byte[] array = readBuffer;
            try
            {
                bytesRead = Connection.TcpSocket.Receive(array, 1, socketFlags);
                if (bytesRead == 1)
                {
                    Log.WriteReceived(new byte[]
                    {
                        array[0]
                    });
                    return array[0];
                }
                // A Receive that returns 0 bytes, such as when the peer has closed, becomes an
                // error instead of a byte.
                throw new Exception("Ответ не получен");
            }
            catch (Exception ex)
            {
                throw new Exception("Ошибка связи с оборудованием: " + Global.GetErrorMessagee(ex));
            }
            finally
            {
                if (fast)
                {
                    Connection.TcpSocket.ReceiveTimeout = receiveTimeout;
                }
            }
        }
        // With Mode None, 0 is returned and nothing is read.
        return 0;
    }
    private void CheckCommandTimeout()
    {
        // The limit is measured from the command's start. With PeriodWorkCommand = 30 and a start
        // at time t, any read or write after t + 30 s throws CommandAbortedException.
        if (base.StartCommandDate.AddSeconds(PeriodWorkCommand) < DateTime.Now)
        {
            throw new CommandAbortedException("Превышено время работы с оборудованием");
        }
    }
    public void ClearLog()
    {
        NetLogs.Clear();
        Connection.Delimiter = ' ';
    }
}
