/*
 * Runs the warehouse load against staging and dw databases that the Warehouse helpers prepare,
 * then checks the dw tables, the service_Stat rows and the event tables. Each test writes source
 * rows to staging, and target rows plus service_tables (and sometimes service_Settings) metadata
 * to dw. It then calls Load with a connection type, filters or switches and asserts on the boolean
 * result. Rows returns each row as its columns joined by '|', with null as an empty field, as the
 * expected "2|Coffee|" shows.
 */
using System.Collections.Generic;
using Xunit;

namespace UniversalETL.Tests
{
   public class LoadTests : Warehouse
   {
      private const string Sales = "create table sales (month_id int, product_id int, amount numeric(18,2), sold_at timestamp, note text, ok boolean)";
      private const string Products = "create table products (id int, name varchar(50), born date)";

      /// <summary>
      /// Staging holds one 202312 sale, two 202401 sales and two products. Dw already holds a
      /// 202401 row, a 202311 row and an old product 9 of its own. The service_tables rows register
      /// sales as split by month_id in YYYYMM form and products as a whole table, so the tests can
      /// tell replaced months from kept ones.
      /// </summary>
      private static void SalesAndProducts()
      {
         Sql("staging", Sales + "; " + Products + "; "
            + "insert into sales values (202312, 1, 10.50, '2023-12-05 10:00', 'a', true), (202401, 2, 20, '2024-01-06', null, false), (202401, 1, 5.25, '2024-01-31', 'b', null); "
            + "insert into products values (1, 'Чай', '2020-01-02'), (2, 'Coffee', null)");
         Sql("dw", Sales + "; " + Products + "; insert into sales values (202401, 9, 1, null, 'old', null), (202311, 9, 1, null, 'kept', null); insert into products values (9, 'old', null); "
            + "insert into service_tables values ('sales', 'Sales', true, 'month_id', 'YYYYMM', 1, null, 'month_id', null), ('products', 'Products', false, null, null, null, null, null, null)");
      }

      [Fact]
      public void LoadReplacesTablesAndMountsMonths()
      {
         SalesAndProducts();

         Assert.True(Load());

         // Products is replaced whole: product 9 from dw is gone and only the two staging rows
         // remain.
         Assert.Equal(new[] { "1|Чай|2020-01-02", "2|Coffee|" }, Rows("dw", "select id, name, to_char(born, 'YYYY-MM-DD') from products order by id"));
         // Only months present in staging are replaced. 202401 loses its old product 9 row to the
         // two staging rows, 202312 is added, and 202311, which staging lacks, is kept.
         Assert.Equal(new[] { "202311|9|1.00|kept", "202312|1|10.50|a", "202401|1|5.25|b", "202401|2|20.00|" },
            Rows("dw", "select month_id, product_id, amount, note from sales order by month_id, product_id"));
         // service_Stat gets one row per loaded month for Sales and a single row with an empty
         // partition for the unsplit Products.
         Assert.Equal(new[] { "Products|", "Sales|202312", "Sales|202401" }, Rows("dw", "select TableName, Partition from service_Stat order by 1, 2"));
         // No work table with a month suffix or a _new ending is left behind; the backslash makes
         // LIKE treat the underscore literally.
         Assert.Empty(Rows("dw", "select table_name from information_schema.tables where table_name like '%\\_2%' or table_name like '%\\_new'"));
      }

      /// <summary>
      /// Each case stores a December and a January value in column d in one format and registers d
      /// with that format. month_id already holds the month each value belongs to.
      /// </summary>
      [Theory]
      [InlineData(ConnectionType.ctPostgreSQL, "YYYYMM", "int", "202312", "202401")]
      [InlineData(ConnectionType.ctPostgreSQL, "YYYYMMDD", "int", "20231231", "20240101")]
      [InlineData(ConnectionType.ctPostgreSQL, "YYMMDD", "int", "231231", "240101")]
      [InlineData(ConnectionType.ctPostgreSQL, "datetime", "timestamp", "'2023-12-31 23:00'", "'2024-01-01'")]
      [InlineData(ConnectionType.ctSqlServer, "YYYYMM", "int", "202312", "202401")]
      [InlineData(ConnectionType.ctSqlServer, "YYYYMMDD", "int", "20231231", "20240101")]
      [InlineData(ConnectionType.ctSqlServer, "YYMMDD", "int", "231231", "240101")]
      [InlineData(ConnectionType.ctSqlServer, "datetime", "timestamp", "'2023-12-31 23:00'", "'2024-01-01'")]
      [InlineData(ConnectionType.ctSqlServer, "datetime4000", "timestamp", "'4023-12-31 23:00'", "'4024-01-01'")]
      public void EachWhereFormatSelectsItsMonth(ConnectionType aConnType, string aFormat, string aType, string aDecember, string aJanuary)
      {
         Sql("staging", "create table facts (month_id int, d " + aType + "); insert into facts values (202312, " + aDecember + "), (202401, " + aJanuary + ")");
         Sql("dw", "create table facts (month_id int, d " + aType + "); "
            + "insert into service_tables values ('facts', 'Facts', true, 'd', '" + aFormat + "', 1, null, 'month_id', null)");

         Assert.True(Load(aConnType));

         // For timestamps the query prints the date and adds the time only when it is not
         // midnight. So '2023-12-31 23:00' comes back as 2023-12-31 23:00 and '2024-01-01' as
         // 2024-01-01, the inputs with their quotes trimmed.
         Assert.Equal(new[] { "202312|" + aDecember.Trim('\''), "202401|" + aJanuary.Trim('\'') },
            Rows("dw", "select month_id, " + (aType == "int" ? "d" : "to_char(d, 'YYYY-MM-DD') || case when d::time <> '00:00' then to_char(d, ' HH24:MI') else '' end") + " from facts order by 1"));
         // For every format the recorded months are 202312 and 202401, including datetime4000,
         // whose dates lie in 4023 and 4024.
         Assert.Equal(new[] { "202312", "202401" }, Rows("dw", "select Partition from service_Stat order by 1"));
      }

