/*
 * Tests, without any server, how ProcessingTask orders and scripts itself, how XMLABuilder splits
 * a connection string and how EmailSender validates address lists.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.AnalysisServices;
using Xunit;

namespace UniversalETL.Tests
{
   public class RulesTests
   {
      private static ProcessingTask PartitionTask(string aYYYYMM)
      {
         // Builds a Full partition task whose ID, name and period come from the month: "202401"
         // gives ID p202401 and name "Mg 202401".
         return new ProcessingTask(ProcessType.ProcessFull, "db", "Db", "cube", "Cube", "mg", "Mg", "p" + aYYYYMM, "Mg " + aYYYYMM, false, aYYYYMM);
      }

      [Fact]
      public void TasksSortNewestPeriodFirstAndNullIsEqual()
      {
         List<ProcessingTask> tasks = new List<ProcessingTask> { PartitionTask("202401"), PartitionTask("202403"), PartitionTask("202402") };
         tasks.Sort();
         // Sorting puts the newest period first.
         Assert.Equal(new[] { "202403", "202402", "202401" }, tasks.Select(x => x.YYYYMM));

         ProcessingTask dimension = new ProcessingTask(ProcessType.ProcessUpdate, "db", "Db", "dim", "Dim");
         // A task without a period compares equal to a partition task in both directions, and two
         // tasks of the same period compare equal too.
         Assert.Equal(0, dimension.CompareTo(PartitionTask("202401")));
         Assert.Equal(0, PartitionTask("202401").CompareTo(dimension));
         Assert.Equal(0, PartitionTask("202401").CompareTo(PartitionTask("202401")));
      }

      [Fact]
      public void ScriptNamesTheObjectByItsIDs()
      {
         XElement partition = XElement.Parse(PartitionTask("202401").ScriptGet());
         // The Object element lists IDs, not display names: database, cube, measure group,
         // partition.
         Assert.Equal(new[] { "db", "cube", "mg", "p202401" }, partition.Element("Object").Elements().Select(x => x.Value));
         Assert.Equal("ProcessFull", partition.Element("Type").Value);

         XElement measureGroup = XElement.Parse(new ProcessingTask(ProcessType.ProcessIndexes, "db", "Db", "cube", "Cube", "mg", "Mg").ScriptGet());
         // Without a partition, the Object stops at MeasureGroupID.
         Assert.Equal(new[] { "DatabaseID", "CubeID", "MeasureGroupID" }, measureGroup.Element("Object").Elements().Select(x => x.Name.LocalName));
         Assert.Equal("ProcessIndexes", measureGroup.Element("Type").Value);

         ProcessingTask dimensionTask = new ProcessingTask(ProcessType.ProcessUpdate, "db", "Db", "dim", "Dim");
         XElement dimension = XElement.Parse(dimensionTask.ScriptGet());
         Assert.Equal(new[] { "db", "dim" }, dimension.Element("Object").Elements().Select(x => x.Value));
         Assert.Equal("ProcessUpdate", dimension.Element("Type").Value);
         // A dimension task also sets WriteBackTableCreation to UseExisting. NameGet gives its
         // display name, and the short processing name drops the Process prefix.
         Assert.Equal("UseExisting", dimension.Element("WriteBackTableCreation").Value);
         Assert.Equal("Dim", dimensionTask.NameGet());
         Assert.Equal("Update", dimensionTask.ShortProcessingNameGet());
      }

      [Fact]
      public void ConnectionPropertiesSplitLowersKeysAndKeepsValues()
      {
         // Keys come back lowercased and values split at the first equals sign only; the bare x
         // and the empty trailing entry are dropped, leaving three.
         var properties = XMLABuilder.ConnectionPropertiesSplit("Data Source=run/olap.xml;Initial Catalog=Sales;x;Timeout=5=6;");
         Assert.Equal("run/olap.xml", properties["data source"]);
         Assert.Equal("Sales", properties["initial catalog"]);
         Assert.Equal("5=6", properties["timeout"]);
         Assert.Equal(3, properties.Count);
      }

      [Theory]
      [InlineData("report@example.com", true)]
      [InlineData("a@example.com; Report <b.c@example.org>", true)]
      [InlineData("a@example.com;", false)]
      [InlineData("a@localhost", false)]
      [InlineData("not an email", false)]
      public void EmailsValidate(string aEmails, bool aValid)
      {
         Assert.Equal(aValid, EmailSender.EmailsValidate(aEmails));
      }
   }
}
