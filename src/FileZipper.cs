/*
 * Packs one or more files into a new zip archive at compression level 6, streaming each file
 * through a 4 KB buffer; the single-file overload just wraps its argument in an array.
 */
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace UniversalETL
{
   class FileZipper
   {
      public static void Zip(string aFile, string aZipFile)
      {
         string[] files = { aFile };
         Zip(files, aZipFile);
      }

      public static void Zip(string[] aFiles, string aZipFile)
      {
         using (ZipOutputStream zipStream = new ZipOutputStream(File.Create(aZipFile)))
         {
            zipStream.SetLevel(6);
            byte[] buffer = new byte[4096];
            foreach (string filePath in aFiles)
            {
               // Entries keep only the file name, so folders are dropped, and each entry is
               // stamped with the current time.
               ZipEntry entry = new ZipEntry(Path.GetFileName(filePath));
               entry.DateTime = DateTime.Now;
               zipStream.PutNextEntry(entry);

               using (FileStream fs = File.OpenRead(filePath))
               {
                  int sourceBytes;
                  do
                  {
                     sourceBytes = fs.Read(buffer, 0, buffer.Length);
                     // The final read returns 0 and writes nothing, which ends the loop; an empty
                     // file gives an empty entry.
                     zipStream.Write(buffer, 0, sourceBytes);
                  } while (sourceBytes > 0);
               }
            }
            zipStream.Finish();
            zipStream.Close();
         }
      }
   }
}
