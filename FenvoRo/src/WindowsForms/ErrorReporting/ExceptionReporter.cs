using System;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Practices.EnterpriseLibrary.ExceptionHandling;

namespace FenvoRo.WindowsForms.ErrorReporting
{
    public static class ExceptionReporter
    {
        public static string ReporterUrl;
        public static string AppName;
        
        /// <summary>
        /// Call this before Application.Run so the handler is attached before any UI-thread
        /// exception can occur.
        /// </summary>
        public static void Initialise()
        {
            //Catch unhandled exceptions on the UI thread.
            Application.ThreadException += new ThreadExceptionEventHandler(Application_ThreadException);
        }

        /// <summary>
        /// Because a handler is attached, the default .NET exception dialog is not shown, and the
        /// application keeps running after the error is handled.
        /// </summary>
        private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            //Report And Log the Errors. handle it as not to show Excepiotn dialog provided with .NET
            ReportAndLogException(e.Exception);
        }

        /// <summary>
        /// Handles the exception with the "Log Only" exception policy.
        /// </summary>
        /// <param name="ex">Raw Exception</param>
        public static void LogException(Exception ex)
        {
            // The policy name must match a policy configured for Enterprise Library, or
            // HandleException itself throws.
            ExceptionPolicy.HandleException(ex, @"Log Only");
        }

        /// <summary>
        /// Wraps the exception with a message and handles it with the "Log Only" exception policy.
        /// </summary>
        /// <param name="message">Custom message to go with Exception Message</param>
        /// <param name="innerException">Raw Exception</param>
        public static void LogException(string message, Exception innerException)
        {
            // Wrapping keeps the original exception as InnerException, so the logged entry holds
            // both the custom message and the raw error.
            Exception ex = new ApplicationException(message, innerException);
            ExceptionPolicy.HandleException(ex, @"Log Only");
        }

        /// <summary>
        /// Handles the exception with the "Notify And Log" exception policy.
        /// </summary>
        /// <param name="ex">Raw Exception</param>
        public static void ReportAndLogException(Exception ex)
        {
            ExceptionPolicy.HandleException(ex, @"Notify And Log");
        }

        /// <summary>
        /// Wraps the exception with a message and handles it with the "Notify And Log" exception policy.
        /// </summary>
        /// <param name="message">Custom message to go with Exception Message</param>
        /// <param name="innerException">Raw Exception</param>
        public static void ReportAndLogException(string message, Exception innerException)
        {
            Exception ex = new ApplicationException(message, innerException);
            ExceptionPolicy.HandleException(ex, @"Notify And Log");
        }
 
        /// <summary>
        /// Wraps the exception with a message and error details and handles it with the "Notify And Log" exception policy.
        /// </summary>
        /// <param name="message">Custom message to go with Exception Message</param>
        /// <param name="errorDetails">Cusomt error details</param>
        /// <param name="innerException">Raw Exception</param>
        public static void ReportAndLogException(string message, string errorDetails, Exception innerException)
        {
            // For example, message "Save failed" with details "File locked" gives "Save failed", a
            // blank line, "Error Details:", then "File locked".
            message = message + Environment.NewLine + Environment.NewLine + "Error Details:" + Environment.NewLine + errorDetails;
            Exception ex = new ApplicationException(message, innerException);
            ExceptionPolicy.HandleException(ex, @"Notify And Log");
        }
        
    }
}
