/*
 * Encodes one tagged property as a binary block and sends it to the device as command 232, only
 * when IsOfdSupported is true. The block is a print-flag byte, two fixed bytes, the tag and the
 * value length as two little-endian bytes each, then the value bytes.
 */
using System;
using System.IO;
using System.IO.Ports;

namespace NordeTo
{
    public partial class Atol : KkmDriverBase
    {
        public void WriteProp(bool Print, int Teg, dynamic Prop, int MaxLenght = -1, int Fill = 0)
        {
            if (Prop == null) return;
            if (MaxLenght == -1)
                MaxLenght = MaxLenghtProp(Teg, ref Prop);
            // The method stops only if IsCommandBad returns true for a length still at -1.
            if (MaxLenght == -1 && IsCommandBad(null, null, false, false, StringTable.ajl(1640635912), false)) return;

            if (IsOfdSupported)
            {
                BinaryWriter writer;
                MemoryStream StreamParam = new MemoryStream();
                writer = new BinaryWriter(StreamParam);

                writer.Write((byte)(Print ? 1 : 0));
                writer.Write((byte)(1));
                writer.Write((byte)(0));

                writer.Write((byte)(Teg & 0xFF));
                writer.Write((byte)(Teg >> 8));
                if (Prop is String)
                {
                    // Zero means the string's own length, so "abc" with length 5 is sent as 3
                    // bytes, and with length 2 is cut to "ab".
                    if (MaxLenght == 0) MaxLenght = ((String)Prop).Length;
                    if (((String)Prop).Length < MaxLenght) MaxLenght = ((String)Prop).Length;
                    if (((String)Prop).Length > MaxLenght) Prop = ((String)Prop).Substring(0, MaxLenght);

                    writer.Write((byte)(MaxLenght & 0xff));
                    writer.Write((byte)(MaxLenght >> 8));

                    StringToStream(writer, (String)Prop, MaxLenght, Fill);
                }
                else if (Prop is int || Prop is long)
                {
                    writer.Write((byte)(MaxLenght & 0xff));
                    writer.Write((byte)(MaxLenght >> 8));

                    Int64 Val = (Int64)Prop;
                    // Writes exactly MaxLenght bytes, low byte first, so 0x1234 with length 3
                    // gives 34 12 00.
                    for (int i = 0; i < MaxLenght; i++)
                    {
                        writer.Write((byte)(Val & 0xff));
                        Val >>= 8;
                    }
                }
                else if (Prop is byte)
                {
                    writer.Write((byte)(1));
                    writer.Write((byte)(0));

                    writer.Write((byte)Prop);
                }

                StreamParam.ToArray();
                var ret = RunCommand(232, StreamParam, true, 0, 5000);
                // The reply from the 5000 timeout call is checked here, but the method returns
                // nothing either way.
                IsCommandBad(null, ret, false, false, StringTable.ajl(1640636035), false);
            }
        }
    }
}
