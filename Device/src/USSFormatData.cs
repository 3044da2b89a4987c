using System;
using System.Collections;
using System.Globalization;

namespace Device
{
    ///<summary>
    ///Defines the processing algorithm for flow and volume data obtained from the respective sensors for the new US DSP algorithm.
    ///</summary>
    class USSFormatData
    {
        private const int USS_FLOW_RESAMPLE_RATE = 20;
        private const int USS_FLOW_SLIDE_WIN_SIZE = 100;
        /// <summary>
        /// These are counts of device packets, not of time.
        /// </summary>
        private const int USS_SEND_FREQ           = 500;

        /// <summary>
        /// 50 ticks of 20 ms make one second.
        /// </summary>
        private const int ONE_SECOND20ms = 50;

        private const int MAX_VOL_INC_UL = 12;
        private const int BLOW_BUF_SIZE = 8000;
        private const int EXP_AND_INSP_MAN = 1;

        public const long SPIRO_CLOCKS_PER_SEC = 500000;
        private short[] m_nUssFlowSlideWin = new short[USS_FLOW_SLIDE_WIN_SIZE];
        /// <summary>
        /// Pulses are written to CalculateResults.BlowBuf, not to this list.
        /// </summary>
        private ArrayList m_blowBuf = new ArrayList();

        private bool m_bFlowStart;

        long m_pulse_dur;
	    uint m_pulse_count;
        long m_lAllPulses;

        bool m_flow_dir;
        

        uint m_blow_timeout = 0;

        float m_expVolume;
        float m_inspVolume;
        float m_mmef;

       /*----------------------------------------------------
        * FlowStart
        * 
        * Returns the boolean value of whether a flow is 
        * present.
        *---------------------------------------------------*/
        public bool FlowStart
        {
            get { return m_bFlowStart; }
            set { m_bFlowStart = value; }
        }

       /*-----------------------------------------------------
        * PulseDuration
        * 
        * Returns the duration of the pulse.
        *-----------------------------------------------------*/ 
        public long PulseDuration
        {
            get { return m_pulse_dur; }
        }

       /*-----------------------------------------------------
        * PulseCount
        * 
        * Returns the number of pulses.
        *-----------------------------------------------------*/
        public uint PulseCount
        {
            get { return m_pulse_count; }
        }

       /*------------------------------------------------------
        * AllPulses
        * 
        * Returns the value of all the pulses present.
        *------------------------------------------------------*/
        public long AllPulses
        {
            get { return m_lAllPulses; }
            set { m_lAllPulses = value; }
        }

       /*------------------------------------------------------
        * Flow Direction
        * 
        * Returns the boolean value of flow direction.
        *------------------------------------------------------*/
        public bool FlowDir
        {
            get { return m_flow_dir; }
            set { m_flow_dir = value; }
        }

       /*------------------------------------------------------
        * Timeout duration during breathe out phase
        * 
        * Returns the timeout duration
        *------------------------------------------------------*/
        public uint BlowTimeout
        {
            get { return m_blow_timeout; }
            set { m_blow_timeout = value; }
        }

       /*------------------------------------------------------
        * Expiration volume
        * 
        * Returns the value of the expiration volume.
        *------------------------------------------------------*/
        public float ExpVolume
        {
            get { return m_expVolume; }
        }

       /*------------------------------------------------------
        * Inspiration volume
        * 
        * Returns the value of the inspiration volume.
        *------------------------------------------------------*/
        public float InspVolume
        {
            get { return m_inspVolume; }
        }

       /*------------------------------------------------------
        * MMEF Value
        * 
        * Returns the MMEF value
        *------------------------------------------------------*/
        public float MMEF
        {
            get { return m_mmef; }
        }

        int m_iAccumVol;
        short m_iLastUSSVol;

        short m_iLastTimeBaseCnt;

        int m_iNonActionCnt;

        short m_nUssFlowSlideWinPoint = 0;

        short m_fLastFlow;
        
        long m_lUssFlowCnt;

        long m_UssFlowSquareSum;
        long m_UssFlowSum;
        long m_lAccumVolInc_ul;

       /*--------------------------------------------------------------------
        * InitialiseSpiro()
        * 
        * Initialises the  ultrasonic spirometry parameters and clear the 
        * blowBuf array
        *--------------------------------------------------------------------*/
        public void InitialiseSpiro()
        {
            // The shared blow buffer is emptied, so any earlier blow data held there is lost.
            CalculateResults.BlowBuf.Clear();
            CalculateResults.BlowBuf.TrimToSize();
            
            m_blow_timeout = 0;
            m_iLastUSSVol = 0;
            // -1 is the initial state. The next packet only primes the sequence and is not
            // processed.
            m_iLastTimeBaseCnt = -1;

            m_lAccumVolInc_ul = 0;
            m_iAccumVol = 0;
            
            Array.Clear(m_nUssFlowSlideWin, 0, m_nUssFlowSlideWin.Length);
            m_nUssFlowSlideWinPoint = 0;

            m_lUssFlowCnt = 0;
            m_iNonActionCnt = 0;

            m_UssFlowSquareSum = 0;
            m_UssFlowSum = 0;

            FlowStart = false;

            CalculateResults.m_most_neg_vol = 0; 
        }

