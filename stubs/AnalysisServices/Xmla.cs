// Part of the Analysis Services stand-in (see Server.cs): the results and the trace of Execute,
// and the processing of a Batch of Process commands.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.AnalysisServices
{
   public class XmlaResultCollection : List<XmlaResult>
   {
   }

   public class XmlaResult
   {
      public List<XmlaMessage> Messages { get; } = new List<XmlaMessage>();
   }

   public abstract class XmlaMessage
   {
      public string Location { get; set; }
      public string Source { get; set; }
      public string Description { get; set; }
   }

   public class XmlaError : XmlaMessage
   {
      public int ErrorCode { get; set; }
   }

   public class XmlaWarning : XmlaMessage
   {
   }

   public enum TraceEventClass { ProgressReportBegin, ProgressReportCurrent, ProgressReportEnd, Error }

   public enum TraceEventSubclass { Process }

   public class TraceEventArgs : EventArgs
   {
      public TraceEventClass EventClass { get; set; }
      public TraceEventSubclass EventSubclass { get; set; }
      public string TextData { get; set; }
   }

   public delegate void TraceEventHandler(object sender, TraceEventArgs e);

   public class SessionTrace
   {
      private bool _started;

      public event TraceEventHandler OnEvent;

      public void Start()
      {
         _started = true;
      }

      public void Stop()
      {
         _started = false;
      }

      internal void Raise(TraceEventClass aEventClass, string aTextData)
      {
         if (_started && OnEvent != null)
            OnEvent(this, new TraceEventArgs { EventClass = aEventClass, EventSubclass = TraceEventSubclass.Process, TextData = aTextData });
      }
   }

   /// <summary>
   /// Runs the Process commands of a Batch one after another, each with its own XmlaResult.
   /// </summary>
   internal class BatchProcessor
   {
      private readonly Server _server;

      public BatchProcessor(Server aServer)
      {
         _server = aServer;
      }

      public XmlaResultCollection Run(string aBatch)
      {
         XmlaResultCollection results = new XmlaResultCollection();
         // Only Process elements are acted on, one after another, and any other XMLA command in
         // the batch is passed over, where Analysis Services would run it.
         foreach (XElement process in XDocument.Parse(aBatch).Descendants().Where(x => x.Name.LocalName == "Process"))
         {
            XmlaResult result = new XmlaResult();
            results.Add(result);
            XElement target = process.Elements().First(x => x.Name.LocalName == "Object");
            string location = string.Join("/", target.Elements().Select(x => x.Value));
            try
            {
               ProcessType type = (ProcessType)Enum.Parse(typeof(ProcessType), Child(process, "Type"));
               _server.SessionTrace.Raise(TraceEventClass.ProgressReportBegin, type + " " + location);
               string text = Process(target, type);
               // Each Process that succeeds is saved at once, and a later failure undoes nothing,
               // unlike a Batch that Analysis Services runs as one transaction and rolls back as a
               // whole.
               _server.Save();
               _server.SessionTrace.Raise(TraceEventClass.ProgressReportEnd, type + " " + location + ": " + text);
            }
            catch (Exception ex)
            {
               _server.SessionTrace.Raise(TraceEventClass.Error, location + ": " + ex.Message);
               result.Messages.Add(new XmlaError { Location = location, Source = "Process", Description = ex.Message, ErrorCode = -1 });
            }
         }
         return results;
      }

      private static string Child(XElement aElement, string aName)
      {
         XElement child = aElement.Elements().FirstOrDefault(x => x.Name.LocalName == aName);
         return child == null ? null : child.Value;
      }

      private string Process(XElement aObject, ProcessType aType)
      {
         Database database = _server.Databases.FindByID(Child(aObject, "DatabaseID"));
         string dimensionID = Child(aObject, "DimensionID");
         if (database != null && dimensionID != null)
         {
            Dimension dimension = database.Dimensions.FindByID(dimensionID);
            if (dimension == null)
               throw new InvalidOperationException("dimension " + dimensionID + " not found");
            CheckState(dimension, aType);
            string read = Read(database, dimension.Source);
            // Partitions that use this dimension keep their state here, while in Analysis Services
            // a ProcessFull of a dimension leaves them unprocessed.
            dimension.State = AnalysisState.Processed;
            return read;
         }

         Cube cube = database == null ? null : database.Cubes.FindByID(Child(aObject, "CubeID"));
         MeasureGroup measureGroup = cube == null ? null : cube.MeasureGroups.FindByID(Child(aObject, "MeasureGroupID"));
         Partition partition = measureGroup == null ? null : measureGroup.Partitions.FindByID(Child(aObject, "PartitionID"));
         if (partition == null)
            throw new InvalidOperationException("object not found");
         CheckState(partition, aType);

         string text = aType == ProcessType.ProcessIndexes ? "indexes built" : Read(database, partition.Source);
         partition.State = AnalysisState.Processed;
         return text;
      }

      private static void CheckState(IProcessable aObject, ProcessType aType)
      {
         if (aType != ProcessType.ProcessFull && aObject.State != AnalysisState.Processed)
            throw new InvalidOperationException(aType + " needs a processed object");
      }

      /// <summary>
      /// runs a query binding on its data source and counts the rows
      /// </summary>
      private static string Read(Database aDatabase, TabularBinding aSource)
      {
         QueryBinding query = aSource as QueryBinding;
         // A table binding is not read at all, and a query's rows are only counted and kept
         // nowhere, unlike real processing, which loads the data into the object.
         if (query == null)
            return "processed";
         using (SqlConnection connection = new SqlConnection(aDatabase.DataSources.FindByID(query.DataSourceID).ConnectionString))
         {
            connection.Open();
            int count = 0;
            using (SqlDataReader reader = new SqlCommand(query.QueryDefinition, connection).ExecuteReader())
               while (reader.Read())
                  count++;
            return count + " rows read";
         }
      }
   }
}
