// Part of the SQL Server stand-in (see Program.cs): the TDS 7.4 data types it speaks, as read
// from the client and written to it.
using System;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
   /// <summary>
   /// One column (or parameter) as TDS describes it.
   /// </summary>
   internal class Column
   {
      public const byte INTN = 0x26, DATEN = 0x28, DATETIME2N = 0x2A, NTEXT = 0x63, BITN = 0x68, DECIMALN = 0x6A,
         NUMERICN = 0x6C, FLTN = 0x6D, NVARCHAR = 0xE7;
      /// <summary>
      /// Every nvarchar column is described with this one collation, whatever the PostgreSQL column
      /// uses, where SQL Server sends each column's own.
      /// </summary>
      private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
      private static readonly DateTime DayZero = new DateTime(1, 1, 1);

      public string Name;
      public byte Type;
      public int Length;   // bytes; 0xFFFF is nvarchar(max)
      public byte Precision, Scale;

      /// <summary>
      /// the TDS type that carries a PostgreSQL column of this type
      /// </summary>
      public static Column FromPg(string aName, string aPgType, int? aPrecision, int? aScale, int? aSize)
      {
         Column c = new Column { Name = aName };
         switch (aPgType)
         {
            case "smallint": c.Type = INTN; c.Length = 2; break;
            case "integer": c.Type = INTN; c.Length = 4; break;
            case "bigint": c.Type = INTN; c.Length = 8; break;
            case "boolean": c.Type = BITN; c.Length = 1; break;
            case "real": c.Type = FLTN; c.Length = 4; break;
            case "double precision": c.Type = FLTN; c.Length = 8; break;
            case "numeric":
               // Decimals always travel in the 17-byte form, where SQL Server picks 5, 9, 13 or 17
               // bytes by precision; a numeric with no declared precision or scale is announced as
               // 28 and 8.
               c.Type = DECIMALN; c.Length = 17;
               c.Precision = (byte)(aPrecision ?? 28);
               c.Scale = (byte)(aScale ?? 8);
               break;
            case "date": c.Type = DATEN; break;
            case "timestamp without time zone":
            case "timestamp with time zone":
               c.Type = DATETIME2N; c.Scale = 7; break;
            // Any PostgreSQL type not listed above, for instance uuid or text, is described as
            // nvarchar, and its values are sent in their string form.
            default:
               c.Type = NVARCHAR;
               c.Length = aSize > 0 && aSize <= 4000 ? aSize.Value * 2 : 0xFFFF;
               break;
         }
         return c;
      }

      public void WriteInfo(BinaryWriter w)
      {
         w.Write(Type);
         switch (Type)
         {
            case INTN: case BITN: case FLTN: w.Write((byte)Length); break;
            case DECIMALN: case NUMERICN: w.Write((byte)Length); w.Write(Precision); w.Write(Scale); break;
            case DATETIME2N: w.Write(Scale); break;
            case NVARCHAR: w.Write((ushort)Length); w.Write(Collation); break;
         }
      }

      public static Column ReadInfo(BinaryReader r)
      {
         Column c = new Column { Type = r.ReadByte() };
         switch (c.Type)
         {
            case INTN: case BITN: case FLTN: c.Length = r.ReadByte(); break;
            case DECIMALN: case NUMERICN: c.Length = r.ReadByte(); c.Precision = r.ReadByte(); c.Scale = r.ReadByte(); break;
            case DATEN: break;
            case DATETIME2N: c.Scale = r.ReadByte(); break;
            case NVARCHAR: c.Length = r.ReadUInt16(); r.ReadBytes(5); break;
            case NTEXT: c.Length = r.ReadInt32(); r.ReadBytes(5); break;
            default: throw new NotSupportedException("TDS type 0x" + c.Type.ToString("X2") + " is not supported by the stand-in");
         }
         return c;
      }

      public void WriteValue(BinaryWriter w, object v)
      {
         if (v == null || v is DBNull)
         {
            if (Type == NVARCHAR && Length == 0xFFFF) w.Write(ulong.MaxValue);
            else if (Type == NVARCHAR) w.Write((ushort)0xFFFF);
            else w.Write((byte)0);
            return;
         }
         switch (Type)
         {
            case INTN:
               w.Write((byte)Length);
               long l = Convert.ToInt64(v);
               if (Length == 2) w.Write((short)l); else if (Length == 4) w.Write((int)l); else w.Write(l);
               break;
            case BITN: w.Write((byte)1); w.Write(Convert.ToBoolean(v)); break;
            case FLTN:
               w.Write((byte)Length);
               if (Length == 4) w.Write(Convert.ToSingle(v)); else w.Write(Convert.ToDouble(v));
               break;
            case DECIMALN:
               decimal d = Math.Round(Convert.ToDecimal(v), Scale);
               decimal scaled = decimal.Truncate(Math.Abs(d) * (decimal)Math.Pow(10, Scale));
               int[] bits = decimal.GetBits(scaled);
               w.Write((byte)17); w.Write((byte)(d < 0 ? 0 : 1));
               w.Write(bits[0]); w.Write(bits[1]); w.Write(bits[2]); w.Write(0);
               break;
            case DATEN:
               w.Write((byte)3); WriteDays(w, (DateTime)v);
               break;
            case DATETIME2N:
               DateTime t = (DateTime)v;
               w.Write((byte)8);
               long ticks = t.TimeOfDay.Ticks;
               w.Write((int)ticks); w.Write((byte)(ticks >> 32));
               WriteDays(w, t);
               break;
            default:
               byte[] s = Encoding.Unicode.GetBytes(Convert.ToString(v));
               if (Length == 0xFFFF)
               {
                  w.Write((ulong)s.Length);
                  if (s.Length > 0) { w.Write(s.Length); w.Write(s); }
                  w.Write(0);
               }
               else
               {
                  w.Write((ushort)s.Length); w.Write(s);
               }
               break;
         }
      }

      private static void WriteDays(BinaryWriter w, DateTime t)
      {
         int days = (int)(t.Date - DayZero).TotalDays;
         w.Write((ushort)days); w.Write((byte)(days >> 16));
      }

      private static DateTime ReadDate(BinaryReader r)
      {
         return DayZero.AddDays(r.ReadUInt16() | (r.ReadByte() << 16));
      }

      public object ReadValue(BinaryReader r)
      {
         switch (Type)
         {
            case INTN:
               byte n = r.ReadByte();
               if (n == 0) return null;
               return n == 1 ? r.ReadByte() : n == 2 ? r.ReadInt16() : n == 4 ? (object)r.ReadInt32() : r.ReadInt64();
            case BITN:
               return r.ReadByte() == 0 ? null : (object)(r.ReadByte() != 0);
            case FLTN:
               n = r.ReadByte();
               return n == 0 ? null : n == 4 ? r.ReadSingle() : (object)r.ReadDouble();
            case DECIMALN:
            case NUMERICN:
               n = r.ReadByte();
               if (n == 0) return null;
               bool positive = r.ReadByte() == 1;
               byte[] b = new byte[16];
               r.ReadBytes(n - 1).CopyTo(b, 0);
               return new decimal(BitConverter.ToInt32(b, 0), BitConverter.ToInt32(b, 4), BitConverter.ToInt32(b, 8), !positive, Scale);
            case DATEN:
               return r.ReadByte() == 0 ? null : (object)ReadDate(r);
            case DATETIME2N:
               n = r.ReadByte();
               if (n == 0) return null;
               byte[] time = new byte[8];
               r.ReadBytes(n - 3).CopyTo(time, 0);
               long units = BitConverter.ToInt64(time, 0);
               for (int i = Scale; i < 7; i++) units *= 10;
               return ReadDate(r).AddTicks(units);
            case NTEXT:
               int size = r.ReadInt32();
               return size == -1 ? null : Encoding.Unicode.GetString(r.ReadBytes(size));
            default:
               if (Length != 0xFFFF)
               {
                  ushort len = r.ReadUInt16();
                  return len == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(len));
               }
               if (r.ReadUInt64() == ulong.MaxValue) return null;
               MemoryStream plp = new MemoryStream();
               for (int chunk = r.ReadInt32(); chunk > 0; chunk = r.ReadInt32())
                  plp.Write(r.ReadBytes(chunk));
               return Encoding.Unicode.GetString(plp.ToArray());
         }
      }
   }
}
