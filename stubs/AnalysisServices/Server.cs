// Stand-in for the Analysis Services server together with its AMO client library
// (Microsoft.AnalysisServices), which no registry serves: only the members UniversalETL calls.
// The server is a file: Connect("data source=PATH") loads its databases from the XML file PATH,
// Update writes them back, and Execute processes the objects a Batch of Process commands names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Microsoft.AnalysisServices
{
   public enum AnalysisState { Unprocessed, Processed }

   public enum ProcessType { ProcessFull, ProcessUpdate, ProcessIndexes }

   public enum UpdateOptions { ExpandFull }

   public enum DimensionType { Regular, Time }

   public interface IProcessable
   {
      AnalysisState State { get; }
   }

   public class NamedComponent
   {
      [XmlAttribute] public string ID { get; set; }
      [XmlAttribute] public string Name { get; set; }
   }

   public class NamedComponentCollection<T> : List<T> where T : NamedComponent
   {
      public T FindByName(string aName)
      {
         return Find(x => x.Name == aName);
      }

      public T FindByID(string aID)
      {
         return Find(x => x.ID == aID);
      }
   }

   [XmlRoot("Server")]
   public class Server
   {
      private string _file;

      [XmlArrayItem("Database")]
      public NamedComponentCollection<Database> Databases { get; } = new NamedComponentCollection<Database>();

      [XmlIgnore]
      public SessionTrace SessionTrace { get; } = new SessionTrace();

      /// <summary>
      /// aConnectionString: "data source=PATH[;...]"; a missing file is a server with no databases.
      /// </summary>
      public void Connect(string aConnectionString)
      {
         string file = null;
         foreach (string part in aConnectionString.Split(';'))
         {
            int pos = part.IndexOf('=');
            if (pos >= 0 && part.Substring(0, pos).Trim().ToLower() == "data source")
               file = part.Substring(pos + 1).Trim();
         }
         if (string.IsNullOrEmpty(file))
            throw new ArgumentException("data source is not set: " + aConnectionString);

         Databases.Clear();
         if (File.Exists(file))
            using (FileStream stream = File.OpenRead(file))
               Databases.AddRange(((Server)new XmlSerializer(typeof(Server)).Deserialize(stream)).Databases);
         _file = file;
         foreach (Database database in Databases)
            database.Link(this);
      }

      /// <summary>
      /// Disconnect only forgets the file, because there is no session to end, whereas an AMO
      /// Server closes its connection to the instance.
      /// </summary>
      public void Disconnect()
      {
         _file = null;
      }

      public XmlaResultCollection Execute(string aCommand)
      {
         return new BatchProcessor(this).Run(aCommand);
      }

      internal void Save()
      {
         if (_file == null)
            throw new InvalidOperationException("the server is not connected");
         using (FileStream stream = File.Create(_file))
            new XmlSerializer(typeof(Server)).Serialize(stream, this);
      }
   }

   public class Database : NamedComponent
   {
      [XmlIgnore] internal Server Parent;

      [XmlArrayItem("DataSource")]
      public NamedComponentCollection<DataSource> DataSources { get; } = new NamedComponentCollection<DataSource>();
      [XmlArrayItem("Dimension")]
      public NamedComponentCollection<Dimension> Dimensions { get; } = new NamedComponentCollection<Dimension>();
      [XmlArrayItem("Cube")]
      public NamedComponentCollection<Cube> Cubes { get; } = new NamedComponentCollection<Cube>();

      internal void Link(Server aServer)
      {
         Parent = aServer;
         foreach (Cube cube in Cubes)
         {
            cube.Parent = this;
            foreach (MeasureGroup measureGroup in cube.MeasureGroups)
            {
               measureGroup.Parent = cube;
               measureGroup.Partitions.Owner = measureGroup;
               foreach (Partition partition in measureGroup.Partitions)
                  partition.Parent = measureGroup;
            }
         }
      }

      /// <summary>
      /// aOptions is ignored and the whole server, not only this database, is written back to its
      /// file, while AMO's Update sends the database's definition to the server, expanded as the
      /// option says.
      /// </summary>
      public void Update(UpdateOptions aOptions)
      {
         Parent.Save();
      }
   }

   public class DataSource : NamedComponent
   {
      public string ConnectionString { get; set; }
   }

   public class Dimension : NamedComponent, IProcessable
   {
      [XmlAttribute] public DimensionType Type { get; set; }
      [XmlAttribute] public AnalysisState State { get; set; }

      /// <summary>
      /// the query processing reads, if any
      /// </summary>
      [XmlElement("QueryBinding", typeof(QueryBinding))]
      public TabularBinding Source { get; set; }
   }

   public class Cube : NamedComponent
   {
      [XmlIgnore] internal Database Parent;

      [XmlArrayItem("MeasureGroup")]
      public NamedComponentCollection<MeasureGroup> MeasureGroups { get; } = new NamedComponentCollection<MeasureGroup>();

      /// <summary>
      /// As in Database.Update, the option is ignored and every database is written back, not only
      /// this cube.
      /// </summary>
      public void Update(UpdateOptions aOptions)
      {
         Parent.Parent.Save();
      }
   }

   public class MeasureGroup : NamedComponent
   {
      [XmlIgnore] internal Cube Parent;

      [XmlArrayItem("Partition")]
      public PartitionCollection Partitions { get; } = new PartitionCollection();
   }

   public class PartitionCollection : NamedComponentCollection<Partition>
   {
      internal MeasureGroup Owner;

      public Partition Add(string aName, string aID)
      {
         Partition partition = new Partition { Name = aName, ID = aID, State = AnalysisState.Unprocessed, Parent = Owner };
         Add(partition);
         return partition;
      }
   }

   public class Partition : NamedComponent, IProcessable
   {
      [XmlIgnore] internal MeasureGroup Parent;

      [XmlAttribute] public AnalysisState State { get; set; }
      [XmlAttribute] public string AggregationDesignID { get; set; }

      [XmlElement(typeof(QueryBinding)), XmlElement(typeof(TableBinding))]
      public TabularBinding Source { get; set; }

      /// <summary>
      /// the database's data source that Source names
      /// </summary>
      [XmlIgnore]
      public DataSource DataSource
      {
         get { return Source == null ? null : Parent.Parent.Parent.DataSources.FindByID(Source.DataSourceID); }
      }
   }

   public abstract class TabularBinding
   {
      [XmlAttribute] public string DataSourceID { get; set; }
   }

   public class QueryBinding : TabularBinding
   {
      public QueryBinding()
      {
      }

      public QueryBinding(string aDataSourceID, string aQueryDefinition)
      {
         DataSourceID = aDataSourceID;
         QueryDefinition = aQueryDefinition;
      }

      public string QueryDefinition { get; set; }
   }

   public class TableBinding : TabularBinding
   {
      [XmlAttribute] public string DbTableName { get; set; }
   }
}