       /*---------------------------------------------------------------
        * GetUSSPack(short iFlow, short iVol, byte bTimeBaseCounter)
        * 
        * Gets data in the form of usMSGParam consisting of the packet 
        * descriptor, timebase counter, flow volume, volume (Vol), 
        * pressure (Pres) and checksum.
        *---------------------------------------------------------------*/
        public bool GetUSSPack( short iFlow, short iVol, byte bTimeBaseCnt)
        {
            // The first packet sets m_iLastUSSVol to its volume, so the next packet's delta is
            // measured from that reading.
            if (m_iLastTimeBaseCnt < 0)	// initial state: the first packet only leaves the initial state
            {
                m_iLastUSSVol = iVol;
                m_iLastTimeBaseCnt = 0;// leave initial state
                return false;
            }
            /*----------------------------------------------------------*/
            short iDeltaVol = (short) (iVol - m_iLastUSSVol);
            
            if(m_bFlowStart ==true)
            {
	            // The post-increment samples packets 0, 20, 40 and so on. The 100-slot window
	            // therefore spans 2000 packets.
	            if(  ( m_lUssFlowCnt++ % USS_FLOW_RESAMPLE_RATE) == 0  )
	            {
                    short iLimitFlow;
                    
                    short fNonActionThreshold = 20;
                    // The running sums are kept in step by removing the oldest sample and adding
                    // the new one. The window starts as zeros after InitialiseSpiro, so early
                    // averages include those zeros.
                    iLimitFlow = m_nUssFlowSlideWin[m_nUssFlowSlideWinPoint];	// limited flow will cut off flow in slide window
	                m_UssFlowSquareSum -= iLimitFlow * iLimitFlow;
	                m_UssFlowSum -= iLimitFlow;
	                
	                m_nUssFlowSlideWin[m_nUssFlowSlideWinPoint] = iFlow;		// put new flow to slide window
	                iLimitFlow = m_nUssFlowSlideWin[m_nUssFlowSlideWinPoint];
	                m_UssFlowSquareSum += iLimitFlow * iLimitFlow;
	                m_UssFlowSum += iLimitFlow;
	                
	                if( ( m_nUssFlowSlideWinPoint = (short)(m_nUssFlowSlideWinPoint + 1) ) >= USS_FLOW_SLIDE_WIN_SIZE )	{ m_nUssFlowSlideWinPoint = 0; }
	                
                    float fAvr = 1f * (float)(m_UssFlowSum)/ USS_FLOW_SLIDE_WIN_SIZE;
                    // Variance is the mean of squares minus the square of the mean. For example, a
                    // window of all 10s gives 100 - 100 = 0, which is below the threshold of 20
                    // and counts as no activity.
                    float fVar = 1f * (float)(m_UssFlowSquareSum) / USS_FLOW_SLIDE_WIN_SIZE  - ( fAvr * fAvr );
	                
                    if( fVar < fNonActionThreshold )	++m_iNonActionCnt;
	                else					m_iNonActionCnt = 0;

                    // Integer division is used here. With m_timeout_period = 100, the limit is 25
                    // * (1 + 2) = 75 quiet samples in a row.
                    if (m_iNonActionCnt > 25 * (1 + UltraSonicSensor.m_timeout_period / 50))
                    {
                        // 0xFFFF marks the blow as timed out. The packet is dropped, and the last
                        // volume is not updated.
                        m_blow_timeout = 0xFFFF;
                        return false;
                    }
	            }
            }

             // The product is negative only when the new delta has the opposite sign to the
             // pending volume. The pending volume is flushed with the previous flow first, so no
             // pulse mixes the two directions.
             if ( m_lAccumVolInc_ul * iDeltaVol < 0 )	// Volume Direction changed, fill the buffer without packet filling and accumulation
             {
			    UssVolFlow2Buf( (short)m_lAccumVolInc_ul, m_fLastFlow, true );		// change direction
			    m_lAccumVolInc_ul = 0;							// re-initialize accumulator
             }

             m_lAccumVolInc_ul += iDeltaVol;	// accumulate
             // Volume is sent in chunks of at least 12. For example, a pending 5 plus a delta of 8
             // gives 13, which is sent as one pulse. Amounts under 12 wait for later packets.
             if( Math.Abs(m_lAccumVolInc_ul) >= MAX_VOL_INC_UL )			// spilt the accumulated volume to MAX_VOL_INC_UL msec of flow
             {
            	UssVolFlow2Buf( (short)m_lAccumVolInc_ul, iFlow, false );	// send out the packet
		        m_lAccumVolInc_ul = 0;						// re-initialize accumulator
             }
            /*--------------------------------------------------------------------------------------*/
             m_iLastUSSVol = iVol;
             m_fLastFlow = iFlow;
             
	        return true;
        }

