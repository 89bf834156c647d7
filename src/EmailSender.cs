/*
 * Validates semicolon-separated recipient lists against one address pattern and sends a plain
 * message over SMTP, optionally with one file attached. The short Send overload forwards to the
 * full one with no server, port 0, no credentials and no CC or BCC. The full overload trims and
 * validates every recipient list before building anything, so a bad address throws before any
 * connection is made. Sending retries once with SSL if the server demands STARTTLS, and the
 * message, its attachments and the client are disposed whatever the outcome.
 */
using System;
using System.Net;
using System.Net.Mail;
using System.Text.RegularExpressions;

namespace UniversalETL
{
   class EmailSender
   {
      private static readonly string REG_EXP_EMAIL =
         @"^(((([a-zA-Z0-9']+ ?)|(\([a-zA-Z0-9' ]*\) ?)*)?<[a-zA-Z]+[a-zA-Z0-9\'\._\-\+]*@[a-zA-Z0-9\'\._\-\+]+\.[a-zA-Z]{2,}>)" +
         @"|((([a-zA-Z0-9']+ )|(\([a-zA-Z0-9' ]*\) ?)*)?[a-zA-Z]+[a-zA-Z0-9\'\._\-\+]*@[a-zA-Z0-9\'\._\-\+]+\.[a-zA-Z]{2,}))$";

      public static void Send(string aFrom, string aTo, string aSubject, string aMessage, string aAttachmentFile)
      {
         Send(aFrom, aTo, aSubject, aMessage, null, 0, null, null, null, null, aAttachmentFile);
      }

      public static void Send(string aFrom, string aTo, string aSubject, string aMessage, string aSmtpServer, int aPort, string aUsername, string aPassword, string aCc, string aBcc, string aAttachmentFile)
      {
         // Null, not empty, marks an absent list, which is what the no-recipients check below
         // tests for.
         string To = null;
         if (!string.IsNullOrEmpty(aTo))
         {
            To = aTo.Trim();
            if (!EmailsValidate(To))
               throw new ApplicationException("Wrong TO email: " + aTo);
         }

         string Cc = null;
         if (!string.IsNullOrEmpty(aCc))
         {
            Cc = aCc.Trim();
            if (!EmailsValidate(Cc))
               throw new ApplicationException("Wrong CC email: " + aCc);
         }

         string Bcc = null;
         if (!string.IsNullOrEmpty(aBcc))
         {
            Bcc = aBcc.Trim();
            if (!EmailsValidate(Bcc))
               throw new ApplicationException("Wrong BCC email: " + aBcc);
         }

         // совсем никаких емайлов нет (пустой список получателей)  
         if (To == null && Cc == null && Bcc == null)
            return;

         // Reached only when at least one list is present, so nothing is created when there are no
         // recipients; aFrom must be non-null and parse as an address.
         MailMessage message = new MailMessage();
         message.From = new MailAddress(aFrom.Trim());

         if (!string.IsNullOrEmpty(To))
         {
            // Each semicolon-separated segment becomes its own recipient, matching the
            // segment-by-segment validation above.
            string[] mailList = To.Split(';');
            foreach (string s in mailList)
            {
               message.To.Add(s);
            }
         }

         if (!string.IsNullOrEmpty(Cc))
         {
            string[] mailList = Cc.Split(';');
            foreach (string s in mailList)
            {
               message.CC.Add(s);
            }
         }

         if (!string.IsNullOrEmpty(Bcc))
         {
            string[] mailList = Bcc.Split(';');
            foreach (string s in mailList)
            {
               message.Bcc.Add(s);
            }
         }

         if (!string.IsNullOrEmpty(aAttachmentFile))
         {
            Attachment attachment = new Attachment(aAttachmentFile);
            message.Attachments.Add(attachment);
         }

         message.Subject = aSubject;
         message.Body = aMessage;

         SmtpClient mailClient = new SmtpClient(aSmtpServer, aPort);
         // With no username the client gets no credentials and sends without authenticating.
         if (!string.IsNullOrEmpty(aUsername))
            mailClient.Credentials = new NetworkCredential(aUsername, aPassword);
         try
         {
            mailClient.Send(message);
         }
         catch (SmtpException ex)
         {
            // Only a reply demanding STARTTLS triggers a single retry with EnableSsl on; a failing
            // retry, any other SMTP status and non-SMTP exceptions all reach the caller after the
            // finally block has disposed everything.
            if (ex.StatusCode == SmtpStatusCode.MustIssueStartTlsFirst)
            {
               mailClient.EnableSsl = true;
               mailClient.Send(message);
            }
            else
               throw;
         }
         finally
         {
            // Mono's MailMessage.Dispose leaves the attachments open, so they are disposed first.
            message.Attachments.Dispose();
            message.Dispose();
            mailClient.Dispose();
         }
      }

      public static bool EmailsValidate(string aEmails)
      {
         // Within this class it is only reached with non-empty, trimmed lists; null is rejected
         // for direct callers.
         if (aEmails == null)
            return false;

         foreach (string s in aEmails.Split(';'))
         {
            // One failing segment rejects the whole list; each segment is trimmed before matching,
            // so spaces around semicolons are allowed.
            if (!RegExpValidation(REG_EXP_EMAIL, s))
               return false;
         }

         return true;
      }

      public static bool RegExpValidation(string aRegExp, string aValue)
      {
         aValue = aValue.Trim();
         Regex _regex = new Regex(aRegExp);
         return _regex.IsMatch(aValue);
      }
   }
}
