/*
 * Runs XMLABuilder's cube processing against a server described by an XML file in the temp folder,
 * then checks the saved partitions, the log, the dw service tables and the event table. The
 * constructor fills dw with four months of sales, processing-event SQL, measure-group and
 * dimension metadata, and service_Stat rows marking Sales 202401 and Products as loaded. Each test
 * writes the server file through ServerFile, Dimensions, MeasureGroup and Partition, calls
 * Process, then reads results back with Partitions and Logged. Dispose removes the server file
 * before the base class cleans up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.AnalysisServices;
using Xunit;

namespace UniversalETL.Tests
{
   public class OlapTests : Warehouse
   {
      /// <summary>
      /// A partition whose query returns no rows; measure groups holding it act as template groups.
      /// Its table-bound variant in WrongMetadataFailsTheRunAndKeepsTheStat counts as bad metadata.
      /// </summary>
      private const string Template = "<Partition ID=\"template\" Name=\"template\" State=\"Processed\"><QueryBinding DataSourceID=\"DW\"><QueryDefinition>select * from sales where 1=0</QueryDefinition></QueryBinding></Partition>";
      private readonly string _file = Path.Combine(Path.GetTempPath(), "olap-" + Guid.NewGuid().ToString("N") + ".xml");

      public OlapTests()
      {
         // 202401 has two rows, which the log later reports as read. 202402 is in dw but reaches
         // service_Stat only where a test adds it.
         Sql("dw", "create table sales (month_id int, amount numeric(18,2)); insert into sales values (202312, 1), (202401, 2), (202401, 3), (202402, 4); "
            + "create table events (name text); insert into service_Settings values "
            + "('EVENT_AFTER_FAILED_PROCESSING', 'insert into events values (''failed'')'), ('EVENT_AFTER_SUCCESSFUL_PROCESSING', 'insert into events values (''successful'')'); "
            + "insert into service_MG values ('Sales', 'sales', null, 'month_id', 1, null); insert into service_MGTables values ('Sales', 'Sales'); "
            + "insert into service_DimTables values ('Products', 'Products'), ('Stores', 'Stores'); "
            + "insert into service_Stat values ('run', 'Sales', '202401'), ('run', 'Products', null)");
      }

      public override void Dispose()
      {
         File.Delete(_file);
         base.Dispose();
      }

      private string ConnStringOLAP
      {
         // The OLAP data source is the server file's path, and Initial Catalog names the Sales
         // database written into it.
         get { return "Data Source=" + _file + ";Initial Catalog=Sales"; }
      }

      /// <summary>
      /// the server file: database Sales on the warehouse, its dimensions, and cube Sales
      /// </summary>
      private void ServerFile(string aDimensions, params string[] aMeasureGroups)
      {
         // The DW data source carries the warehouse connection string, so processing reads the
         // same dw database. One test swaps it out to put the cube on another warehouse.
         File.WriteAllText(_file, "<Server><Databases><Database ID=\"Sales\" Name=\"Sales\"><DataSources><DataSource ID=\"DW\" Name=\"DW\"><ConnectionString>"
            + ConnStringTo + "</ConnectionString></DataSource></DataSources><Dimensions>" + aDimensions + "</Dimensions><Cubes><Cube ID=\"Sales\" Name=\"Sales\"><MeasureGroups>"
            + string.Concat(aMeasureGroups) + "</MeasureGroups></Cube></Cubes></Database></Databases></Server>");
      }

      private static string Dimensions(string aProductsQuery = null)
      {
         // Month is the time dimension. Products gets a query binding only when a query is passed,
         // which DimensionErrorSkipsThePartitions uses to make processing fail.
         return "<Dimension ID=\"Month\" Name=\"Month\" Type=\"Time\" State=\"Processed\" />"
            + "<Dimension ID=\"Products\" Name=\"Products\" State=\"Processed\">"
            + (aProductsQuery == null ? "" : "<QueryBinding DataSourceID=\"DW\"><QueryDefinition>" + aProductsQuery + "</QueryDefinition></QueryBinding>") + "</Dimension>"
            + "<Dimension ID=\"Stores\" Name=\"Stores\" State=\"Processed\" />";
      }

      private static string MeasureGroup(string aName, params string[] aPartitions)
      {
         return "<MeasureGroup ID=\"" + aName + "\" Name=\"" + aName + "\"><Partitions>" + string.Concat(aPartitions) + "</Partitions></MeasureGroup>";
      }

      private static string Partition(string aName, string aState = "Processed")
      {
         // The query takes the month from the name's last six characters, so "Sales 202312" reads
         // month_id = 202312.
         return "<Partition ID=\"" + aName + "\" Name=\"" + aName + "\" State=\"" + aState + "\"><QueryBinding DataSourceID=\"DW\"><QueryDefinition>select * from sales where month_id = "
            + aName.Substring(aName.Length - 6) + "</QueryDefinition></QueryBinding></Partition>";
      }

      private bool Process(int aMaxThreads = 4, bool aCleanPartitions = false, string aFilterPartition = null, bool aDimensionsOneByOne = false)
      {
         return XMLABuilder.Run(Log, ConnStringTo, ConnStringOLAP, 0, aMaxThreads, aCleanPartitions, false, aFilterPartition, aDimensionsOneByOne);
      }

      /// <summary>
      /// the partitions of a measure group in the saved server file, as "name:state"
      /// </summary>
      private string[] Partitions(string aMeasureGroup)
      {
         // Reads the file back after processing, so the asserts see what Process saved.
         Server server = new Server();
         server.Connect("data source=" + _file);
         return server.Databases[0].Cubes[0].MeasureGroups.FindByName(aMeasureGroup).Partitions.Select(x => x.Name + ":" + x.State).ToArray();
      }

      [Fact]
      public void ProcessingCreatesTheLoadedMonthAndUpdatesWhatDependsOnIt()
      {
         ServerFile(Dimensions(), MeasureGroup("Sales", Template, Partition("Sales 202312")));

         Assert.True(Process());

         // The loaded month 202401 has no partition, so one is added next to the template and
         // processed Full with its two dw rows. The existing December partition only rebuilds
         // indexes.
         Assert.Equal(new[] { "template:Processed", "Sales 202312:Processed", "Sales 202401:Processed" }, Partitions("Sales"));
         string log = Logged();
         Assert.Contains("Sales 202401: 2 rows read", log);
         Assert.Contains("Sales 202401 (Full)", log);
         Assert.Contains("Sales 202312 (Indexes)", log);
         // Products is in service_Stat and Month is the time dimension, so both get an Update;
         // Stores is absent from service_Stat and is left alone.
         Assert.Contains("Products (Update)", log);
         Assert.Contains("Month (Update)", log);
         Assert.DoesNotContain("Stores (", log);
         // A successful run empties service_Stat, writes the processed month to DimMonth as month,
         // year and month number, and fires the success event.
         Assert.Empty(Rows("dw", "select * from service_Stat"));
         Assert.Equal(new[] { "202401|2024|1" }, Rows("dw", "select * from DimMonth"));
         Assert.Equal(new[] { "successful" }, Rows("dw", "select name from events"));
      }

      [Fact]
      public void ProcessAllFutureProcessesEveryLaterMonth()
      {
         ServerFile(Dimensions(), MeasureGroup("Sales", Template, Partition("Sales 202312"), Partition("Sales 202402"), Partition("Sales 202403")));
         // With ProcessAllFuture, every partition after the loaded month is also processed Full,
         // while the earlier December partition still gets only indexes.
         Sql("dw", "update service_MG set ProcessAllFuture = true");

         Assert.True(Process());

         string log = Logged();
         Assert.Contains("Sales 202401 (Full)", log);
         Assert.Contains("Sales 202402 (Full)", log);
         Assert.Contains("Sales 202403 (Full)", log);
         Assert.Contains("Sales 202312 (Indexes)", log);
      }

      [Fact]
      public void CleanPartitionsRecreatesTemplateGroupsAndOtherGroupsProcessAllTheirPartitions()
      {
         // Sales has the template, so cleaning drops its December partition and keeps only the
         // loaded month. Stock has no template, so its partitions stay and all are processed Full,
         // the unprocessed one included.
         ServerFile(Dimensions(), MeasureGroup("Sales", Template, Partition("Sales 202312"), Partition("Sales 202401")),
            MeasureGroup("Stock", Partition("Stock 202312", "Unprocessed"), Partition("Stock 202401")));

         Assert.True(Process(aCleanPartitions: true));

         Assert.Equal(new[] { "template:Processed", "Sales 202401:Processed" }, Partitions("Sales"));
         Assert.Equal(new[] { "Stock 202312:Processed", "Stock 202401:Processed" }, Partitions("Stock"));
         string log = Logged();
         Assert.Contains("Sales 202401: 2 rows read", log);
         Assert.Contains("Stock 202312 (Full)", log);
         Assert.Contains("Stock 202401 (Full)", log);
      }

      [Theory]
      [InlineData("delete from service_MG", Template)]
      [InlineData("update service_MG set SourceFunction = 'sales_of'", Template)]
      [InlineData("select 1", "<Partition ID=\"template\" Name=\"template\" State=\"Processed\"><TableBinding DataSourceID=\"DW\" DbTableName=\"sales\" /></Partition>")]
      public void WrongMetadataFailsTheRunAndKeepsTheStat(string aSql, string aTemplate)
      {
         ServerFile(Dimensions(), MeasureGroup("Sales", aTemplate));
         Sql("dw", aSql);

         Assert.False(Process());

         // Each case logs the metadata error, fires the failed event and leaves both service_Stat
         // rows for a later run.
         Assert.Contains("неправильные метаданные", Logged());
         Assert.Equal(new[] { "failed" }, Rows("dw", "select name from events"));
         Assert.Equal(2, Rows("dw", "select * from service_Stat").Count);
      }

      [Fact]
      public void DimensionErrorSkipsThePartitions()
      {
         // The Products query names a table dw lacks, so the dimension fails. The new Sales 202401
         // partition is created but stays Unprocessed.
         ServerFile(Dimensions("select * from products"), MeasureGroup("Sales", Template));

         Assert.False(Process());

         Assert.Equal(new[] { "template:Processed", "Sales 202401:Unprocessed" }, Partitions("Sales"));
         // The database's own error text reaches the log.
         Assert.Contains("\"products\" does not exist", Logged());
         Assert.Equal(new[] { "failed" }, Rows("dw", "select name from events"));
         Assert.Equal(2, Rows("dw", "select * from service_Stat").Count);
      }

      [Fact]
      public void UnreachableWarehouseFailsTheRunWithItsOwnError()
      {
         // Port 1 on loopback with a one-second timeout makes the warehouse unreachable; Run
         // returns false and still logs its closing line.
         Assert.False(XMLABuilder.Run(Log, "Data Source=127.0.0.1,1;Initial Catalog=dw;User ID=etl;Password=etl;Connect Timeout=1", ConnStringOLAP, 0, 4, false, false, null, false));

         Assert.Contains("XMLABuilder.Run закончилось", Logged());
      }

      [Theory]
      [InlineData(1, false, null, 5)]
      [InlineData(0, false, null, 1)]
      [InlineData(4, true, null, 4)]
      [InlineData(4, false, "202401", 3)]
      public void BatchesFollowMaxThreadsDimensionsOneByOneAndTheFilter(int aMaxThreads, bool aDimensionsOneByOne, string aFilterPartition, int aBatches)
      {
         ServerFile(Dimensions(), MeasureGroup("Sales", Template, Partition("Sales 202312")));
         // A second loaded month, so the filter case has something to leave out.
         Sql("dw", "insert into service_Stat values ('run', 'Sales', '202402')");

         Assert.True(Process(aMaxThreads, false, aFilterPartition, aDimensionsOneByOne));

         string log = Logged();
         Assert.Equal(aBatches, Regex.Matches(log, "процессинг закончился").Count);
         Assert.Contains("Sales 202401 (Full)", log);
         // 202402 is processed only when no filter is given.
         Assert.Equal(aFilterPartition == null, log.Contains("Sales 202402 (Full)"));
      }

      [Fact]
      public void OlapOnAnotherWarehouseFailsTheRunBeforeAnyLoad()
      {
         ServerFile(Dimensions(), MeasureGroup("Sales", Template));
         // The cube's data source now names another server, so it no longer matches the warehouse
         // the ETL writes to.
         File.WriteAllText(_file, File.ReadAllText(_file).Replace(ConnStringTo, "Data Source=elsewhere;Initial Catalog=dw"));
         Sql("staging", "create table sales (month_id int, amount numeric(18,2)); insert into sales values (202403, 5)");
         // Staging holds a registered 202403 sale that must not reach dw.
         Sql("dw", "insert into service_tables values ('sales', 'Sales', true, 'month_id', 'YYYYMM', 1, null, 'month_id', null)");

         // The setting changes only in the run's own config copy, and EtlRun needs the key to
         // exist there already.
         using (EtlRun etl = new EtlRun(new Dictionary<string, string> { { "ConnStringOLAP", ConnStringOLAP } }))
         {
            etl.Run();

            EtlRun.Read(etl.Mails.Single(), out string body, out string name, out string log);
            Assert.Contains("подсоединиться к OLAP серверу не удалось", body);
            Assert.Equal("UniversalETL_failure.zip", name);
         }
         // No 202403 row arrived, so the OLAP check ran before any load.
         Assert.Empty(Rows("dw", "select * from sales where month_id = 202403"));
      }
   }
}