      [Fact]
      public void AlgorithmTwoLoadsTheMonthsOfThePeriodsTable()
      {
         SalesAndProducts();
         // Only the row for sales applies; the 202312 row belongs to another table and must not
         // make December load.
         Sql("staging", "create table periods (TableName varchar(50), YYYYMM int); insert into periods values ('sales', 202401), ('other', 202312)");
         Sql("dw", "update service_tables set StagingAlgorithm = 2, StagingAlg2_PeriodsTable = 'periods' where DWTableName = 'Sales'");

         Assert.True(Load(aFilterTables: "Sales"));

         // December is not listed for sales, so only 202401 is loaded. 202311 is kept, and the
         // null note sorts after 'b' under PostgreSQL's default ordering.
         Assert.Equal(new[] { "Sales|202401" }, Rows("dw", "select TableName, Partition from service_Stat"));
         Assert.Equal(new[] { "202311|kept", "202401|b", "202401|" }, Rows("dw", "select month_id, note from sales order by 1, 2"));
      }

      [Fact]
      public void FiltersAndDebugTopNLimitTheLoad()
      {
         SalesAndProducts();

         // Filtering to Sales and 202312 loads just that month and leaves products at its old dw
         // content.
         Assert.True(Load(aFilterTables: "Sales", aFilterPartitions: "202312"));
         Assert.Equal(new[] { "Sales|202312" }, Rows("dw", "select TableName, Partition from service_Stat"));
         Assert.Equal(new[] { "9|old" }, Rows("dw", "select id, name from products"));

         // With DebugTopN 1, both connection types bring exactly one product row into dw.
         foreach (ConnectionType connType in new[] { ConnectionType.ctPostgreSQL, ConnectionType.ctSqlServer })
         {
            Assert.True(Load(connType, aDebugTopN: 1, aFilterTables: "Products"));
            Assert.Single(Rows("dw", "select id from products"));
         }
      }

      [Fact]
      public void FailingTableFailsTheRunWhileOthersLoadAndEventsFollowTheResult()
      {
         SalesAndProducts();
         Sql("staging", "create table events (name varchar(100))");
         // Missing has no staging table, so the run fails. service_Settings maps each event name
         // to an insert of that name, and BEFORE_PRODUCTS is hooked as Products' before-replace
         // event. The asserts show EVENT_ names landing in staging and DWEVENT_ names in dw.
         Sql("dw", "create table events (name varchar(100)); "
            + "insert into service_tables values ('missing', 'Missing', false, null, null, null, null, null, null); "
            + "insert into service_Settings select n, 'insert into events values (''' || n || ''')' from unnest(array['EVENT_BEFORE_MOVE_TO_DW', 'DWEVENT_BEFORE_MOVE_TO_DW', "
            + "'EVENT_AFTER_FAILED_MOVE_TO_DW', 'DWEVENT_AFTER_FAILED_MOVE_TO_DW', 'EVENT_AFTER_SUCCESSFUL_MOVE_TO_DW', 'DWEVENT_AFTER_SUCCESSFUL_MOVE_TO_DW', 'BEFORE_PRODUCTS']) n; "
            + "update service_tables set DWEventBeforeReplaceTable = 'BEFORE_PRODUCTS' where DWTableName = 'Products'");

         Assert.False(Load());

         // Despite the failure, the other tables still load fully.
         Assert.Equal(new[] { "Products|", "Sales|202312", "Sales|202401" }, Rows("dw", "select TableName, Partition from service_Stat order by 1, 2"));
         // Only the before and failed events run; the successful ones do not.
         Assert.Equal(new[] { "EVENT_AFTER_FAILED_MOVE_TO_DW", "EVENT_BEFORE_MOVE_TO_DW" }, Rows("staging", "select name from events order by 1"));
         Assert.Equal(new[] { "BEFORE_PRODUCTS", "DWEVENT_AFTER_FAILED_MOVE_TO_DW", "DWEVENT_BEFORE_MOVE_TO_DW" }, Rows("dw", "select name from events order by 1"));

         Sql("staging", "truncate events");
         Sql("dw", "truncate events; delete from service_tables where DWTableName = 'Missing'");
         Assert.True(Load());
         // Once Missing is removed the run succeeds and the successful event replaces the failed
         // one.
         Assert.Equal(new[] { "EVENT_AFTER_SUCCESSFUL_MOVE_TO_DW", "EVENT_BEFORE_MOVE_TO_DW" }, Rows("staging", "select name from events order by 1"));

         Sql("staging", "truncate events");
         Sql("dw", "truncate events");
         Assert.True(Load(aSkipEvents: true));
         Assert.Empty(Rows("staging", "select name from events"));
         // With events skipped, the run-level events stay silent, yet the per-table
         // BEFORE_PRODUCTS still runs in dw.
         Assert.Equal(new[] { "BEFORE_PRODUCTS" }, Rows("dw", "select name from events"));
      }
   }
}
