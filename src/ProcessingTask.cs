/*
 * Describes one Analysis Services processing job on a partition, a measure group or a dimension,
 * depending on which constructor builds it. The ids feed ScriptGet, which emits the XMLA Process
 * element for that kind of object, and the names are returned by NameGet. CompareTo orders tasks
 * by their period string with later periods first, so sorting a list puts recent partitions ahead
 * of older ones.
 */
using System;
using Microsoft.AnalysisServices;

namespace UniversalETL
{
   class ProcessingTask : IComparable<ProcessingTask>
   {
      /// <summary>
      /// Set by each constructor, it picks the branch in NameGet and ScriptGet; any value other
      /// than otPartition or otMeasugeGroup takes the dimension form.
      /// </summary>
      public ObjectType ObjectType;
      public ProcessType ProcessingType;
      public bool IsTemplate;
      /// <summary>
      /// Period string compared as text in CompareTo; only the partition constructor sets it, so
      /// measure-group and dimension tasks leave it null and compare equal to everything.
      /// </summary>
      public string YYYYMM;

      private string _dbID;
      private string _cubeID;
      private string _measureGroupID;
      private string _partitionID;
      private string _dimensionID;

      private string _dbName;
      private string _cubeName;
      private string _measureGroupName;
      private string _partitionName;
      private string _dimensionName;

      /// <summary>
      /// Partition form: needs all four ids down to the partition, and is the only constructor that
      /// stores aIsTemplate and aYYYYMM.
      /// </summary>
      public ProcessingTask(ProcessType aProcessingType, string aDbId, string aDbName, string aCubeId, string aCubeName, string aMeasureGroupId, string aMeasureGroupName, string aPartitionId, string aPartitionName, bool aIsTemplate, string aYYYYMM)
      {
         ProcessingType = aProcessingType;
         _dbID = aDbId;
         _dbName = aDbName;
         _cubeID = aCubeId;
         _cubeName = aCubeName;
         _measureGroupID = aMeasureGroupId;
         _measureGroupName = aMeasureGroupName;
         _partitionID = aPartitionId;
         _partitionName = aPartitionName;
         this.ObjectType = ObjectType.otPartition;
         IsTemplate = aIsTemplate;
         YYYYMM = aYYYYMM;
      }

      public ProcessingTask(ProcessType aProcessingType, string aDbId, string aDbName, string aCubeId, string aCubeName, string aMeasureGroupId, string aMeasureGroupName)
      {
         ProcessingType = aProcessingType;
         _dbID = aDbId;
         _dbName = aDbName;
         _cubeID = aCubeId;
         _cubeName = aCubeName;
         _measureGroupID = aMeasureGroupId;
         _measureGroupName = aMeasureGroupName;
         this.ObjectType = ObjectType.otMeasugeGroup;
      }

      /// <summary>
      /// Dimension form: only the database and dimension ids are kept, while the cube and
      /// measure-group fields stay null.
      /// </summary>
      public ProcessingTask(ProcessType aProcessingType, string aDbId, string aDbName, string aDimensionId, string aDimensionName)
      {
         ProcessingType = aProcessingType;
         _dbID = aDbId;
         _dbName = aDbName;
         _dimensionID = aDimensionId;
         _dimensionName = aDimensionName;
         this.ObjectType = ObjectType.otDimension;
      }

      public string NameGet()
      {
         if (this.ObjectType == ObjectType.otPartition)
            return _partitionName;
         if (this.ObjectType == ObjectType.otMeasugeGroup)
            return _measureGroupName;
         return _dimensionName;
      }

      public string ScriptGet()
      {
         // ToString gives the enum member name, such as ProcessFull, which is the text the XMLA
         // Type element carries.
         string ProcessingTypeWithNamespace = ProcessingType.ToString();
         if (this.ObjectType == ObjectType.otPartition)
         {
            return
               "   <Process>\r\n" +
               "      <Object>\r\n" +
               "        <DatabaseID>" + _dbID + "</DatabaseID>\r\n" +
               "        <CubeID>" + _cubeID + "</CubeID>\r\n" +
               "        <MeasureGroupID>" + _measureGroupID + "</MeasureGroupID>\r\n" +
               "        <PartitionID>" + _partitionID + "</PartitionID>\r\n" +
               "      </Object>\r\n" +
               "      <Type>" + ProcessingTypeWithNamespace + "</Type>\r\n" +
               "    </Process>";
         }
         else if (this.ObjectType == ObjectType.otMeasugeGroup)
         {
            return
               "   <Process>\r\n" +
               "      <Object>\r\n" +
               "        <DatabaseID>" + _dbID + "</DatabaseID>\r\n" +
               "        <CubeID>" + _cubeID + "</CubeID>\r\n" +
               "        <MeasureGroupID>" + _measureGroupID + "</MeasureGroupID>\r\n" +
               "      </Object>\r\n" +
               "      <Type>" + ProcessingTypeWithNamespace + "</Type>\r\n" +
               "    </Process>";
         }
         else // ObjectType.otDimension:
         {
            // The dimension form is the only one that adds WriteBackTableCreation set to
            // UseExisting.
            return
               "    <Process>\r\n" +
               "      <Object>\r\n" +
               "        <DatabaseID>" + _dbID + "</DatabaseID>\r\n" +
               "        <DimensionID>" + _dimensionID + "</DimensionID>\r\n" +
               "      </Object>\r\n" +
               "      <Type>" + ProcessingTypeWithNamespace + "</Type>\r\n" +
               "      <WriteBackTableCreation>UseExisting</WriteBackTableCreation>\r\n" +
               "    </Process>";
         }
      }
      public string ShortProcessingNameGet()
      {
         // Drops the first seven characters, the "Process" prefix of names such as ProcessFull,
         // which gives "Full".
         return ProcessingType.ToString().Substring(7);
      }

      public int CompareTo(ProcessingTask aOther)
      {
         // Tasks without a period, or with the same one, rank equal, so an unstable sort such as
         // List.Sort keeps no particular order among them.
         if (YYYYMM == null || aOther.YYYYMM == null || YYYYMM == aOther.YYYYMM)
            return 0;
         // Negated to sort in descending order: "202402" against "202401" compares positive, and
         // the negation turns it negative, so the later month sorts first.
         return -YYYYMM.CompareTo(aOther.YYYYMM);
      }
   }
}
