using System;
using System.Runtime;
using System.IO;
using System.Threading;
using System.Xml;
using System.Globalization;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.Permissions;


namespace Device
{
    /// <summary>
    /// The recorded curves and results are static, loaded once by CheckForEmulatorFile and shared
    /// by every instance. Per-run state such as the timer and counters belongs to each instance.
    /// CheckForEmulatorFile must succeed before any operation runs, because the operations index
    /// those arrays.
    /// </summary>
    class EmulatedDevice : DeviceInterface
    {
        //Attributes for Status Icon and Timer for Emulator
        private NotifyIcon          m_notifyIcon;
        private System.Threading.Timer  m_timer;
        private int m_tickRunning;
        private int                 m_timerCounter;

        //Emulated Live Test data structure static array for Forced Test
        private static EmulatedLiveData[]   m_liveForcedTests;
        private static EmulatedLiveData[]   m_liveRelaxedTidalTests;
        private static EmulatedLiveData[]   m_liveRelaxedIvcTests;
        private static EmulatedLiveData[]   m_liveRelaxedEvcTests;

        //Emulated Live Test Variables
        private int                 m_testType;
        private int                 m_liveTestNumber;
        private int                 m_livePointCount;
        private string[]            m_liveTimeArray;
        private string[]            m_liveFlowArray;
        private string[]            m_liveVolumeArray;
        private string              m_liveXmlData;

        //Emulated Upload Variables
        private static string[]     m_uploadXmlData;

        //Emulated Calibration Variables
        private static int          m_calibLivePointCount;
        private static string[]     m_calibLiveTimeArray;
        private static string[]     m_calibLiveFlowArray;
        private static string[]     m_calibLiveVolumeArray;
        private static float        m_expVolume;
        private static float        m_inspVolume;
        private static float        m_mmef;


