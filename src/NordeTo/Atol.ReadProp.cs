/*
 * Writes a named additional requisite to the device and reads settings or register values back
 * from it, sending every command through RunCommand. Each method skips all device traffic when
 * IsOfdSupported is false, and the readers then return null. The two readers send one request,
 * check the reply with IsCommandBad and decode the data at offset 7 according to the requested
 * Type. When a string spans several blocks, they request the remaining blocks one at a time. They
 * differ only in the command and request prefix, and in what they return after a failed command.
 */
using System;
using System.Linq;
using System.IO;
using System.Runtime.Serialization.Json;

namespace NordeTo
{
	/// <summary>
	/// Атол
	/// </summary>
	public partial class Atol : KkmDriverBase
	{
		/// <summary>
		/// Запись доплнительных реквизитов
		/// </summary>
		/// <param name="Print"></param>
		/// <param name="NameProp"></param>
		/// <param name="Prop"></param>
		public void WriteAdditionaProp(bool Print, string NameProp, string Prop)
		{
			// A null value writes nothing; NameProp must be non-null, since its Length is read
			// below.
			if (Prop == null) return;
			if (IsOfdSupported)
			{
				MemoryStream ms = new System.IO.MemoryStream();
				BinaryWriter sw = new BinaryWriter(ms);
				int i, j;
				int Size;
				int A_Print = Print ? 1 : 0;
				// The name is cut to 64 characters and the value to 256, and these counts fill the
				// length fields and limit what StringToStream writes.
				i = NameProp.Length > 64 ? 64 : NameProp.Length;
				j = Prop.Length > 256 ? 256 : Prop.Length;
				// Size covers both nested records, each a two-byte code and a two-byte length
				// before its text: a 10-character name and a 20-character value give 10 + 20 + 8 =
				// 38.
				Size = i + j + 8;
				// Header: the print flag as 0 or 1, then two fixed bytes, then the outer record
				// code and its length, each written low byte first.
				sw.Write((byte)A_Print);
				sw.Write((byte)0x01);
				sw.Write((byte)0);
				sw.Write((byte)0x3c);
				sw.Write((byte)0x04);
				sw.Write((byte)(Size & 0xff));
				sw.Write((byte)(Size >> 8));
				sw.Write((byte)0x3D);
				sw.Write((byte)0x04);
				sw.Write((byte)(i & 0xff));
				sw.Write((byte)(i >> 8));
				StringToStream(sw, NameProp, i);
				sw.Write((byte)0x3E);
				sw.Write((byte)0x04);
				sw.Write((byte)(j & 0xff));
				sw.Write((byte)(j >> 8));
				StringToStream(sw, Prop, j);

				byte[] buff = ms.ToArray();
				byte[] reply = RunCommand(0xe8, ms, true, 0, 1000);
				// The result of the check is discarded, so the caller is not told here that a
				// write failed.
				IsCommandBad(null, reply, false, false, "Ошибка записи доплнительных реквизитам в ККМ", false);
			}
		}

		/// <summary>
		/// Чтение настройки атола
		/// </summary>
		/// <param name="Teg"></param>
		/// <param name="Type"></param>
		/// <returns></returns>
		public dynamic ReadProp(int Teg, Type Type)
		{
			
			if (IsOfdSupported)
			{

				MemoryStream ms = new System.IO.MemoryStream();
				BinaryWriter sw = new BinaryWriter(ms);
				sw.Write((byte)(Teg & 0xff));
				sw.Write((byte)(Teg >> 8));
				// The request is the tag, low byte first, followed by block number 0; later blocks
				// send their own number.
				sw.Write((byte)0x00);

				byte[] buff = ms.ToArray();
				byte[] reply = RunCommand(0xE9, ms, true, 0, 5000);
				if (IsCommandBad(null, reply, false, false, "Ошибка чтения свойств", false))
				{
					// The failure value comes from Unit.LeadToDynamic for the requested type,
					// whereas ReadPropReg returns null instead.
					return Unit.LeadToDynamic(Type);
				}

				// Both fields are read high byte first: ti is the data length, and a mask of zero
				// makes the numeric and date branches return zero or the epoch.
				int mask = (reply[5] << 8) + (reply[6]);
				int ti = (reply[3] << 8) + (reply[4]);
				if (Type == typeof(string))
				{

					mask = reply[5] + (reply[6] << 8);
					// For strings, the first block's text runs from offset 7 to the end of the
					// reply, whatever ti said.
					ti = reply.Length - 7;
					string res = StringFromStream(reply, 7, ti, false);
					mask = mask - ti;

					// reply[2] holds the number of blocks; blocks 1 to Count-1 are fetched in
					// turn, and their text, starting at offset 3, is appended.
					int Count = reply[2];
					for (int i = 1; i < Count; i++)
					{
						ms = new System.IO.MemoryStream();
						sw = new BinaryWriter(ms);
						sw.Write((byte)(Teg & 0xff));
						sw.Write((byte)(Teg >> 8));
						sw.Write((byte)i);
						reply = RunCommand(0xE9, ms, true, 0, 5000);
						if (IsCommandBad(null, reply, false, false, "Ошибка чтения свойств", false))
						{
							return Unit.LeadToDynamic(Type);
						}
						ti = reply.Length - 3;
						res += StringFromStream(reply, 3, ti, false);
					}
					return res;
				}
				if (Type == typeof(byte))
				{
					if (mask == 0) return (byte)(0);
					return (byte)(reply[7]);
				}
				// The data length tells a two-byte int from a four-byte one.
				if (Type == typeof(int) && ti == 2)
				{
					if (mask == 0) return 0;
					// Two data bytes, high byte first: 01 2C gives 300.
					return ((reply[7] << 8) + reply[8]);
				}
				if (Type == typeof(int))
				{
					if (mask == 0) return 0;
					return ((reply[7] << 24) + (reply[8] << 16) + (reply[9] << 8) + reply[10]);
				}
				if (Type == typeof(Int64))
				{
					if (mask == 0) return (Int64)0;
					Int64 res = 0;
					for (int i = 0; i < ti; i++)
					{
						// ti bytes are folded in high byte first, so beyond eight bytes the
						// earliest ones are shifted out.
						res = (res << 8) + reply[i + 7];
					}
					return res;
				}
				if (Type == typeof(DateTime))
				{
					if (mask == 0)
					{
						return new DateTime(1970, 1, 1, 0, 0, 0);
					}
					// Four bytes, high byte first, count seconds from 1 January 1970: 00 00 0E 10
					// gives 3600, one o'clock on that day.
					int m = (reply[7] << 24) + (reply[8] << 16) + (reply[9] << 8) + reply[10];
					DateTime pdate = new DateTime(1970, 1, 1, 0, 0, 0);
					return pdate.AddSeconds(m);
				}
				if (Type == typeof(byte[]))
				{
					// Raw bytes are copied without a mask check, so a zero mask still yields ti
					// bytes.
					byte[] m = new byte[ti];
					for (int i = 0; i < ti; i++)
					{
						m[i] = reply[i + 7];
					}
					return m;
				}
				// Any other Type yields null.
				return null;
			}
			return null;
		}

