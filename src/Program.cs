/*
 * Runs one ETL pass from the command line: it reads switches and app settings, tests the source,
 * warehouse and OLAP connections, copies data with SqlDataMover.Run and then processes the OLAP
 * database with XMLABuilder.Run, stopping at the first step that fails. Progress and errors build
 * up in a StringBuilder that becomes the body of the report email. Once argument and settings
 * parsing is done, the finally block always shuts log4net down, renames the log file by outcome,
 * zips it and mails it with the outcome as the subject.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using log4net;
using log4net.Appender;
using Microsoft.AnalysisServices;
using Npgsql;

namespace UniversalETL
{
   class Program
   {
      /// <summary> для вставки в АТТАЧИ </summary>
      private const string ABOUT = @"
--
UniversalETL предоставлен Вам компанией Example Analytics - разработчиком BI системы  Business Analysis Tool.
Детальную информацию о нашем BI продукте Вы можете найти на сайте http://www.vendor.example

Мы готовы предоставить Вам Business Analysis Tool на пробный период или дать Вам доступ к нашему демо-серверу.
Ждем Ваших заявок.
";

      private static readonly ILog _log = log4net.LogManager.GetLogger("UniversalETL");
      private static string _logFileName;

      /// <summary>
      /// возвращает путь к файлу лога
      /// </summary>
      private static string LogFileNameGet()
      {
         // Buffering appenders are flushed as they are visited so the file holds what was logged
         // so far; the loop returns the path of the first FileAppender, and null means no file
         // appender is configured.
         foreach (IAppender appender in _log.Logger.Repository.GetAppenders())
         {
            BufferingAppenderSkeleton buffer = appender as BufferingAppenderSkeleton;
            if (buffer != null) buffer.Flush();  // гарантия  - Flush

            if (appender is FileAppender)
               return (appender as FileAppender).File;
         }

         return null;
      }

      /// <summary>
      /// строка подключения без пароля - для записи в лог
      /// </summary>
      private static string ConnectionStringSecretsHide(string aConnString)
      {
         if (aConnString == null)
            return null;
         // Masks any password or pwd value up to the next semicolon, ignoring case:
         // "Server=s;Password=abc;" becomes "Server=s;Password=***;".
         return Regex.Replace(aConnString, @"(password|pwd)\s*=\s*[^;]*", "$1=***", RegexOptions.IgnoreCase);
      }

      /// <summary>
      /// тестовые коннекты перед стартом - "первая линия обороны"
      /// </summary>
      private static bool ConnectionsTest(bool aSkipDW, bool aSkipOLAP, ConnectionType aConnTypeFrom, string aConnStringFrom, string aConnStringTo, string aConnStringOLAP, StringBuilder aMessageLog)
      {
         // Each check runs even after an earlier one fails, so one call reports every broken
         // connection into aMessageLog; OK only ever goes from true to false.
         bool OK = true;

         // источник
         if (!aSkipDW)
         {
            IDbConnection ldDataSourceConnection = null;

            try
            {
               // An unsupported source type throws inside the try, so it is logged and reported
               // like a failed connection instead of escaping; Oracle is reached through OLE DB.
               switch (aConnTypeFrom)
               {
                  case ConnectionType.ctSqlServer:
                     ldDataSourceConnection = new SqlConnection(aConnStringFrom);
                     break;
                  case ConnectionType.ctOracle:
                     ldDataSourceConnection = new OleDbConnection(aConnStringFrom);
                     break;
                  case ConnectionType.ctPostgreSQL:
                     ldDataSourceConnection = new NpgsqlConnection(aConnStringFrom);
                     break;
                  default:
                     throw new NotImplementedException("ConnectionsTest failed: " + aConnTypeFrom + " is not supported yet.");
               }
               _log.Info("тестируем коннект к источнику: " + ConnectionStringSecretsHide(aConnStringFrom));
               ldDataSourceConnection.Open();
               _log.Info("тестирование источника прошло успешно");
            }
            catch (Exception ex)
            {
               OK = false;
               string msg = "подсоединиться к источнику не удалось";
               _log.Error(msg, ex);
               aMessageLog.AppendLine(msg + ": " + ex.Message);
            }
            finally
            {
               // The connection object stays null only when the switch threw, so Close is skipped
               // just in that case.
               if (ldDataSourceConnection != null) ldDataSourceConnection.Close();
            }

            // приемник
            SqlConnection ldDestinationConnection = null;
            try
            {
               ldDestinationConnection = new SqlConnection(aConnStringTo);
               _log.Info("тестируем коннект к приемнику: " + ConnectionStringSecretsHide(aConnStringTo));
               ldDestinationConnection.Open();
               _log.Info("тестирование приемника прошло успешно");
            }
            catch (Exception ex)
            {
               OK = false;
               string msg = "подсоединиться к приемнику не удалось";
               _log.Error(msg, ex);
               aMessageLog.AppendLine(msg + ": " + ex.Message);
            }
            finally
            {
               if (ldDestinationConnection != null) ldDestinationConnection.Close();
            }
         }

         if (!aSkipOLAP)
         {
            // Progress counter put into the failure message to show how far the OLAP check got;
            // for example 11 means FindByName had returned and the error came from the data-source
            // loop, as when the catalog is not found and database is null.
            int linenumber = 1; // DEBUG
            Server ldServer = null;
            try
            {
               ldServer = new Server();
               linenumber = 2;
               // StringDictionary stores keys in lower case, so "data source" and "Initial
               // Catalog" are found however they are written in the setting.
               StringDictionary props = XMLABuilder.ConnectionPropertiesSplit(aConnStringOLAP);
               linenumber = 3;
               string dataSource = "data source=" + props["data source"];
               linenumber = 4;
               _log.Info("тестируем коннект к OLAP: " + dataSource);
               linenumber = 5;
               // Only the data source part is used to connect; the catalog is looked up by name
               // afterwards.
               ldServer.Connect(dataSource);
               linenumber = 6;
               _log.Info("тестирование OLAP прошло успешно");
               linenumber = 7;
               // The warehouse string and every OLAP data source string are lowercased before
               // comparing, so case differences in server or database names do not count as a
               // mismatch.
               StringDictionary TargetProperties = XMLABuilder.ConnectionPropertiesSplit(aConnStringTo.ToLower());
               linenumber = 8;
               string source_server = TargetProperties["data source"].ToLower();
               linenumber = 9;
               string source_database = TargetProperties["initial catalog"].ToLower();
               linenumber = 10;
               bool correct_connection_string_DW = false;
               Database database = ldServer.Databases.FindByName(props["Initial Catalog"]);
               linenumber = 11;
               foreach (DataSource ds in database.DataSources)
               {
                  linenumber = 12;
                  StringDictionary ConnProperties = XMLABuilder.ConnectionPropertiesSplit(ds.ConnectionString.ToLower());
                  linenumber = 13;
                  string dimension_source_server = ConnProperties["data source"].ToLower();
                  linenumber = 14;
                  string dimension_source_database = ConnProperties["initial catalog"].ToLower();
                  linenumber = 15;
                  // One data source pointing at the same server and database is enough; otherwise
                  // ExceptionWrongMetadata is thrown and handled below like any other failure.
                  if (source_server == dimension_source_server && source_database == dimension_source_database)
                  {
                     correct_connection_string_DW = true;
                     linenumber = 16;
                     break;
                  }
               }
               if (!correct_connection_string_DW)
                  throw new ExceptionWrongMetadata("В  UniversalETL.exe.config и в ОЛАП-базе не совпадает путь к серверу и базе данных. \nUniversalETL не будет работать при этом условии, потому что процессинг идет откуда-то из другого места, а не с этого ХД.\nПроверьте все строки подключения.");
            }
            catch (Exception ex)
            {
               OK = false;
               string msg = "подсоединиться к OLAP серверу не удалось. linenumber = " + linenumber;
               _log.Error(msg, ex);
               aMessageLog.AppendLine(msg + ": " + ex.Message);
            }
            finally
            {
               if (ldServer != null) ldServer.Disconnect();
            }
         }

         return OK;
      }


      static void Main(string[] args)
      {
         // Collects the report text; each step appends to it and the finally block mails it as the
         // email body.
         StringBuilder messageLog = new StringBuilder();

         bool Success = true;
         messageLog.AppendLine(Environment.CommandLine + "\n"); 
         _log.Info(Environment.CommandLine);

         // GUID of parent "folder" of all this run in DW
         System.Guid BatchGuid = Guid.NewGuid();
         _log.Info(ABOUT);

         bool skipDW = false;
         bool skipOLAP = false;
         bool cleanPartitions = false;
         bool fullProcess = false;
         bool skipEvents = false;

         // Switches are matched ignoring case; an unrecognised one logs an error and returns
         // before the try block, so no report email is sent and the log is not renamed.
         foreach (string ParamStr in args)
         {
            if (ParamStr.ToLower() == "skipdw")
               skipDW = true;
            else if (ParamStr.ToLower() == "skipolap")
               skipOLAP = true;
            else if (ParamStr.ToLower() == "cleanpartitions")
               cleanPartitions = true;
            else if (ParamStr.ToLower() == "fullprocess")
               fullProcess = true;
            else if (ParamStr.ToLower() == "skipevents")
               skipEvents = true;
            else
            {
               _log.Error("wrong parameters; command line should be:  UniversalEtl.exe [skipdw] [skipolap] [cleanpartitions]");
               return;
            }
         }

         // lStartTime is the baseline for the total duration, while lT is reset before each timed
         // step.
         DateTime lStartTime = DateTime.Now;
         DateTime lT = lStartTime;
         messageLog.AppendLine("старт: " + lT.ToString() + "\n");

         // данные из конфигурационного файла
         string connectionStringFrom = ConfigurationManager.AppSettings["ConnStringFrom"];
         string connectionTypeFrom = ConfigurationManager.AppSettings["ConnTypeFrom"];
         // A missing ConnTypeFrom means SQL Server; any other value must name a ConnectionType
         // member, ignoring case, or Enum.Parse throws.
         ConnectionType connTypeFrom = string.IsNullOrEmpty(connectionTypeFrom) ? ConnectionType.ctSqlServer
            : (ConnectionType)Enum.Parse(typeof(ConnectionType), connectionTypeFrom, ignoreCase: true);
         // These int.Parse calls run before the try block, so a missing or non-numeric setting
         // ends the run with an exception and no report email.
         int cmdTimeoutFrom = int.Parse(ConfigurationManager.AppSettings["CommandTimeoutFrom"]);
         string connectionStringTo = ConfigurationManager.AppSettings["ConnStringTo"];

         int sqlBatchSize = int.Parse(ConfigurationManager.AppSettings["BatchSize"]);
         int sqlMaxThreads = int.Parse(ConfigurationManager.AppSettings["SqlMaxThreads"]);
         int sqlCommandTimeout = int.Parse(ConfigurationManager.AppSettings["SqlCommandTimeout"]);

         int olapMaxThreads = int.Parse(ConfigurationManager.AppSettings["OlapMaxThreads"]);
         int olapCommandTimeout = int.Parse(ConfigurationManager.AppSettings["OlapCommandTimeout"]);
         string connectionStringOLAP = ConfigurationManager.AppSettings["ConnStringOLAP"];
         string DebugTopN_ = ConfigurationManager.AppSettings["DebugTopN"];

         string filterPartition = ConfigurationManager.AppSettings["FilterPartition"];
         string filterTables = ConfigurationManager.AppSettings["FilterTables"];

         string DimensionsOneByOne_ = ConfigurationManager.AppSettings["DimensionsOneByOne"];
         // False when the setting is absent or empty; any other value must parse as a bool.
         bool DimensionsOneByOne = !string.IsNullOrEmpty(DimensionsOneByOne_) && bool.Parse(DimensionsOneByOne_);

         // Stays 0 when the DebugTopN setting is absent.
         int DebugTopN = 0;
         if (DebugTopN_ != null)
            DebugTopN = int.Parse(DebugTopN_);

         string emailFrom = ConfigurationManager.AppSettings["EmailFrom"];
         string emailTo = ConfigurationManager.AppSettings["EmailTo"];

         try
         {
            // тестовый коннект
            Success = ConnectionsTest(skipDW, skipOLAP, connTypeFrom, connectionStringFrom, connectionStringTo, connectionStringOLAP, messageLog);
            // Returning from inside the try still runs the finally block, so a failed connection
            // test is still mailed, with the error state as subject.
            if (!Success)
               return;

            // копирование из стейджинга в ХД
            if (skipDW)
               messageLog.AppendLine(" SqlDataMover.Run пропущена");
            else
            {
               lT = DateTime.Now;
               // BatchGuid, created once per run, is passed along with the DW settings; a false
               // result stops the run before OLAP processing.
               Success = SqlDataMover.Run(BatchGuid, _log, connTypeFrom, connectionStringFrom, cmdTimeoutFrom, connectionStringTo, sqlBatchSize, sqlMaxThreads, sqlCommandTimeout, DebugTopN, skipEvents, filterPartition, filterTables);
               string duration = (DateTime.Now - lT).ToString();
               if (Success)
                  messageLog.AppendLine("SqlDataMover.Run - OK;  длительность: " + duration);
               else
               {
                  messageLog.AppendLine("SqlDataMover.Run - ошибка;   длительность: " + duration);
                  return;
               }
            }

            // процессинг OLAP-базы
            if (skipOLAP)
               messageLog.AppendLine("XMLABuilder.Run пропущена");
            else
            {
               lT = DateTime.Now;
               // cleanPartitions, fullProcess and DimensionsOneByOne are used only by this step,
               // while filterPartition is shared with the DW step.
               Success = XMLABuilder.Run(_log, connectionStringTo, connectionStringOLAP, olapCommandTimeout, olapMaxThreads, cleanPartitions, fullProcess, filterPartition, DimensionsOneByOne);
               string duration = (DateTime.Now - lT).ToString();
               if (Success)
                  messageLog.AppendLine("XMLABuilder.Run - OK;  длительность: " + duration);
               else
               {
                  messageLog.AppendLine("XMLABuilder.Run - ошибка;  длительность: " + duration);
                  return;
               }
            }
         }
         catch (Exception ex)
         {
            // Any exception from the steps ends here, marks the run failed and is logged as fatal,
            // so its full trace ends up in the attached log.
            string msg = "непредвиденное исключение в главном потоке программы - см. аттач";
            _log.Fatal(msg, ex);
            messageLog.AppendLine(msg + "; " + ex.Message);
            Success = false;
         }
         finally
         {
            string duration = "\nобщая длительность: " + (DateTime.Now - lStartTime).ToString();
            _log.Info(duration);

            messageLog.AppendLine(duration);
            string logFile = LogFileNameGet();

            string State = null;
            if (Success) State = "успех";
            else State = "ошибка";

            // After this point _log writes nothing to the file, so the remaining steps report only
            // through messageLog.
            log4net.LogManager.Shutdown(); // без этого не можем переименовать файл

            string NewLogFile = null;
            try
            {
               // переименовываем лог-файл для удобства
               string ext = System.IO.Path.GetExtension(logFile);
               // Example: "logs\etl.log" on success gives the base "logs\etl_success", is renamed
               // to "logs\etl_success.log" and zipped as "logs\etl_success.zip".
               string new_base = logFile.Substring(0, logFile.Length - ext.Length) + "_" + (Success ? "success" : "failure");
               string newname = new_base + ext;
               string zipname = new_base + ".zip";
               File.Move(logFile, newname);
               logFile = newname;
               // переименовали. тепер архивируем

               FileZipper.Zip(logFile, zipname);
               NewLogFile = zipname;
               // The plain log is deleted only after the zip has been written.
               File.Delete(newname);
            }
            catch (Exception ex)
            {
               // If the rename had already happened, logFile holds the new name and the unzipped
               // log is attached instead; a null path from LogFileNameGet also fails above, and
               // the email then goes without an attachment.
               NewLogFile = logFile;
               messageLog.AppendLine("\nFailed zipping of file " + logFile);
               messageLog.AppendLine(ex.ToString());
            }

            messageLog.AppendLine(ABOUT); // придется сообщить клиентам
            // The subject is the outcome word; an exception from sending, such as an invalid
            // address, is not caught here and leaves Main.
            EmailSender.Send(emailFrom, emailTo, State, messageLog.ToString(), NewLogFile);
         }
      }
   }
}
