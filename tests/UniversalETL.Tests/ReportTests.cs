/*
 * Checks the mailed run report end to end through EtlRun's local mail sink, and checks how
 * EmailSender handles a failed send. EtlRun.Read splits each captured mail into its body,
 * attachment name and unzipped log.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using Xunit;

namespace UniversalETL.Tests
{
   public class ReportTests
   {
      [Fact]
      public void RunMailsItsZippedLog()
      {
         using (EtlRun etl = new EtlRun())
         {
            // Skipping both steps still exits with 0 and mails the success zip, whose log includes
            // the command line. The zip stays in the run folder while the plain log is removed.
            Assert.Equal(0, etl.Run("skipdw", "skipolap"));

            Assert.Single(etl.Mails);
            EtlRun.Read(etl.Mails[0], out string body, out string name, out string log);
            Assert.Contains("SqlDataMover.Run пропущена", body);
            Assert.Contains("XMLABuilder.Run пропущена", body);
            Assert.Equal("UniversalETL_success.zip", name);
            Assert.Contains("UniversalETL.exe skipdw skipolap", log);
            Assert.True(File.Exists(Path.Combine(etl.Folder, name)));
            Assert.False(File.Exists(Path.Combine(etl.Folder, "UniversalETL_success.log")));
         }
      }

      [Fact]
      public void FailedSendReleasesTheAttachment()
      {
         string file = Path.GetTempFileName();

         // Nothing listens on port 1 of loopback, so Send throws.
         Assert.Throws<SmtpException>(() => EmailSender.Send("etl@example.com", "report@example.com", "ошибка", "", "127.0.0.1", 1, null, null, null, null, file));

         // Opening with FileShare.None fails if Send left the attachment open.
         File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
         File.Delete(file);
      }

      [Fact]
      public void WrongSwitchLogsAndSendsNothing()
      {
         using (EtlRun etl = new EtlRun())
         {
            etl.Run("wrongswitch");

            // An unknown switch is logged but produces no mail.
            Assert.Empty(etl.Mails);
            Assert.Contains("wrong parameters", etl.Log());
         }
      }

      [Fact]
      public void UnreachableWarehouseFailsTheRunAndTheMailSaysSo()
      {
         using (EtlRun etl = new EtlRun(new Dictionary<string, string> { { "ConnStringTo", "Data Source=127.0.0.1,1;Initial Catalog=dw;User ID=etl;Password=etl" } }))
         {
            etl.Run("skipolap");

            EtlRun.Read(etl.Mails.Single(), out string body, out string name, out string log);
            Assert.Contains("подсоединиться к приемнику не удалось", body);
            // The failed warehouse connection is reported, and the data move is not mentioned at
            // all.
            Assert.DoesNotContain("SqlDataMover.Run", body);
            Assert.Equal("UniversalETL_failure.zip", name);
         }
      }
   }
}