        /// <summary>
        /// </summary>
        /// This is the function that checks the local directory for a file that tells us to use the emulator
        /// NOTE: If the emulation file is there then we are using the Emulation mode medium
        public static bool CheckForEmulatorFile()
        {
            string sDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // A host may give BaseDirectory without its trailing separator.
            string sFilename = Path.Combine( sDirectory, "EmulatedDevice.xml" );

            if( File.Exists( sFilename ) )
            {
                try
                {
                    //Open the XML file
                    //Loop through the live data records to determine the number of entries
                    XmlDocument xmldoc = new XmlDocument();
                    // A missing element anywhere below throws NullReferenceException when its text
                    // is read. The catch turns it into a message and a false return.
                    xmldoc.Load( sFilename );

                    //Get the root element
                    XmlNode root = xmldoc.DocumentElement;

                    //Check the version of the emulator file.
                    string strVersion = root.Attributes["Version"].InnerText;
                    // The check is an exact string comparison, so any other value, including
                    // "1.00", is refused.
                    if( strVersion != "1.0" )
                    {
                        MessageBox.Show( "The located version of EmulatedDevice.xml is greater than that supported by the current Device.Dll" );
                        return false;
                    }

                    //Load in the live data configuration
                    XmlNode live = root.SelectSingleNode( "LiveEmulation" );

                    // FORCED TEST -- Load in the emulated test data
                    XmlNodeList forceTestList = live.SelectNodes( "LiveForcedTests/ForcedTest" );
                    // Every one of the four live test sets must hold at least one entry. Without
                    // that, the whole file is refused and the emulator is not used.
                    if( forceTestList.Count == 0 ) 
                        return false;

                    //Allocate space for static Emulated Live Test Array
                    m_liveForcedTests = new EmulatedLiveData[forceTestList.Count];

                    //Load in the forced emulated tests
                    int entryTestCount = 0;
                    foreach( XmlNode node in forceTestList  )
                    {
                        XmlNode node1 = node.SelectSingleNode( "LiveData/Time" );
                        XmlNode node2 = node.SelectSingleNode( "LiveData/Flow" );
                        XmlNode node3 = node.SelectSingleNode( "LiveData/Volume" );

                        //Check to make sure there is a count in the Node.
                        m_liveForcedTests[entryTestCount].LivePointCount = int.Parse( node.SelectSingleNode( "LiveData/NumberOfDataPoints" ).InnerText );

                        //Parse the Lists for the arrays
                        string[] timeArray = node1.InnerText.Split( new char[]{','} );
                        string[] flowArray = node2.InnerText.Split( new char[]{','} );
                        string[] volumeArray = node3.InnerText.Split( new char[]{','} );

                        m_liveForcedTests[entryTestCount].LiveTimeArray = timeArray;
                        m_liveForcedTests[entryTestCount].LiveFlowArray = flowArray;
                        m_liveForcedTests[entryTestCount].LiveVolumeArray = volumeArray;

                        //Check sanity of array
                        if( (m_liveForcedTests[entryTestCount].LiveTimeArray.Length != m_liveForcedTests[entryTestCount].LivePointCount)   ||
                            (m_liveForcedTests[entryTestCount].LiveFlowArray.Length != m_liveForcedTests[entryTestCount].LivePointCount)   ||
                            (m_liveForcedTests[entryTestCount].LiveVolumeArray.Length != m_liveForcedTests[entryTestCount].LivePointCount)    )
                            return false;
                            
                        //Get the XML post test result for the Patient ID
                        m_liveForcedTests[entryTestCount].XmlLiveResult = node.SelectSingleNode( "Results" ).InnerXml;
                        entryTestCount++;
                    }

                    // RELAXED TIDAL TEST -- Load in the emulated test data
                    forceTestList = live.SelectNodes( "LiveRelaxedTests/RelaxedTidalTest" );
                    // The same rules as the forced tests apply to each relaxed set below: there
                    // must be at least one entry and the counts must match.
                    if( forceTestList.Count == 0 ) 
                        return false;

                    //Allocate space for static Emulated Live Test Array
                    m_liveRelaxedTidalTests = new EmulatedLiveData[forceTestList.Count];

                    //Load in the relaxed tidal emulated tests
                    entryTestCount = 0;
                    foreach( XmlNode node in forceTestList  )
                    {
                        XmlNode node1 = node.SelectSingleNode( "LiveData/Time" );
                        XmlNode node2 = node.SelectSingleNode( "LiveData/Flow" );
                        XmlNode node3 = node.SelectSingleNode( "LiveData/Volume" );

                        //Check to make sure there is a count in the Node.
                        m_liveRelaxedTidalTests[entryTestCount].LivePointCount = int.Parse( node.SelectSingleNode( "LiveData/NumberOfDataPoints" ).InnerText );

                        //Parse the Lists for the arrays
                        string[] timeArray = node1.InnerText.Split( new char[]{','} );
                        string[] flowArray = node2.InnerText.Split( new char[]{','} );
                        string[] volumeArray = node3.InnerText.Split( new char[]{','} );

                        m_liveRelaxedTidalTests[entryTestCount].LiveTimeArray = timeArray;
                        m_liveRelaxedTidalTests[entryTestCount].LiveFlowArray = flowArray;
                        m_liveRelaxedTidalTests[entryTestCount].LiveVolumeArray = volumeArray;

                        //Check sanity of array
                        if( (m_liveRelaxedTidalTests[entryTestCount].LiveTimeArray.Length != m_liveRelaxedTidalTests[entryTestCount].LivePointCount)   ||
                            (m_liveRelaxedTidalTests[entryTestCount].LiveFlowArray.Length != m_liveRelaxedTidalTests[entryTestCount].LivePointCount)   ||
                            (m_liveRelaxedTidalTests[entryTestCount].LiveVolumeArray.Length != m_liveRelaxedTidalTests[entryTestCount].LivePointCount)    )
                            return false;

                        //Get the XML post test result for the Patient ID
                        m_liveRelaxedTidalTests[entryTestCount].XmlLiveResult = node.SelectSingleNode( "Results" ).InnerXml;
                        entryTestCount++;
                    }

                    // RELAXED IVC TEST -- Load in the emulated test data
                    forceTestList = live.SelectNodes( "LiveRelaxedTests/RelaxedIvcTest" );
                    if( forceTestList.Count == 0 ) 
                        return false;

                    //Allocate space for static Emulated Live Test Array
                    m_liveRelaxedIvcTests = new EmulatedLiveData[forceTestList.Count];

                    //Load in the relaxed IVC emulated tests
                    entryTestCount = 0;
                    foreach( XmlNode node in forceTestList  )
                    {
                        XmlNode node1 = node.SelectSingleNode( "LiveData/Time" );
                        XmlNode node2 = node.SelectSingleNode( "LiveData/Flow" );
                        XmlNode node3 = node.SelectSingleNode( "LiveData/Volume" );

                        //Check to make sure there is a count in the Node.
                        m_liveRelaxedIvcTests[entryTestCount].LivePointCount = int.Parse( node.SelectSingleNode( "LiveData/NumberOfDataPoints" ).InnerText );

                        //Parse the Lists for the arrays
                        string[] timeArray = node1.InnerText.Split( new char[]{','} );
                        string[] flowArray = node2.InnerText.Split( new char[]{','} );
                        string[] volumeArray = node3.InnerText.Split( new char[]{','} );

                        m_liveRelaxedIvcTests[entryTestCount].LiveTimeArray = timeArray;
                        m_liveRelaxedIvcTests[entryTestCount].LiveFlowArray = flowArray;
                        m_liveRelaxedIvcTests[entryTestCount].LiveVolumeArray = volumeArray;

                        //Check sanity of array
                        if( (m_liveRelaxedIvcTests[entryTestCount].LiveTimeArray.Length != m_liveRelaxedIvcTests[entryTestCount].LivePointCount)   ||
                            (m_liveRelaxedIvcTests[entryTestCount].LiveFlowArray.Length != m_liveRelaxedIvcTests[entryTestCount].LivePointCount)   ||
                            (m_liveRelaxedIvcTests[entryTestCount].LiveVolumeArray.Length != m_liveRelaxedIvcTests[entryTestCount].LivePointCount)    )
                            return false;
                            
                        //Get the XML post test result for the Patient ID
                        m_liveRelaxedIvcTests[entryTestCount].XmlLiveResult = node.SelectSingleNode( "Results" ).InnerXml;
                        entryTestCount++;
                    }

                    // RELAXED EVC TEST -- Load in the emulated test data
                    forceTestList = live.SelectNodes( "LiveRelaxedTests/RelaxedEvcTest" );
                    if( forceTestList.Count == 0 ) 
                        return false;

                    //Allocate space for static Emulated Live Test Array
                    m_liveRelaxedEvcTests = new EmulatedLiveData[forceTestList.Count];

                    //Load in the relaxed EVC emulated tests
                    entryTestCount = 0;
                    foreach( XmlNode node in forceTestList  )
                    {
                        XmlNode node1 = node.SelectSingleNode( "LiveData/Time" );
                        XmlNode node2 = node.SelectSingleNode( "LiveData/Flow" );
                        XmlNode node3 = node.SelectSingleNode( "LiveData/Volume" );

                        //Check to make sure there is a count in the Node.
                        m_liveRelaxedEvcTests[entryTestCount].LivePointCount = int.Parse( node.SelectSingleNode( "LiveData/NumberOfDataPoints" ).InnerText );

                        //Parse the Lists for the arrays
                        string[] timeArray = node1.InnerText.Split( new char[]{','} );
                        string[] flowArray = node2.InnerText.Split( new char[]{','} );
                        string[] volumeArray = node3.InnerText.Split( new char[]{','} );

                        m_liveRelaxedEvcTests[entryTestCount].LiveTimeArray = timeArray;
                        m_liveRelaxedEvcTests[entryTestCount].LiveFlowArray = flowArray;
                        m_liveRelaxedEvcTests[entryTestCount].LiveVolumeArray = volumeArray;

                        //Check sanity of array
                        if( (m_liveRelaxedEvcTests[entryTestCount].LiveTimeArray.Length != m_liveRelaxedEvcTests[entryTestCount].LivePointCount)   ||
                            (m_liveRelaxedEvcTests[entryTestCount].LiveFlowArray.Length != m_liveRelaxedEvcTests[entryTestCount].LivePointCount)   ||
                            (m_liveRelaxedEvcTests[entryTestCount].LiveVolumeArray.Length != m_liveRelaxedEvcTests[entryTestCount].LivePointCount)    )
                            return false;

                        //Get the XML post test result for the Patient ID
                        m_liveRelaxedEvcTests[entryTestCount].XmlLiveResult = node.SelectSingleNode( "Results" ).InnerXml;
                        entryTestCount++;
                    }


                    //Load in the upload emulated data
                    XmlNode upload = root.SelectSingleNode( "UploadEmulation/UploadData" );
                    // The upload list may be empty. Each record keeps its own outer markup, so the
                    // application receives the whole element.
                    XmlNodeList uploadList = upload.SelectNodes( "fenvoro" );

                    //Allocate space for static Emulated Upload Array
                    m_uploadXmlData = new string[uploadList.Count];
                    
                    //Load in the upload emulated tests
                    entryTestCount = 0;
                    foreach( XmlNode node in uploadList  )
                    {
                        //Get the XML test result data into an array
                        m_uploadXmlData[entryTestCount] = node.OuterXml;
                        entryTestCount++;
                    }


                    //Load in the calibration emulated data
                    XmlNode calibLive = root.SelectSingleNode( "CalibrationEmulation/CalibrationLiveData" );
                    XmlNode calibTest = root.SelectSingleNode( "CalibrationEmulation/CalibrationResult" );

                    //Load in the calibration emulated test
                    //Check to make sure there is a count in the Node.
                    m_calibLivePointCount = int.Parse( calibLive.SelectSingleNode( "NumberOfDataPoints" ).InnerText );

                    //Parse the Lists for the arrays
                    string sTimeArray = calibLive.SelectSingleNode( "Time" ).InnerText;
                    string sFlowArray = calibLive.SelectSingleNode( "Flow" ).InnerText;
                    string sVolumeArray = calibLive.SelectSingleNode( "Volume" ).InnerText;

                    m_calibLiveTimeArray = sTimeArray.Split( new char[]{','} );
                    m_calibLiveFlowArray = sFlowArray.Split( new char[]{','} );
                    m_calibLiveVolumeArray = sVolumeArray.Split( new char[]{','} );

                    //Check sanity of array
                    if( (m_calibLiveTimeArray.Length != m_calibLivePointCount)   ||
                        (m_calibLiveFlowArray.Length != m_calibLivePointCount)   ||
                        (m_calibLiveVolumeArray.Length != m_calibLivePointCount)    )
                        return false;

                    //Get the calibration result values
                    m_expVolume = float.Parse( calibTest.SelectSingleNode( "ExpiratoryVolume" ).InnerText, CultureInfo.InvariantCulture );
                    m_inspVolume = float.Parse( calibTest.SelectSingleNode( "InspiratoryVolume" ).InnerText, CultureInfo.InvariantCulture );
                    m_mmef =  float.Parse( calibTest.SelectSingleNode( "MMEF" ).InnerText, CultureInfo.InvariantCulture );
                }
                catch( System.Exception e )
                {
                    MessageBox.Show( "There was an error processing the emulator device file" + Environment.NewLine + e.Message );
                    return false;
                }

                return true;
            }
            // When the file is absent, the method returns false without showing any message.
            return false;

        }


