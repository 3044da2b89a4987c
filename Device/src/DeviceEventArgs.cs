using System;

namespace Device
{
    /// <summary>
    /// A driver or factory message. ToString() is the MessageType member name (for example
    /// "E_UPGRADECOMPLETE") or the text it was made with; callers switch on it.
    /// </summary>
    public class MessageEventArgs : EventArgs
    {
        private DeviceFactory.MessageType m_message;
        private string m_text;

        public MessageEventArgs(DeviceFactory.MessageType type)
        {
            m_message = type;
            m_text = type.ToString();
        }

        public MessageEventArgs(string text)
        {
            m_text = text;
        }

        public DeviceFactory.MessageType Message
        {
            get { return m_message; }
        }

        public override string ToString()
        {
            return m_text;
        }
    }

    /// <summary>
    /// Connect result. ToString() is "message,port,name,(int)type,firmware", the order the Upgrade
    /// Utility splits on ','.
    /// </summary>
    public class DevConnectedEventArgs : EventArgs
    {
        public DevConnectedEventArgs(string message, DeviceFactory.EDeviceType type, string port, string deviceName, string firmwareVersion)
        {
            Message = message;
            DeviceType = type;
            Port = port;
            DeviceName = deviceName;
            FirmwareVersion = firmwareVersion;
        }

        public string Message { get; private set; }
        public DeviceFactory.EDeviceType DeviceType { get; private set; }
        public string Port { get; private set; }
        public string DeviceName { get; private set; }
        public string FirmwareVersion { get; private set; }

        public override string ToString()
        {
            return string.Format("{0},{1},{2},{3},{4}", Message, Port, DeviceName, (int)DeviceType, FirmwareVersion);
        }
    }

    /// <summary>
    /// One probe of a device search: the port, baud rate and driver being tried.
    /// </summary>
    public class DevSearchEventArgs : EventArgs
    {
        public DevSearchEventArgs(string port, int baud, string deviceName)
        {
            Port = port;
            Baud = baud;
            DeviceName = deviceName;
        }

        public string Port { get; private set; }
        public int Baud { get; private set; }
        public string DeviceName { get; private set; }

        public override string ToString()
        {
            return string.Format("Searching for {0} on {1} at {2}", DeviceName, Port, Baud);
        }
    }

    /// <summary>
    /// Raised by a driver that has identified its device; details are { EDeviceType, name,
    /// firmware } as every DeviceDetails() builds them, or null.
    /// </summary>
    public class DeviceEventArgs : EventArgs
    {
        public DeviceEventArgs(object[] details)
        {
            if (details != null)
            {
                DeviceType = (DeviceFactory.EDeviceType)details[0];
                DeviceName = (string)details[1];
                FirmwareVersion = (string)details[2];
            }
        }

        public DeviceFactory.EDeviceType DeviceType { get; private set; }
        public string DeviceName { get; private set; }
        public string FirmwareVersion { get; private set; }
    }

    /// <summary>
    /// The results XML of one patient (upload) or one test (live).
    /// </summary>
    public class ExamDataEventArgs : EventArgs
    {
        public ExamDataEventArgs(string xmlData)
        {
            XmlData = xmlData;
        }

        public string XmlData { get; private set; }

        public override string ToString()
        {
            return XmlData;
        }
    }

    /// <summary>
    /// One live point: volume in l, flow in l/s, time in s.
    /// </summary>
    public class LiveDataEventArgs : EventArgs
    {
        public LiveDataEventArgs(float volume, float flow, float time)
        {
            Volume = volume;
            Flow = flow;
            Time = time;
        }

        public float Volume { get; private set; }
        public float Flow { get; private set; }
        public float Time { get; private set; }

        public override string ToString()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0},{1},{2}", Volume, Flow, Time);
        }
    }

    /// <summary>
    /// The number of patients an upload is about to deliver.
    /// </summary>
    public class NumPatEventArgs : EventArgs
    {
        public NumPatEventArgs(int numberOfPatients)
        {
            NumberOfPatients = numberOfPatients;
        }

        public int NumberOfPatients { get; private set; }

        public override string ToString()
        {
            return NumberOfPatients.ToString();
        }
    }

    /// <summary>
    /// The result of a calibration check: expiratory and inspiratory volumes (l) and MMEF (l/s).
    /// </summary>
    public class CalibrationEventArgs : EventArgs
    {
        public CalibrationEventArgs(float expVolume, float inspVolume, float mmef)
        {
            ExpVolume = expVolume;
            InspVolume = inspVolume;
            Mmef = mmef;
        }

        public float ExpVolume { get; private set; }
        public float InspVolume { get; private set; }
        public float Mmef { get; private set; }

        public override string ToString()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0},{1},{2}", ExpVolume, InspVolume, Mmef);
        }
    }

    /// <summary>
    /// Tidal breathing has become stable at the given time (s).
    /// </summary>
    public class TidalStableEventArgs : EventArgs
    {
        public TidalStableEventArgs(float time)
        {
            Time = time;
        }

        public float Time { get; private set; }
    }

    /// <summary>
    /// Text read from the unit (installed modules, version history). ToString() is the text.
    /// </summary>
    public class UnitDataEventArgs : EventArgs
    {
        private string m_text;

        public UnitDataEventArgs(string text)
        {
            m_text = text;
        }

        public override string ToString()
        {
            return m_text ?? string.Empty;
        }
    }

    /// <summary>
    /// A count for the upgrade progress bars. ToString() is the bare number.
    /// </summary>
    public class NumFilesEventArgs : EventArgs
    {
        public NumFilesEventArgs(int count)
        {
            Count = count;
        }

        public int Count { get; private set; }

        public override string ToString()
        {
            return Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// A text such as the name of the file being sent. ToString() is the text.
    /// </summary>
    public class StringEventArgs : EventArgs
    {
        private string m_text;

        public StringEventArgs(string text)
        {
            m_text = text;
        }

        public override string ToString()
        {
            return m_text;
        }
    }

    /// <summary>
    /// A today-list patient ID that is longer than the device accepts.
    /// </summary>
    public class IDEventArgs : EventArgs
    {
        public IDEventArgs(string id, int maxLength)
        {
            ID = id;
            MaxLength = maxLength;
        }

        public string ID { get; private set; }
        public int MaxLength { get; private set; }

        public override string ToString()
        {
            return ID;
        }
    }
}
