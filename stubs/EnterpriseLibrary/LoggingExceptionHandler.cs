// Part of the Enterprise Library exception handling stand-in (see ExceptionPolicy.cs): the
// handler that writes an exception to a log file.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;

namespace Microsoft.Practices.EnterpriseLibrary.ExceptionHandling
{
    /// <summary>
    /// Appends the time, type, message and stack of the exception and of each inner exception to
    /// the file named by the logFile attribute (relative to the application's folder).
    /// </summary>
    public class LoggingExceptionHandler : IExceptionHandler
    {
        private static readonly object s_lock = new object();
        private readonly string m_logFile;

        public LoggingExceptionHandler(NameValueCollection attributes)
        {
            m_logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, attributes["logFile"] ?? "errors.log");
        }

        public Exception HandleException(Exception exception, Guid handlingInstanceId)
        {
            StringBuilder entry = new StringBuilder();
            entry.AppendFormat("----- {0:yyyy-MM-dd HH:mm:ss} {1}", DateTime.Now, handlingInstanceId).AppendLine();
            for (Exception e = exception; e != null; e = e.InnerException)
            {
                entry.AppendLine(e == exception ? "Exception: " + e.GetType().FullName : "Inner exception: " + e.GetType().FullName);
                entry.AppendLine("Message: " + e.Message);
                entry.AppendLine("Stack: " + e.StackTrace);
            }
            lock (s_lock)
            {
                File.AppendAllText(m_logFile, entry.ToString());
            }
            return exception;
        }
    }
}
