using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using log4net;
using log4net.Appender;
using log4net.Config;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UniversalETL.Tests
{
   /// <summary>
   /// The PostgreSQL databases behind the running stand-ins (stubs/start), made empty before and
   /// after each test, as the start makes them: staging with no tables, the warehouse with only its schema.
   /// </summary>
   public abstract class Warehouse : IDisposable
   {
      public static readonly string ConnStringTo = EtlRun.Setting("ConnStringTo");
      public static readonly string ConnStringStaging = EtlRun.Setting("ConnStringFrom");
      /// <summary>
      /// the staging database through the SQL Server stand-in
      /// </summary>
      public static readonly string ConnStringStagingSqlServer = ConnStringTo.Replace("Initial Catalog=dw", "Initial Catalog=staging");
      public static readonly ILog Log = LogManager.GetLogger("tests");
      private static readonly MemoryAppender _logged = new MemoryAppender();

      static Warehouse()
      {
         BasicConfigurator.Configure(_logged);
      }

      protected Warehouse()
      {
         _logged.Clear();
         Empty();
      }

      public virtual void Dispose()
      {
         Empty();
      }

      private static void Empty()
      {
         Sql("staging", "drop schema public cascade; create schema public");
         Sql("dw", "drop schema public cascade; create schema public; "
            + File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "SqlServer", "warehouse.sql")));
      }

      /// <summary>
      /// what the test has logged so far, a line a message
      /// </summary>
      public static string Logged()
      {
         return string.Join("\n", _logged.GetEvents().Select(x => x.RenderedMessage));
      }

      public static void Sql(string aDatabase, string aSql)
      {
         using (NpgsqlConnection connection = Open(aDatabase))
            new NpgsqlCommand(aSql, connection).ExecuteNonQuery();
      }

      /// <summary>
      /// the rows of a query, each row's values joined by '|'
      /// </summary>
      public static List<string> Rows(string aDatabase, string aSql)
      {
         List<string> rows = new List<string>();
         using (NpgsqlConnection connection = Open(aDatabase))
         using (NpgsqlDataReader reader = new NpgsqlCommand(aSql, connection).ExecuteReader())
            while (reader.Read())
            {
               object[] values = new object[reader.FieldCount];
               reader.GetValues(values);
               rows.Add(string.Join("|", values));
            }
         return rows;
      }

      private static NpgsqlConnection Open(string aDatabase)
      {
         NpgsqlConnection connection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(ConnStringStaging) { Database = aDatabase }.ConnectionString);
         connection.Open();
         return connection;
      }

      public static bool Load(ConnectionType aConnType = ConnectionType.ctPostgreSQL, int aDebugTopN = 0, bool aSkipEvents = false, string aFilterPartitions = null, string aFilterTables = null)
      {
         return SqlDataMover.Run(Guid.NewGuid(), Log, aConnType, aConnType == ConnectionType.ctSqlServer ? ConnStringStagingSqlServer : ConnStringStaging, 60,
            ConnStringTo, 2, 4, 60, aDebugTopN, aSkipEvents, aFilterPartitions, aFilterTables);
      }
   }
}
