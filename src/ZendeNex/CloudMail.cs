/*
 * Sends mail by POSTing the whole payload, as one JSON string, to a server script and completing
 * or failing the caller's await. Callers may pass a loose dictionary or a SendMailData object, and
 * the same code serializes either.
 */
using System;
using jQueryApi;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Serialization;

namespace ZendeNex
{
    public static class CloudMail
    {
        /// <summary>
        /// These overloads leave out the URL, so the default script under the application path is
        /// used.
        /// </summary>
        [AlternateSignature]
        public static extern void SendMailAw(Await awp, Dictionary mail);

        [AlternateSignature]
        public static extern void SendMailAw(Await awp, SendMailData mail);

        private static string SendUrl
        {
            get { return Uri.Join(Project.Config.AppPath, "sendmail.php"); }
        }

        public static void SendMailAw(Await awp, Dictionary mail, string url)
        {
            jQuery.Ajax(new jQueryAjaxOptions
            {
                Url = url ?? SendUrl,
                Data = new Dictionary("Data", Json.Stringify(mail)),
                DataType = "json",
                Type = "POST",
                Success = delegate { awp.Done(); },
                Error = delegate(jQueryXmlHttpRequest request, string textStatus, Exception error)
                {
                    Inform.Error("Error sending mail {0} {1}", textStatus, error);
                    // The error is logged first and then raised on the await, so the caller's
                    // chain sees a generic failure.
                    awp.ThrowEx(new Exception("Send Mail Error"));
                }
            });
        }

        /// <summary>
        /// SendMailPart is abstract, so a new part is an empty script object cast to that type;
        /// each get returns a fresh one.
        /// </summary>
        public static SendMailPart NewSendMailPart
        {
            get { return (SendMailPart)Script.Literal("{}"); }
        }
    }

    public class SendMailData
    {
        public string content;

        public string from;

        public string subject;

        public string to;
        public string cc;

        public List<SendMailPart> parts;
        public string recipients;
        public bool sendToMeAlso;
        public string sendfile;

        public string textonly;
        public bool toAll;
    }

    public abstract class SendMailPart
    {
        public string fileName;
        public string cid;
        public string base64;
        public string url;
        public string type;
    }
}