        /// <summary>
        /// </summary>
        /// This is the constructor of EmulatedDevice that creates a class instance
        public EmulatedDevice()
        {
            m_notifyIcon = new NotifyIcon();
            // The icon is created hidden. It appears only when a balloon is shown.
            m_notifyIcon.Icon = Device.Properties.Resources.Emulator;
        }


        /// <summary>
        /// </summary>
        /// The destructor which hides the status icon:
		~EmulatedDevice()
		{
            if( m_notifyIcon != null )
            {
                m_notifyIcon.Visible = false;
            }
        }


        /// <summary>
        /// </summary>
        /// This is for returning the current device capabilities
        public override ulong GetCapabilities()
        {
            ulong ulMask;
            ulMask = 0x807B;
        
            return( ulMask );
        }

        /// <summary>
        /// Show a balloon notification on the System Tray
        /// </summary>
        /// <param name="title">Header of message</param>
        /// <param name="text">Description of message</param>
        private void ShowBalloonStatus(string title, string text)
        {
            m_notifyIcon.Visible = true;
            // The 500 ms value is the requested display time. Windows may keep the balloon visible
            // longer.
            m_notifyIcon.ShowBalloonTip(500, title, text, ToolTipIcon.Info);
        }

        /// <summary>
        /// Hide the balloon notification on the System Tray
        /// </summary>
        private void HideBalloonStatus()
        {
            m_notifyIcon.Visible = false;
        }


