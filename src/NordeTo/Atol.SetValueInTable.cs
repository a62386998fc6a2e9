/*
 * Writes one cell of a device table by sending command 80 with table, row (high byte first),
 * column and the encoded value. Strings are padded to a width: the given length, else the width
 * remembered from the last successful string write, else the length of the cell's current value.
 */
using System;
using System.IO;

namespace NordeTo
{
  public partial class Atol : KkmDriverBase
  {
    public bool SetValueInTable(int Table, int Row, int Col, object Value, int Lenght = 0)
    {
      if (Value is string && Lenght == 0 && this.retryCount != 0)
      {
        // Tries the remembered width first; if that write fails, it continues and reads the cell
        // to learn its width.
        bool result = this.SetValueInTable(Table, Row, Col, Value, this.retryCount);
        if (result)
          return result;
      }
      // Row 300 gives high byte 1 and low byte 44.
      byte rowHigh = (byte) (Row >> 8);
      byte rowLow = (byte) (Row & byte.MaxValue);
      MemoryStream data = new MemoryStream();
      BinaryWriter bw = new BinaryWriter(data);
      bw.Write((byte) Table);
      bw.Write(rowHigh);
      bw.Write(rowLow);
      bw.Write((byte) Col);
      if (Value is byte)
        bw.Write((byte) Value);
      else if (Value is int)
      {
        this.IntToStream(bw, (int) Value, (byte) Lenght);
      }
      else if (Value is string)
      {
        if (Lenght != 0)
        {
          Value = (object) ((string) Value).PadRight(Lenght);
        }
        else
        {
          object current = this.GetValueInTable(Table, Row, Col, typeof (string), 0, false, false);
          if (current == null)
          {
            this.Error = StringTable.ajl(1640635900);
            return false;
          }
          Lenght = ((string) current).Length;
          Value = (object) ((string) Value).PadRight(Lenght);
        }
        this.StringToStream(bw, (string) Value, Lenght);
      }
      else if (Value is byte[])
        bw.Write((byte[]) Value);
      byte[] Buffer = this.RunCommand((byte) 80, data, true, 0, 5000);
      if (this.IsCommandBad(null, Buffer, false, false, StringTable.ajl(1640635900), false))
      {
        this.Error = string.Empty;
        return false;
      }
      // Saves this width for later string writes that give no length.
      if (Value is string)
        this.retryCount = Lenght;
      return true;
    }
  }
}
