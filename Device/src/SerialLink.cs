/*
 * Wraps one serial port as a CommsLink, with 8 data bits, no parity and one stop bit. OpenPort
 * configures and opens the port, and Send writes to it synchronously. Receive returns at once and
 * hands the read to a worker thread, which reports its outcome only through OnCommsLinkEvent as
 * RX_DONE or RX_TIMEOUT. Because the port object is static, every instance shares one port, so
 * opening it through one instance closes it for the others.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace Device
{
    /// <summary>
    /// 串口的封装类
    /// </summary>
    class SerialLink : CommsLink
    {
        /// <summary>
        /// Static, so every SerialLink instance reads, writes, opens and closes this same port.
        /// </summary>
        private static SerialPort m_port = new SerialPort();

        #region 继承基类函数

        /// <summary>
        /// 打开串口
        /// <param name="port">串口名</param>
        /// <param name="baud_rate">波特率</param>
        /// <returns>为true时，操作成功；为false时，操作失败</returns>
        /// </summary>
        public override bool OpenPort(string port, int baud_rate)
        {
            // Closing first lets PortName and BaudRate be set, since SerialPort rejects a new
            // PortName while the port is open.
            ClosePort();
            try
            {
                m_port.PortName = port;
                m_port.BaudRate = baud_rate;
            }
            catch (System.InvalidOperationException)
            {
                return false;
            }
            catch (System.IO.IOException)
            {
                return false;
            }
            try
            {
                m_port.DataBits = 8;
                m_port.Parity = Parity.None;
                m_port.StopBits = StopBits.One;
                m_port.Open();
            }
            catch (System.IO.IOException)
            {
                // An IOException on the first Open gets exactly one retry with the same settings
                // after a close; a second IOException returns false.
                try
                {
                    ClosePort();
                    m_port.PortName = port;
                    m_port.BaudRate = baud_rate;
                    m_port.DataBits = 8;
                    m_port.Parity = Parity.None;
                    m_port.StopBits = StopBits.One;
                    m_port.Open();
                }
                catch (System.IO.IOException)
                {
                    return false;
                }
            }
            catch (System.UnauthorizedAccessException)
            {
                return false;
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 关闭串口
        /// </summary>
        public override void ClosePort()
        {
            // Errors during close are swallowed, so callers such as OpenPort can close whatever
            // state the port is in.
            try
            {
                if (m_port.IsOpen)
                {
                    m_port.Close();
                }
            }
            catch (System.InvalidOperationException)
            {
            }
            catch (System.IO.IOException)
            {
            }
        }

        /// <summary>
        /// 当发生超时事件后，是否需要终止正在接受数据
        /// <returns>为true时，终止接受数据；为false时，否</returns>
        /// </summary>
        public override bool TerminateReader()
        {
            // Always true, so a timeout always stops the pending read.
            return true;
        }

        /// <summary>
        /// 串口发送操作
        /// <param name="buf">数据buffer</param>
        /// <param name="len">发送数据的长度</param>
        /// <returns>为true时，操作成功；为false时，操作失败</returns>
        /// </summary>
        public override bool Send(byte[] buf, int len)
        {
            if (m_port.IsOpen)
            {
                try
                {
                    // Gives each write one second; a TimeoutException then returns false and no
                    // TX_DONE is raised.
                    m_port.WriteTimeout = 1000;
                    m_port.Write(buf, 0, len);
                    // TX_DONE fires only after Write has returned, which means the bytes reached
                    // the driver's output buffer.
                    OnCommsLinkEvent(new CommsEventArgs(Comms.CommsMessageType.COMMS_TX_DONE));
                }
                catch (System.InvalidOperationException)
                {
                    return false;
                }
                catch (System.TimeoutException)
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 串口接受操作
        /// <param name="buf">数据缓冲区</param>
        /// <param name="OffSet">缓冲区偏移</param>
        /// <param name="len">接受数据的长度</param>
        /// <param name="timer">超时时间</param>
        /// <returns>为true时，操作成功；为false时，操作失败</returns>
        /// </summary>
        public override bool Receive(byte[] buf, int OffSet, int len, int timer)
        {
            // True means only that the reader thread started; whether the data arrived is reported
            // later by an event from ReadData.
            if (m_port.IsOpen)
            {
                try
                {
                    Thread port_reader = new Thread(new ParameterizedThreadStart(ReadData));
                    // Copies the caller's UI culture so the worker formats any localized text the
                    // same way as the caller.
                    port_reader.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
                    port_reader.Start((object)(new ReadBuffer(buf, OffSet, len, timer)));
                }
                catch (System.ArgumentNullException)
                {
                    return false;
                }
                catch (System.Threading.ThreadStateException)
                {
                    return false;
                }
                catch (System.InvalidOperationException)
                {
                    return false;
                }
                catch (System.OutOfMemoryException)
                {
                    return false;
                }
                catch
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 读取串口数据的线程
        /// <param name="data">传入的参数</param>
        /// </summary>
        private void ReadData(object data)
        {
            // The worker fills the caller's buffer at tmp_OffSet, so the caller must not reuse
            // that buffer until an RX event arrives.
            ReadBuffer readbuffer = (ReadBuffer)data;
            DateTime start = DateTime.Now;
            TimeSpan span = DateTime.Now - start;
            try
            {
                // Polls about every millisecond until len bytes are waiting or the time limit in
                // milliseconds passes. For example, with len 10 and timer 500, if only 6 bytes are
                // waiting at 500 ms, the loop exits.
                while ((m_port.BytesToRead < readbuffer.tmp_len) && (span.TotalMilliseconds < readbuffer.tmp_timer))
                {
                    System.Threading.Thread.Sleep(1);
                    span = DateTime.Now - start;
                }
                // Reads only when the full count is waiting, so a timeout leaves any partial bytes
                // in the port for later reads.
                if (m_port.BytesToRead >= readbuffer.tmp_len)
                {
                    // A short Read is reported as a timeout rather than as a partial success.
                    if (m_port.Read(readbuffer.tmp_buf, readbuffer.tmp_OffSet, readbuffer.tmp_len) != readbuffer.tmp_len)
                        OnCommsLinkEvent(new CommsEventArgs(Comms.CommsMessageType.COMMS_RX_TIMEOUT));
                    else
                        OnCommsLinkEvent(new CommsEventArgs(Comms.CommsMessageType.COMMS_RX_DONE));
                }
                else
                {
                    OnCommsLinkEvent(new CommsEventArgs(Comms.CommsMessageType.COMMS_RX_TIMEOUT));
                }
            }
            catch (System.IO.IOException)
            {
            }
            catch (System.InvalidOperationException)
            {
            }
        }

        public override bool ClearOutBuffer()
        {
            // Drains and discards the received bytes waiting in the port, even though the name
            // says out buffer. It always returns true.
            int n = m_port.BytesToRead;
            byte[] tmp_buf;
            if (n > 0)
            {
                tmp_buf = new byte[n];
                // Keeps reading until none remain, so bytes that arrive during the drain are
                // discarded too. Each read is capped at the buffer size, which is fixed from the
                // first count.
                while (m_port.BytesToRead != 0)
                {
                    m_port.Read(tmp_buf, 0, Math.Min(tmp_buf.Length, m_port.BytesToRead));
                    Thread.Sleep(1);
                    System.Array.Clear(tmp_buf, 0, tmp_buf.Length);
                }
            }
            return true;
        }

        #endregion

        /// <summary>
        /// Does nothing; the port is configured only when OpenPort is called.
        /// </summary>
        public SerialLink()
        {
        }
    }
}