        /// <summary>
        /// 
        /// </summary>
        /// This is for starting a live spirometry session
        public override void Live(string port, int baud, int testType)
        {
            // The type numbers map as follows: 1 is relaxed EVC, 2 is relaxed IVC, 3 is forced and
            // 4 is relaxed tidal. This order differs from the order in which the sets are loaded
            // from the file.
            m_testType = testType;
            switch (testType)
            {
                case 1:
                    ShowBalloonStatus("Device Emulator - Relaxed Evc Live Test", "Performing Relaxed Evc Live Test Emulation");
                    m_liveTestNumber = SelectTest(m_liveRelaxedEvcTests);
                    m_livePointCount = m_liveRelaxedEvcTests[m_liveTestNumber].LivePointCount;
                    m_liveTimeArray = m_liveRelaxedEvcTests[m_liveTestNumber].LiveTimeArray;
                    m_liveFlowArray = m_liveRelaxedEvcTests[m_liveTestNumber].LiveFlowArray;
                    m_liveVolumeArray = m_liveRelaxedEvcTests[m_liveTestNumber].LiveVolumeArray;
                    m_liveXmlData = m_liveRelaxedEvcTests[m_liveTestNumber].XmlLiveResult;
                    break;

                case 2:
                    ShowBalloonStatus("Device Emulator - Relaxed Ivc Live Test", "Performing Relaxed Ivc Live Test Emulation");
                    m_liveTestNumber = SelectTest(m_liveRelaxedIvcTests);
                    m_livePointCount = m_liveRelaxedIvcTests[m_liveTestNumber].LivePointCount;
                    m_liveTimeArray = m_liveRelaxedIvcTests[m_liveTestNumber].LiveTimeArray;
                    m_liveFlowArray = m_liveRelaxedIvcTests[m_liveTestNumber].LiveFlowArray;
                    m_liveVolumeArray = m_liveRelaxedIvcTests[m_liveTestNumber].LiveVolumeArray;
                    m_liveXmlData = m_liveRelaxedIvcTests[m_liveTestNumber].XmlLiveResult;
                    break;

                case 3:
                    ShowBalloonStatus("Device Emulator - Forced Live Test", "Performing Forced Live Test Emulation");
                    m_liveTestNumber = SelectTest(m_liveForcedTests);
                    m_livePointCount = m_liveForcedTests[m_liveTestNumber].LivePointCount;
                    m_liveTimeArray = m_liveForcedTests[m_liveTestNumber].LiveTimeArray;
                    m_liveFlowArray = m_liveForcedTests[m_liveTestNumber].LiveFlowArray;
                    m_liveVolumeArray = m_liveForcedTests[m_liveTestNumber].LiveVolumeArray;
                    m_liveXmlData = m_liveForcedTests[m_liveTestNumber].XmlLiveResult;
                    break;

                case 4:
                    ShowBalloonStatus("Device Emulator - Relaxed Tidal Live Test", "Performing Relaxed Tidal Live Test Emulation");
                    m_liveTestNumber = SelectTest(m_liveRelaxedTidalTests);
                    m_livePointCount = m_liveRelaxedTidalTests[m_liveTestNumber].LivePointCount;
                    m_liveTimeArray = m_liveRelaxedTidalTests[m_liveTestNumber].LiveTimeArray;
                    m_liveFlowArray = m_liveRelaxedTidalTests[m_liveTestNumber].LiveFlowArray;
                    m_liveVolumeArray = m_liveRelaxedTidalTests[m_liveTestNumber].LiveVolumeArray;
                    m_liveXmlData = m_liveRelaxedTidalTests[m_liveTestNumber].XmlLiveResult;
                    break;

                // For an unknown test type nothing is selected and nothing is replayed.
                default:
                    return;

            }

            //Start the timer in order to process live emulation
            m_timerCounter = 0;
            // The first point arrives after 2000 ms, then one point every 20 ms. A 500 point curve
            // therefore takes about 2 s + 10 s to replay before the result is sent.
            m_timer = new System.Threading.Timer(new TimerCallback(GenerateLiveData), null, 2000, 20);
            
            //Fire an event that the live test has begun
            MessageEventArgs ev = new MessageEventArgs(DeviceFactory.MessageType.E_BEGINTEST);
            OnMessageEvent(ev);
            return;
        }


