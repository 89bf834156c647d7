/*
 * Plain value type grouping the per-table settings named by its fields; it holds no logic, and its
 * constructor copies each argument into the field with the matching name.
 */
namespace UniversalETL
{
   /// <summary>
   /// As a struct it is copied on assignment and when passed by value, so each holder works on its
   /// own independent set of fields.
   /// </summary>
   public struct WorkerParameters
   {
      public string StagingTableName;
      public string DWTableName;
      public bool IsPartitioned;
      public string StagingWhereColumn;
      public string StagingWhereFormat;
      public int StagingAlgorithm;
      public string StagingAlg2_PeriodsTable;
      public string DWPartitionColumn;
      public string YYYYMM;
      public string EventBeforeReplaceTable;
      public int DebugTopN;

      /// <summary>
      /// Arguments are positional: aDWPartitionColumn comes before aYYYYMM in the list, even though
      /// the body assigns YYYYMM first, so callers must keep the parameter order.
      /// </summary>
      public WorkerParameters(string aStagingTableName, string aDWTableName
         , bool aIsPartitioned, string aStagingWhereColumn, string aStagingWhereFormat
         , int aStagingAlgorithm, string aStagingAlg2_PeriodsTable
         , string aDWPartitionColumn
         , string aYYYYMM
         , string aEventBeforeReplaceTable
         , int aDebugTopN)
      {
         StagingTableName = aStagingTableName;
         DWTableName = aDWTableName;
         IsPartitioned = aIsPartitioned;
         StagingWhereColumn = aStagingWhereColumn;
         StagingWhereFormat = aStagingWhereFormat;
         StagingAlgorithm = aStagingAlgorithm;
         StagingAlg2_PeriodsTable = aStagingAlg2_PeriodsTable;
         YYYYMM = aYYYYMM;
         DWPartitionColumn = aDWPartitionColumn;
         EventBeforeReplaceTable = aEventBeforeReplaceTable;
         DebugTopN = aDebugTopN;
      }
   }
}
