/*
 * Sends a subject and a text body to a fixed web form as a URL-encoded HTTP POST and reports
 * whether the server accepted it. SendEmail builds the form body, writes it to the request stream,
 * then reads the whole reply. Only the exact text OK counts as success. Network and HTTP errors
 * are not caught here, so they reach the caller.
 */
using System.IO;
using System.Net;
using System.Text;
using System.Web;

namespace Upgrade_Utility
{
    internal class EmailLogFile
    {
        private const string EMAIL_SUBJECT = "txtEmailSubject=";
        private const string EMAIL_BODY = "&txtEmailBody=";

        private const string REPLY_OK = "OK";

        private const string REQUEST_METHOD = "POST";
        private const string REQUEST_CONTENT_TYPE = "application/x-www-form-urlencoded";

        private string formURL = "http://www.support-vendor.example/update/app_support/FormToMail/FormToMail.asp";

        internal bool SendEmail(string subject, string textBody)
        {
            HttpWebRequest httpRequest = WebRequest.Create(formURL) as HttpWebRequest;
            httpRequest.Method = REQUEST_METHOD;
            httpRequest.ContentType = REQUEST_CONTENT_TYPE;

            string stringData = EMAIL_SUBJECT + HttpUtility.UrlEncode(subject) + EMAIL_BODY + HttpUtility.UrlEncode(textBody);
            // The field names and UrlEncode output are all ASCII, so the character count equals
            // the number of bytes written below.
            httpRequest.ContentLength = stringData.Length;

            ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
            byte[] requestBytes = encoding.GetBytes(stringData);

            using (Stream os = httpRequest.GetRequestStream())
            {
                os.Write(requestBytes, 0, requestBytes.Length);
                os.Close();
            }

            HttpWebResponse httpResponse = httpRequest.GetResponse() as HttpWebResponse;

            using (Stream stream = httpResponse.GetResponseStream())
            {
                string reply = string.Empty;

                using (StreamReader sr = new StreamReader(stream))
                {
                    reply = sr.ReadToEnd();
                    sr.Close();
                }
                httpResponse.Close();

                // The comparison is exact and case-sensitive, so a reply with a trailing newline
                // or spaces counts as failure.
                if (reply == REPLY_OK)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }            
        }
    }
}