        /*-------------------------------------------------------------------------------
        * UssVolFlow2Buf( short iVol, float fFlow, bool bIsChangeDirection );
        * 
        * Converts the usMSGParam values to byte stream and store them in blowBuf
        *-------------------------------------------------------------------------------*/
        private void UssVolFlow2Buf( short iVol, float fFlow, bool bIsChangeDirection )
        {
            // A zero volume would produce an empty pulse, so none is stored.
            if (iVol == 0)
                return;
	        m_iAccumVol += iVol;
	
	        float fPulseDur_s;
	        long pulse_dur;
	        long pulse_dur0 = 0;
	        short out0;

	        // Duration in seconds is volume / flow, then scaled to 500000 clock ticks per second.
	        // For example, 12 / 600 = 0.02 s, which gives 10000 ticks.
	        fPulseDur_s = 1f * iVol / fFlow;
		    pulse_dur = ( fFlow == 0 ) ? long.MaxValue : (long)( Math.Abs(fPulseDur_s) * SPIRO_CLOCKS_PER_SEC );	// in micro seconds
		    // The volume takes bits 15..1 of the upper word. Bit 0 is cleared here and is reserved
		    // for the divider flag.
		    out0 = (short)( iVol << 1 );
		    out0 = (short)( out0 & 0xFFFE );	// 0000.... 1111
		    m_pulse_dur = pulse_dur;

		    m_flow_dir = ( iVol < 0 ) ? false : true;
	
		    // A duration that does not fit 16 bits is divided by 32, capped at 65535, and flagged
		    // in bit 0. For example, 100000 becomes 3125 with the flag set.
		    if( pulse_dur >= 65535 )		// pulse duration more than most significant 16 bits - use divider bit and shift five times
		    {
			    pulse_dur >>= 5;
			    pulse_dur = ( pulse_dur <= 65535 ) ? pulse_dur : 65535;
			    out0 |= 1;
		    }
		
		    ushort pulse_dur16 = (ushort)( pulse_dur );
		    // Packed layout: volume and flag in bits 31..16, duration in bits 15..0. A negative
		    // volume sign-extends, so the bits above 31 are set as well.
		    pulse_dur0 = ( (long)out0 << 16 ) | pulse_dur16;
	
		    InsertPulseDuration( pulse_dur0, bIsChangeDirection );
			
		    return;
	    }

        /*---------------------------------------------------------------------
        * InsertPulseDuration( long pulse_dur0, bool bIsChangeDirection )
        * 
        * Appends the pulse duration obtained in UssVolFlow2Buf( short, float, 
        * bool ) function to blowBuf.
        *---------------------------------------------------------------------*/
        private void InsertPulseDuration( long pulse_dur0, bool bIsChangeDirection )
        {
            // The count rises by 2 for each entry added to the buffer.
            m_pulse_count += 2;
	        CalculateResults.BlowBuf.Add( pulse_dur0);
            m_lAllPulses++;

            if (!bIsChangeDirection)
            {
                // Only same-direction pulses reset the sensor's blow timeout. A direction-change
                // flush does not count as activity.
                UltraSonicSensor.blow_timeout = 0;
            }
        }

        /*---------------------------------------------------------------------
        * AddToDatabase( bool bIsLive, PatientData patient )
        * 
        * Creates the xml string used for storing patient information
        *---------------------------------------------------------------------*/
        public string AddToDatabase( bool bIsLive, PatientData patient )
        {
            XmlResultsWriter x_writer = new XmlResultsWriter();
            string strXML = x_writer.XMLResults(patient, bIsLive);
            return strXML;
        }

        /*---------------------------------------------------------------------------
        * SendCalibCheck( int manoeuvreType, PatientData patient )
        * 
        * Reads the calibration results from the first test of the first exam
        * and then clears the patient data
        *---------------------------------------------------------------------------*/
        public bool SendCalibCheck( int manoeuvreType, PatientData patient )
        {
            try
            {
                ExamData dataBlock = (ExamData) patient.m_examArray[0];
                TestData testBlock = (TestData) dataBlock.m_testsArray[0];
                m_expVolume = CalibrationCheck.SetExpVolume( float.Parse( testBlock.FVC, CultureInfo.InvariantCulture ) );
                // The inspiratory volume is updated only for manoeuvre type 1. Otherwise it keeps
                // its previous value.
                if( EXP_AND_INSP_MAN == manoeuvreType )
                m_inspVolume = float.Parse( testBlock.FIVC, CultureInfo.InvariantCulture );
		        m_mmef = float.Parse( testBlock.MMEF, CultureInfo.InvariantCulture );
                
                // The patient data is cleared only after all the values have been parsed. A parse
                // failure leaves the data in place.
                dataBlock.m_testsArray.Clear();
                patient.Clear();
                

            }
            catch (ArgumentNullException)
            {
                return false;
            }
            return true;
       }

    }
}
