/*
 * Posts a mail description to a server script as JSON and reports the result through an Await
 * chain. SendMailAw turns the whole dictionary into one "Data" form field and posts it to the
 * given url, or to sendmail.php under the app path. On success it calls Done; on failure it logs
 * and throws a localized exception into the chain. SendMailData and SendMailPart describe a
 * message and its attachments.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Serialization;
using jQueryApi;

namespace ZendeNex
{
   [IgnoreNamespace]
   public static class CloudMail
   {
      [AlternateSignature]
      public extern static void SendMailAw(Await awp, Dictionary mail);

      /// <summary>
      /// Built on each read, so it picks up the app path as configured at the time of the call.
      /// </summary>
      static string SendUrl { get { return Uri.Join(Project.Config.AppPath, "sendmail.php"); } }
      public static void SendMailAw(Await awp, Dictionary mail, string url)
      {
         jQuery.Ajax(new jQueryAjaxOptions
         {
            Url = url ?? SendUrl,
            Data = new Dictionary("Data", Json.Stringify(mail)),
            DataType = "json",
            Type = "POST",

            Success = delegate (object data, string textStatus, jQueryXmlHttpRequest request)
            {
               awp.Done();
            },

            Error = delegate (jQueryXmlHttpRequest request, string textStatus, Exception error)
            {
               Inform.Error("Error sending mail {0} {1}", textStatus, error);
               // The failure goes through ThrowEx rather than a thrown exception, because it
               // happens inside an asynchronous callback that the caller's chain must see.
               awp.ThrowEx(new System.Exception(LocalExceptions.SendMailError));
            }
         });
      }

      /// <summary>
      /// Each read returns a new empty script object cast to the part type, with no constructor
      /// run, so every field starts undefined.
      /// </summary>
      public static SendMailPart NewSendMailPart { get { return (SendMailPart) Script.Literal("{}"); } }
   }

   public abstract class SendMailData
   {
      public string @content;

      public string @from;

      public string @subject;

      public string @to;

      public List<SendMailPart> @parts;

      public string @recipients;

      public bool @sendToMeAlso;

      public string @sendfile;

      public string @textonly;

      public bool @toAll;
   }

   public abstract class SendMailPart
   {
      public string @fileName;
      public string @cid;
      public string @base64;
      public string @url;
      public string @type;
   }
}