		/// <summary>
		/// </summary>
        /// This function is a service for selecting a test among a variety
        private int SelectTest(EmulatedLiveData[] data)
        {
            // A new Random is created on each call and seeded from the system clock.
            Random randomTestCount = new Random();
            // Next() never returns a negative value, so the modulo gives an index from 0 to
            // Length-1. Loading returns false for any empty test set, so Length is at least 1
            // here. For example, Next() = 17 with 3 tests selects index 2.
            return (randomTestCount.Next() % data.Length);
        }

        /// <summary>
        /// </summary>
        /// This function is a service for sending live data to the application
        public void GenerateLiveData(object state)
        {
            // A tick that comes while another is still running, or after the timer is gone,
            // does nothing.
            if (m_timer == null || Interlocked.Exchange(ref m_tickRunning, 1) == 1) return;
            try
            {
                //Send a single live event 
                if (m_timerCounter < m_livePointCount)
                {
                    //EMULATION - FROM FILE
                    float fTime = float.Parse(m_liveTimeArray[m_timerCounter], CultureInfo.InvariantCulture);
                    float fFlow = float.Parse(m_liveFlowArray[m_timerCounter], CultureInfo.InvariantCulture);
                    float fVolume = float.Parse(m_liveVolumeArray[m_timerCounter], CultureInfo.InvariantCulture);
                    m_timerCounter++;

                    //Send the valid flow structure  
                    LiveDataEventArgs e = new LiveDataEventArgs(fVolume, fFlow, fTime);
                    OnLivePointEvent(e);
                }
                //End of live test emulation
                else
                {
                    // The counter stops at the point count, and loading rejected any set whose array
                    // lengths differ from that count, so this matches exactly once, on the first tick
                    // after the last point. The timer is then disposed, so the result event is sent a
                    // single time.
                    if (m_timerCounter == m_liveTimeArray.Length)
                    {
                        m_timer.Dispose();
                        m_timer = null;

                        // This sleep is to make sure the window shows the smooth curve to the last point before the balloon notification shows
                        Thread.Sleep(500);

                        //Hide the balloon notification on the System Tray
                        HideBalloonStatus();

                        //Fire an event for the XmlData result
                        ExamDataEventArgs ev = new ExamDataEventArgs(m_liveXmlData);
                        OnXmlDataEvent(ev);
                    }
                }
            }
            finally
            {
                m_tickRunning = 0;
            }
        }


