// Stand-in for the SQL Server that holds UniversalETL's warehouse; not SQL Server. It speaks just
// enough TDS 7.4 for the SqlClient that UniversalETL uses (login without encryption, SQL batches,
// sp_executesql, bulk load) and runs every statement on a local PostgreSQL database of the name
// the login asks for, rewriting only the T-SQL forms that UniversalETL sends.
// Usage: SqlServer PORT "NPGSQL CONNECTION STRING WITHOUT DATABASE"
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Npgsql;

namespace SqlServerStandIn
{
   internal static class Program
   {
      private static void Main(string[] args)
      {
         TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
         listener.Start();
         Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + args[0]);
         while (true)
         {
            TcpClient client = listener.AcceptTcpClient();
            client.NoDelay = true;
            new Thread(() => new Session(client, args[1]).Run()) { IsBackground = true }.Start();
         }
      }
   }

   internal class Session
   {
      private const byte SQLBATCH = 1, RPC = 3, REPLY = 4, ATTENTION = 6, BULKLOAD = 7, LOGIN7 = 0x10, PRELOGIN = 0x12;
      private const ushort DONE_MORE = 1, DONE_ERROR = 2, DONE_COUNT = 0x10, DONE_ATTN = 0x20;

      private readonly TcpClient _client;
      private readonly Stream _stream;
      private readonly string _pgConnString;
      private NpgsqlConnection _pg;
      private int _packetSize = 4096;
      private string _bulkTable;

      public Session(TcpClient aClient, string aPgConnString)
      {
         _client = aClient;
         _stream = aClient.GetStream();
         _pgConnString = aPgConnString;
      }

      public void Run()
      {
         try
         {
            byte type;
            byte[] message;
            while ((message = Read(out type)) != null)
            {
               MemoryStream reply = new MemoryStream();
               BinaryWriter w = new BinaryWriter(reply, Encoding.Unicode);
               try
               {
                  switch (type)
                  {
                     case PRELOGIN: Prelogin(w); break;
                     case LOGIN7: Login(message, w); break;
                     // The ALL_HEADERS block, with any transaction descriptor it holds, is skipped
                     // unread, where SQL Server would run the batch in that transaction.
                     case SQLBATCH: Batch(Encoding.Unicode.GetString(message, AllHeaders(message), message.Length - AllHeaders(message)), null, w); break;
                     case RPC: Rpc(message, w); break;
                     case BULKLOAD: BulkLoad(message, w); break;
                     // Acknowledged with nothing to cancel, since each message is answered in full
                     // before the next one is read, whereas SQL Server stops the batch that is
                     // running.
                     case ATTENTION: Done(w, DONE_ATTN, 0); break;
                     default: throw new NotSupportedException("TDS message type " + type + " is not supported by the stand-in");
                  }
               }
               catch (Exception ex) when (!(ex is IOException))
               {
                  reply.SetLength(0);
                  Error(w, ex is PostgresException pe ? pe.MessageText : ex.Message);
                  Done(w, DONE_ERROR, 0);
               }
               Write(reply.ToArray());
               if (_pg == null && type == LOGIN7)
                  break;
            }
         }
         catch (IOException)
         {
            // the client went away
         }
         finally
         {
            _pg?.Dispose();
            _client.Close();
         }
      }

      #region packets
      private byte[] Read(out byte aType)
      {
         MemoryStream message = new MemoryStream();
         byte[] header = new byte[8];
         aType = 0;
         while (true)
         {
            if (!ReadExactly(header))
               return null;
            aType = header[0];
            byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
            if (!ReadExactly(body))
               return null;
            message.Write(body);
            if ((header[1] & 1) != 0)
               return message.ToArray();
         }
      }

      private bool ReadExactly(byte[] aBuffer)
      {
         int read = 0;
         while (read < aBuffer.Length)
         {
            int n = _stream.Read(aBuffer, read, aBuffer.Length - read);
            if (n == 0) return false;
            read += n;
         }
         return true;
      }

      private void Write(byte[] aMessage)
      {
         int offset = 0;
         byte id = 1;
         do
         {
            int size = Math.Min(_packetSize - 8, aMessage.Length - offset);
            byte[] packet = new byte[size + 8];
            packet[0] = REPLY;
            packet[1] = (byte)(offset + size == aMessage.Length ? 1 : 0);
            packet[2] = (byte)((size + 8) >> 8);
            packet[3] = (byte)(size + 8);
            // Bytes 4 and 5, the SPID that SQL Server fills in, stay zero here.
            packet[6] = id++;
            Array.Copy(aMessage, offset, packet, 8, size);
            _stream.Write(packet, 0, packet.Length);
            offset += size;
         } while (offset < aMessage.Length);
      }

      private static int AllHeaders(byte[] aMessage)
      {
         return BitConverter.ToInt32(aMessage, 0);
      }
      #endregion

      #region tokens
      private static void BVarChar(BinaryWriter w, string s)
      {
         w.Write((byte)s.Length);
         w.Write(Encoding.Unicode.GetBytes(s));
      }

      private static void Done(BinaryWriter w, ushort aStatus, long aCount)
      {
         w.Write((byte)0xFD);
         w.Write(aStatus);
         w.Write((ushort)0xC1);
         w.Write(aCount);
      }

      private static void Error(BinaryWriter w, string aMessage)
      {
         MemoryStream token = new MemoryStream();
         BinaryWriter t = new BinaryWriter(token);
         // Every error carries this same number, state and severity, whatever failed, unlike SQL
         // Server, whose values identify the error.
         t.Write(50000);
         t.Write((byte)1);
         t.Write((byte)16);
         t.Write((ushort)aMessage.Length);
         t.Write(Encoding.Unicode.GetBytes(aMessage));
         BVarChar(t, "stand-in");
         BVarChar(t, "");
         t.Write(1);
         w.Write((byte)0xAA);
         w.Write((ushort)token.Length);
         w.Write(token.ToArray());
      }

      private static void EnvChange(BinaryWriter w, byte aType, byte[] aNew)
      {
         w.Write((byte)0xE3);
         w.Write((ushort)(aNew.Length + 2));
         w.Write(aType);
         w.Write(aNew);
         w.Write((byte)0);
      }

      private static void ColMetadata(BinaryWriter w, List<Column> aColumns)
      {
         w.Write((byte)0x81);
         w.Write((ushort)aColumns.Count);
         foreach (Column c in aColumns)
         {
            w.Write(0);
            w.Write((ushort)0x0005);   // nullable, read/write
            c.WriteInfo(w);
            BVarChar(w, c.Name);
         }
      }
      #endregion

      private void Prelogin(BinaryWriter w)
      {
         // VERSION, ENCRYPTION = not supported, INSTOPT, THREADID, MARS, terminator; then the data
         byte[][] options = { new byte[] { 16, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
         int offset = options.Length * 5 + 1;
         for (int i = 0; i < options.Length; i++)
         {
            w.Write((byte)i);
            w.Write((byte)(offset >> 8)); w.Write((byte)offset);
            w.Write((byte)0); w.Write((byte)options[i].Length);
            offset += options[i].Length;
         }
         w.Write((byte)0xFF);
         foreach (byte[] option in options)
            w.Write(option);
      }

      private void Login(byte[] m, BinaryWriter w)
      {
         // No user name or password is checked, so any login naming a database that the PostgreSQL
         // connection string can open is accepted, unlike SQL Server, which authenticates the
         // login.
         _packetSize = BitConverter.ToInt32(m, 8);
         string database = Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, 68), BitConverter.ToUInt16(m, 70) * 2);
         try
         {
            _pg = new NpgsqlConnection(_pgConnString + ";Database=" + database);
            _pg.Open();
         }
         catch
         {
            _pg = null;
            throw;
         }
         EnvChange(w, 1, Encoding.Unicode.GetBytes(database).Prepend((byte)database.Length).ToArray());
         EnvChange(w, 7, new byte[] { 5, 0x09, 0x04, 0xD0, 0x00, 0x34 });
         string size = _packetSize.ToString();
         EnvChange(w, 4, Encoding.Unicode.GetBytes(size).Prepend((byte)size.Length).ToArray());
         MemoryStream ack = new MemoryStream();
         BinaryWriter a = new BinaryWriter(ack);
         a.Write((byte)1);
         a.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
         BVarChar(a, "SQL Server stand-in");
         a.Write(new byte[] { 16, 0, 0, 0 });
         w.Write((byte)0xAD);
         w.Write((ushort)ack.Length);
         w.Write(ack.ToArray());
         Done(w, 0, 0);
      }

      /// <summary>
      /// sp_executesql: the statement, the parameter list, then the named values
      /// </summary>
      private void Rpc(byte[] m, BinaryWriter w)
      {
         BinaryReader r = new BinaryReader(new MemoryStream(m, AllHeaders(m), m.Length - AllHeaders(m)), Encoding.Unicode);
         ushort nameLength = r.ReadUInt16();
         if (nameLength != 0xFFFF || r.ReadUInt16() != 10)
            throw new NotSupportedException("the stand-in runs only sp_executesql");
         r.ReadUInt16();
         List<KeyValuePair<string, object>> values = new List<KeyValuePair<string, object>>();
         while (r.BaseStream.Position < r.BaseStream.Length)
         {
            string name = new string(r.ReadChars(r.ReadByte()));
            // The parameter's status byte is skipped, so output parameters are never sent back the
            // way SQL Server returns them.
            r.ReadByte();
            values.Add(new KeyValuePair<string, object>(name.TrimStart('@'), Column.ReadInfo(r).ReadValue(r)));
         }
         Batch((string)values[0].Value, values.Skip(2), w);
      }

      private void Batch(string aSql, IEnumerable<KeyValuePair<string, object>> aParameters, BinaryWriter w)
      {
         Match fmtOnly = Regex.Match(aSql, @"SET FMTONLY ON select \* from (.+?) SET FMTONLY OFF", RegexOptions.IgnoreCase);
         if (fmtOnly.Success)
         {
            BulkMetadata(fmtOnly.Groups[1].Value, w);
            return;
         }
         Match insertBulk = Regex.Match(aSql, @"^\s*insert\s+bulk\s+(\S+)", RegexOptions.IgnoreCase);
         if (insertBulk.Success)
         {
            // Only the table name is kept, and any WITH options of insert bulk, such as TABLOCK or
            // CHECK_CONSTRAINTS, are ignored, while SQL Server applies them.
            _bulkTable = insertBulk.Groups[1].Value;
            Done(w, 0, 0);
            return;
         }

         using (NpgsqlCommand command = new NpgsqlCommand(Rewrite(aSql), _pg))
         {
            command.CommandTimeout = 0;
            foreach (KeyValuePair<string, object> p in aParameters ?? Enumerable.Empty<KeyValuePair<string, object>>())
               command.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
            using (NpgsqlDataReader reader = command.ExecuteReader())
            {
               do
               {
                  if (reader.FieldCount == 0)
                     continue;
                  List<Column> columns = Columns(reader);
                  ColMetadata(w, columns);
                  long rows = 0;
                  while (reader.Read())
                  {
                     w.Write((byte)0xD1);
                     for (int i = 0; i < columns.Count; i++)
                        columns[i].WriteValue(w, reader.GetValue(i));
                     rows++;
                  }
                  Done(w, DONE_MORE | DONE_COUNT, rows);
               } while (reader.NextResult());
               Done(w, DONE_COUNT, Math.Max(reader.RecordsAffected, 0));
            }
         }
      }

      private static List<Column> Columns(NpgsqlDataReader aReader)
      {
         return aReader.GetColumnSchema().Select(c => Column.FromPg(c.ColumnName, c.DataTypeName.Split('(')[0], c.NumericPrecision, c.NumericScale, c.ColumnSize)).ToList();
      }

      /// <summary>
      /// The T-SQL forms UniversalETL sends, in PostgreSQL; everything else goes through as it is.
      /// </summary>
      internal static string Rewrite(string aSql)
      {
         string sql = Regex.Replace(aSql, @"datepart\(\s*(year|month)\s*,", "date_part('$1',", RegexOptions.IgnoreCase);
         sql = Regex.Replace(sql, @"^\s*exec(?:ute)?\s+([\w.]+)\s*(.*?)\s*$", "call $1($2)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
         sql = Regex.Replace(sql, @"^\s*update\s+statistics\s+(.*)$", "analyze $1", RegexOptions.IgnoreCase | RegexOptions.Singleline);
         return Regex.Replace(sql, @"^\s*select\s+top\s+(\d+)\s+(.*?)\s*$", "select $2 limit $1", RegexOptions.IgnoreCase | RegexOptions.Singleline);
      }

      /// <summary>
      /// what SqlBulkCopy asks first: @@trancount, the table's columns, and their collations (NULL:
      /// none to name)
      /// </summary>
      private void BulkMetadata(string aTable, BinaryWriter w)
      {
         // @@trancount is always reported as 0, whatever transaction the client has open.
         Column intColumn = Column.FromPg("", "integer", null, null, null);
         ColMetadata(w, new List<Column> { intColumn });
         w.Write((byte)0xD1);
         intColumn.WriteValue(w, 0);
         Done(w, DONE_MORE | DONE_COUNT, 1);

         List<Column> columns;
         using (NpgsqlCommand command = new NpgsqlCommand("select * from " + aTable + " limit 0", _pg))
         using (NpgsqlDataReader reader = command.ExecuteReader())
            columns = Columns(reader);
         ColMetadata(w, columns);
         Done(w, DONE_MORE, 0);

         List<Column> collations = new List<Column>
         {
            Column.FromPg("colid", "integer", null, null, null), Column.FromPg("name", "text", null, null, 128),
            Column.FromPg("tds_collation_100", "text", null, null, 5), Column.FromPg("collation_name", "text", null, null, 128)
         };
         ColMetadata(w, collations);
         for (int i = 0; i < columns.Count; i++)
         {
            w.Write((byte)0xD1);
            collations[0].WriteValue(w, i + 1);
            collations[1].WriteValue(w, columns[i].Name);
            // The collation columns come back NULL for every column, where SQL Server would give
            // each character column's collation.
            collations[2].WriteValue(w, null);
            collations[3].WriteValue(w, null);
         }
         Done(w, DONE_COUNT, columns.Count);
      }

      /// <summary>
      /// the rows of one batch of SqlBulkCopy, copied into the table of the last "insert bulk"
      /// </summary>
      private void BulkLoad(byte[] m, BinaryWriter w)
      {
         BinaryReader r = new BinaryReader(new MemoryStream(m), Encoding.Unicode);
         if (r.ReadByte() != 0x81)
            throw new InvalidDataException("bulk load without COLMETADATA");
         List<Column> columns = new List<Column>();
         for (int count = r.ReadUInt16(); count > 0; count--)
         {
            r.ReadInt32();
            r.ReadUInt16();
            Column c = Column.ReadInfo(r);
            c.Name = new string(r.ReadChars(r.ReadByte()));
            columns.Add(c);
         }

         Dictionary<string, string> pgTypes;
         using (NpgsqlCommand command = new NpgsqlCommand("select * from " + _bulkTable + " limit 0", _pg))
         using (NpgsqlDataReader reader = command.ExecuteReader())
            pgTypes = reader.GetColumnSchema().ToDictionary(c => c.ColumnName, c => c.DataTypeName.Split('(')[0]);

         long rows = 0;
         string copy = "COPY " + _bulkTable + " (" + string.Join(", ", columns.Select(c => "\"" + c.Name.Replace("\"", "\"\"") + "\"")) + ") FROM STDIN (FORMAT BINARY)";
         using (NpgsqlBinaryImporter importer = _pg.BeginBinaryImport(copy))
         {
            for (byte token = r.ReadByte(); token == 0xD1; token = r.ReadByte())
            {
               importer.StartRow();
               foreach (Column c in columns)
               {
                  object value = c.ReadValue(r);
                  if (value == null) importer.WriteNull();
                  else importer.Write(value, pgTypes[c.Name]);
               }
               rows++;
            }
            importer.Complete();
         }
         Done(w, DONE_COUNT, rows);
      }
   }
}