		/// <summary>
		/// Чтение настройки атола
		/// </summary>
		/// <param name="Teg"></param>
		/// <param name="Type"></param>
		/// <returns></returns>
		public dynamic ReadPropReg(int Teg, Type Type)
		{

			if (IsOfdSupported)
			{

				MemoryStream ms = new System.IO.MemoryStream();
				BinaryWriter sw = new BinaryWriter(ms);
				// The request is 0x44 0x00 and then the tag, low byte first, sent with command
				// 0xA4.
				sw.Write((byte)0x44);
				sw.Write((byte)0x00);
				sw.Write((byte)(Teg & 0xff));
				sw.Write((byte)(Teg >> 8));


				byte[] buff = ms.ToArray();
				byte[] reply = RunCommand(0xA4, ms, true, 0, 5000);
				if (IsCommandBad(null, reply, false, false, "Ошибка чтения свойств", false))
				{
					return null;
				}

				int mask = (reply[5] << 8) + (reply[6]);
				int ti = (reply[3] << 8) + (reply[4]);
				if (Type == typeof(string))
				{

					mask = reply[5] + (reply[6] << 8);
					ti = reply.Length - 7;
					string res = StringFromStream(reply, 7, ti, false);
					mask = mask - ti;

					int Count = reply[2];
					for (int i = 1; i < Count; i++)
					{
						ms = new System.IO.MemoryStream();
						sw = new BinaryWriter(ms);
						sw.Write((byte)0x44);
						sw.Write((byte)0x00);
						sw.Write((byte)(Teg & 0xff));
						sw.Write((byte)(Teg >> 8));
						// Continuation requests add the block number after the tag.
						sw.Write((byte)i);
						reply = RunCommand(0xA4, ms, true, 0, 5000);
						if (IsCommandBad(null, reply, false, false, "Ошибка чтения свойств", false))
						{
							return null;
						}
						ti = reply.Length - 3;
						res += StringFromStream(reply, 3, ti, false);
					}
					return res;
				}
				if (Type == typeof(byte))
				{
					if (mask == 0) return (byte)(0);
					return (byte)(reply[7]);
				}
				// The data length tells a two-byte int from a four-byte one.
				if (Type == typeof(int) && ti == 2)
				{
					if (mask == 0) return 0;
					return ((reply[7] << 8) + reply[8]);
				}
				if (Type == typeof(int))
				{
					if (mask == 0) return 0;
					return ((reply[7] << 24) + (reply[8] << 16) + (reply[9] << 8) + reply[10]);
				}
				if (Type == typeof(Int64))
				{
					if (mask == 0) return (Int64)0;
					Int64 res = 0;
					for (int i = 0; i < ti; i++)
					{
						res = (res << 8) + reply[i + 7];
					}
					return res;
				}
				if (Type == typeof(DateTime))
				{
					if (mask == 0)
					{
						return new DateTime(1970, 1, 1, 0, 0, 0);
					}
					int m = (reply[7] << 24) + (reply[8] << 16) + (reply[9] << 8) + reply[10];
					DateTime pdate = new DateTime(1970, 1, 1, 0, 0, 0);
					return pdate.AddSeconds(m);
				}
				if (Type == typeof(byte[]))
				{
					byte[] m = new byte[ti];
					for (int i = 0; i < ti; i++)
					{
						m[i] = reply[i + 7];
					}
					return m;
				}
				return null;
			}
			return null;
		}
	}
}
