/*
 * Posts an error report to a web endpoint as URL-encoded form fields, and shows the user a message
 * box if posting fails. The constructor keeps the built-in URL and app name unless given non-empty
 * values. Report builds the App and Details fields, sends them as UTF-8 and reads the whole reply.
 * Any exception, including a reply other than OK, ends in that message box instead of reaching the
 * caller.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Windows.Forms;
using System.Web;

namespace FenvoRo.WindowsForms.ErrorReporting
{
    public class ErrorWebReporter
    {
        private string reporterUrl = @"http://www.support.example/update/app_support/ErrorReporting/ErrorReporterPostBack.asp";
        private string appName = "Unknown Name";

        public ErrorWebReporter(string reporterUrl, string appName)
        {
            // A null or empty argument leaves the field's default in place.
            if (!string.IsNullOrEmpty(reporterUrl))
            {
                this.reporterUrl = reporterUrl;
            }

            if (!string.IsNullOrEmpty(appName))
            {
                this.appName = appName;
            }
        }

        public void Report(string details)
        {
            try
            {
                HttpWebRequest wr = (HttpWebRequest)WebRequest.Create(reporterUrl);
                wr.Method = "POST";
                wr.ContentType = "application/x-www-form-urlencoded";
                // Each value is URL-encoded, so an & or = inside the details cannot split or add
                // form fields.
                string postData = "App=" + HttpUtility.UrlEncode(appName) + "&Details=" + HttpUtility.UrlEncode(details);
                Encoding enc = Encoding.UTF8;
                byte[] data = enc.GetBytes(postData);
                // ContentLength comes from the encoded byte count, not the string length, since
                // UTF-8 can use several bytes per character.
                wr.ContentLength = data.Length;
                Stream stream = wr.GetRequestStream();
                stream.Write(data, 0, data.Length);
                stream.Close();

                HttpWebResponse result = (HttpWebResponse)wr.GetResponse();
                
                Stream receiveStream = result.GetResponseStream();
                StreamReader readStream = new StreamReader(receiveStream);
                string answer = readStream.ReadToEnd();
                readStream.Close();
                result.Close();

                //Confirm the reply from the Server.
                if (answer != "OK")
                {
                    // Throwing here sends an unexpected reply into the same catch as a network
                    // failure.
                    throw new ArgumentException("Server Reply not as expected");
                }
            }
            catch (Exception ex)
            {
                //Failed to post to server, Better notify User to send back details.
                string message = "Failed to Report Error" + Environment.NewLine + Environment.NewLine + "Error Details:" + Environment.NewLine + ex.Message;
                MessageBox.Show(message,
                                     "Error",
                                     MessageBoxButtons.OK,
                                     MessageBoxIcon.Error);
            }

        }
    }
}