        /// <summary>
        /// </summary>
        /// This is for cancelling the currently running live spirometry operation
		public sealed override void LiveCancel()
        {
            //Clear out the timer, if one is running
            if (m_timer != null) m_timer.Dispose();
            m_timer = null;

            m_notifyIcon.Visible = false;

            //Fire an event indicating that the device has cancelled the test.
            MessageEventArgs e = new MessageEventArgs(DeviceFactory.MessageType.E_LIVECANCEL);
            OnMessageEvent(e);

            return;
        }

        /// <summary>
        /// This is for uploading records from the device.
        /// </summary>
        public override void Upload(string port, int baud, int moduleNum)
        {
            ShowBalloonStatus("Device Emulator - Upload", "Performing Result Upload Emulation");
            m_timerCounter = 0;
            // Upload, UploadAll and UploadSingle all replay the same full record list from the
            // file, with one step every 2000 ms.
            m_timer = new System.Threading.Timer(new TimerCallback(GenerateUploadData), null, 2000, 2000);
        }

        /// <summary>
        /// </summary>
        /// This is for uploading all records from the device.
        public override void UploadAll(string port, int baud, int moduleNum)
        {
            ShowBalloonStatus("Device Emulator - Upload All", "Performing Result Upload All Emulation");
            m_timerCounter = 0;
            m_timer = new System.Threading.Timer(new TimerCallback(GenerateUploadData), null, 2000, 2000);
        }

        /// <summary>
        /// </summary>
        /// This is for uploading a single patient's records from the device.
        public override void UploadSingle(string port, int baud, string id, int uploadMethod, int moduleNum)
        {
            ShowBalloonStatus("Device Emulator - Upload Single Patient", "Performing Result Upload Single Patient Emulation");
            m_timerCounter = 0;
            // The id and upload method are not used to filter records here.
            m_timer = new System.Threading.Timer(new TimerCallback(GenerateUploadData), null, 2000, 2000);
        }
        
        /// <summary>
        /// </summary>
        /// This is for interrupting the emulated upload operation
        /// You will be notified of the results with the Upload message.
		public override void UploadCancel()
        {
            //Clear out the timer, if one is running
            if (m_timer != null) m_timer.Dispose();
            m_timer = null;

            //Hide the balloon notification on the System Tray
            HideBalloonStatus();

            //Fire an event indicating that the device has cancelled the upload operation.
            MessageEventArgs e = new MessageEventArgs(DeviceFactory.MessageType.E_UPLOADCANCEL);
            OnMessageEvent(e);

            return;
        }

