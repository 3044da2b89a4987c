using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Device
{
    /// <summary>
    /// Link to a FenvoRo family device on USB, through the device file its driver offers. The
    /// file's name is read from the environment variable DEVICE_USB_PATH and defaults to the
    /// driver's device, \\.\mmusb-0 (on another platform it names, for example, a terminal).
    ///
    /// The file stays open for the life of the process and one thread reads it into a queue;
    /// OpenPort and ClosePort only switch delivery on and off. Bytes that arrive while the port is
    /// closed are dropped, as a closed port would, and a Receive still waiting when the port is
    /// closed or its reader terminated ends without an event. Send writes through a second stream
    /// on the same handle: a FileStream keeps one buffer for reading and writing, and the reading
    /// thread would reset a short packet out of it before it was flushed.
    /// </summary>
    class UsbLink : CommsLink
    {
        public const string USB_PATH_SETTING = "DEVICE_USB_PATH";
        private const string DEFAULT_USB_PATH = "\\\\.\\mmusb-0";

        private static FileStream m_stream;
        private static FileStream m_writer;
        private static string m_path;
        private static bool m_open;
        private static int m_generation;
        private static readonly List<byte> m_rxQueue = new List<byte>();

        public static string DevicePath
        {
            get { return Environment.GetEnvironmentVariable(USB_PATH_SETTING) ?? DEFAULT_USB_PATH; }
        }

        public override bool OpenPort(string port, int baud_rate)
        {
            ClosePort();
            string path = DevicePath;
            try
            {
                lock (m_rxQueue)
                {
                    if (m_stream == null || m_path != path)
                    {
                        if (m_stream != null)
                        {
                            m_stream.Dispose();
                        }
                        m_stream = OpenDevice(path);
                        m_writer = new FileStream(m_stream.SafeFileHandle, FileAccess.Write, 1);
                        m_path = path;
                        Thread reader = new Thread(ReadDevice);
                        reader.IsBackground = true;
                        reader.Start(m_stream);
                    }
                    m_open = true;
                }
            }
            catch (Exception)
            {
                m_stream = null;
                return false;
            }
            return true;
        }

        private static FileStream OpenDevice(string path)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                // FileStream refuses \\.\ device names, so the handle comes from CreateFile.
                SafeFileHandle handle = CreateFile(path, 0xC0000000, 0, IntPtr.Zero, 3, 0, IntPtr.Zero);
                if (handle.IsInvalid)
                {
                    throw new IOException("Cannot open " + path);
                }
                return new FileStream(handle, FileAccess.ReadWrite, 1);
            }
            return new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

        private static void ReadDevice(object data)
        {
            FileStream stream = (FileStream)data;
            byte[] buf = new byte[1024];
            try
            {
                int n;
                while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                {
                    lock (m_rxQueue)
                    {
                        if (stream != m_stream)
                        {
                            return;
                        }
                        if (m_open)
                        {
                            for (int i = 0; i < n; i++)
                            {
                                m_rxQueue.Add(buf[i]);
                            }
                            Monitor.PulseAll(m_rxQueue);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            // The device went away: the next OpenPort opens its file again.
            lock (m_rxQueue)
            {
                if (stream == m_stream)
                {
                    m_stream = null;
                }
            }
        }

        public override void ClosePort()
        {
            lock (m_rxQueue)
            {
                m_open = false;
                m_generation++;
                m_rxQueue.Clear();
                Monitor.PulseAll(m_rxQueue);
            }
        }

        public override bool IsOpen()
        {
            return m_open;
        }

        public override bool TerminateReader()
        {
            lock (m_rxQueue)
            {
                m_generation++;
                Monitor.PulseAll(m_rxQueue);
            }
            return true;
        }

        public override bool Send(byte[] buf, int len)
        {
            if (!m_open)
            {
                return false;
            }
            try
            {
                m_writer.Write(buf, 0, len);
                m_writer.Flush();
            }
            catch (Exception)
            {
                return false;
            }
            OnCommsLinkEvent(new CommsEventArgs(Comms.CommsMessageType.COMMS_TX_DONE));
            return true;
        }

        public override bool Receive(byte[] buf, int OffSet, int len, int timer)
        {
            if (!m_open)
            {
                return false;
            }
            int generation = m_generation;
            Thread port_reader = new Thread(() => WaitForData(new ReadBuffer(buf, OffSet, len, timer), generation));
            port_reader.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
            port_reader.IsBackground = true;
            port_reader.Start();
            return true;
        }

        /// <summary>
        /// Waits until len bytes are queued or the timer runs out (-1 waits for ever), then raises
        /// exactly one of COMMS_RX_DONE and COMMS_RX_TIMEOUT.
        /// </summary>
        private void WaitForData(ReadBuffer readbuffer, int generation)
        {
            DateTime end = DateTime.Now.AddMilliseconds(readbuffer.tmp_timer);
            lock (m_rxQueue)
            {
                while (m_rxQueue.Count < readbuffer.tmp_len && generation == m_generation)
                {
                    int wait = readbuffer.tmp_timer < 0 ? Timeout.Infinite : (int)(end - DateTime.Now).TotalMilliseconds;
                    if (readbuffer.tmp_timer >= 0 && wait <= 0)
                    {
                        break;
                    }
                    Monitor.Wait(m_rxQueue, wait);
                }
                if (generation != m_generation)
                {
                    return;
                }
                if (m_rxQueue.Count < readbuffer.tmp_len)
                {
                    OnCommsLinkEvent(new CommsEventArgs(Comms.CommsMessageType.COMMS_RX_TIMEOUT));
                    return;
                }
                m_rxQueue.CopyTo(0, readbuffer.tmp_buf, readbuffer.tmp_OffSet, readbuffer.tmp_len);
                m_rxQueue.RemoveRange(0, readbuffer.tmp_len);
            }
            OnCommsLinkEvent(new CommsEventArgs(Comms.CommsMessageType.COMMS_RX_DONE));
        }

        /// <summary>
        /// Discards whatever is waiting to be read. Always true.
        /// </summary>
        public override bool ClearOutBuffer()
        {
            lock (m_rxQueue)
            {
                m_rxQueue.Clear();
            }
            return true;
        }
    }
}
