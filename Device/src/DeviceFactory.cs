/*
 * Finds one connected measuring device, keeps it, and passes its events on to the application.
 * IsDeviceConnected offers an emulator when the emulator check passes, probes fixed names in a
 * remote session, and otherwise tries the requested port with a device class chosen from the type
 * before falling back to DeviceSearch. DeviceSearch sweeps USB and then every sorted serial port
 * at three baud rates for each of three device classes. The device found sits in a static field
 * shared by all instances and by the static cancel methods, while the port and baud it answered on
 * are kept per instance and passed to later device operations. Operation methods attach forwarding
 * handlers to DeviceInterface's static events before each call, and those handlers raise the
 * events again from this factory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using System.Resources;
using System.Collections;
using Device;
using System.IO.Ports;
using System.ComponentModel;


[assembly: CLSCompliant(true)]

namespace Device
{
    /// <summary>
    /// Instances differ only in port, baud, names and cancel flag. The device object itself is
    /// static, so connecting through a second factory replaces the device the first one uses.
    /// </summary>
    public class DeviceFactory
    {
              
        #region Declarations

       /// <summary>
       /// Port the current device answered on, set by each connect path and passed to every
       /// operation. DeviceSearch leaves it empty when nothing answers, and the emulator path sets
       /// "EMU".
       /// </summary>
       private string m_port = string.Empty;
       /// <summary>
       /// Name, type and firmware are filled by GetDeviceType from DeviceEvent and copied into
       /// every DevConnectedEventArgs; the emulator path sets the name itself.
       /// </summary>
       private string m_strDevName = string.Empty;

       /// <summary>
       /// Status text passed as the first argument of DevConnectedEventArgs, telling subscribers
       /// whether a connect attempt succeeded or ended with no device.
       /// </summary>
       private const string DEVICE_CONNECTED = "Device Connected";
       private const string DEVICE_NOT_CONNECTED = "Device Not Connected";

       /// <summary>
       /// Capability bits: each is a distinct power of two, so a device's GetCapabilities value is
       /// their bitwise OR and a feature is tested with a mask. Example: a value of 3 means
       /// UPLOADNEW (1) and UPLOADALL (2) are set, while 3 &amp; DEV_SUPPORT_TIDAL (16) is 0.
       /// </summary>
       public const int DEV_SUPPORT_UPLOADNEW = 1;
       public const int DEV_SUPPORT_UPLOADALL = 2;
       public const int DEV_SUPPORT_DEVICE_CONFIG = 4;
       public const int DEV_SUPPORT_FORCED_TESTS = 8;
       public const int DEV_SUPPORT_TIDAL = 16;
       public const int DEV_SUPPORT_EVC = 32;
       public const int DEV_SUPPORT_IVC = 64;
       public const int DEV_SUPPORT_CALIB_CHECK = 128;
       public const int DEV_ADD_PATIENT = 256;
       public const int DEV_READ_TEMP = 512;
       public const int DEV_SUPPORT_SPO2 = 1024;
       public const int DEV_OP_CALIB_MODE = 2048;
       public const int DEV_SUPPORT_TODAYLIST = 4096;
       public const int DEV_SUPPORT_UPLOAD_SINGLE_PATIENT = 8192;
       public const int DEV_SUPPORT_MVV = 16384;
       public const int DEV_AUTO_RESET = 32768;
       public const int DEV_SUPPORT_CLOCK_SYNC = 65536;
       public const int DEV_WRITE_TEMP = 131072;
       public const int DEV_SUPPORT_UPGRADE_UTILITY = 262144;

       /// <summary>
       /// Capabilities named by what a model protects; each stands for the DEV_* bits served.
       /// </summary>
       public enum DeviceCapability : ulong
       {
           /// <summary>
           /// Equals 262144, the DEV_SUPPORT_UPGRADE_UTILITY bit, so testing this capability is the
           /// same mask test as for that constant.
           /// </summary>
           DC_PROTECT_NON_SHARED_INFORMATION = DEV_SUPPORT_UPGRADE_UTILITY
       }

       /// <summary>
       /// Rates DeviceSearch tries on each serial port, in this order, so every port is probed at
       /// 115200 first and at 19200 last.
       /// </summary>
       private int[] m_nBaudRates = new int[3] {115200, 38400, 19200};
       /// <summary>
       /// Baud for the current device. A value of 0 means none has been chosen, and
       /// IsDeviceConnected then skips reusing the previous device. DeviceSearch's USB probe passes
       /// whatever value is held here.
       /// </summary>
       private int m_baud;

       /// <summary>
       /// Static: one device for the whole process, shared by all factories and used by the static
       /// GetCapabilities and cancel methods. Null means nothing is connected, and the operation
       /// methods then do nothing.
       /// </summary>
       private static DeviceInterface m_device;
       private EDeviceType m_deviceType;
       private string m_firmwareVersion;

       /// <summary>
       /// Set by SearchCancel and checked only between probes, so a cancel takes effect at the next
       /// check and does not interrupt a FindDevice already running. Only IsDeviceConnected clears
       /// it.
       /// </summary>
       private bool m_isCancelled;

       // If you add extra values here, increment NUM_DEVS
       private enum EDevObject { DT_FENVORO, DT_SPIROPRO, DT_FLOWSCREEN, NUM_DEVS};  
       
       // dev type flags now have to be equal to the enum values in DDdevices.dll
       public enum EDeviceType
	   {
		  /// <summary>
		  /// IsDeviceConnected picks the device class and baud from these values. DT_NONE and any
		  /// value without a case there fall through to a full DeviceSearch.
		  /// </summary>
		  DT_NONE = 0,
		  DT_SUPERSPIRO2 = 1,
		  DT_SPIROUSB = 2 ,
		  DT_MICROLOOP = 3,
		  DT_MICROLAB = 4,
		  DT_MICRODL = 5 ,
		  DT_MICROPLUS = 6,
		  DT_MICROGP = 7,
		  DT_SPIROUSB2 = 8,
		  DT_MICROLAB_MK8 = 9,
		  DT_MICROLOOP_MK8 = 10,
		  DT_SPIROPRO = 11,
		  DT_FLOWSCREEN = 12,
		  DT_DEVICEEMULATOR = 13 ,
		  DT_LAST_DEVICE = 14,
		  DT_ULTRA_SONIC_SENSOR = 15,
		  DT_PULSE_TRACE_2 = 16,
		  DT_PULSE_TRACE_1000 = 17
	   }

       public enum EExamType
       ///<summary>
       ///Indicates the current exam type which allows the correct method to be called.
       ///</summary>
       ///<remarks>By default the exam type is set to spirometry.
       ///</remarks>
       {
           /// <summary>
           /// Live always sets Spirometry on the device before it starts streaming.
           /// </summary>
           Spirometry, 
           Challenge, 
           Mvv, 
           Rint,
           Oximetry,
           PcaSpotCheck,
           CentralBloodPressure,
           PcaProtocol
       }

       public enum MessageType
       {
           /// <summary>
           /// These values reach OnCommsMsgEvent subscribers in MessageEventArgs. This class raises
           /// only E_SEARCHCANCELLED itself; other messages arrive through GetDeviceMessage.
           /// </summary>
           E_LIVECANCEL = 0,
           E_TIMEOUT = 1,
           E_UPLOADCOMPLETE = 2,
           E_UPLOADCANCEL = 3,
           E_ERROR = 4,
           E_PATIENTRECEIVED = 5,
           E_DOWNLOADCOMPLETE = 6,
           E_ERRORADDPATIENT = 7,
           E_ERRORNOSPACE = 8,
           E_CLOCKNOTSYNCHRONISED = 9,
           E_BEGINTEST = 10,
           E_SEARCHCANCELLED = 11,
           E_DOWNLOADCANCEL = 12,
           E_DOWNLOADKERNELBEGIN = 13,
           E_DOWNLOADKERNEL = 14,
           E_DOWNLOADKERNELSEGMENT = 15,
           E_DOWNLOADKERNELCOMPLETE = 16,
           E_DOWNLOADMODULEFILEBEGIN = 17,
           E_DOWNLOADFILESEGMENT = 18,
           E_DOWNLOADFILECOMPLETE = 19,
           E_DOWNLOADMODULEFILECOMPLETE = 20,
           E_FORMATBEGIN = 21,
           E_FORMATCOMPLETE = 22,
           E_SETRTCBEGIN = 23,
           E_SETRTCCOMPLETE = 24,
           E_RTCNOTSET = 25,
           E_SETDEVICEHISTORY = 26,
           E_SETDEVICEHISTORYCOMPLETE = 27,
           E_UPGRADECOMPLETE = 28,
           E_TESTINGCONNECTION = 29
       }
       #endregion

       #region Public Methods
       /// <summary>
       /// The subscriptions are to static events and are not removed here, so each new factory adds
       /// its own pair of handlers. With two factories, both receive every message and every type
       /// report.
       /// </summary>
       public DeviceFactory()
       {
          DeviceInterface.MessageEvent += new EventHandler<EventArgs>(GetDeviceMessage);
          DeviceInterface.DeviceEvent  += new EventHandler<EventArgs>(GetDeviceType);
       }

       /// <summary>
       /// OnDevSearchEvent reports each probe before it is made, giving the port, the baud and the
       /// device class name. OnDevConEvent reports the final connected or not-connected result.
       /// </summary>
       public event EventHandler<EventArgs> OnDevSearchEvent;
       public event EventHandler<EventArgs> OnDevConEvent;
       /// <summary>
       /// The remaining events raise DeviceInterface events again, with this factory as sender and
       /// the original arguments. The matching operation method must have run once to attach the
       /// handler.
       /// </summary>
       public event EventHandler<EventArgs> OnCommsMsgEvent;
       public event EventHandler<EventArgs> OnExamDataEvent;
       public event EventHandler<EventArgs> OnPatientEvent;
       public event EventHandler<EventArgs> OnLiveEvent;
       public event EventHandler<EventArgs> OnCalibrationEvent;
       public event EventHandler<EventArgs> OnTidalStableEvent;
       public event EventHandler<EventArgs> OnVersionHistoryEvent;
       public event EventHandler<EventArgs> OnInstalledModulesEvent;
       public event EventHandler<EventArgs> OnIdLengthExceededEvent;
       public event EventHandler<EventArgs> OnNumFileSegments;
       public event EventHandler<EventArgs> OnNumModuleFileSegments;
       public event EventHandler<EventArgs> OnNumModuleFile;
       public event EventHandler<EventArgs> OnCurrentFileName;

       /// <summary>
       /// Reads straight from the static device. With no device connected, m_device is null and the
       /// getter throws NullReferenceException.
       /// </summary>
       public long SerialNumber
       {
          get
          {
             return m_device.GetSerialNumber;
          }

       }

       /// <summary>
       /// Connects to a device and returns whatever device it ends up holding, or null when no
       /// probe succeeds. The same object stays in m_device for later operations.
       /// </summary>
       public DeviceInterface IsDeviceConnected(EDeviceType dev, string port)
       {
           // Cleared at the start so a cancel from an earlier search does not stop this one;
           // DeviceSearch depends on this reset because it never clears the flag itself.
           m_isCancelled = false;
           
           try
           {
               // When the emulator check passes, the user chooses between the emulator and a full
               // DeviceSearch. The requested dev and port are not used on this path.
               if (EmulatedDevice.CheckForEmulatorFile())
               {
                   if (MessageBox.Show("Press Yes to launch the device emulator or No to begin a device search", "Spirometry PC Software", MessageBoxButtons.YesNo) == DialogResult.Yes)
                   {
                       // The emulator is not probed: it is stored and reported as connected on the
                       // fixed "EMU" port straight away.
                       m_port = "EMU";
                       m_deviceType = EDeviceType.DT_DEVICEEMULATOR;
                       m_strDevName = "Emulator";

                       m_device = new EmulatedDevice();

                       if (OnDevConEvent != null)
                           OnDevConEvent(this, new DevConnectedEventArgs(DEVICE_CONNECTED, m_deviceType, m_port, m_strDevName, m_firmwareVersion));
                       return m_device;//If this is null no patients will be on the uploadpatientslist page
                   }
                   else
                   {
                       if (DeviceSearch() == true)
                       {
                           return m_device;
                       }//If this is null no patients will be on the uploadpatientslist page
                       m_device = null;
                       return null;
                   }

               }
               else
               {
                   // In a remote desktop session the COM ports belong to the client, so only the
                   // FenvoRo family is probed on the fixed "TS" and "CS" names at 115200, three
                   // times each, and the event reports the port as "CLIENT".
                   if (System.Windows.Forms.SystemInformation.TerminalServerSession == true)
                   {
                       m_device = new FenvoRo();
                       string[] str = { "TS", "CS" };
                       if (m_device != null)
                       {
                           for (int each = 0; each < str.Length; each++)
                           {
                               m_port = str[each];

                               for (int i = 0; i < 3; i++)
                               {
                                   if (m_device.FindDevice(m_port, 115200) == true)
                                   {
                                       if (OnDevConEvent != null)
                                           OnDevConEvent(this, new DevConnectedEventArgs(DEVICE_CONNECTED, m_deviceType, "CLIENT", m_strDevName, m_firmwareVersion));
                                       return m_device;
                                   }
                               }
                           }
                       }

                       m_device = null;
                       m_deviceType = DeviceFactory.EDeviceType.DT_NONE;
                       if (OnDevConEvent != null)
                           OnDevConEvent(this, new DevConnectedEventArgs(DEVICE_NOT_CONNECTED, m_deviceType, "COM1", m_strDevName, m_firmwareVersion));
                       return m_device;
                   }
                   else
                   {
                       //Code Provides intermittent warning fix
                       string[] rgstrPorts = null;

                       try
                       {
                           // GetPortNames lists the serial ports the system reports. SortComPorts
                           // then drops non-COM names on Windows and orders the rest by number, so
                           // probes run COM1, COM2 … COM10.
                           rgstrPorts = SerialPort.GetPortNames();
                       }
                       catch (Exception except)
                       {
                           throw (except);
                       }

                       SortComPorts(ref rgstrPorts);

                       // Array.IndexOf returns -1 for a missing port, which is below the lower
                       // bound 0, so this holds only when port survived SortComPorts or is "USB".
                       // A null port throws NullReferenceException at port.Equals, which is
                       // rethrown by the last catch.
                       if (rgstrPorts.GetLowerBound(0) <= Array.IndexOf(rgstrPorts, port) || port.Equals("USB"))
                       {
                           // First phase: reuse the device from an earlier connection with its
                           // stored baud. A failed probe nulls m_device, which also ends the loop,
                           // so that device gets one attempt before a fresh one is built below.
                           if (m_device != null && m_baud != 0)
                           {
                               for (int i = 0; i < 3 && m_device != null; i++)
                               {
                                   if (!m_isCancelled)
                                   { 
                                       if(m_device.FindDevice(port, m_baud) == true)
                                       {
                                           if (!m_isCancelled)
                                           {
                                               m_port = port;
                                               if (OnDevConEvent != null)
                                                    OnDevConEvent(this, new DevConnectedEventArgs(DEVICE_CONNECTED, m_deviceType, m_port, m_strDevName, m_firmwareVersion));
                                           }
                                           else
                                           {
                                               if (OnCommsMsgEvent != null)
                                                    OnCommsMsgEvent(this, new MessageEventArgs(DeviceFactory.MessageType.E_SEARCHCANCELLED));
                                           }

                                           return m_device;
                                       }
                                       else 
                                       {
                                            m_device = null;
                                       }
                                   }
                                   else
                                   {
                                       if (OnCommsMsgEvent != null)
                                            OnCommsMsgEvent(this, new MessageEventArgs(DeviceFactory.MessageType.E_SEARCHCANCELLED));

                                       return m_device;
                                   }
                               }
                           }
                           else
                           {
                               // With no usable earlier device, both the device and the baud are
                               // cleared so the switch below starts fresh.
                               m_device = null;
                               m_baud = 0;
                           }                           
                           // Chooses the class and baud from the requested type. Example:
                           // DT_MICROLAB gives FenvoRo at 38400, DT_MICROLAB_MK8 gives FenvoRo at
                           // 115200, and DT_NONE leaves m_device null so only DeviceSearch runs.
                           switch (dev)
                           {
                               case EDeviceType.DT_SPIROPRO:
                                   m_device = new SpiroPro();
                                   m_baud = 19200;
                                   break;

                               case EDeviceType.DT_FLOWSCREEN:
                                   m_device = new FlowScreen();
                                   m_baud = 115200;
                                   break;

                               case EDeviceType.DT_ULTRA_SONIC_SENSOR:
                                   m_device = new UltraSonicSensor();
                                   m_baud = 115200;
                                   break;

                               case EDeviceType.DT_SPIROUSB:
                               case EDeviceType.DT_MICROLOOP:
                               case EDeviceType.DT_MICROLAB:
                               case EDeviceType.DT_MICRODL:
                               case EDeviceType.DT_MICROPLUS:
                               case EDeviceType.DT_MICROGP:
                               case EDeviceType.DT_SPIROUSB2:
                               case EDeviceType.DT_PULSE_TRACE_1000:
                                   m_device = new FenvoRo();
                                   m_baud = 38400;
                                   break;
                               case EDeviceType.DT_SUPERSPIRO2:
                               case EDeviceType.DT_MICROLAB_MK8:
                               case EDeviceType.DT_MICROLOOP_MK8:
                               case EDeviceType.DT_PULSE_TRACE_2:
                                   m_device = new FenvoRo();
                                   m_baud = 115200;
                                   break;
                               case EDeviceType.DT_NONE:
                               default:
                                   m_device = null;
                                   break;
                           }
                           if (m_device != null)
                           {
                               // Up to three probes on the requested port. Unlike the first phase,
                               // a failure keeps the device, so all three attempts run before the
                               // fallback.
                               for (int i = 0; i < 3 && m_device != null; i++)
                               {
                                   if (!m_isCancelled)
                                   {
                                       if (m_device.FindDevice(port, m_baud) == true)
                                       {
                                           // If a cancel arrives while FindDevice succeeds, the
                                           // found device is still returned. In that case
                                           // E_SEARCHCANCELLED is reported instead of a
                                           // connection, and m_port is left unchanged.
                                           if (!m_isCancelled)
                                           {
                                               m_port = port;
                                               if (OnDevConEvent != null)
                                                    OnDevConEvent(this, new DevConnectedEventArgs(DEVICE_CONNECTED, m_deviceType, m_port, m_strDevName, m_firmwareVersion));
                                           }
                                           else
                                           {
                                               if (OnCommsMsgEvent != null)
                                                    OnCommsMsgEvent(this, new MessageEventArgs(DeviceFactory.MessageType.E_SEARCHCANCELLED));
                                           }
                                           return m_device;
                                       }
                                   }
                                   else
                                   {
                                       if (OnCommsMsgEvent != null)
                                            OnCommsMsgEvent(this, new MessageEventArgs(DeviceFactory.MessageType.E_SEARCHCANCELLED));
                                       return m_device;
                                   }
                               }
                           }
                           // Last resort when the requested port and type fail. DeviceSearch
                           // replaces m_device and raises its own OnDevConEvent.
                           if (DeviceSearch() == true)
                           {
                               return m_device;
                           }
                           m_device = null;
                           return null;
                       }
                       else
                       {
                           if (DeviceSearch() == true)
                           {
                               return m_device;
                           }
                           m_device = null;
                           return null;
                       }

                   }


               }
           }
           
            catch (Win32Exception) 
            { m_device = null;
              // These four exception types end the attempt with m_device cleared and null
              // returned; any other exception is rethrown to the caller.
              return null;}

            catch (IndexOutOfRangeException) 
            { m_device = null;
              return null;}

            catch (ArgumentNullException) 
            { m_device = null;
              return null;}

            catch (RankException) 
            { m_device = null;
              return null;}

            catch (Exception e) 
            {
                throw e;
            }
       }

       /// <summary>
       /// Tries each device class in EDevObject order (FenvoRo, SpiroPro, FlowScreen), first on
       /// "USB" and then on every sorted serial port at each rate in m_nBaudRates, stopping at the
       /// first answer. Example: with ports COM1 and COM3 and no device attached, 3 classes × (1
       /// USB + 2 ports × 3 rates) makes 21 probes before the not-connected event.
       /// </summary>
       public bool DeviceSearch()
       {
           //Code Provides intermittent warning fix

           string[] rgstrPorts = null;

           try
           {
               rgstrPorts = SerialPort.GetPortNames();
           }
           catch (Exception except)
           {
               throw (except);
           }

           SortComPorts(ref rgstrPorts);

           // A Win32Exception thrown anywhere in this block makes the method return false without
           // raising the not-connected event, and m_device may then still hold the class being
           // tried.
           try
           {
               // Cleared before the loop; each pass below replaces it with a new instance of the
               // class being tried.
               m_device = null;

               for (int devType = 0; devType < (int)EDevObject.NUM_DEVS; devType++)
               {
                   switch (devType)
                   {
                       case (int)EDevObject.DT_FENVORO:
                           m_device = new FenvoRo();
                           break;

                       case (int)EDevObject.DT_SPIROPRO:
                           m_device = new SpiroPro();
                           break;

                       case (int)EDevObject.DT_FLOWSCREEN:
                           m_device = new FlowScreen();
                           break;
                   }

                   if (m_device != null)
                   {
                       // USB is probed with whatever m_baud already holds, which is 0 before any
                       // connection. A USB success leaves m_baud unchanged.
                       m_port = "USB";

                       // Baud 0 in this progress event marks the USB probe.
                       if (OnDevSearchEvent != null)
                           OnDevSearchEvent(this, new DevSearchEventArgs(m_port, 0, m_device.ToString()));
                       if (m_isCancelled == false)
                       {
                           if (m_device.FindDevice(m_port, m_baud) == true)
                           {
                               if (!m_isCancelled)
                               {
                                   if (OnDevConEvent != null)
                                       OnDevConEvent(this, new DevConnectedEventArgs(DEVICE_CONNECTED, m_deviceType, m_port, m_strDevName, m_firmwareVersion));
                                   return true;
                               }
                               else
                               {
                                   if (OnCommsMsgEvent != null)
                                       OnCommsMsgEvent(this, new MessageEventArgs(DeviceFactory.MessageType.E_SEARCHCANCELLED));
                                   return false;
                               }

                           }
                           else
                           {
                               // Cleared so that a failed sweep ends with an empty port, which the
                               // not-connected event below then carries.
                               m_port = string.Empty;

                               // Ports are the outer loop and rates the inner one: for COM1 and
                               // COM3 the order is COM1 at 115200, 38400, 19200, then COM3 at
                               // 115200, and so on.
                               foreach (string port in rgstrPorts)
                               {
                                   foreach (int baud in m_nBaudRates)
                                   {
                                       if (OnDevSearchEvent != null)
                                           OnDevSearchEvent(this, new DevSearchEventArgs(port, baud, m_device.ToString()));

                                       // Checked before each probe. A cancel stops the whole
                                       // search, not only the current device class.
                                       if (m_isCancelled == false)
                                       {
                                           if (m_device.FindDevice(port, baud) == true)
                                           {
                                               m_port = port;
                                               m_baud = baud;
                                               if (OnDevConEvent != null)
                                                   OnDevConEvent(this, new DevConnectedEventArgs(DEVICE_CONNECTED, m_deviceType, m_port, m_strDevName, m_firmwareVersion));
                                               return true;
                                           }
                                           else
                                           {
                                               continue;
                                           }
                                       }
                                       else
                                       {
                                           if (OnCommsMsgEvent != null)
                                               OnCommsMsgEvent(this, new MessageEventArgs(DeviceFactory.MessageType.E_SEARCHCANCELLED));
                                           return false;
                                       }
                                   }
                               }
                           }
                       }
                       else
                       {
                           if (OnCommsMsgEvent != null)
                               OnCommsMsgEvent(this, new MessageEventArgs(DeviceFactory.MessageType.E_SEARCHCANCELLED));
                           return false;
                       }
                   }
               }

               // Reached only when every class failed on USB and on every port and rate; m_port is
               // empty here after the last sweep.
               m_device = null;
               m_deviceType = DeviceFactory.EDeviceType.DT_NONE;

               if (OnDevConEvent != null && OnDevConEvent != null)
                   OnDevConEvent(this, new DevConnectedEventArgs(DEVICE_NOT_CONNECTED, m_deviceType, m_port, m_strDevName, m_firmwareVersion));
               return false;
           }
           catch (Win32Exception) { return false; }
       }

       /// <summary>
       /// Static: stores the object in Device.LanguageText.textSource for the whole process; this
       /// class never reads it back.
       /// </summary>
       public static void SetTextSource(object source)
       {
           Device.LanguageText.textSource = source;
       }

       /// <summary>
       /// Upload, UploadAll, UploadSingle and Live detach and then reattach each handler, so
       /// repeated calls keep exactly one subscription from this factory. Removing a handler that
       /// is not attached does nothing, and with no device the call is skipped.
       /// </summary>
       public void Upload(int moduleNum)
       {
           try
           {
               if (m_device != null)
               {
                   DeviceInterface.XmlDataEvent -= new EventHandler<EventArgs>(GetData);
                   DeviceInterface.XmlDataEvent += new EventHandler<EventArgs>(GetData);

                   DeviceInterface.PatientEvent -= new EventHandler<EventArgs>(NumPatient);
                   DeviceInterface.PatientEvent += new EventHandler<EventArgs>(NumPatient);

                   // Uses the port and baud stored by whichever connect path found the device.
                   m_device.Upload(m_port, m_baud, moduleNum);
               }
           }
           catch (Exception e)
           {
               throw (e);
           }
       }

       public void UploadAll(int moduleNum)
       {
           moduleNum = 0;
           try
           {
               if (m_device != null)
               {
                   DeviceInterface.XmlDataEvent -= new EventHandler<EventArgs>(GetData);
                   DeviceInterface.XmlDataEvent += new EventHandler<EventArgs>(GetData);

                   DeviceInterface.PatientEvent -= new EventHandler<EventArgs>(NumPatient);
                   DeviceInterface.PatientEvent += new EventHandler<EventArgs>(NumPatient);

                   m_device.UploadAll(m_port, m_baud, moduleNum);
               }
           }
           catch (Exception e)
           {
               throw (e);
           }
       }

       /// <summary>
       /// The id selects the record to fetch. uploadMethod and moduleNum are passed to the device
       /// unchanged, along with the stored port and baud.
       /// </summary>
       public void UploadSingle(string id, int uploadMethod, int moduleNum)
       {
           try
           {
               if (m_device != null)
               {
                   DeviceInterface.XmlDataEvent -= new EventHandler<EventArgs>(GetData);
                   DeviceInterface.XmlDataEvent += new EventHandler<EventArgs>(GetData);

                   DeviceInterface.PatientEvent -= new EventHandler<EventArgs>(NumPatient);
                   DeviceInterface.PatientEvent += new EventHandler<EventArgs>(NumPatient);

                   m_device.UploadSingle(m_port, m_baud, id, uploadMethod, moduleNum);
               }
           }
           catch (Exception e)
           {
               throw (e);
           }
       }

       /// <summary>
       /// OnLiveEvent fires only after Live or Calibration has attached LiveData, and
       /// OnTidalStableEvent only after Live has run.
       /// </summary>
       public void Live(int examType, int liveMethod)
       {
           try
           {
               if (m_device != null)
               {
                   DeviceInterface.XmlDataEvent -= new EventHandler<EventArgs>(GetData);
                   DeviceInterface.XmlDataEvent += new EventHandler<EventArgs>(GetData);

                   DeviceInterface.LivePointEvent -= new EventHandler<EventArgs>(LiveData);
                   DeviceInterface.LivePointEvent += new EventHandler<EventArgs>(LiveData);

                   DeviceInterface.BreathingStableEvent -= new EventHandler<EventArgs>(TidalStable);
                   DeviceInterface.BreathingStableEvent += new EventHandler<EventArgs>(TidalStable);

                   // Set before the device's Live call, so that call runs with Spirometry as its
                   // exam type.
                   m_device.ExamType = DeviceFactory.EExamType.Spirometry;
                   m_device.Live(m_port, m_baud, liveMethod);
               }
           }
           catch (Exception e)
           {
               throw (e);
           }
       }

       /// <summary>
       /// Passes the data unchanged with the stored port and baud; no handler is attached, and
       /// nothing happens without a device.
       /// </summary>
       public void DeviceConfiguration(string data)
       {
           try
           {
               if (m_device != null)
               {
                  m_device.DeviceConfig(m_port, m_baud, data);
               }
           }
           catch (Exception e)
           {
               throw (e);
           }
       }

       /// <summary>
       /// Attaches LiveData as well as CalibrationData, so live points sent during calibration also
       /// reach OnLiveEvent.
       /// </summary>
       public void Calibration(int manoeuvreType)
       {
           try
           {
               if (m_device != null)
               {
                   DeviceInterface.LivePointEvent  -= new EventHandler<EventArgs>(LiveData);
                   DeviceInterface.LivePointEvent  += new EventHandler<EventArgs>(LiveData);

                   DeviceInterface.CalibrationEvent -= new EventHandler<EventArgs>(CalibrationData);
                   DeviceInterface.CalibrationEvent += new EventHandler<EventArgs>(CalibrationData);

                   m_device.Calibration(m_port, m_baud, manoeuvreType);
               }
           }
           catch (Exception e)
           {
               throw (e);
           }
       }

       /// <summary>
       /// Attaches the handler that raises OnIdLengthExceededEvent, so that event fires only after
       /// this method has run once.
       /// </summary>
       public void DownloadTodayList(string data)
       {
           try
           {
               if (m_device != null)
               {
                   DeviceInterface.IdExceededMaxLength -= new EventHandler<EventArgs>(DeviceInterface_IdExceededMaxLength);
                   DeviceInterface.IdExceededMaxLength += new EventHandler<EventArgs>(DeviceInterface_IdExceededMaxLength);
                   m_device.DownloadTodayList(m_port, m_baud, data);
               }
           }
           catch (Exception e)
           {
               throw (e);
           }

       }

       private void DeviceInterface_IdExceededMaxLength(object sender, EventArgs e)
       {
           if (OnIdLengthExceededEvent != null)
               OnIdLengthExceededEvent(this, e);
       }

       /// <summary>
       /// CLSCompliant(false) is needed because ulong is not a CLS type while the assembly declares
       /// itself compliant. With no device this returns 0, so every DEV_* mask test fails. Example:
       /// (GetCapabilities() &amp; DEV_SUPPORT_MVV) != 0 checks bit 16384.
       /// </summary>
       [CLSCompliant(false)]
       public static ulong GetCapabilities()
       {
           ulong temp = 0;
           if (m_device != null)
           {
               temp = m_device.GetCapabilities();
           }

           
           return temp;
       }

       /// <summary>
       /// Unlike the other operations, attaches no handler and has no try block, so exceptions pass
       /// straight to the caller.
       /// </summary>
       public void SynchroniseClock()
       {
           if (m_device != null)
           {
               m_device.SynchroniseClock(m_port, m_baud);
           }
       }

       /// <summary>
       /// The three cancel methods are static because the device is static. They can be called
       /// without the factory that connected it and do nothing when no device is held.
       /// </summary>
       public static void LiveCancel()
       {
           if (m_device != null)
               m_device.LiveCancel();
       }

       public static void UploadCancel()
       {
           if (m_device != null)
               m_device.UploadCancel();
       }

       public static void DownloadCancel()
       {
           if (m_device != null)
           {
               m_device.DownloadCancel();
           }
       }

       /// <summary>
       /// Only sets the flag; the search loops see it at their next check.
       /// </summary>
       public void SearchCancel()
       {
           m_isCancelled = true;
       }

       /// <summary>
       /// Attaches the forwarders before asking the device, so the history and module results it
       /// raises reach OnVersionHistoryEvent and OnInstalledModulesEvent.
       /// </summary>
       public void GetModulesAndHistory()
       {
           try
           {
               if (m_device != null)
               {

                   DeviceInterface.VersionHistoryEvent -= new EventHandler<EventArgs>(DeviceInterface_VersionHistoryEvent);
                   DeviceInterface.VersionHistoryEvent += new EventHandler<EventArgs>(DeviceInterface_VersionHistoryEvent);

                   DeviceInterface.InstalledModulesEvent -= new EventHandler<EventArgs>(DeviceInterface_InstalledModulesEvent);
                   DeviceInterface.InstalledModulesEvent += new EventHandler<EventArgs>(DeviceInterface_InstalledModulesEvent);

                   m_device.GetModulesAndHistory(m_port, m_baud);
               }
           }
           catch
           {

               throw;
           }
       }
       /// <summary>
       /// Attaches the four progress forwarders, then passes the three flags, the upgrade file
       /// path, the port and the baud to the device's UpgradeDevice.
       /// </summary>
       public void DownloadUpgradeFiles(bool isDownloadKernel, bool isFormatDevice, bool isSetRTC, string pathToUpgradeFile)
       {
           try
           {
               if (m_device != null)
               {
                   DeviceInterface.NumberOfKernelSegsDownloadEvent -= new EventHandler<EventArgs>(DeviceInterface_NumberOfKernelSegsDownloadEvent);
                   DeviceInterface.NumberOfKernelSegsDownloadEvent += new EventHandler<EventArgs>(DeviceInterface_NumberOfKernelSegsDownloadEvent);

                   DeviceInterface.NumberOfModuleFileEvent -= new EventHandler<EventArgs>(DeviceInterface_NumberOfModuleFileEvent);
                   DeviceInterface.NumberOfModuleFileEvent += new EventHandler<EventArgs>(DeviceInterface_NumberOfModuleFileEvent);

                   DeviceInterface.NumberOfModuleFileSegmentsEvent -= new EventHandler<EventArgs>(DeviceInterface_NumberOfModuleFileSegmentsEvent);
                   DeviceInterface.NumberOfModuleFileSegmentsEvent += new EventHandler<EventArgs>(DeviceInterface_NumberOfModuleFileSegmentsEvent);

                   DeviceInterface.CurrentFileName -= new EventHandler<EventArgs>(DeviceInterface_CurrentFileName);
                   DeviceInterface.CurrentFileName += new EventHandler<EventArgs>(DeviceInterface_CurrentFileName);

                   m_device.UpgradeDevice(isDownloadKernel, isFormatDevice, isSetRTC, pathToUpgradeFile, m_port, m_baud);
               }
           }
           catch
           {
               throw;
           }
       }

       /// <summary>
       /// Clears the device's whole history and adds one clone, so afterwards the list holds
       /// exactly this entry. Without a device nothing is stored.
       /// </summary>
       public void SetVersionHistory(string sVersionKeyword, string iVersionNumber, DateTime versionDateTime)
       {
           if (m_device != null)
           {
                m_device.VersionHistory.Clear();
                DeviceVersionHistory tempVerHistory = new DeviceVersionHistory();
                tempVerHistory.VersionKeyword = sVersionKeyword;
                tempVerHistory.VersionNumber = iVersionNumber;
                tempVerHistory.VersionDateTime = versionDateTime;

                m_device.VersionHistory.Add(tempVerHistory.Clone());
           }
       }

       public DeviceInterface SearchUSB()
       {
          // Replaces the shared device before probing. m_baud is not updated, so later operations
          // pass the baud stored by an earlier connection.
          m_device = new FenvoRo();

          string port = "USB";

          // Always probes the FenvoRo family on "USB" at 115200; on failure the not-connected
          // event reports "COM1".
          if ((m_device != null) && (m_device.FindDevice(port, 115200) == true))
          {
             m_port = port;

             if (OnDevConEvent != null)
                 OnDevConEvent(this, new DevConnectedEventArgs(DEVICE_CONNECTED, m_deviceType, m_port, m_strDevName, m_firmwareVersion));
             
             return m_device;
          }
          else
          {
             m_device = null;
             m_deviceType = DeviceFactory.EDeviceType.DT_NONE;
             if (OnDevConEvent != null)
                 OnDevConEvent(this, new DevConnectedEventArgs(DEVICE_NOT_CONNECTED, m_deviceType, "COM1", m_strDevName, m_firmwareVersion));
             return m_device;
          }
       }

       /// <summary>
       /// m_port and m_baud are stored only when FenvoRo accepts the name and port. On failure they
       /// keep their earlier values, while m_device already holds the new FenvoRo.
       /// </summary>
       public bool SetDeviceManually(string sDeviceName, string sPort)
       {
           m_device = new FenvoRo();

           int nBaud = 0;

           // Names not listed leave nBaud at 0; whether that connects is left to
           // FenvoRo.SetDeviceManually.
           switch (sDeviceName)
           {
               case "MicroLoop Mk6":
               case "MicroLab Mk6":
               case "PulseTrace 1000":
                   nBaud = 38400;
                   break;

               case "MicroLab Mk8":
               case "MicroLoop Mk8":
               case "Pulse Trace 2":
               case "SuperSpiro":
                   nBaud = 115200;
                   break;

               default:
                   break;              
               
           }

           if (m_device.SetDeviceManually(sDeviceName, sPort, nBaud))
           {
               m_port = sPort;
               m_baud = nBaud;

               if (OnDevConEvent != null)
                   OnDevConEvent(this, new DevConnectedEventArgs(DEVICE_CONNECTED, m_deviceType, m_port, m_strDevName, m_firmwareVersion));
               
               return true;
           }

           return false;
       }





       #endregion

       #region Event Handling

       /// <summary>
       /// Handles DeviceEvent; the cast throws InvalidCastException for any other argument type.
       /// The values stored here are the ones the next DevConnectedEventArgs carries.
       /// </summary>
       void GetDeviceType(object sender, EventArgs devDetails)
       {
          DeviceEventArgs response = (DeviceEventArgs)devDetails;

          m_strDevName = response.DeviceName;
          m_deviceType = response.DeviceType;
          m_firmwareVersion = response.FirmwareVersion;
       }

       /// <summary>
       /// Forwards every DeviceInterface message with its original arguments to OnCommsMsgEvent. A
       /// subscriber's exception is rethrown to whoever raised the message.
       /// </summary>
       void GetDeviceMessage(object sender, EventArgs msgType)
       {
           try
           {
               if (OnCommsMsgEvent != null)
                   OnCommsMsgEvent(this, msgType);
           }
           catch (Exception e)
           {
               throw (e);
           }
       }

       /// <summary>
       /// Forwards exam data. Both catch clauses rethrow, so a subscriber's exception reaches
       /// whoever raised XmlDataEvent.
       /// </summary>
       void GetData(object sender, EventArgs data)
       {
           try
           {
               if (OnExamDataEvent != null)
                   OnExamDataEvent(this, data);
           }
           catch (InvalidOperationException expect)
           {
               throw expect;
           }
           catch (Exception e)
           {
               throw e;
           }
       }

       /// <summary>
       /// NumPatient, LiveData, CalibrationData and TidalStable pass their arguments through
       /// unchanged, with this factory as sender.
       /// </summary>
       void NumPatient(object sender, EventArgs nNumPats)
       {
          if (OnPatientEvent != null)
              OnPatientEvent(this, nNumPats);
       }

       void LiveData(object sender, EventArgs liveData)
       {
          if (OnLiveEvent != null)
              OnLiveEvent(this, liveData);
       }

       void CalibrationData(object sender, EventArgs calibData)
       {
          if (OnCalibrationEvent != null)
              OnCalibrationEvent(this, calibData);
       }
       void TidalStable(object sender, EventArgs time)
       {
          if (OnTidalStableEvent != null)
              OnTidalStableEvent(this, time);
       }


       /// <summary>
       /// A subscriber's exception is wrapped in a plain Exception whose message is the original's
       /// ToString text, so callers cannot catch it by its original type. The installed-modules
       /// forwarder below does the same.
       /// </summary>
       void DeviceInterface_VersionHistoryEvent(object sender, EventArgs unitData)
       {
           try
           {
               if (OnVersionHistoryEvent != null)
                   OnVersionHistoryEvent(this, unitData);
           }
           catch (Exception e)
           {
               throw new Exception(e.ToString()); 
           }
       }

       void DeviceInterface_InstalledModulesEvent(object sender, EventArgs unitData)
       {
           try
           {
               if (OnInstalledModulesEvent != null)
                   OnInstalledModulesEvent(this, unitData);
           }
           catch (Exception e)
           {
               throw new Exception(e.ToString()); 
           }
       }

       /// <summary>
       /// The four upgrade forwarders map kernel segments to OnNumFileSegments, module-file
       /// segments to OnNumModuleFileSegments, module files to OnNumModuleFile and file names to
       /// OnCurrentFileName.
       /// </summary>
       void DeviceInterface_NumberOfKernelSegsDownloadEvent(object sender, EventArgs e)
       {
           try
           {
               if (OnNumFileSegments != null)
                   OnNumFileSegments(this, e);
           }
           catch (Exception except)
           {
               throw except;
           }
       }

       void DeviceInterface_NumberOfModuleFileSegmentsEvent(object sender, EventArgs e)
       {
           try
           {
               if (OnNumModuleFileSegments != null)
                   OnNumModuleFileSegments(this, e);
           }
           catch (Exception except)
           {
               throw except;
           }
       }

       void DeviceInterface_NumberOfModuleFileEvent(object sender, EventArgs e)
       {
           try
           {
               if (OnNumModuleFile != null)
                   OnNumModuleFile(this, e);
           }
           catch (Exception except)
           {
               throw except;
           }
       }

       void DeviceInterface_CurrentFileName(object sender, EventArgs e)
       {
           try
           {
               if (OnCurrentFileName != null)
                   OnCurrentFileName(this, e);
           }
           catch (Exception except)
           {
               throw except;
           }
       }

       #endregion

       #region Utility Functions

       /// <summary>
       /// Keeps only names the probes can use and orders them. Example on Windows: {"COM10",
       /// "COM2", "LPT1", "COM"} becomes {"COM2", "COM10"}. An ordinal sort would put COM10 first,
       /// which is why the comparer below parses the numbers.
       /// </summary>
       void SortComPorts(ref string[] rgstrPorts)
       {
          // Other platforms name their serial ports as device files (/dev/ttyS0, /dev/ttyUSB0):
          // every one of those is kept, in name order.
          if (Environment.OSVersion.Platform == PlatformID.Unix)
          {
             Array.Sort(rgstrPorts, StringComparer.Ordinal);
             return;
          }

          // Remove any Port value that does not start with COM followed by a number
          ArrayList lstOfPorts = new ArrayList();
          lstOfPorts.AddRange(rgstrPorts);

          // After a removal, idx steps back so the element that slid into this slot is checked
          // next. RemoveAt(IndexOf) hits this slot because every earlier entry passed the checks
          // and so cannot equal a rejected name.
          for (int idx = 0; idx < lstOfPorts.Count; idx++)
          {
             string strPort = (string)lstOfPorts[idx];

             if (!strPort.StartsWith("COM"))
             {
                lstOfPorts.RemoveAt(lstOfPorts.IndexOf(strPort));
                idx--;
                continue;
             }

             try
             {
                // Parsed only to test the suffix. A FormatException for "COMX" or "COM", or an
                // OverflowException for a number beyond int range, drops the name.
                int nPort = int.Parse(strPort.Substring(3));
             }
             catch
             {
                lstOfPorts.RemoveAt(lstOfPorts.IndexOf(strPort));
                idx--;
                continue;
             }
          }
          // Every remaining name now parses, so the comparer below cannot fail on a suffix.
          rgstrPorts = (string[])lstOfPorts.ToArray(typeof(string));

          try
          {
             // Ordered by port number, so COM3 (3) sorts before COM12 (12).
             Array.Sort(rgstrPorts, delegate(string strA, string strB)
             {
                int nPortA = int.Parse(strA.Substring(3));
                int nPortB = int.Parse(strB.Substring(3));

                return nPortA.CompareTo(nPortB);
             }
                        );
          }
          catch (Exception e)
          {
              throw e;
          }

       }
       #endregion

    }
}
