using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using ICSharpCode.SharpZipLib.Zip;

namespace UniversalETL.Tests
{
   /// <summary>
   /// Runs UniversalETL.exe as the program runs: under mono, from a copy of the build output in a
   /// folder of its own, whose UniversalETL.exe.config sends the report to the test's mail server.
   /// </summary>
   internal sealed class EtlRun : IDisposable
   {
      public readonly string Folder = Path.Combine(Path.GetTempPath(), "etl-" + Guid.NewGuid().ToString("N"));
      /// <summary>
      /// the raw text of each mail the run sent
      /// </summary>
      public readonly List<string> Mails = new List<string>();
      private readonly TcpListener _smtp = new TcpListener(IPAddress.Loopback, 0);

      public EtlRun(IDictionary<string, string> aSettings = null)
      {
         _smtp.Start();
         new Thread(MailReceive) { IsBackground = true }.Start();
         string bin = AppDomain.CurrentDomain.BaseDirectory;
         Directory.CreateDirectory(Folder);
         foreach (string file in Directory.GetFiles(bin))
            File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));

         string config = Path.Combine(Folder, "UniversalETL.exe.config");
         XDocument doc = XDocument.Load(config);
         doc.Descendants("network").Single().SetAttributeValue("port", ((IPEndPoint)_smtp.LocalEndpoint).Port);
         foreach (KeyValuePair<string, string> setting in aSettings ?? new Dictionary<string, string>())
            doc.Descendants("add").Single(x => (string)x.Attribute("key") == setting.Key).SetAttributeValue("value", setting.Value);
         doc.Save(config);
      }

      /// <summary>
      /// a setting of the program's own config, as built
      /// </summary>
      public static string Setting(string aKey)
      {
         XDocument doc = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UniversalETL.exe.config"));
         return (string)doc.Descendants("add").Single(x => (string)x.Attribute("key") == aKey).Attribute("value");
      }

      public int Run(params string[] aArgs)
      {
         ProcessStartInfo info = new ProcessStartInfo("mono", "UniversalETL.exe " + string.Join(" ", aArgs))
         {
            WorkingDirectory = Folder,
            UseShellExecute = false,
         };
         using (Process process = Process.Start(info))
         {
            process.WaitForExit();
            return process.ExitCode;
         }
      }

      public string Log()
      {
         return File.ReadAllText(Directory.GetFiles(Folder, "UniversalETL*.log").Single());
      }

      // a mail sink that takes every mail and answers every command with OK
      private void MailReceive()
      {
         try
         {
            while (true)
               using (TcpClient client = _smtp.AcceptTcpClient())
               using (StreamReader reader = new StreamReader(client.GetStream()))
               using (StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
               {
                  writer.WriteLine("220 test");
                  string line;
                  while ((line = reader.ReadLine()) != null && !line.StartsWith("QUIT"))
                  {
                     if (line.StartsWith("DATA"))
                     {
                        writer.WriteLine("354 go on");
                        StringBuilder mail = new StringBuilder();
                        while ((line = reader.ReadLine()) != ".")
                           mail.Append(line).Append("\r\n");
                        lock (Mails)
                           Mails.Add(mail.ToString());
                     }
                     writer.WriteLine("250 OK");
                  }
                  writer.WriteLine("221 bye");
               }
         }
         catch (SocketException)
         {
            // the listener is stopped
         }
      }

      /// <summary>
      /// the mail's text, and its attachment's file name and unzipped text
      /// </summary>
      public static void Read(string aMail, out string aBody, out string aAttachmentName, out string aAttachmentText)
      {
         // parts of multipart/mixed: headers, an empty line, then the base64 content
         string boundary = aMail.Substring(aMail.IndexOf("boundary=") + 9).Split('\r', '\n')[0];
         string[] parts = aMail.Split(new[] { "--" + boundary }, StringSplitOptions.None);
         Func<string, byte[]> content = part => Convert.FromBase64String(part.Substring(part.IndexOf("\r\n\r\n")).Trim());
         aBody = Encoding.UTF8.GetString(content(parts[1]));
         aAttachmentName = parts[2].Substring(parts[2].IndexOf("filename=") + 9).Split('\r')[0];
         using (ZipInputStream zip = new ZipInputStream(new MemoryStream(content(parts[2]))))
         {
            zip.GetNextEntry();
            aAttachmentText = new StreamReader(zip).ReadToEnd();
         }
      }

      public void Dispose()
      {
         _smtp.Stop();
         Directory.Delete(Folder, true);
      }
   }
}
