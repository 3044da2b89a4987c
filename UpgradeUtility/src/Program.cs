using System;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading;
using FenvoRo.WindowsForms.ErrorReporting;

namespace Upgrade_Utility
{
    static class Program
    {
        const int RESTORE = 9; // Command to Windows to bring a minimaized application that was found to foreground

        const string APP_NAME = "Upgrade Utility";

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            #region Setting-up UI exception handlers

                // Add the event handler for handling non-UI thread exceptions to the event. 
                AppDomain currentDomain = AppDomain.CurrentDomain;
                // Handlers and the reporter are set up before anything else, so failures during
                // argument handling or form construction are reported too.
                currentDomain.UnhandledException += new UnhandledExceptionEventHandler(currentDomain_UnhandledException);

                // Add the event handler 
                Application.ThreadException += new ThreadExceptionEventHandler(Application_ThreadException);

                // Setting the automatic error reporting feature
                ExceptionReporter.Initialise();
                ExceptionReporter.ReporterUrl = Upgrade_Utility.Properties.Settings.Default.ErrorReporterUrl;
                ExceptionReporter.AppName = APP_NAME;
            #endregion

            // Only the first argument is read, and it is matched case-sensitively. /DEVELOP and
            // /FORMAT cannot both be set, and any further arguments are ignored.
            if (args.Length > 0)
            {
                if (args[0].Equals("/DEVELOP"))
                {
                    Upgrade_Utility.UpgradeUtilityDlg.DevelopmentMode = true;
                }
                else if (args[0].Equals("/FORMAT"))
                {
                    Upgrade_Utility.UpgradeUtilityDlg.FormatUnit = true;
                }
            }
            // The flags above must be set before this call, because the dialog is constructed
            // inside it.
            DetectInstanceRunning();
        }

        /// <summary>
        /// Detecting instance of the application already running
        /// </summary>
        static void DetectInstanceRunning()
        {
            // Create a new mutex. The createdNew variable will contain true if the calling thread was granted the request for initial ownership
            bool mutexCreated = true;

            // !!! Very important to dispose the mutex object after end-of-day
            using (Mutex mutex = new Mutex(true, APP_NAME, out mutexCreated))
            {
                // The mutex is held until Application.Run returns. A second launch finds it taken
                // for as long as the first window is open.
                if (mutexCreated == true)
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new UpgradeUtilityDlg());
                }
                else
                {
                    // Another instance of the application is already running
                    Process currentProcess = Process.GetCurrentProcess();
                    // Other copies are found by process name. The first process with the same name
                    // and a different Id is brought forward, and the loop stops there.
                    Process[] processList = Process.GetProcessesByName(currentProcess.ProcessName);
                    
                    for (int i = 0; i < processList.Length; i++)
                    {
                        if (processList[i].Id != currentProcess.Id)
                        {
                            // Move window to foreground - need to unminimize first if it currently minimized
                            NativeMethods.SetForegroundWindow(processList[i].MainWindowHandle);
                            NativeMethods.ShowWindowAsync(processList[i].MainWindowHandle, RESTORE);
                            break;
                        }
                    }
                }
            }
        }
        #region UI exception handlers
        
        // NOTE: This exception cannot be kept from terminating the application - it can only 
        // log the event, and inform the user about it. 
        private static void currentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            Exception e = (Exception)args.ExceptionObject;

            ExceptionReporter.ReportAndLogException(e.Message, e);
        }

        /// <summary>
        /// This covers exceptions on the UI thread. After reporting, the message loop keeps
        /// running.
        /// </summary>
        private static void Application_ThreadException(object sender, ThreadExceptionEventArgs args)
        {            
            ExceptionReporter.ReportAndLogException(args.Exception);
        }
        #endregion
    }
}
