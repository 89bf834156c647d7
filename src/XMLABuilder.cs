/*
 * Builds and processes an Analysis Services OLAP database from metadata tables in a SQL Server
 * warehouse. Run opens the warehouse connection, runs the stored before-event script, refreshes
 * the date table and reads service_Stat (which tables and partition keys arrived) with the
 * dependency tables. It then picks a processing type for every dimension and partition, creating
 * monthly partitions from a "template" partition where needed. The collected ProcessingTask items
 * are sent as XMLA Batch scripts through BatchRun, either in one batch or in stages: dimensions,
 * template partitions, then the other partitions in chunks. Helpers report failure as true, Run
 * inverts that on return, and every helper logs through the static _log that Run sets first.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using Microsoft.AnalysisServices;
using log4net;
using System.Text.RegularExpressions;

namespace UniversalETL
{
    /// <summary>
    /// Stateless apart from _log, so each call to Run reassigns the logger that all helpers share.
    /// </summary>
    public static class XMLABuilder
    {
        /// <summary>
        /// Null until Run assigns it; BatchRun, EventOnDbRun and the trace handler write through
        /// it, so they only work once Run has started.
        /// </summary>
        private static log4net.ILog _log;

        /// <summary>
        /// Matches names whose last six characters are digits; Run uses it to tell monthly
        /// partitions from others and then cuts those six characters off as the partition key, so
        /// "Sales 123456" yields key 123456 while "template" never matches.
        /// </summary>
        static readonly Regex _regexYYYYMM = new Regex(@"\d{6}$");

        /// <summary>
        /// делает batch из заданных заданий процессинга, и запускает все вместе
        /// </summary>
        /// <returns>результат выполнения</returns>
        private static bool BatchRun(Server aServer, int aMaxThreads, List<ProcessingTask> aTasks)
        {
            // Here true means that at least one XmlaError came back, which is the opposite of
            // success; callers combine it with |=.
            bool result = false;

            StringBuilder sb = new StringBuilder();
            StringBuilder sbTaskNames = new StringBuilder();
            // Every task script goes inside one Parallel element, so the server may run up to
            // MaxParallel of them at once within a single Execute call.
            sb.AppendLine("\n<Batch xmlns=\"http://schemas.microsoft.com/analysisservices/2003/engine\">");
            sb.AppendLine("<Parallel MaxParallel=\"" + aMaxThreads.ToString() + "\">");
            foreach (ProcessingTask task in aTasks)
            {
                // Each task supplies its own XMLA fragment; its name and short processing name are
                // collected only for the duration line logged after execution.
                sb.AppendLine(task.ScriptGet());
                sbTaskNames.Append(task.NameGet() + " (" + task.ShortProcessingNameGet() + "), ");
            }
            sb.AppendLine("</Parallel>");
            sb.AppendLine("</Batch>");
            string batch = sb.ToString();

            
            _log.Info("скрипт процессинга: ");
            _log.Info(batch);

            DateTime dtBeforProc = DateTime.Now;
            _log.Info("начинаем запуск процессинга");
            // The whole batch goes to the server in one call, and the returned collection is read
            // afterwards, so nothing is logged per task while it runs.
            XmlaResultCollection result1 = aServer.Execute(batch);
            _log.Info(string.Format("процессинг закончился. длительность: {0}; objects: {1}", (DateTime.Now - dtBeforProc).ToString(), sbTaskNames.ToString()));

            _log.Info("результаты выполнения команды:");
            foreach (XmlaResult result2 in result1)
            {
                foreach (XmlaMessage message in result2.Messages)
                {
                    // Only an XmlaError sets the failure flag; warnings and other messages are
                    // logged and do not change the result.
                    if (message is XmlaError)
                    {
                        result = true;
                        _log.Error(string.Format("location={0}, source={1}, description={2}, ErrorCode={3}",
                            message.Location,
                            message.Source,
                            message.Description,
                            (message as XmlaError).ErrorCode));
                    }
                    else if (message is XmlaWarning)
                    {
                        _log.Warn(string.Format("location={0}, source={1}, description={2}",
                            message.Location,
                            message.Source,
                            message.Description));
                    }
                    else
                    {
                        _log.Info(string.Format("location={0}, source={1}, description={2}",
                            message.Location,
                            message.Source,
                            message.Description));
                    }
                }
            }

            // A batch with no error messages returns false, which Run reads as success.
            return result;
        }

        /// <summary>
        /// Runs a SQL script stored in service_Settings under the event name on the open warehouse
        /// connection. With no row, a NULL value or a blank text nothing runs. Errors while
        /// executing the script are logged and swallowed, so an event script never changes Run's
        /// outcome; errors in the lookup query itself are not caught here.
        /// </summary>
        private static void EventOnDbRun(string aEvent, IDbConnection aConnectionTo, int aCommandTimeout)
        {
            IDbCommand cmdGetScript = aConnectionTo.CreateCommand();
            cmdGetScript.CommandText = "select value from service_Settings where Name = @name";
            IDbDataParameter parName = cmdGetScript.CreateParameter();
            parName.ParameterName = "@name";
            parName.Value = aEvent;
            cmdGetScript.Parameters.Add(parName);
            // ExecuteScalar returns the first column of the first row, or null when the query
            // finds no row, which is why both null and DBNull are checked.
            Object obj = cmdGetScript.ExecuteScalar();
            if (obj != null && obj != DBNull.Value)
            {
                string eventscript = (string)obj;
                // A script made only of whitespace is treated as absent.
                if (string.IsNullOrEmpty(eventscript.Trim())) return;
                IDbCommand cmdOnEvent = aConnectionTo.CreateCommand();
                cmdOnEvent.CommandText = eventscript;
                // The same timeout Run received is used, so long event scripts follow
                // aCommandTimeout.
                cmdOnEvent.CommandTimeout = aCommandTimeout;

                try
                {
                    _log.Info("начинаем запуск команды на ХД: " + aEvent + "; Текст команды:\n" + eventscript);
                    cmdOnEvent.ExecuteNonQuery();
                    _log.Info("команда " + aEvent + " отработала успешно");
                }
                catch (Exception ex)
                {
                    _log.Error("проблемы с запуском команды " + aEvent + ". Текст команды:\n" + eventscript, ex);
                }
            }
        }

        /// <summary>
        /// Finds a partition by its six-digit key through a name suffix match; it returns the first
        /// match in collection order, or null so that Run knows to create one.
        /// </summary>
        private static Partition PartitionFind(MeasureGroup aMeasureGroup, string aYYYYMM)
        {
            foreach (Partition x in aMeasureGroup.Partitions)
                if (x.Name.EndsWith(aYYYYMM)) return x;
            return null;
        }

        /// <summary>
        /// Adds a monthly partition to the measure group in the local object model only; the server
        /// sees it after Run calls database.Update. The name is "&lt;measure group name&gt;
        /// &lt;key&gt;", so it ends in the key and later matches _regexYYYYMM and PartitionFind.
        /// The aggregation design and data source are taken from the template partition.
        /// </summary>
        private static Partition PartitionCreate(MeasureGroup aMeasugeGroup, Partition aTemplatePartition, string aYYYYMM, string aTableName, string aFunctionName, int aWhereConditionAlg, string aPartitionColumn)
        {
            string partitionname = aMeasugeGroup.Name + " " + aYYYYMM;
            Partition result = aMeasugeGroup.Partitions.Add(partitionname, partitionname);

            result.AggregationDesignID = aTemplatePartition.AggregationDesignID;

            string queryPartition;
            // Algorithm 1 compares the partition column to the key as a bare number, or passes the
            // key unquoted to the source function.
            if (aWhereConditionAlg == 1)
            {
                if (!string.IsNullOrEmpty(aFunctionName))
                    queryPartition = "select * from " + aFunctionName + "(" + aYYYYMM + ")";
                else
                    queryPartition = "select * from " + aTableName + " where " + aPartitionColumn + " = " + aYYYYMM;
            }
            else if (aWhereConditionAlg == 2)
            {
                // The first four characters give the year and the next two the month; non-digit
                // text throws FormatException and a month outside 1..12 makes the DateTime
                // constructor throw.
                int year = int.Parse(aYYYYMM.Substring(0, 4));
                int month = int.Parse(aYYYYMM.Substring(4, 2));
                DateTime period1 = new DateTime(year, month, 1);
                // AddMonths gives the first day of the following month, rolling month 12 into
                // month 1 of the next year, so the filter is a half-open range that takes in every
                // day of the month and none of the next.
                DateTime period2 = period1.AddMonths(1);
                if (!string.IsNullOrEmpty(aFunctionName))
                    queryPartition = "select * from " + aFunctionName + "('" + period1.ToString("yyyyMMdd") + "', '" + period2.ToString("yyyyMMdd") + "')";
                else
                    queryPartition = "select * from " + aTableName + " where " + aPartitionColumn + " >= '" + period1.ToString("yyyyMMdd") + "' and " + aPartitionColumn + " < '" + period2.ToString("yyyyMMdd") + "'";
            }
            else throw new ExceptionWrongMetadata("field WhereConditionAlg must be equal to 1 or 2");

            // The query binding reuses the template's data source ID, so the new partition reads
            // from the same source as the template.
            result.Source = new QueryBinding(aTemplatePartition.DataSource.ID, queryPartition);
            return result;
        }

        /// <summary>
        /// если объект не обработан полностью - то дает ProcessFull
        /// для тех же случаев, когда объект полностью обработан - выдает то, что выдали ему
        /// об этом см. например http://msdn.microsoft.com/en-us/library/ms128606.aspx для измерений
        /// и об этом см. например http://msdn.microsoft.com/en-us/library/ms141626.aspx для секций
        /// </summary>
        /// <returns>aNeededProcessType, если объект полностью обработан; ProcessFull - в остальных случаях</returns>
        private static ProcessType SafeProcTypeGet(IProcessable aObject, ProcessType aNeededProcessType)
        {
            // Run asks for ProcessUpdate on dimensions and ProcessIndexes on partitions; any state
            // other than Processed turns either request into ProcessFull.
            if (aObject.State != AnalysisState.Processed)
                return ProcessType.ProcessFull;

            return aNeededProcessType;
        }

        /// <summary>
        /// Handler for the server session trace that Run starts just before the batches; it
        /// forwards trace events to the log while processing runs.
        /// </summary>
        private static void SessionTrace_OnEvent(object sender, TraceEventArgs e)
        {
            // Progress reports are dropped so the log holds only other event classes.
            if (e.EventClass == TraceEventClass.ProgressReportCurrent) return;

            string textToLog = String.Format("{0}-{1}: {2}", e.EventClass, e.EventSubclass, e.TextData);

            if (e.EventClass == TraceEventClass.Error)
                _log.Error(textToLog);
            else
                _log.Debug(textToLog);
        }

        /// <summary>
        /// Splits a "name=value;name=value" string into a dictionary with lowercased names and
        /// values kept as written, cut at the first '='. Segments without '=' are skipped and
        /// nothing is trimmed, so a space after ';' stays in the next name. A repeated name makes
        /// StringDictionary.Add throw. Example: "Data Source=srv;Initial Catalog=db" gives "data
        /// source"→"srv" and "initial catalog"→"db".
        /// </summary>
        public static StringDictionary ConnectionPropertiesSplit(string aDS)
        {
            StringDictionary result = new StringDictionary();
            int current = -1;
            int next = aDS.IndexOf(';', 0);
            while (next != -1)
            {
                // current holds the index of the previous ';' (-1 at the start), so the segment
                // runs from current+1 up to, but not including, next.
                string nvp = aDS.Substring(current + 1, next - current - 1);
                int pos = nvp.IndexOf('=');
                if (pos >= 0)
                    result.Add(nvp.Substring(0, pos).ToLower(), nvp.Substring(pos + 1));
                current = next;
                next = aDS.IndexOf(';', current + 1);
            }
            // The text after the last ';' is handled separately; a trailing ';' leaves an empty
            // tail, which has no '=' and is ignored.
            string nvp2 = aDS.Substring(current + 1, aDS.Length - 1 - current);
            int pos2 = nvp2.IndexOf('=');
            if (pos2 >= 0)
                result.Add(nvp2.Substring(0, pos2).ToLower(), nvp2.Substring(pos2 + 1));
            return result;
        }

        /// <summary>
        /// главная функция для построения cube-a в соответствии с метаданными из служебных таблиц ХД
        /// </summary>
        public static bool Run(
            ILog aLog, 
            string aConnStringTo, 
            string aConnStringOLAP,
            int aCommandTimeout, 
            int aMaxThreads, 
            bool aCleanPartitions,
            bool aFullProcessAll,
            string aFilterPartition,
            bool aDimensionsOneByOne)
        {
            // Returns true when every step succeeded. aCommandTimeout above zero also sets the AMO
            // timeout, aMaxThreads of 0 sends all tasks in one batch, aCleanPartitions drops
            // monthly partitions before rebuilding, aFullProcessAll forces ProcessFull,
            // aFilterPartition limits partitions by name substring, and aDimensionsOneByOne sends
            // each dimension in its own batch.
            DateTime dtStart = DateTime.Now;
            // Inside Run, true means a failure was recorded; it is inverted only at the final
            // return.
            bool result = false;
            _log = aLog;

            _log.Info("XMLABuilder.Run началось");

            List<ProcessingTask> taskList = new List<ProcessingTask>();
            // Created before the try so that the finally block can always call Disconnect.
            Server server = new Server();

            SqlConnection connTo = new SqlConnection(aConnStringTo);
             try
             {
                connTo.Open();

                // Runs before anything is read, so the event script can prepare the tables queried
                // below.
                EventOnDbRun("EVENT_BEFORE_PROCESSING", connTo, aCommandTimeout);

                _log.Info("обновляем таблицу дат: запуск процедуры sprUpdateDateDimentionByStat которая должна прочитать информацию с service_Stat и заполнить таблицу для измерения дат");
                SqlCommand cmdSprUpdateDateDimentionByStat = new SqlCommand("exec sprUpdateDateDimentionByStat", connTo);
                // The date table is refreshed first; the time dimension is given ProcessUpdate
                // further down on every run, so it picks up these rows.
                cmdSprUpdateDateDimentionByStat.ExecuteNonQuery();

                DataTable dtService_Stat = new DataTable();
                // Distinct table and partition-key pairs; the Partition values are the keys later
                // matched against six-digit partition name suffixes.
                SqlCommand cmdService_Stat = new SqlCommand("select distinct TableName, Partition from service_Stat order by TableName, Partition", connTo);
                SqlDataAdapter adapter = new SqlDataAdapter(cmdService_Stat);
                adapter.Fill(dtService_Stat);

                _log.Info("открыли коннект к SQL " + aConnStringTo);

                // Only "data source" and "initial catalog" are used from the OLAP string; the
                // lookups use lowercase names because ConnectionPropertiesSplit lowercases them.
                StringDictionary properties = ConnectionPropertiesSplit(aConnStringOLAP);
                string connStringProdAMO = "data source=" + properties["data source"];
                if (aCommandTimeout > 0)
                    connStringProdAMO = connStringProdAMO + ";Timeout=" + aCommandTimeout.ToString();
                server.Connect(connStringProdAMO);
                _log.Info("открыли AMO коннект " + connStringProdAMO);

                string databaseolapname = properties["initial catalog"];
                // A missing database throws ExceptionWrongMetadata, which the handler below turns
                // into a failed run.
                Database database = server.Databases.FindByName(databaseolapname);
                if (database == null)
                    throw new ExceptionWrongMetadata("OLAP-база данных " + databaseolapname + " не существует на сервере " + connStringProdAMO);
                _log.Info("получили объект БД " + databaseolapname);

                // Rows link a dimension (DimName) to the warehouse tables it reads
                // (DependentTable).
                SqlCommand cmdService_DimTables = new SqlCommand("select * from service_DimTables", connTo);
                adapter = new SqlDataAdapter(cmdService_DimTables);
                DataTable dtService_DimTables = new DataTable();
                adapter.Fill(dtService_DimTables);
                _log.Info("получили список зависимостей измерений от таблиц - service_DimTables");

                foreach (Dimension dimension in database.Dimensions)
                {
                    // A dimension that is not fully processed gets ProcessFull even when
                    // aFullProcessAll is off.
                    ProcessType dimensionprocessingtype = SafeProcTypeGet(dimension, ProcessType.ProcessUpdate);
                    //если стоит галка - процессить все - то добавляем все измерения
                    if (aFullProcessAll || dimensionprocessingtype == ProcessType.ProcessFull)
                        taskList.Add(new ProcessingTask(ProcessType.ProcessFull, database.ID, database.Name, dimension.ID, dimension.Name));
                    //не стоит галка - процессить все - значит только если надо
                    else
                    {
                        //абстрактно: определяем - изменилась ли таблица, от которой зависит это измерение, и добавляем это измерение в процессинг, если да
                        //первым условием - что пришли изменения по таблицам
                        bool needtoprocess = false;
                        //вторым условием - что есть измерение
                        DataRow[] dependenttables = dtService_DimTables.Select("DimName = '" + dimension.Name + "'");
                        // With no dependency rows the dimension cannot be checked against
                        // service_Stat, so it is always updated.
                        if (dependenttables.Length == 0)
                        {
                            needtoprocess = true;
                            _log.Info("в таблице service_DimTables нет информации по зависимостях измерения " + dimension.Name + " от таблиц, поэтому мы его будем процессить");
                        }
                        else
                        {
                            foreach (DataRow dr in dependenttables)
                            {
                                string dependentTable = dr["DependentTable"].ToString();
                                // One service_Stat row for any dependent table is enough; the loop
                                // stops at the first hit.
                                DataRow[] updatedTables = dtService_Stat.Select("TableName = '" + dependentTable + "'");
                                if (updatedTables.Length > 0)
                                {
                                    needtoprocess = true;
                                    _log.Info("в ХД пришла таблица " + dependentTable + ", от которой зависит измерение " + dimension.Name + ", а значит мы запустим ProcessUpdate по нему");
                                    break;
                                }
                            }
                        }

                        // Time dimensions are updated on every run whether or not their tables
                        // appear in service_Stat.
                        if (dimension.Type == DimensionType.Time || needtoprocess) 
                            taskList.Add(new ProcessingTask(ProcessType.ProcessUpdate, database.ID, database.Name, dimension.ID, dimension.Name));
                    }
                }
                _log.Info("в скрипт добавили процессинг измерений");

                // Clean-up applies only to measure groups that have a "template" partition, so
                // groups without one keep their partitions.
                if (aCleanPartitions)
                    foreach (Cube cube in database.Cubes)
                    {
                        foreach (MeasureGroup measuregroup in cube.MeasureGroups)
                        {
                            bool template = false;
                            foreach (Partition partition in measuregroup.Partitions)
                                if (partition.Name.ToLower().Trim() == "template")
                                {
                                    template = true;
                                    break;
                                }
                            if (template)
                            {
                                // The loop runs backwards so RemoveAt does not shift partitions
                                // not yet visited; every partition with a six-digit suffix is
                                // removed and may be recreated below from service_Stat.
                                for (int i = measuregroup.Partitions.Count - 1; i >= 0; i--)
                                {
                                    if (_regexYYYYMM.IsMatch(measuregroup.Partitions[i].Name))
                                        measuregroup.Partitions.RemoveAt(i);
                                }
                            }
                        }
                        // Sends the removals for this cube to the server before any partitions are
                        // recreated.
                        cube.Update(UpdateOptions.ExpandFull);
                    }

                // The adapter still holds cmdService_DimTables as its select command, so changing
                // its text makes the next Fill run the new query.
                cmdService_DimTables.CommandText = "select * from service_MG";
                DataTable dtService_MG = new DataTable();
                adapter.Fill(dtService_MG);
                _log.Info("получили список групп мер - название, вьюха, поле");
                cmdService_DimTables.CommandText = "select * from service_MGTables";
                DataTable dtService_MGTables = new DataTable();
                adapter.Fill(dtService_MGTables);
                _log.Info("получили список зависимостей групп мер от таблиц - название, таблица");

                //определяем, могут ли они вообще быть, эти партиции
                //список необходимых task-ов

                //созданы ли секции, или нет?
                bool needupdateobject = false;
                // needupdateobject gathers partition creation across all cubes so that a single
                // database.Update sends them together.
                foreach (Cube cube in database.Cubes)
                {
                    foreach (MeasureGroup measuregroup in cube.MeasureGroups)
                    {
                        _log.Info(String.Format("куб {0}, группа мер {1}", cube.Name, measuregroup.Name));
                        // The template partition decides between the two planning paths below.
                        Partition templateprepartition = measuregroup.Partitions.FindByName("template");

                        //если шаблонной секции нет, то процессим измерения + делаем ProcessFull все секции, которые есть
                        if (templateprepartition == null)
                        {
                            _log.Info("template секции нет - добавляем задачу ProcessFull для каждой секции группы мер " + measuregroup.Name);
                            // Without a template no partitions are created; each existing one is
                            // fully processed, subject to aFilterPartition.
                            foreach (Partition partition in measuregroup.Partitions)
                            {
                                string partitionYYYYMM = null;
                                // Only names ending in six digits get a key; for the rest the task
                                // receives null.
                                if (_regexYYYYMM.IsMatch(partition.Name))
                                    partitionYYYYMM = partition.Name.Substring(partition.Name.Length - 6);

                                // A measure group with a single partition is always included;
                                // otherwise an empty filter includes all and a set filter needs
                                // the name to contain it.
                                if (measuregroup.Partitions.Count == 1 || string.IsNullOrEmpty(aFilterPartition) || partition.Name.IndexOf(aFilterPartition) >= 0)
                                    taskList.Add(new ProcessingTask(ProcessType.ProcessFull, database.ID, database.Name, cube.ID, cube.Name, measuregroup.ID, measuregroup.Name, partition.ID, partition.Name, false, partitionYYYYMM));
                            }
                        }
                        //если шаблонная секция есть
                        else
                        {
                            _log.Info("найдена template секция в группе мер " + measuregroup.Name);

                            //... но сам template не Query-based - это ошибка в таком случае
                            if (templateprepartition.Source is TableBinding)
                                throw new ExceptionWrongMetadata("template секция должна иметь query binding к запросу типа \"select * from tablename where 1=0\". Группа мер не будет обработана.");

                            //FILL partitionsThatNeedProcessing
                            //получаем список таблиц, от которых зависит группа мер
                            DataRow[] dependenttables = dtService_MGTables.Select("MGName = '" + measuregroup.Name + "'");
                            // A templated measure group with no dependency rows also stops the
                            // whole run.
                            if (dependenttables.Length == 0)
                                throw new ExceptionWrongMetadata("должна быть хотя бы одна строчка в service_MGTables для секции " + measuregroup.Name);

                            // Distinct partition keys reported in service_Stat for any of this
                            // group's tables.
                            List<string> partitionsThatNeedProcessing = new List<string>();

                            //... и бежим по этим таблицам
                            foreach (DataRow dr in dependenttables)
                            {
                                string dependentTable = dr["DependentTable"].ToString();

                                //и смотрим в таблице service_Stat - какие секции - или какая секция обрабатывалась
                                DataRow[] updatedTables = dtService_Stat.Select("TableName = '" + dependentTable + "'");
                                foreach (DataRow updatedTable in updatedTables)
                                {
                                    string partition = updatedTable["Partition"].ToString();
                                    _log.Info("в ХД пришла таблица " + dependentTable + " секция " + partition);
                                    // Deduplicates keys that several dependent tables report.
                                    if (partitionsThatNeedProcessing.IndexOf(partition) < 0)
                                    {
                                        partitionsThatNeedProcessing.Add(partition);
                                        _log.Info("добавляем в список partitionsThatNeedProcessing секцию " + partition);
                                    }
                                }
                            }
                            _log.Info("закончили определение секций, которые надо обработать");

                            _log.Info("получаем информацию о названии таблицы и поле, по которому делается секция");
                            DataRow[] mgRows = dtService_MG.Select("MGName = '" + measuregroup.Name + "'");
                            // Zero or several rows for the group end the run with a metadata
                            // error.
                            if (mgRows.Length != 1)
                                throw new ExceptionWrongMetadata("в таблице service_MG должна быть ровно одна строка для секции " + measuregroup.Name);
                            string viewName = mgRows[0]["SourceView"].ToString();
                            string functionName = mgRows[0]["SourceFunction"].ToString();
                            int whereConditionAlg = -1;
                            try
                            {
                                Object wcaobj = mgRows[0]["WhereConditionAlg"];
                                // Unboxing needs an exact int, so a value of another type throws
                                // and is caught below, leaving -1 like NULL does; -1 turns off
                                // partition creation.
                                if (wcaobj != null && wcaobj != DBNull.Value) whereConditionAlg = (int)wcaobj;
                            }
                            catch
                            {
                                whereConditionAlg = -1;
                            }

                            bool processAllFuture = false;
                            Object objProcessAllFuture = mgRows[0]["ProcessAllFuture"];
                            // NULL counts as false; any other value must unbox to bool.
                            if (objProcessAllFuture != DBNull.Value) processAllFuture = (bool)objProcessAllFuture;
                            
                            bool viewNameIsEmpty = string.IsNullOrEmpty(viewName);
                            bool functionNameIsEmpty = string.IsNullOrEmpty(functionName);
                            
                            // DBNull.ToString() yields an empty string, so a NULL column counts as
                            // empty; exactly one of view and function must be set.
                            if ((viewNameIsEmpty && functionNameIsEmpty) ||
                                (!viewNameIsEmpty && !functionNameIsEmpty))
                                throw new ExceptionWrongMetadata("в таблице service_MG должно быть заполнено либо поле SourceView, либо SourceFunction.  Неправильно если заполнены оба, и неправильно если ни одно. Секция " + measuregroup.Name);

                            // The partition column is only used when a view is the source.
                            string partitionColumn = mgRows[0]["PartitionColumn"].ToString();
                            _log.Info("получили информацию о том, что секция куба базируется на " + (string.IsNullOrEmpty(viewName) ? functionName : viewName + " поле " + partitionColumn));

                            //work with partitions - create if needed
                            if (whereConditionAlg != -1)
                            {
                                _log.Info("начинаем создание секций, которых еще нет, и которые перечислены среди partitionsThatNeedProcessing");
                                foreach (string YYYYMM in partitionsThatNeedProcessing)
                                {
                                    // Each reported key gets a partition, found by name suffix or
                                    // created from the template.
                                    Partition measure_partition = PartitionFind(measuregroup, YYYYMM);
                                    //если секции не существует - сделаем ее по шаблону из service_MG
                                    if (measure_partition == null)
                                    {
                                        // Created only locally; needupdateobject makes Run push it
                                        // to the server before processing.
                                        measure_partition = PartitionCreate(measuregroup, templateprepartition, YYYYMM, viewName, functionName, whereConditionAlg, partitionColumn);
                                        needupdateobject = true;
                                        _log.Info("секция " + measure_partition.Name + " создана (ее небыло до этого)");
                                    }
                                    else 
                                        _log.Info("секция " + YYYYMM + " уже существует");
                                }
                            }
                            else 
                            {
                                _log.Info("не создаем секции для " + measuregroup.Name + " поскольку не прописан WhereConditionAlg");
                            }
                            _log.Info("закончили создание секций");

                            //если есть ProcessAllFuture - то мы должны все секции, что после первой из тех, что partitionsThatNeedProcessing, поставить в список partitionsThatNeedProcessing
                            if (processAllFuture)
                            {
                                // Starts above any digit key so the first comparison replaces it;
                                // with an empty list it stays, no partition key compares at or
                                // above it, and the list ends empty.
                                string firstpartition = "zzzzzzzzzzzzzzzzzzz";
                                //пробегаемся по списку partitionsThatNeedProcessing и определяем первую секцию
                                foreach (string YYYYMM in partitionsThatNeedProcessing)
                                    if (string.Compare(firstpartition, YYYYMM) > 0)
                                        firstpartition = YYYYMM;

                                //очищаем список
                                partitionsThatNeedProcessing.Clear();
                                //пробегаемся по ВСЕМ секциям(теперь уже существующим), и если секция - равна или ПОСЛЕ firstpartition, то добавляем ее в список
                                foreach (Partition partition in measuregroup.Partitions)
                                {
                                    // Every monthly partition at or after the lowest reported key
                                    // goes back into the list, including partitions that already
                                    // existed, so later months are rebuilt too.
                                    if (partition != templateprepartition && _regexYYYYMM.IsMatch(partition.Name))
                                    {
                                        string _YYYYMM = partition.Name.Substring(partition.Name.Length - 6);
                                        
                                        // Keys are six digits of equal length, so string
                                        // comparison gives numeric order.
                                        if (string.Compare(_YYYYMM, firstpartition, true) >= 0)
                                            partitionsThatNeedProcessing.Add(_YYYYMM);
                                    }
                                }
                            }

                            _log.Info("пробегаемся по всем партициям - если они среди тех, что в partitionsThatNeedProcessing - делаем ProcessFull, иначе делаем ProcessUpdate");

                            // Plans every partition of the group: listed keys get ProcessFull, the
                            // template only when unprocessed, and the rest ProcessIndexes or
                            // ProcessFull.
                            foreach (Partition partition in measuregroup.Partitions)
                            {
                                if (partition != templateprepartition)
                                {
                                    if (_regexYYYYMM.IsMatch(partition.Name)
                                        && partitionsThatNeedProcessing.IndexOf(partition.Name.Substring(partition.Name.Length - 6)) >= 0
                                        )
                                    {
                                        _log.Info("ProcessFull " + partition.Name + " - секция находится в списке partitionsThatNeedProcessing");

                                        // The same filter rule as in the no-template path applies.
                                        if (measuregroup.Partitions.Count == 1 || string.IsNullOrEmpty(aFilterPartition) || partition.Name.IndexOf(aFilterPartition) >= 0)
                                            taskList.Add(new ProcessingTask(ProcessType.ProcessFull, database.ID, database.Name, cube.ID, cube.Name, measuregroup.ID, measuregroup.Name, partition.ID, partition.Name, false, partition.Name.Substring(partition.Name.Length - 6)));
                                    }
                                    else
                                    {
                                        // Partitions not in the list only rebuild indexes unless
                                        // they are not processed or aFullProcessAll is on.
                                        ProcessType processingtype = aFullProcessAll ? ProcessType.ProcessFull : SafeProcTypeGet(partition, ProcessType.ProcessIndexes);

                                        _log.Info(processingtype.ToString() + " " + partition.Name + " - секция не в списке partitionsThatNeedProcessing");

                                        if (measuregroup.Partitions.Count == 1 || string.IsNullOrEmpty(aFilterPartition) || partition.Name.IndexOf(aFilterPartition) >= 0)
                                            taskList.Add(new ProcessingTask(processingtype, database.ID, database.Name, cube.ID, cube.Name, measuregroup.ID, measuregroup.Name, partition.ID, partition.Name, false, _regexYYYYMM.IsMatch(partition.Name) ? partition.Name.Substring(partition.Name.Length - 6) : null));
                                    }
                                }
                                else
                                {
                                    // The template is processed only when it is not processed yet,
                                    // and aFilterPartition never applies to it.
                                    if (partition.State != AnalysisState.Processed)
                                    {
                                        // The true argument marks the task as a template task,
                                        // which Run later sends before the other partitions.
                                        taskList.Add(new ProcessingTask(ProcessType.ProcessFull, database.ID, database.Name, cube.ID, cube.Name, measuregroup.ID, measuregroup.Name, partition.ID, partition.Name, true, null));
                                        _log.Info("ProcessFull " + partition.Name);
                                    }
                                }
                            }
                            _log.Info("для всех секций сделали план процессинга");
                        }
                    }
                }

                //если надо что-то создать - делаем
                if (needupdateobject)
                {
                    _log.Info("пускаем команду d.Update() - она создаст все секции на кубе.");
                    // ExpandFull sends the partitions added in this run to the server; this must
                    // happen before the batches, whose scripts refer to those partitions.
                    database.Update(UpdateOptions.ExpandFull);
                    _log.Info("создали секции на кубе.");
                }
                
                // The trace is started only now, so it covers the processing batches and not the
                // metadata updates above.
                server.SessionTrace.OnEvent += new TraceEventHandler(SessionTrace_OnEvent);
                server.SessionTrace.Start();

                // With aMaxThreads of 0 all tasks go in a single batch in the order they were
                // added.
                if (aMaxThreads == 0)
                {
                    _log.Info("создаем весь скрипт и запускаем его целым куском");
                    result |= BatchRun(server, aMaxThreads, taskList); 
                }
                else
                {
                    //берем отсортированный список, отделяем в отдельный список - измерения. 
                    taskList.Sort();
                    // After sorting, dimension tasks are split off and run first, as partitions
                    // are processed against them.
                    List<ProcessingTask> dimensiontasks = new List<ProcessingTask>();
                    foreach (ProcessingTask task in taskList)
                        if (task.ObjectType == ObjectType.otDimension)
                            dimensiontasks.Add(task);

                    //...и запускаем на выполнение - все вместе или по одному
                    
                    if (aDimensionsOneByOne) 
                    { 
                        // One list is cleared and refilled, so each BatchRun call sends exactly
                        // one dimension.
                        List<ProcessingTask> oneeachtime = new List<ProcessingTask>();
                        foreach(ProcessingTask task in dimensiontasks)
                        {
                            oneeachtime.Clear();
                            oneeachtime.Add(task);
                            result |= BatchRun(server, aMaxThreads, oneeachtime);
                        }
                    }
                    else result |= BatchRun(server, aMaxThreads, dimensiontasks);

                    //запускаем процессинг всех шаблонных секций
                    List<ProcessingTask> templateTasks = new List<ProcessingTask>();
                    // Template partitions run after dimensions and before the monthly partitions.
                    foreach (ProcessingTask task in taskList)
                        if (task.IsTemplate)
                            templateTasks.Add(task);
                    result |= BatchRun(server, aMaxThreads, templateTasks);

                    //MAIN WORKS are here!
                    if (!result)
                    {
                        //берем список, отделяем в отдельный список - все, КРОМЕ измерений и шаблонных секций. запускаем их на выполнение пачками по aMaxThreads
                        int counter = 0;
                        // Every other task goes out in chunks of aMaxThreads; with 3 threads and 7
                        // tasks the batches hold 3, 3 and 1. Later chunks are still sent after a
                        // failed chunk; only the result records it.
                        List<ProcessingTask> partitiontasks = new List<ProcessingTask>();
                        foreach (ProcessingTask task in taskList)
                            if (!(task.ObjectType == ObjectType.otDimension || task.IsTemplate))
                            {
                                partitiontasks.Add(task);
                                if (++counter == aMaxThreads)
                                {
                                    result |= BatchRun(server, aMaxThreads, partitiontasks);
                                    partitiontasks.Clear();
                                    counter = 0;
                                }
                            }
                        // Sends the last, partial chunk.
                        if (partitiontasks.Count > 0)
                            result |= BatchRun(server, aMaxThreads, partitiontasks);
                    }
                    else _log.Error("были ошибки при процессинге измерений или шаблонных секций - см. выше. поэтому процессинг остальных секций пропущено");

                }
                // Reached only when no exception was thrown above.
                server.SessionTrace.Stop();

            }
            catch (ExceptionWrongMetadata exWM)
            {
                // Metadata problems found above are logged with their exception and mark the run
                // as failed.
                result = true;
                _log.Error("неправильные метаданные - см. детали исключения ниже", exWM);
            }
            catch (Exception ex)
            {
                // Any other exception, including AMO and SQL errors, also marks the run as failed.
                result = true;
                _log.Fatal("непредвиденное исключение", ex);
            }
            finally
            {
                try
                {
                    // This runs in finally, so the after-event script also runs after an
                    // exception, but only when connTo opened.
                    if (connTo.State == ConnectionState.Open)
                    {
                        // The after-event script is chosen by the result.
                        if (!result) EventOnDbRun("EVENT_AFTER_SUCCESSFUL_PROCESSING", connTo, aCommandTimeout);
                        else EventOnDbRun("EVENT_AFTER_FAILED_PROCESSING", connTo, aCommandTimeout);

                        if (!result)
                        {
                            // The stored procedure runs only when no failure was recorded.
                            SqlCommand cmdService_StatTruncate = new SqlCommand("exec sprStatTruncate", connTo);
                            cmdService_StatTruncate.ExecuteNonQuery();
                        }
                    }
                }
                finally
                {
                    // The inner finally closes both connections even if the after-event lookup or
                    // the stored procedure throws.
                    connTo.Close();
                    server.Disconnect();
                    _log.Info("XMLABuilder.Run закончилось;  длительность: " + (DateTime.Now - dtStart).ToString());
                }
            }

            // Turns the internal failure flag into the public success value.
            return !result;
        }
    }
}