        /// <summary>
        /// </summary>
        /// This function is a service for sending upload data to the application
        public void GenerateUploadData(object state)
        {
            // A tick that comes while another is still running, or after the timer is gone,
            // does nothing.
            if (m_timer == null || Interlocked.Exchange(ref m_tickRunning, 1) == 1) return;
            try
            {
                //Generate an event with the number of patients
                if (m_timerCounter == 0)
                {
                    //EMULATION - FROM FILE
                    NumPatEventArgs pev = new NumPatEventArgs(m_uploadXmlData.Length);
                    // This can be zero when the file has no upload records. The next tick then goes
                    // straight to completion.
                    OnPatientEvent(pev);
                    m_timerCounter++;
                }
                //Send a single patient's result to the application
                else if (m_timerCounter > 0 && m_timerCounter <= m_uploadXmlData.Length)
                {
                    //EMULATION - FROM FILE
                    ExamDataEventArgs ev = new ExamDataEventArgs(m_uploadXmlData[m_timerCounter-1]);
                    OnXmlDataEvent(ev);
                    m_timerCounter++;
                }
                //Completion of upload emulation process
                else if (m_timerCounter > m_uploadXmlData.Length)
                {
                    m_timer.Dispose();
                    m_timer = null;

                    // This sleep is to make sure the window shows the progress until the balloon notification shows
                    Thread.Sleep(500);

                    //Hide the balloon notification on the System Tray
                    HideBalloonStatus();

                    //Fire an event indicating that the upload operation has completed.
                    MessageEventArgs e = new MessageEventArgs(DeviceFactory.MessageType.E_UPLOADCOMPLETE);
                    OnMessageEvent(e);
                }
            }
            finally
            {
                m_tickRunning = 0;
            }
        }


        /// <summary>
        /// </summary>
        /// This is for starting a calibration test that requires a comm port and rate of baud
		public override void Calibration(string port, int baud, int manoeuvreType)
        {
            ShowBalloonStatus("Device Emulator - Calibration", "Performing Calibration Emulation");

            //Start the timer in order to process calibration emulation
            m_timerCounter = 0;
            // Calibration uses the same 2000 ms start delay and 20 ms point period as live tests.
            m_timer = new System.Threading.Timer(new TimerCallback(GenerateLiveCalibrationData), null, 2000, 20);
        }

        /// <summary>
        /// </summary>
        /// This function is a service for sending calibration data to the application
        public void GenerateLiveCalibrationData(object state)
        {
            // A tick that comes while another is still running, or after the timer is gone,
            // does nothing.
            if (m_timer == null || Interlocked.Exchange(ref m_tickRunning, 1) == 1) return;
            try
            {
                //EMULATION - FROM FILE
                //Send a single live event 
                if (m_timerCounter < m_calibLivePointCount)
                {
                    float fTime = float.Parse(m_calibLiveTimeArray[m_timerCounter], CultureInfo.InvariantCulture);
                    float fFlow = float.Parse(m_calibLiveFlowArray[m_timerCounter], CultureInfo.InvariantCulture);
                    float fVolume = float.Parse(m_calibLiveVolumeArray[m_timerCounter], CultureInfo.InvariantCulture);
                    m_timerCounter++;

                    //Send the valid flow structure  
                    LiveDataEventArgs e = new LiveDataEventArgs(fVolume, fFlow, fTime);
                    OnLivePointEvent(e);
                }
                //End of calibration test emulation
                else
                {
                    // As with live data, the length equals the calibration point count because loading
                    // rejected mismatched arrays, so the calibration result is raised once and the
                    // timer is disposed.
                    if (m_timerCounter == m_calibLiveTimeArray.Length)
                    {
                        m_timer.Dispose();
                        m_timer = null;

                        // This sleep is to make sure the window shows the smooth curve to the last point before the balloon notification shows
                        Thread.Sleep(500);

                        //Hide the balloon notification on the System Tray
                        HideBalloonStatus();

                        //Fire an event indicating the Calibration has completed.
                        CalibrationEventArgs ev = new CalibrationEventArgs(m_expVolume, m_inspVolume, m_mmef);
                        OnCalibrationEvent(ev);
                    }
                }
            }
            finally
            {
                m_tickRunning = 0;
            }
        }


    }
}
