/*
 * Packs a set of tag-keyed properties into one byte block and sends it to the device in chunks
 * with command 0xE8. Each property is written as a two-byte tag, a two-byte length and its value,
 * all low byte first. The block is then cut into pieces of at most 96 bytes, each sent with a
 * small header. Sending stops at the first failed command.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.Management.Instrumentation;
using System.Windows.Forms;
using System.IO;
using System.Web;
namespace NordeTo
{
    public partial class Atol : KkmDriverBase
    {
        public void WriteArrProp(bool Print, int Teg, Dictionary<int, object> ArrProp, int Fill = 0) //конфигурация чека
        {
            // Without OFD support nothing is built or sent.
            if (!IsOfdSupported) { return; }
            int i;
            byte[] data;
            dynamic value;

            // The writer and reader share one memory stream, so the block is built first and then
            // read back once it is rewound.
            System.IO.BinaryWriter buf = new System.IO.BinaryWriter(new System.IO.MemoryStream());
            System.IO.Stream stream = buf.BaseStream;
            System.IO.BinaryReader bufR = new System.IO.BinaryReader(stream);
            foreach (var item in ArrProp)
            {
                value = item.Value;
                // MaxLenghtProp may rewrite value through ref; a result of -1 ends the method when
                // IsCommandBad reports failure.
                i = MaxLenghtProp(item.Key, ref value);
                if (i == -1 && IsCommandBad(null, null, false, false, "Задана неправильная длина атрибута !!!", false)) { return; }
                buf.Write((byte)(item.Key & 0xff));
                buf.Write((byte)((item.Key >> 8) & 0xff));
                if (item.Value is string)
                {
                    // A limit of 0 means the string's own length; a longer string is cut, so limit
                    // 4 with "ABCDEF" writes "ABCD" and length 4.
                    if (i == 0)
                    {
                        i = value.Length;
                    }
                    if (value.Length < i)
                    {
                        i = value.Length;
                    }
                    if (value.Length > i)
                    {
                        value = value.Substring(0, i);
                    }
                    buf.Write((byte)(i & 0xff));
                    buf.Write((byte)((i >> 8) & 0xff));
                    StringToStream(buf, value, i, Fill);
                    continue;
                }
                // MaxLenghtProp has turned a double or decimal into a long.
                if (value is int || value is long || value is short)
                {
                    int j;
                    buf.Write((byte)(i & 0xff));
                    buf.Write((byte)((i >> 8) & 0xff));
                    long val = value;
                    // Writes the lowest i bytes of the number, low byte first; with i = 2 and val =
                    // 0x0304 the bytes are 04 03.
                    for(j = 0; j < i; j++)
                    {
                        buf.Write((byte)(val & 0xff));
                        val = val >> 8;
                    }
                    continue;
                }
                // A byte value always gets length 1.
                if (value is Byte) { 
                    buf.Write((byte)1);
                    buf.Write((byte)0);
                    buf.Write((byte)value);
                }
            }
            // Rewinding is needed, or the reader would start at the end and read nothing.
            stream.Position = 0;
            int bit = Print ? 1 : 0;
            // One chunk per started 96 bytes, and one for an empty block: 96 bytes give one chunk,
            // 97 give two.
            int len = (int)stream.Length,
                countseg = ((len - 1) / 96) + 1,
                pos = 0;
            for (int i1 = 0; i1 < countseg; i1++)
            {
                System.IO.MemoryStream streamw = new System.IO.MemoryStream();
                System.IO.BinaryWriter bufw = new System.IO.BinaryWriter(streamw);
                int Lenght = 96;
                // The last chunk takes the rest, so 200 bytes go out as 96, 96 and 8.
                if ((Lenght + pos) > len) //последний
                {
                    Lenght = len - pos;
                }
                // Each chunk starts with the print flag, the chunk count and this chunk's index.
                bufw.Write((byte)bit);
                bufw.Write((byte)countseg);
                bufw.Write((byte)i1);
                // Only the first chunk carries the outer tag and the total block length.
                if (i1 == 0)
                {
                    bufw.Write((byte)(Teg & 0xff));
                    bufw.Write((byte)((Teg >> 8) & 0xff));
                    bufw.Write((byte)(len & 0xff));
                    bufw.Write((byte)((len >> 8) & 0xff));
                }
                bufw.Write(bufR.ReadBytes(Lenght));
                pos += Lenght;
                // A failed chunk returns at once, so later chunks are not sent.
                data = RunCommand(0xE8, streamw, true, 0, 1000); // выполнение 
                if (IsCommandBad(null, data, false, false, "Неправильная итоговая сумма товара !", false)) { return; }
            }

        }
    }
}
