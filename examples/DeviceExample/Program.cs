/*
 * Connects to a device through DeviceFactory, prints its capabilities, optionally starts one job,
 * and waits until an event marks that job finished. Main attaches a console print to every factory
 * event before connecting, so events raised during the search are shown too. Some of those
 * handlers also set the shared Finished event, which the main thread waits on for up to a minute.
 * Exit codes are 2 for bad usage or an unknown job, 1 when no device is found, and 0 otherwise,
 * including when the wait times out.
 */
using System;
using System.IO;
using System.Threading;
using Device;

namespace DeviceExample
{
    /// <summary>
    /// Connects to a device through DeviceFactory, prints its capabilities, runs one job and
    /// prints the events that come back.
    ///
    ///   DeviceExample CONNECT [JOB [ARGUMENT]]
    ///   CONNECT: usb | search | connected:TYPE:PORT | manual:NAME:PORT
    ///   JOB:     upload | uploadall | uploadsingle ID | live TYPE (1 EVC, 2 IVC, 3 forced, 4 tidal)
    ///            | livecancel TYPE | calibration MANOEUVRE | config FILE | todaylist FILE
    ///            | clocksync | modules
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Starts unsignalled and is never reset, so a run handles exactly one job; any handler
        /// that recognises the end of that job sets it.
        /// </summary>
        private static readonly ManualResetEvent Finished = new ManualResetEvent(false);

        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: DeviceExample usb|search|connected:TYPE:PORT|manual:NAME:PORT [JOB [ARGUMENT]]");
                return 2;
            }
            DeviceFactory.SetTextSource(new EnglishTexts());
            DeviceFactory factory = new DeviceFactory();
            factory.OnDevSearchEvent += (s, e) => Print("search", e);
            factory.OnDevConEvent += (s, e) => Print("connected", e);
            // The message is compared by its ToString() text; only the exact, case-sensitive names
            // listed in IsFinal end the wait, and all other messages are only printed.
            factory.OnCommsMsgEvent += (s, e) => { Print("message", e); if (IsFinal(e.ToString())) Finished.Set(); };
            // For a job whose name starts with "live" (live or livecancel), the first exam data
            // ends the wait; for other jobs exam data is only printed.
            factory.OnExamDataEvent += (s, e) => { Print("exam", e); if (args.Length > 1 && args[1].StartsWith("live")) Finished.Set(); };
            factory.OnPatientEvent += (s, e) => Print("patients", e);
            factory.OnLiveEvent += (s, e) => Print("live", e);
            factory.OnCalibrationEvent += (s, e) => { Print("calibration", e); Finished.Set(); };
            // The argument is cast to read its Time; an argument of any other type would throw
            // InvalidCastException inside the handler.
            factory.OnTidalStableEvent += (s, e) => Print("tidal stable", ((TidalStableEventArgs)e).Time);
            factory.OnInstalledModulesEvent += (s, e) => Print("modules", e);
            factory.OnVersionHistoryEvent += (s, e) => Print("history", e);
            factory.OnIdLengthExceededEvent += (s, e) => Print("id too long", e);

            // "manual:NAME:PORT" splits into {"manual", "NAME", "PORT"}; Connect reads the parts
            // by position.
            if (!Connect(factory, args[0].Split(':')))
            {
                Console.WriteLine("no device");
                return 1;
            }
            Console.WriteLine("capabilities: 0x{0:X}", DeviceFactory.GetCapabilities());
            if (args.Length < 2)
            {
                return 0;
            }
            // Without a third argument, live and calibration parse "0", and config or todaylist
            // would read a file named "0".
            string argument = args.Length > 2 ? args[2] : "0";
            switch (args[1])
            {
                case "upload": factory.Upload(0); break;
                case "uploadall": factory.UploadAll(0); break;
                // 0x27 is the upload-all request, which the Mk8 models send with the ID.
                case "uploadsingle": factory.UploadSingle(argument, 0x27, 0); break;
                case "live": factory.Live(0, int.Parse(argument)); break;
                // Starts a live test, cancels it after one second, and then waits for the
                // E_LIVECANCEL message or the first exam data.
                case "livecancel": factory.Live(0, int.Parse(argument)); Thread.Sleep(1000); DeviceFactory.LiveCancel(); break;
                case "calibration": factory.Calibration(int.Parse(argument)); break;
                case "config": factory.DeviceConfiguration(File.ReadAllText(argument)); break;
                case "todaylist": factory.DownloadTodayList(File.ReadAllText(argument)); break;
                // Finished is set straight away, so the wait below returns at once and only the
                // 500 ms pause is left for events.
                case "clocksync": factory.SynchroniseClock(); Finished.Set(); break;
                case "modules": factory.GetModulesAndHistory(); break;
                default: Console.WriteLine("unknown job " + args[1]); return 2;
            }
            // Returns after 60 s even if nothing was signalled; the result is ignored, so a
            // timeout still exits with 0.
            Finished.WaitOne(60000);
            Thread.Sleep(500);
            return 0;
        }

        private static bool Connect(DeviceFactory factory, string[] how)
        {
            switch (how[0])
            {
                case "usb": return factory.SearchUSB() != null;
                case "search": return factory.DeviceSearch();
                // Needs three parts: a missing part throws IndexOutOfRangeException, and a TYPE
                // that is not an EDeviceType name makes Enum.Parse throw ArgumentException.
                // Neither is caught here.
                case "connected": return factory.IsDeviceConnected((DeviceFactory.EDeviceType)Enum.Parse(typeof(DeviceFactory.EDeviceType), how[1]), how[2]) != null;
                case "manual": return factory.SetDeviceManually(how[1], how[2]);
            }
            // An unknown connect kind counts as no device, so Main exits with 1.
            return false;
        }

        private static bool IsFinal(string message)
        {
            return message == "E_UPLOADCOMPLETE" || message == "E_UPLOADCANCEL" || message == "E_LIVECANCEL" || message == "E_ERROR" ||
                   message == "E_TIMEOUT" || message == "E_DOWNLOADCOMPLETE" || message == "E_DOWNLOADCANCEL" || message == "E_ERRORNOSPACE";
        }

        private static void Print(string name, object value)
        {
            Console.WriteLine("{0}: {1}", name, value);
        }
    }

    /// <summary>
    /// The host's language object: DeviceFactory.SetTextSource hands it to the dialogs, which
    /// ask it for their texts by ID.
    /// </summary>
    public class EnglishTexts
    {
        public string GetString(string id)
        {
            switch (id)
            {
                case "Cancel": return "Cancel";
                case "SetDateTime": return "Set date and time";
                case "Device_MicroDLConfig": return "MicroDL configuration";
                case "Device_SPConfiguration": return "SpiroPro configuration";
                // Any other ID has "Device_" removed wherever it occurs, so "Device_Upload"
                // becomes "Upload". A null ID reaches this branch and throws on Replace.
                default: return id.Replace("Device_", string.Empty);
            }
        }
    }
}
