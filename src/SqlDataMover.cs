/*
 * Moves data from a staging database (SQL Server, Oracle through OLE DB, or PostgreSQL) into a SQL
 * Server warehouse, driven by the rows of the warehouse's service_tables. Run stores its settings
 * in static fields, runs the configured before-events, and reads each table row. For a partitioned
 * table it asks the source for the distinct YYYYMM keys and queues one PartitionMove per key on a
 * SmartThreadPool; an unpartitioned table gets one work item. Each PartitionMove bulk-copies the
 * source rows into a new warehouse table, then calls stored procedures to mount it as a partition
 * or replace the old table, and records a service_Stat row. Once all moves finish, statistics are
 * updated per warehouse table, after-events are chosen by the shared error flag, and Run returns
 * true only if no error was recorded.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Diagnostics;
using log4net;
using Amib.Threading;
using Npgsql;

namespace UniversalETL
{
    /// <summary>
    /// All members are static and hold one run's settings, so Run must fill the fields below before
    /// any work item that reads them is queued.
    /// </summary>
    public class SqlDataMover
    {
        const int SHIFT = 0;

        /// <summary>
        /// Assigned at the start of Run; every method here logs through it, so none of the private
        /// helpers can be used before Run has set it.
        /// </summary>
        private static ILog _log;

        /// <summary>
        /// Used both as the SqlBulkCopy batch size and as its NotifyAfter interval, so one progress
        /// line is logged per batch; zero means a single batch and no progress events.
        /// </summary>
        private static int _batchSize;
        /// <summary>
        /// Timeout for every warehouse command and for the bulk copy itself.
        /// </summary>
        private static int _commandTimeoutTo;
        private static string _connStringFrom;
        private static string _connStringTo;
        /// <summary>
        /// Timeout for source queries; EventOnDbRun also applies it to event commands run on the
        /// warehouse.
        /// </summary>
        private static int _commandTimeoutFrom;
        private static ConnectionType _connTypeFrom;
        /// <summary>
        /// Set only when the source is Oracle; it picks the date literal layout in YMDToStrOracle.
        /// </summary>
        private static OracleProviderType _connFromOracleProvider;
        /// <summary>
        /// Rebuilt by each Run with MaxThreads as the cap on concurrent moves and statistics
        /// updates.
        /// </summary>
        static SmartThreadPool _smartThreadPool;
        /// <summary>
        /// Shared by all worker threads: any caught exception sets it and nothing resets it except
        /// the start of Run, so one failure makes the whole run report false.
        /// </summary>
        private static bool _wereErrors = false;
        /// <summary>
        /// Written to service_Stat so every row from one run carries the same identifier.
        /// </summary>
        private static Guid _runID;

        /// <summary>
        /// With the OraOLEDB provider this gives year-month-day with dashes, otherwise
        /// day.month.year; for d=1, m=12, y=2013 that is 2013-12-01 or 01.12.2013, passed to
        /// to_date without a format mask.
        /// </summary>
        private static string YMDToStrOracle(int d, int m, int y)
        {
            if (_connFromOracleProvider == OracleProviderType.opOracle)
                return IntToStr(y, 4) + "-" + IntToStr(m, 2) + "-" + IntToStr(d, 2); // oledb
            else
                return IntToStr(d, 2) + "." + IntToStr(m, 2) + "." + IntToStr(y, 4); // oracle microsoft
        }

        /// <summary>
        /// Same dash layout as the OraOLEDB case; the caller pairs it with an explicit 'YYYY-MM-DD'
        /// mask.
        /// </summary>
        private static string YMDToStrPostgreSql(int d, int m, int y)
        {
            return IntToStr(y, 4) + "-" + IntToStr(m, 2) + "-" + IntToStr(d, 2); 
        }

        /// <summary>
        /// Gives the unseparated form, e.g. 20131201, which the caller quotes as a string literal.
        /// </summary>
        private static string YMDToStrSqlServer(int d, int m, int y)
        {
            return IntToStr(y, 4) + IntToStr(m, 2) + IntToStr(d, 2);
        }


        /// <summary>
        /// The source type picks the provider class; the warehouse side always asks for
        /// ctSqlServer, and any other enum value throws before a connection exists.
        /// </summary>
        private static IDbConnection ConnectionCreate(ConnectionType aConnectionType, string aConnectionString)
        {
            // создает и возвращает подключение
            switch (aConnectionType)
            {
                case ConnectionType.ctSqlServer:
                    return new SqlConnection(aConnectionString);
                case ConnectionType.ctOracle:
                    return new OleDbConnection(aConnectionString);
                case ConnectionType.ctPostgreSQL:
                    return new NpgsqlConnection(aConnectionString);
                default:
                    throw new NotImplementedException("ConnectionCreate failed: " + aConnectionType + " is not supported yet.");
            }
        }

        /// <summary>
        /// The connection is cast to the provider class matching aConnectionType, so passing a
        /// connection made for a different type throws InvalidCastException here.
        /// </summary>
        private static IDbCommand CommandCreate(ConnectionType aConnectionType, int aCommandTimeout, string aCommand, IDbConnection aConnection)
        {
            // создает и возвращает команду
            IDbCommand r = null;
            switch (aConnectionType)
            {
                case ConnectionType.ctSqlServer:
                    r = new SqlCommand(aCommand, (SqlConnection)aConnection);
                    break;
                case ConnectionType.ctOracle:
                    r = new OleDbCommand(aCommand, (OleDbConnection)aConnection);
                    break;
                case ConnectionType.ctPostgreSQL:
                    r = new NpgsqlCommand(aCommand, (NpgsqlConnection)aConnection);
                    break;

            }
            
            // r stays null only when the type matched no case above, which turns into an
            // ApplicationException instead of a null command.
            if (r != null)
            {
                r.CommandTimeout = aCommandTimeout;
                return r;
            }
            else
                throw new ApplicationException("Connection type " + aConnectionType + " is not supported yet");
        }

        /// <summary>
        /// Looks up the SQL text stored under aEvent in service_Settings on the warehouse
        /// connection, then runs it on the warehouse or the source. A missing row, a NULL value or
        /// text that is only whitespace means nothing runs. Exceptions from either command are not
        /// caught here, so Run decides how they count.
        /// </summary>
        private static void EventOnDbRun(string aEvent, IDbConnection aConnectionFrom, int aCommandTimeoutFrom, IDbConnection aConnectionTo, bool aRunOnDW)
        {
            // запуск процедурки из meta.service_Settings Name=aEvent     
            IDbCommand vCommand1 = aConnectionTo.CreateCommand();
            vCommand1.CommandText = "select value from service_Settings where Name = @Name";
            IDbDataParameter vNameParameter = vCommand1.CreateParameter();
            vNameParameter.ParameterName = "@Name";
            vNameParameter.Value = aEvent;
            vCommand1.Parameters.Add(vNameParameter);
            object ev = vCommand1.ExecuteScalar();
            // ExecuteScalar returns null when no row matches and DBNull when the value is NULL;
            // both skip the event.
            if (ev != null && ev != DBNull.Value)
            {
                string vSQLText = (string)ev;
                if (!string.IsNullOrEmpty(vSQLText.Trim()))
                {
                    // aRunOnDW picks the target; the lookup above always uses aConnectionTo,
                    // whichever side runs the command.
                    IDbCommand vCommand = aRunOnDW ? aConnectionTo.CreateCommand() : aConnectionFrom.CreateCommand();
                    vCommand.CommandText = vSQLText;
                    // The source timeout is applied even when the command runs on the warehouse.
                    vCommand.CommandTimeout = aCommandTimeoutFrom;
                    _log.Info("начинаем запуск команды " + aEvent + " на " + (aRunOnDW ? "приемнике" : "источнике") + ". CommandTimeout=" + aCommandTimeoutFrom + "; Текст команды:\n" + vSQLText);
                    vCommand.ExecuteNonQuery();
                    _log.Info("команда " + aEvent + " отработала успешно");
                }
            }
        }

        /// <summary>
        /// Left-pads with zeros to at least aLength characters and never truncates: IntToStr(7, 2)
        /// gives 07, IntToStr(123, 2) stays 123.
        /// </summary>
        private static string IntToStr(int aNumber, int aLength)
        {
            string r = aNumber.ToString();
            while (r.Length < aLength) r = "0" + r;
            return r;
        }

        #region secondary functions
        /// <summary>
        /// Builds the query whose YYYYMM column lists the partitions to move. Algorithm 1 derives
        /// the key from the staging column itself according to aStagingWhereFormat; algorithm 2
        /// reads it from a separate periods table filtered by the staging table name. Any other
        /// algorithm, format or connection type throws ExceptionWrongMetadata, so a partitioned
        /// table with an empty StagingAlgorithm (read as 0 by Run) fails here.
        /// </summary>
        private static string SelectDistinctPartitions(ConnectionType aConnectionTypeFrom, string aStagingTableName, string aStagingWhereColumn, string aStagingWhereFormat, int aStagingAlgorithm, string StagingAlg2_PeriodsTable)
        {
            // формирует и возвращает команду для получения всех секций для даной таблицы
            string r = null;
            if (aStagingAlgorithm != 1 && aStagingAlgorithm != 2) throw new ExceptionWrongMetadata("SelectDistinctPartitions failed: aStagingAlgorithm должен быть равным 1 или 2. его значение = " + aStagingAlgorithm);
            if (aStagingAlgorithm == 1)
            {
                // Lowercased so the format comparisons below ignore case.
                string stf = aStagingWhereFormat.ToLower();
                string ex = "SelectDistinctPartitions failed: aStagingWhereFormat must be YYYYMM, YYYYMMDD, YYMMDD or datetime. its value is: " + aStagingWhereFormat;
                switch (aConnectionTypeFrom)
                {
                    case ConnectionType.ctSqlServer:
                        // For SQL Server the key is built per format: yyyymm uses the column as
                        // is; datetime gives year*100+month; datetime4000 subtracts 2000 from the
                        // year, so a value in year 4013, month 12 becomes 201312; yyyymmdd divides
                        // by 100 so integer 20131215 becomes 201312; yymmdd adds 200000 to the
                        // value divided by 100, so 131215 becomes 1312 and then 201312.
                        if (stf == "yyyymm")
                            r = "select distinct " + aStagingWhereColumn + " as YYYYMM from " + aStagingTableName;
                        else
                            if (stf == "datetime")
                                r = "select distinct datepart(year, " + aStagingWhereColumn + ")*100 + datepart(month, " + aStagingWhereColumn + ") as YYYYMM from " + aStagingTableName;
                            else
                                if (stf == "datetime4000")
                                    r = "select distinct (datepart(year, " + aStagingWhereColumn + ") - 2000) *100 + datepart(month, " + aStagingWhereColumn + ") as YYYYMM from " + aStagingTableName;
                                else
                                    if (stf == "yyyymmdd")
                                        r = "select distinct " + aStagingWhereColumn + "/100 as YYYYMM from " + aStagingTableName;
                                    else
                                        if (stf == "yymmdd")
                                            r = "select distinct 200000 + " + aStagingWhereColumn + "/100 as YYYYMM from " + aStagingTableName;
                                        else
                                            throw new ExceptionWrongMetadata(ex);
                        break;
                    case ConnectionType.ctOracle:
                        // Oracle has no datetime4000 case; to_char with the 'YYYYMM' mask and
                        // to_number produce the same key shape as the SQL Server datetime branch.
                        if (stf == "yyyymm")
                            r = "select distinct " + aStagingWhereColumn + " as YYYYMM from " + aStagingTableName;
                        else
                            if (stf == "datetime")
                                r = "select distinct to_number(to_char(" + aStagingWhereColumn + ", 'YYYYMM')) as YYYYMM from " + aStagingTableName;
                            else
                                if (stf == "yyyymmdd")
                                    r = "select distinct " + aStagingWhereColumn + "/100 as YYYYMM from " + aStagingTableName;
                                else
                                    if (stf == "yymmdd")
                                        r = "select distinct 200000 + " + aStagingWhereColumn + "/100 as YYYYMM from " + aStagingTableName;
                                    else
                                        throw new ExceptionWrongMetadata(ex);
                        break;
                    case ConnectionType.ctPostgreSQL:
                        // PostgreSQL also has no datetime4000 case; date_part returns a double,
                        // and Run reads the key with ToString, so it reaches
                        // SelectFromStagingTable as digits.
                        if (stf == "yyyymm")
                            r = "select distinct " + aStagingWhereColumn + " as YYYYMM from " + aStagingTableName;
                        else
                            if (stf == "datetime")
                                r = "select distinct date_part('year', " + aStagingWhereColumn + ") * 100 + date_part('month', " + aStagingWhereColumn+ ") as YYYYMM from " + aStagingTableName;
                            else
                                if (stf == "yyyymmdd")
                                    r = "select distinct " + aStagingWhereColumn + "/100 as YYYYMM from " + aStagingTableName;
                                else
                                    if (stf == "yymmdd")
                                        r = "select distinct 200000 + " + aStagingWhereColumn + "/100 as YYYYMM from " + aStagingTableName;
                                    else
                                        throw new ExceptionWrongMetadata(ex);
                        break;

                    default:
                        throw new ExceptionWrongMetadata("SelectDistinctPartitions failed: " + aConnectionTypeFrom + " is not supported");
                }
            }
            else
            {
                if (aStagingAlgorithm == 2)
                {
                    switch (aConnectionTypeFrom)
                    {
                        case ConnectionType.ctSqlServer:
                        case ConnectionType.ctOracle:
                        case ConnectionType.ctPostgreSQL:
                            // The periods table is queried on the source connection, and its
                            // YYYYMM column is returned unchanged whatever the staging format is.
                            r = "select distinct YYYYMM from " + StagingAlg2_PeriodsTable + " where TableName = '" + aStagingTableName + "'";
                            break;
                        default:
                            throw new ExceptionWrongMetadata("SelectDistinctPartitions failed: " + aConnectionTypeFrom + " is not supported");
                    }
                }
            }
            return r;
        }

        /// <summary>
        /// Builds the source query for one move. Without partitioning it selects the whole table;
        /// with partitioning it turns aYYYYMM into a half-open range covering that month in the
        /// column's format. aDebugTopN above zero caps the rows: top for SQL Server, rownum between
        /// 1 and N for Oracle, limit for PostgreSQL.
        /// </summary>
        private static string SelectFromStagingTable(int aDebugTopN, ConnectionType aConnType, string aStagingTableName, bool aIsPartitioned, string aStagingWhereColumn, string aStagingWhereFormat, string aYYYYMM)
        {
            // формирует и возвращает команду для получения данных из таблицы-источника
            string r = null;
            if (!aIsPartitioned)
            {
                switch (aConnType)
                {
                    case ConnectionType.ctSqlServer:
                        // Concatenating a null in C# adds nothing, so with aDebugTopN of zero this
                        // reads select * from the table.
                        r = "select " + (aDebugTopN > 0 ? (" top " + aDebugTopN) : null) + " * from " + aStagingTableName;
                        break;
                    case ConnectionType.ctOracle:
                        r = "select * from " + aStagingTableName + (aDebugTopN > 0 ? (" where (rownum between " + 1 + " and " + aDebugTopN + ")") : null);
                        break;
                    case ConnectionType.ctPostgreSQL:
                        r = "select * from " + aStagingTableName + (aDebugTopN > 0 ? (" limit " + aDebugTopN) : null);
                        break;

                    default:
                        throw new NotImplementedException("ConnectionCreate failed: " + aConnType + " is not supported yet.");
                }
            }
            else
            {
                // aYYYYMM must start with six digits here; a shorter or non-numeric key throws
                // from Substring or int.Parse, and a month outside 1 to 12 throws from the
                // DateTime constructor, failing only this work item.
                int y = int.Parse(aYYYYMM.Substring(0, 4));
                int m = int.Parse(aYYYYMM.Substring(4, 2));
                // d is the first day of the following month and becomes the exclusive upper bound;
                // for aYYYYMM 201312 it has year 2014 and month 1, so December rolls into the next
                // year.
                DateTime d = new DateTime(y, m, 1).AddMonths(1);

                switch (aStagingWhereFormat.ToLower())
                {
                    case "yyyymm":
                        switch (aConnType)
                        {
                            case ConnectionType.ctSqlServer:
                                r = "select " + (aDebugTopN > 0 ? " top " + aDebugTopN : null) + " * from " + aStagingTableName + " where (" + aStagingWhereColumn + " = " + aYYYYMM + ")";
                                break;
                            case ConnectionType.ctOracle:
                                r = "select * from " + aStagingTableName + " where (" + aStagingWhereColumn + " = " + aYYYYMM + ")" + (aDebugTopN > 0 ? (" and (rownum between " + 1 + " and " + aDebugTopN + ")") : null);
                                break;
                            case ConnectionType.ctPostgreSQL:
                                r = "select * from " + aStagingTableName + " where (" + aStagingWhereColumn + " = " + aYYYYMM + ")" + (aDebugTopN > 0 ? (" limit " + aDebugTopN) : null);
                                break;
                            default:
                                throw new NotImplementedException("SelectFromStagingTable failed: " + aConnType + " is not yet supported");
                        }
                        break;
                    case "yymmdd":
                        // For 201312, d1 is 131201 and d2 is (2014-2000)*10000 + 1*100 + 1 =
                        // 140101, so the filter keeps values from 131201 up to but not including
                        // 140101.
                        string d1 = aYYYYMM.Substring(2) + "01";
                        string d2 = (((d.Year - 2000) * 10000) + (d.Month * 100) + 1).ToString();
                        switch (aConnType)
                        {
                            case ConnectionType.ctSqlServer:
                                r = "select " + (aDebugTopN > 0 ? " top " + aDebugTopN : string.Empty) + " * from " + aStagingTableName + " where (" + aStagingWhereColumn + " >= " + d1 + " and " + aStagingWhereColumn + " < " + d2 + ")";
                                break;
                            case ConnectionType.ctOracle:
                                r = "select * from " + aStagingTableName + " where (" + aStagingWhereColumn + " >= " + d1 + " and " + aStagingWhereColumn + " < " + d2 + ")" + (aDebugTopN > 0 ? (" and (rownum between " + 1 + " and " + aDebugTopN + ")") : null);
                                break;
                            case ConnectionType.ctPostgreSQL:
                                r = "select * from " + aStagingTableName + " where (" + aStagingWhereColumn + " >= " + d1 + " and " + aStagingWhereColumn + " < " + d2 + ")" + (aDebugTopN > 0 ? (" limit " + aDebugTopN) : null);
                                break;
                            default:
                                throw new NotImplementedException("SelectFromStagingTable failed: " + aConnType + " is not yet supported");
                        }
                        break;
                    case "yyyymmdd":
                        // For 201312, e1 is 20131201 and e2 is 2014*10000 + 1*100 + 1 = 20140101.
                        string e1 = aYYYYMM + "01";
                        string e2 = ((d.Year * 10000) + (d.Month * 100) + 1).ToString();
                        switch (aConnType)
                        {
                            case ConnectionType.ctSqlServer:
                                r = "select " + (aDebugTopN > 0 ? " top " + aDebugTopN : string.Empty) + " * from " + aStagingTableName + " where (" + aStagingWhereColumn + " >= " + e1 + " and " + aStagingWhereColumn + " < " + e2 + ")";
                                break;
                            case ConnectionType.ctOracle:
                                r = "select * from " + aStagingTableName + " where (" + aStagingWhereColumn + " >= " + e1 + " and " + aStagingWhereColumn + " < " + e2 + ")" + (aDebugTopN > 0 ? (" and (rownum between " + 1 + " and " + aDebugTopN + ")") : null);
                                break;
                            case ConnectionType.ctPostgreSQL:
                                r = "select * from " + aStagingTableName + " where (" + aStagingWhereColumn + " >= " + e1 + " and " + aStagingWhereColumn + " < " + e2 + ")" + (aDebugTopN > 0 ? (" limit " + aDebugTopN) : null);
                                break;
                            default:
                                throw new NotImplementedException("SelectFromStagingTable failed: " + aConnType + " is not yet supported");
                        }
                        break;
                    case "datetime":
                        string df1 = null;
                        string df2 = null;
                        switch (aConnType)
                        {
                            case ConnectionType.ctSqlServer:
                                // Bounds are quoted unseparated strings such as '20131201' and
                                // '20140101', compared against the datetime column.
                                df1 = YMDToStrSqlServer(1, m, y);
                                df2 = YMDToStrSqlServer(1, d.Month, d.Year);
                                r = "select " + (aDebugTopN > 0 ? "top " + aDebugTopN : string.Empty) + " * from " + aStagingTableName + " where " + aStagingWhereColumn + " >= '" + df1 + "' and " + aStagingWhereColumn + " < '" + df2 + "'";
                                break;
                            case ConnectionType.ctOracle:
                                // The literal layout depends on the provider found in Run; the
                                // to_date calls carry no format mask.
                                df1 = YMDToStrOracle(1, m, y);
                                df2 = YMDToStrOracle(1, d.Month, d.Year);
                                r = "select * from " + aStagingTableName + " where  (" + aStagingWhereColumn + " >= to_date('" + df1 + "') and " + aStagingWhereColumn + " < to_date('" + df2 + "') )" + (aDebugTopN > 0 ? (" and (rownum between " + 1 + " and " + aDebugTopN + ")") : null);
                                break;
                            case ConnectionType.ctPostgreSQL:
                                string df3 = YMDToStrPostgreSql(1, m, y);
                                string df4 = YMDToStrPostgreSql(1, d.Month, d.Year);
                                r = "select * from " + aStagingTableName + " where  (" + aStagingWhereColumn + " >= to_date('" + df3 + "', 'YYYY-MM-DD') and " + aStagingWhereColumn + " < to_date('" + df4 + "', 'YYYY-MM-DD') )" + (aDebugTopN > 0 ? (" limit " + aDebugTopN) : null);
                                break;
                            default:
                                throw new NotImplementedException("SelectFromStagingTable failed: " + aConnType + " is not yet supported");
                        }
                        break;
                    case "datetime4000":                        
                        switch (aConnType)
                        {
                            case ConnectionType.ctSqlServer:
                                // Mirrors the datetime4000 key from SelectDistinctPartitions by
                                // adding 2000 back: 201312 gives bounds '40131201' and '40140101'.
                                // Only SQL Server accepts this format.
                                string ff1 = YMDToStrSqlServer(1, m, y + 2000);
                                string ff2 = YMDToStrSqlServer(1, d.Month, d.Year + 2000);
                                r = "select " + (aDebugTopN > 0 ? "top " + aDebugTopN : string.Empty) + " * from " + aStagingTableName + " where " + aStagingWhereColumn + " >= '" + ff1 + "' and " + aStagingWhereColumn + " < '" + ff2 + "'";
                                break;
                            default:
                                throw new NotImplementedException("SelectFromStagingTable failed: " + aConnType + " is not yet supported");
                        }
                        break;
                    default:
                        throw new ExceptionWrongMetadata("StagingWhereFormat must be one of the following: YYYYMM, YYYYMMDD, YYMMDD, datetime");
                }
            }
            return r;
        }

        /// <summary>
        /// Fires once every NotifyAfter rows, which PartitionMove sets to the batch size, and logs
        /// the running row count for the destination table.
        /// </summary>
        private static void b_SqlRowsCopied(object sender, SqlRowsCopiedEventArgs e)
        {
            _log.Debug(string.Format("{0}: скопировано {1} строк", ((SqlBulkCopy)sender).DestinationTableName, e.RowsCopied));
        }
        #endregion

        /// <summary>
        /// Runs on a pool thread for one table or one partition, with its own source and warehouse
        /// connections. Steps run in a fixed order: create the target table, bulk-copy the source
        /// rows into it, mount or replace it, then write the service_Stat row. An exception at any
        /// step skips all later steps, so a stat row exists only after a successful mount or
        /// replace. Exceptions are logged and flagged in _wereErrors but not rethrown, so the other
        /// queued moves keep running.
        /// </summary>
        private static void PartitionMove(WorkerParameters aParameters)
        {
            // перемещает секцию

            string vStagingTableName = aParameters.StagingTableName;
            string vDWTableName = aParameters.DWTableName;
            bool vIsPartitioned = aParameters.IsPartitioned;
            string vStagingWhereColumn = aParameters.StagingWhereColumn;
            string vStagingWhereFormat = aParameters.StagingWhereFormat;
            string vYYYYMM = aParameters.YYYYMM;
            string vDWEventBeforeReplaceTable = aParameters.EventBeforeReplaceTable;
            string aDWPartitionColumn = aParameters.DWPartitionColumn;
            int aDebugTopN = aParameters.DebugTopN;

            DateTime vStartedAt = DateTime.Now;
            _log.Info("PartitionMove старт - таблица " + vStagingTableName + "/" + vDWTableName + (string.IsNullOrEmpty(vYYYYMM) ? string.Empty : " секция " + vYYYYMM));

            // определим какая команда нам нужна.
            string vCommandText;
            // The target is the warehouse name plus the partition key, e.g. Sales_201312 for a
            // hypothetical Sales table, or plus _new for a whole-table reload.
            if (vIsPartitioned)
                vCommandText = vDWTableName + "_" + vYYYYMM;
            else
                vCommandText = vDWTableName + "_new";

            SqlConnection vConnDW = null;
            IDbConnection vConnStaging = null;
            try
            {
                // Connections are opened per call, not shared, because many of these calls can run
                // at the same time.
                vConnDW = (SqlConnection)ConnectionCreate(ConnectionType.ctSqlServer, _connStringTo);
                vConnDW.Open();

                vConnStaging = ConnectionCreate(_connTypeFrom, _connStringFrom);
                vConnStaging.Open();

                // создать таблицу
                _log.Info("создаем таблицу [dw]." + vCommandText + " с такой же структурой как [dw]." + vDWTableName);
                // The stored procedure gets the existing warehouse table name and the target name;
                // the log message above states the intent of copying the structure.
                string vCommandText2 = "exec sprCreateTable '" + vDWTableName + "', '" + vCommandText + "'";
                _log.Info(vCommandText2);
                IDbCommand vCommand = CommandCreate(ConnectionType.ctSqlServer, _commandTimeoutTo, vCommandText2, vConnDW);
                vCommand.ExecuteNonQuery();
                _log.Info("таблица " + vCommandText + " создана");

                _log.Info("делаем bulk copy из [staging]." + vStagingTableName + " в [dw]." + vCommandText);
                // The bulk copy runs over the same warehouse connection, into the table just
                // created.
                SqlBulkCopy b = new SqlBulkCopy(vConnDW);
                b.BulkCopyTimeout = _commandTimeoutTo;
                b.BatchSize = _batchSize;
                b.DestinationTableName = vCommandText;
                b.NotifyAfter = _batchSize;
                b.SqlRowsCopied += new SqlRowsCopiedEventHandler(b_SqlRowsCopied);

                // копирование осуществляется примерно так:
                // в новую секцию копируем все, что вот в той вотаблице было.
                // сделать замену или смену секций
                vCommandText2 = SelectFromStagingTable(aDebugTopN, _connTypeFrom, vStagingTableName, vIsPartitioned, vStagingWhereColumn, vStagingWhereFormat, vYYYYMM);
                _log.Info(vCommandText2);
                IDbCommand commandInput = CommandCreate(_connTypeFrom, _commandTimeoutFrom, vCommandText2, vConnStaging);
                // The reader streams source rows straight into WriteToServer, so the source query
                // stays open for the whole copy and both timeouts apply to it.
                using (IDataReader r = commandInput.ExecuteReader())
                {
                    _log.Info("commandInput.ExecuteReader() закончил работу. вызываем b.WriteToServer(r)...");
                    b.WriteToServer(r);
                    _log.Info("b.WriteToServer(r) закончил работу.");
                }
                _log.Info("сделано bulk copy из [staging]." + vStagingTableName + " в [dw]." + vCommandText);

                // Partitioned moves pass the key unquoted as a number, the partition column and
                // the optional event name; an empty event name becomes SQL null.
                if (vIsPartitioned)
                {
                    _log.Info("присоединяем секцию к главной таблице");
                    vCommand.CommandText = "exec sprMountTable '" + vCommandText + "', '" + vDWTableName + "', " + vYYYYMM + ", '" + aDWPartitionColumn + "', " + (string.IsNullOrEmpty(vDWEventBeforeReplaceTable) ? "null" : "'" + vDWEventBeforeReplaceTable + "'");
                }
                else
                {
                    _log.Info("заменяем таблицу новой");
                    // An unpartitioned move passes the new and current table names and the same
                    // optional event name.
                    vCommand.CommandText = "exec sprReplaceTable '" + vCommandText + "', '" + vDWTableName + "', " + (string.IsNullOrEmpty(vDWEventBeforeReplaceTable) ? "null" : "'" + vDWEventBeforeReplaceTable + "'");
                }
                _log.Info(vCommand.CommandText);
                vCommand.ExecuteNonQuery();
                _log.Info("замена/присоединение выполнено");

                // The command object from the create step is reused with new text and, for the
                // first time, parameters.
                vCommand.CommandText = "insert into service_Stat(RunID, TableName, Partition) values(@RunID, @TableName, @Partition)";
                SqlCommand vStatCommand = (SqlCommand)vCommand;
                vStatCommand.Parameters.AddWithValue("@RunID", _runID.ToString());
                vStatCommand.Parameters.AddWithValue("@TableName", vDWTableName);
                // Unpartitioned moves have no key, so the partition column gets NULL instead of an
                // empty string.
                vStatCommand.Parameters.AddWithValue("@Partition", string.IsNullOrEmpty(vYYYYMM) ? (object)DBNull.Value : vYYYYMM);
                vCommand.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                // Setting the shared flag makes Run return false and choose the failed
                // after-events.
                _wereErrors = true;
                _log.Fatal("непредвиденное исключение при обработке таблицы " + vStagingTableName + "/" + vDWTableName + (string.IsNullOrEmpty(vYYYYMM) ? string.Empty : " секция " + vYYYYMM), e);
            }
            finally
            {
                // Connections are closed even after a failure, and only if they were created.
                if (vConnDW != null) vConnDW.Close();
                if (vConnStaging != null) vConnStaging.Close();
            }
            // Logged whether the move succeeded or failed, with the elapsed time.
            _log.Info("PartitionMove конец, длительность: " + (DateTime.Now - vStartedAt).ToString() + " " + vStagingTableName + "/" + vDWTableName + (string.IsNullOrEmpty(vYYYYMM) ? string.Empty : " секция " + vYYYYMM));
        }

        /// <summary>
        /// Issues UPDATE STATISTICS on one warehouse table over its own connection; like
        /// PartitionMove it flags and logs failures instead of throwing, so other tables still get
        /// updated.
        /// </summary>
        private static void StatisticsUpdate(string aTableName)
        {
            DateTime vStartedAt = DateTime.Now;
            _log.Info("StatisticsUpdate старт - таблица " + aTableName);

            SqlConnection vConnDW = null;
            try
            {
                vConnDW = (SqlConnection)ConnectionCreate(ConnectionType.ctSqlServer, _connStringTo);
                vConnDW.Open();

                IDbCommand vCommand = CommandCreate(ConnectionType.ctSqlServer, _commandTimeoutTo, "UPDATE STATISTICS " + aTableName, vConnDW);
                vCommand.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                _wereErrors = true;
                _log.Fatal("непредвиденное исключение при обновлении статистики таблицы " + aTableName, e);
            }
            finally
            {
                if (vConnDW != null) vConnDW.Close();
            }
            _log.Info("StatisticsUpdate конец - длительность: " + (DateTime.Now - vStartedAt).ToString() + " " + aTableName);
        }

        /// <summary>
        /// Runs a whole transfer and returns true only if nothing set _wereErrors. aFilterTables
        /// and aFilterPartitions, when not empty, limit which warehouse tables and which partition
        /// keys are moved. aSkipEvents turns off all four event pairs. The Oracle provider check
        /// happens before the try block, so an unrecognized provider throws out of Run without
        /// running any event.
        /// </summary>
        public static bool Run(Guid aRunID, ILog aLog, ConnectionType aConnectionTypeFrom, string aConnStringFrom, int aCommandTimeoutFrom, string aConnStringTo, int aBatchSize, int aMaxThreads, int aCommandTimeoutTo, int aDebugTopN, bool aSkipEvents, string aFilterPartitions, string aFilterTables)
        {
            DateTime vStartedAt = DateTime.Now;
            // Cleared here because the flag is static and would otherwise keep a failure from an
            // earlier run.
            _wereErrors = false;
            _runID = aRunID;
            
            _log = aLog;
            _log.Info("SqlDataMover.Run entered");

            _connStringFrom = aConnStringFrom;
            _commandTimeoutFrom = aCommandTimeoutFrom;
            _connTypeFrom = aConnectionTypeFrom;

            // The provider is found by searching the lowercased connection string for =msdaora or
            // =oraoledb, as in a Provider= setting; anything else throws ExceptionWrongMetadata.
            if (aConnectionTypeFrom == ConnectionType.ctOracle)
            {
                string vProviderType = aConnStringFrom.ToLower();
                if (vProviderType.Contains("=msdaora"))
                    _connFromOracleProvider = OracleProviderType.opMicrosoft;
                else
                    if (vProviderType.Contains("=oraoledb"))
                    _connFromOracleProvider = OracleProviderType.opOracle;
                else
                    throw new ExceptionWrongMetadata("Невозможно определить тим провайдера оракла");
            }

            _connStringTo = aConnStringTo;
            _batchSize = aBatchSize;

            // A fresh pool per run; MaxThreads caps how many moves or statistics updates run at
            // once.
            _smartThreadPool = new SmartThreadPool();
            _smartThreadPool.MaxThreads = aMaxThreads;

            _commandTimeoutTo = aCommandTimeoutTo;

            IDbConnection vConnServiceTo = null;
            IDbConnection vConnServiceFrom = null;
            List<string> tablesUpdateStat = new List<string>();
            // Two service connections stay open for the whole run: the warehouse one reads
            // metadata and events, the source one lists partitions. Workers use their own
            // connections.
            try
            {
                vConnServiceTo = ConnectionCreate(ConnectionType.ctSqlServer, _connStringTo);
                vConnServiceTo.Open();

                vConnServiceFrom = ConnectionCreate(aConnectionTypeFrom, _connStringFrom);
                vConnServiceFrom.Open();

                // Before-events run in order, source first and then warehouse, and a failure in
                // either skips all table processing through the catch below.
                if (!aSkipEvents) // events may be skipped
                {
                    EventOnDbRun("EVENT_BEFORE_MOVE_TO_DW", vConnServiceFrom, _commandTimeoutFrom, vConnServiceTo, false); // run on source
                    EventOnDbRun("DWEVENT_BEFORE_MOVE_TO_DW", vConnServiceFrom, _commandTimeoutFrom, vConnServiceTo, true); // run on dw
                }

                // Each row of service_tables describes one staging-to-warehouse table pair and how
                // to split it.
                IDbCommand vCommandGetTables = CommandCreate(ConnectionType.ctSqlServer, _commandTimeoutTo, "select * from service_tables", vConnServiceTo);

                _log.Info("бежим по таблицам, полученным из service_tables");
                using (IDataReader vReader = vCommandGetTables.ExecuteReader())
                    while (vReader.Read())
                    {
                        string vStagingTableName = vReader["StagingTableName"].ToString();
                        string vDWTableName = vReader["DWTableName"].ToString();
                        // GetBoolean throws on a NULL isPartitioned, which the outer catch turns
                        // into a failed run.
                        bool vIsPartitioned = vReader.GetBoolean(vReader.GetOrdinal("isPartitioned"));
                        string vStagingWhereColumn = vReader["StagingWhereColumn"].ToString();
                        string vStagingWhereFormat = vReader["StagingWhereFormat"].ToString();
                        string vStagingAlgorithm = vReader["StagingAlgorithm"].ToString();
                        // An empty StagingAlgorithm becomes 0, which only matters for partitioned
                        // tables, where it makes SelectDistinctPartitions throw.
                        int vStagingAlgorithmInt = string.IsNullOrEmpty(vStagingAlgorithm) ? 0 : int.Parse(vStagingAlgorithm);
                        string vStagingAlg2_PeriodsTable = vReader["StagingAlg2_PeriodsTable"].ToString();
                        string vDWPartitionColumn = vReader["DWPartitionColumn"].ToString();
                        string vEventBeforeReplaceTable = vReader["DWEventBeforeReplaceTable"].ToString();
                        // The table filter is a substring test on the whole filter string, so with
                        // Sales,Stock both names match whatever separator is used.
                        if (!string.IsNullOrEmpty(aFilterTables))
                            if (!aFilterTables.Contains(vDWTableName))
                                continue;
                        _log.Info("StagingTableName=" + vStagingTableName + ", DWTableName=" + vDWTableName + ", isPartitioned=" + vIsPartitioned + ", StagingWhereColumn=" + vStagingWhereColumn + ", StagingWhereFormat=" + vStagingWhereFormat + ", StagingAlgorithm=" + vStagingAlgorithmInt + ", StagingAlg2_PeriodsTable=" + vStagingAlg2_PeriodsTable + ", DWPartitionColumn=" + vDWPartitionColumn + ", DWEventBeforeReplaceTable=" + vEventBeforeReplaceTable);
                        // Partitioned tables list their keys on the source and queue one move per
                        // key; work items start while this reader is still open.
                        if (vIsPartitioned)
                        {
                            _log.Info("определяем все секции, которые видим в staging базе, и запускаем отдельные потоки");
                            string vCommandText = SelectDistinctPartitions(aConnectionTypeFrom, vStagingTableName, vStagingWhereColumn, vStagingWhereFormat, vStagingAlgorithmInt, vStagingAlg2_PeriodsTable);
                            _log.Info(vCommandText);
                            IDbCommand vCommandSelectParitionsInSource = CommandCreate(aConnectionTypeFrom, _commandTimeoutFrom, vCommandText, vConnServiceFrom);
                            using (IDataReader r = vCommandSelectParitionsInSource.ExecuteReader())
                                while (r.Read())
                                {
                                    string vYYYYMM = r["YYYYMM"].ToString();
                                    // Same substring test for keys: a filter of 201311,201312
                                    // keeps both of those partitions.
                                    if (!string.IsNullOrEmpty(aFilterPartitions))
                                        if (!aFilterPartitions.Contains(vYYYYMM))
                                            continue;
                                    _log.Info("запуск потока для таблицы " + vStagingTableName + "/" + vDWTableName + " секция " + vYYYYMM);
                                    // QueueWorkItem returns at once; the move runs later on a pool
                                    // thread with a WorkerParameters copy of this row's values.
                                    _smartThreadPool.QueueWorkItem(new Action<WorkerParameters>(PartitionMove), new WorkerParameters(vStagingTableName, vDWTableName, vIsPartitioned, vStagingWhereColumn, vStagingWhereFormat, vStagingAlgorithmInt, vStagingAlg2_PeriodsTable, vDWPartitionColumn, vYYYYMM, vEventBeforeReplaceTable, aDebugTopN));
                                    // Each warehouse table is listed once, and only if at least
                                    // one move was queued for it, so a partitioned table with no
                                    // matching keys gets no statistics update.
                                    if (!tablesUpdateStat.Contains(vDWTableName))
                                        tablesUpdateStat.Add(vDWTableName);
                                    _log.Info("поток запущен для таблицы " + vStagingTableName + "/" + vDWTableName + " секция " + vYYYYMM);
                                }
                        }
                        else
                        {
                            _log.Info("запуск потока для таблицы " + vStagingTableName + "/" + vDWTableName);
                            // The partition key is null here, which makes PartitionMove use the
                            // _new target and the replace procedure.
                            _smartThreadPool.QueueWorkItem(new Action<WorkerParameters>(PartitionMove), new WorkerParameters(vStagingTableName, vDWTableName, vIsPartitioned, vStagingWhereColumn, vStagingWhereFormat, vStagingAlgorithmInt, vStagingAlg2_PeriodsTable, vDWPartitionColumn, null, vEventBeforeReplaceTable, aDebugTopN));
                            if (!tablesUpdateStat.Contains(vDWTableName))
                                tablesUpdateStat.Add(vDWTableName);
                            _log.Info("поток запущен для таблицы " + vStagingTableName + "/" + vDWTableName);
                        }
                    }

                _log.Info("ждем пока все потоки по перемещению таблиц завершатся...");
                // Blocks until every queued move has finished; statistics must not start while
                // tables are still being loaded or swapped.
                _smartThreadPool.WaitForIdle();
                _log.Info("все потоки по перемещению таблиц завершились. начинаем апдейт статистики ");
                // Statistics are updated for every listed table even if some of its moves failed.
                foreach (string aTableName in tablesUpdateStat)
                    _smartThreadPool.QueueWorkItem(new Action<string>(StatisticsUpdate), aTableName);

                _log.Info("ждем пока все потоки по обновлению статистики завершатся...");
                // The second wait makes sure all statistics updates end before the after-events
                // and the return value are decided.
                _smartThreadPool.WaitForIdle();
                _log.Info("все потоки по обновлению статистики завершились.");
            }
            catch (Exception e)
            {
                _wereErrors = true;
                _log.Fatal("непредвиденное исключение в SqlDataMover.Run()", e);
            }
            finally
            {
                try
                {
                    // The event names depend on _wereErrors at this point, so failures in moves,
                    // statistics updates or the main loop all select the failed pair.
                    if (!aSkipEvents) // events may be skipped
                    {
                        // Success or failure events run even after an exception; if one fails, or a
                        // service connection never opened, the error is logged and the run fails.
                        EventOnDbRun(_wereErrors ? "EVENT_AFTER_FAILED_MOVE_TO_DW" : "EVENT_AFTER_SUCCESSFUL_MOVE_TO_DW", vConnServiceFrom, _commandTimeoutFrom, vConnServiceTo, false); // run on source
                        EventOnDbRun(_wereErrors ? "DWEVENT_AFTER_FAILED_MOVE_TO_DW" : "DWEVENT_AFTER_SUCCESSFUL_MOVE_TO_DW", vConnServiceFrom, _commandTimeoutFrom, vConnServiceTo, true); // run on dw
                    }
                }
                catch (Exception e)
                {
                    _wereErrors = true;
                    _log.Fatal("непредвиденное исключение в SqlDataMover.Run()", e);
                }
                // Either connection may be null if creating or opening it threw.
                if (vConnServiceTo != null)
                    vConnServiceTo.Close();
                if (vConnServiceFrom != null)
                    vConnServiceFrom.Close();
                _log.Info("SqlDataMover.Run закончилось;  длительность: " + (DateTime.Now - vStartedAt).ToString());
            }

            // Reflects every error flagged by the workers, the main loop and the after-events.
            return !_wereErrors;
        }
    }
}
