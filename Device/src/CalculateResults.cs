using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using System.Collections;
using System.Globalization;


namespace Device
{
    class CalculateResults
    {
        /* переходный фактор, чтобы не потерять точность при вычислении */
        private const long ACCURATE_FACTOR = 1024;

        /* триггерный сигнал для выделения пульса */
        private const long TRIGGER_FLOW = 32768;

        /* длинный максимум */
        private const long MAXLONG = 2147483647;

        private const bool B_EXPIRATORY = true;

        private const int CLOCKS100_PER_SEC = 5000;
        private const int CLOCKS1000_PER_SEC = 500;

        private const int HALF_LITRE_SEC = 50;

        /* размер векторов пигограммы */
        private const int VTL_SIZE = 100;

        // компьютерные тактовые частоты
        private const int XTAL = 625000;

        /* размер векторов петли потока - объема Vt = V(time) */
        private const int FVL_SIZE = 200;

        /* минимум для пульсов на литр - защитный */
        private const int DEFAULT_PPL = 1555;

        private const int TIDAL_BLOWS = 7;

        private const int USER_SEL_RELAX_BEST = 1;
        /* конец */
        public enum param_name
        {
            vc = 0x00,
            fev75 = 0x01,
            fev1 = 0x02,
            fev3 = 0x03,
            fev6 = 0x04,
            fvc = 0x05,
            pef = 0x06,
            fev75_vc = 0x07,
            fev75_fvc = 0x08,
            fev1_vc = 0x09,
            fer = 0x0A,
            fev3_vc = 0x0B,
            fev3_fvc = 0x0C,
            fev75_fev6 = 0x0D,
            fev1_fev6 = 0x0E,
            mef75 = 0x0F,
            mef50 = 0x10,
            mef25 = 0x11,
            mef2575 = 0x12,
            fef50_vc = 0x13,
            fef50_fvc = 0x14,
            mmef_fvc = 0x15,
            mvv = 0x16,
            fiv1 = 0x17,
            fivc = 0x18,
            pif = 0x19,
            fir = 0x1A,
            fif25 = 0x1B,
            fif50 = 0x1C,
            fif75 = 0x1D,
            r50 = 0x1E,
            met = 0x1F,
            fet = 0x20,
            tv = 0x21,
            erv = 0x22,
            irv = 0x23,
            frc = 0x24,
            lung_age = 0x25,
            interpreat = 0x26,
            b_warning = 0x27,
            last_param = 0x28
        }

        public enum vc_param_name
        {
            evc = 0x00,
            ivc = 0x01,
            ic = 0x02,
            r_tv = 0x03,
            r_erv = 0x04,
            r_irv = 0x05,
            r_frc = 0x06,
            r_rv = 0x07,
            r_tlc = 0x08,
            r_rv_tlc = 0x09,
            r_frc_tlc = 0x0A,
            fr = 0x0B,
            ti = 0x0C,
            te = 0x0D,
            ti_t_tot = 0x0E,
            tv_ti = 0x0F,
            vc_b_warning = 0x10,
            vc_last_param = 0x11
        }

        public enum BLOW_RESULT
        {
            BLOW_OK = 0,
            BLOW_START_ERROR,       // плохое начало
            BLOW_LOW_ERROR,         // незавершенный выдох
            BLOW_SHORT_ERROR,       // незавершенный вдох
            BLOW_COUGH_ERROR,       // кашель
            BLOW_ABRUPT_END_ERROR,  // закрыся гортань
            BLOW_POOR_EFFORT_ERROR, // незавершенный форсированный выдох
            BLOW_GOOD,              // сожержит правильный форсированный выдох
            BLOW_NONE               // не содержит форсированного выдоха
        }

        private float m_sglUssRatioVccount2Vol = 0.1f;


        internal class loop
        {
            public short vol;            // объем петли
            public short pulse_count;    // число пульсов в петли
            public long position;        // ссылка на 1 пульс пульс массива
            public bool dir;                  // направление кривой

            public object clone()
            {
                return this.MemberwiseClone();
            }
        }

        internal class wave_class
        {
            public ArrayList loops = new ArrayList(); // векторы массива

            public short loop_count;     // количество петель
            public short start_loop;     // начало петель
            public short evc_loop;       // ссылка на выдох с max объемом, 
            public short ivc_loop;       // ссылка на вдох с max объемом
            public short num_evc_loop;   // колличество выдохов
            public long total_dur;       // длительность всего сигнала

            public void Empty()
            {
                this.loop_count = this.start_loop = this.evc_loop = this.ivc_loop = this.num_evc_loop = 0;
                this.total_dur = 0;
                this.loops.Clear();
                this.loops.TrimToSize();
            }
        }

        private ExamData m_exam = new ExamData();
        private TestData m_test = new TestData();
        // измерительный массив
        private static ArrayList m_blowBuf = new ArrayList();

        private int m_numExam;
        private int m_blowType = 0;
        public int NumExam
        {
            get { return m_numExam; }
            set { m_numExam = value; }
        }
        public int BlowType
        {
            get { return m_blowType; }
            set { m_blowType = value; }
        }
        public static ArrayList BlowBuf
        {
            get { return CalculateResults.m_blowBuf; }
            set { CalculateResults.m_blowBuf = value; }
        }

        private int m_clockFactor;
        private long m_intRatio2Flow;
        private long m_intIRatio2Flow;
        private long m_lngRatioVccount2Vol1024by1024;
        private long m_lClocks_per_sec_of_this_cpu;
        private long m_lngDur; // продолжительность одного пульса в мс
        public static long m_most_neg_vol;
        private long m_lClocks1000_per_sec_of_this_cpu;
        private long m_lClocks100_per_sec_of_this_cpu;
        private long m_lVolSum;
        private float m_sglRatioVccount2Vol;
        private float m_pulses_per_litre;
        private float m_inflow_pulses_per_litre;
        private float m_lngIRatioVccount2Vol1024by1024;
        private float m_sglIRatioVccount2Vol;
        private float m_frc_value; // результат хеликса
        private short m_intVolUnit;
        private short m_num_evc_loop;
        private short m_best_criteria;
        private short m_iRelaxTidalEndBlows;
        private wave_class wave;

        public CalculateResults()
        {
            m_pulses_per_litre = m_inflow_pulses_per_litre = 2000 / (m_sglUssRatioVccount2Vol * ACCURATE_FACTOR);
        }

        /// <summary>
        /// Resets the clock rates and ratios on every call, then runs either the tidal or the
        /// forced analysis on BlowBuf and adds the result to the patient. It always returns true,
        /// even when the analysis returns null.
        /// </summary>
        public bool CalculateAllResults(PatientData patient)
        {
            {
                m_lClocks_per_sec_of_this_cpu = XTAL;

                // 625000/1000 = 625 ticks per millisecond and 625000/100 = 6250 ticks per
                // hundredth of a second.
                m_lClocks1000_per_sec_of_this_cpu = (m_lClocks_per_sec_of_this_cpu / 1000L);
                m_lClocks100_per_sec_of_this_cpu = m_lClocks_per_sec_of_this_cpu / 100L;

                float sglUssRatioVccount2Vol = 0.1f;
                m_pulses_per_litre = m_inflow_pulses_per_litre = (float)(2000 / (sglUssRatioVccount2Vol * ACCURATE_FACTOR));
                InitRatios();

                if (m_blowType != (int)nDataType.NDT_VALUE_FVL)
                {
                    // Setting this to TIDAL_BLOWS makes the relaxed analysis start at loop 0.
                    m_iRelaxTidalEndBlows = TIDAL_BLOWS;
                    // зарегистрировать покой-спирометрию
                    patient.AddExam(CalculateRelaxParameters());

                    // Both branches clear m_exam after handing it over. The exam passed to AddExam
                    // is a clone, so clearing the original does not affect the stored result.
                    m_exam.ExamEmpty();
                }
                else
                {
                    // зарегистрировать форсированную спирометрию
                    patient.AddExam(CalculateFvlParameters());

                    m_exam.ExamEmpty();
                }

            }

            return true;
        }

        /* расчет пительных параметров */
        private ExamData CalculateRelaxParameters()
        {
            long lngTimeBlowInspirator = 0;
            long lngData = 0;
            short wName = 0;
            short wi = 0;
            short current_loop = -1;

            AnalyseWaveform(BlowBuf, BlowBuf.Count); // вычленить петли

            // плохая оцифровка
            if (wave.evc_loop < 0 && wave.ivc_loop < 0)
                return null;

            m_test.TestTitle = "relaxed spirometry";

            /* TI, TE, TITOT */
            lngTimeBlowInspirator = 0; // продолжительность вдоха
            long tiTimeBlow = 0;
            long teTimeBlow = 0;
            m_test.TI = "0";

            // расчет по результатам среди тидальных дыханий
            current_loop = (short)(m_iRelaxTidalEndBlows - TIDAL_BLOWS);

            if (current_loop < 0)
                return null;

            loop current = (loop)(wave.loops[current_loop]);

            int pos = (int)current.position;

            // Pulses are read from BlowBuf in order, starting at the first selected loop, on the
            // assumption that the loops are laid out back to back. A positive volume adds to
            // expiration time and a negative one to inspiration time.
            for (wName = current_loop; wName < Math.Min(current_loop + TIDAL_BLOWS, wave.loops.Count); wName++)
            {
                loop curr = (loop)(wave.loops[wName]);
                for (wi = 0; wi < curr.pulse_count; wi++)
                {
                    lngData = (long)(BlowBuf[pos++]);
                    MACROCODES_GET_VOLUNIT_AND_DURATION(lngData);
                    if (m_intVolUnit > 0)
                        teTimeBlow += m_lngDur;
                    else
                        tiTimeBlow += m_lngDur;
                    lngTimeBlowInspirator += m_lngDur;
                }
            }

            /* VC, TV, IRV, ERV */
            /* POINTER here is at the beginning of 7 full blows */
            short currentVolume = 0;
            short MaxInspiratorVolume = -1000;
            short MinInspiratorVolume = 1000;
            short volForTV_max = 0;
            short volForTV_min = 0;
            short n_forTV_max = 0;
            short n_forTV_min = 0;

            // Tracks the running lung volume across all loops. The tidal loops give the average
            // end-expiration level (volForTV_max) and end-inspiration level (volForTV_min). Only
            // loops after the tidal window feed the overall minimum and maximum used for ERV and
            // IRV.
            for (wName = wave.start_loop; wName < wave.loops.Count; wName++)
            {
                loop current_loop_w = (loop)(wave.loops[wName]);
                if (current_loop_w.dir == B_EXPIRATORY)
                {
                    // тип дыхания - выдох
                    currentVolume -= current_loop_w.vol;
                    if (current_loop <= wName && wName < current_loop + TIDAL_BLOWS)
                    {
                        volForTV_max += currentVolume;
                        n_forTV_max++;
                    }
                }
                else
                {
                    // тип дыхания - вдох
                    currentVolume += current_loop_w.vol;
                    if (current_loop <= wName && wName < current_loop + TIDAL_BLOWS)
                    {
                        volForTV_min += currentVolume;
                        n_forTV_min++;
                    }
                }
                if (wName >= current_loop + TIDAL_BLOWS)
                {
                    MinInspiratorVolume = currentVolume < MinInspiratorVolume ? currentVolume : MinInspiratorVolume;
                    MaxInspiratorVolume = currentVolume > MaxInspiratorVolume ? currentVolume : MaxInspiratorVolume;
                }
            }

            /* OK, now we count 7 tidal blows */
            if (n_forTV_max > 0)
                volForTV_max /= n_forTV_max;
            if (n_forTV_min > 0)
                volForTV_min /= n_forTV_min;

            float factor = 3.0f;

            // Ticks divided by 5000, then rounded down to an even number by clearing bit 0.
            m_test.TotalTime = (short)((wave.total_dur / CLOCKS100_PER_SEC));

            m_test.TotalTime = (short)m_test.TotalTime & ~1;

            // The integer division runs first, so ticks/5000/3 is truncated before being divided
            // by 100. For example, 150000 ticks gives 10/100 = 0.1. The division by 3 spreads the
            // time over three breaths.
            m_test.TI = Convert.ToString(((float)((float)(tiTimeBlow / CLOCKS100_PER_SEC / factor)) / 100),
                                                          CultureInfo.CreateSpecificCulture("en-US").NumberFormat);

            m_test.TE = Convert.ToString(((float)((float)(teTimeBlow / CLOCKS100_PER_SEC / factor)) / 100),
                                                          CultureInfo.CreateSpecificCulture("en-US").NumberFormat);

            // The strings are written with en-US formatting and read back with the invariant
            // culture. Both use '.' as the decimal separator, so the round trip holds.
            if ((float.Parse(m_test.TI, CultureInfo.InvariantCulture) + float.Parse(m_test.TE, CultureInfo.InvariantCulture)) > 0.0)
                m_test.TI_T_TOT = Convert.ToString((float)((10000 * float.Parse(m_test.TI, CultureInfo.CreateSpecificCulture("en-US").NumberFormat)) /
                       (float.Parse(m_test.TI, CultureInfo.InvariantCulture) + float.Parse(m_test.TE, CultureInfo.InvariantCulture))) / 100,
                       CultureInfo.CreateSpecificCulture("en-US").NumberFormat);

            m_test.Warning = (Convert.ToString((byte)TIDAL_BLOWS));

            /* if VC exhity is better - count it, and count IRV and ERV */
            short ivc = -1;

            loop loop_evc = null;
            loop loop_ivc = null;
            if (wave.loops.Count > 0)
            {
                if (wave.evc_loop >= 0 && wave.evc_loop < wave.loops.Count)
                {
                    loop_evc = (loop)(wave.loops[wave.evc_loop]);
                }

                if (wave.ivc_loop >= 0 && wave.ivc_loop < wave.loops.Count)
                {
                    loop_ivc = (loop)(wave.loops[wave.ivc_loop]);
                }
            }

            // The larger of the two loops sets the vital capacity. If only an expiratory loop
            // exists, EVC is used. A tie also goes to EVC.
            if (wave.evc_loop >= 0 && ((wave.ivc_loop < 0) || (Math.Abs(loop_evc.vol) >= loop_ivc.vol)))
            {
                m_test.EVC = Convert.ToString((float)(((Math.Abs(loop_evc.vol)) / 100.0f)),
                                            CultureInfo.CreateSpecificCulture("en-US").NumberFormat);
                ivc = wave.evc_loop;
            }
            else
                if (wave.ivc_loop >= 0)
                {
                    m_test.IVC = Convert.ToString((float)(((Math.Abs(loop_ivc.vol)) / 100.0f)),
                                                CultureInfo.CreateSpecificCulture("en-US").NumberFormat);
                    ivc = wave.ivc_loop;
                }

            if (ivc >= 0 && (IsSharpEnding((loop)(wave.loops[ivc]))))
            {
                m_test.Warning = Convert.ToString((byte)(BLOW_RESULT.BLOW_ABRUPT_END_ERROR));
            }

            if (wave.loops.Count > 2)
            {
                m_test.TV = Convert.ToString((float)((volForTV_min - volForTV_max) / 100.0f),
                                              CultureInfo.CreateSpecificCulture("en-US").NumberFormat);
                if (float.Parse(m_test.TI, CultureInfo.InvariantCulture) > 0.001)
                    m_test.TV_TI = Convert.ToString((float)(100 * (float.Parse(m_test.TV, CultureInfo.InvariantCulture) / float.Parse(m_test.TI, CultureInfo.InvariantCulture)) + 0.5) / 100,
                        CultureInfo.CreateSpecificCulture("en-US").NumberFormat);


                /* считаем IRV IC - вдох-расчеты (по TV) */
                if (MaxInspiratorVolume > volForTV_min)
                    m_test.IRV = Convert.ToString((float)((MaxInspiratorVolume - volForTV_min) / 100.0f),
                                                CultureInfo.CreateSpecificCulture("en-US").NumberFormat);

                // IRV and ERV are reset to 0 when they exceed EVC+IVC, which treats them as
                // implausible.
                if (!String.IsNullOrEmpty(m_test.IVC) && !String.IsNullOrEmpty(m_test.EVC) && float.Parse(m_test.IRV, CultureInfo.InvariantCulture) > float.Parse(m_test.EVC, CultureInfo.InvariantCulture) + float.Parse(m_test.IVC, CultureInfo.InvariantCulture))
                {
                    m_test.IRV = "0";
                }

                if (float.Parse(m_test.IRV, CultureInfo.InvariantCulture) > 0 && float.Parse(m_test.IRV, CultureInfo.InvariantCulture) + float.Parse(m_test.TV, CultureInfo.InvariantCulture) < float.Parse(m_test.EVC, CultureInfo.InvariantCulture) + float.Parse(m_test.IVC, CultureInfo.InvariantCulture))
                {
                    m_test.IC = Convert.ToString((float.Parse(m_test.IRV, CultureInfo.InvariantCulture) + float.Parse(m_test.TV, CultureInfo.InvariantCulture)),
                                                CultureInfo.CreateSpecificCulture("en-US").NumberFormat);
                }

                /* считаем ERV EC -выдох-расчеты (по TV) */
                if (volForTV_max > MinInspiratorVolume)
                    m_test.ERV = Convert.ToString((float)((volForTV_max - MinInspiratorVolume) / 100.0f),
                                                CultureInfo.CreateSpecificCulture("en-US").NumberFormat);

                if (float.Parse(m_test.ERV, CultureInfo.InvariantCulture) > float.Parse(m_test.EVC, CultureInfo.InvariantCulture) + float.Parse(m_test.IVC, CultureInfo.InvariantCulture))
                {
                    m_test.ERV = "0";
                }

                /* calc FRC */
                if (m_frc_value > 0.01)
                {
                    m_test.FRC = Convert.ToString((float)(((float)m_frc_value) / 100.0),
                                      CultureInfo.CreateSpecificCulture("en-US").NumberFormat);

                    if (m_frc_value >= float.Parse(m_test.ERV, CultureInfo.InvariantCulture) && float.Parse(m_test.ERV, CultureInfo.InvariantCulture) > 0)
                    {
                        m_test.RV = Convert.ToString((float)((m_frc_value) - float.Parse(m_test.ERV, CultureInfo.InvariantCulture)) / 100.0f,
                                                     CultureInfo.CreateSpecificCulture("en-US").NumberFormat);

                        m_test.TLC = Convert.ToString((float)(float.Parse(m_test.IC, CultureInfo.InvariantCulture) + ushort.Parse(m_test.FRC)) / 100.0f,
                                                    CultureInfo.CreateSpecificCulture("en-US").NumberFormat);

                        m_test.RV_TLC = Convert.ToString((float)(float.Parse(m_test.RV, CultureInfo.InvariantCulture) * 10000f) / float.Parse(m_test.TLC, CultureInfo.InvariantCulture) / 100.0f,
                                                    CultureInfo.CreateSpecificCulture("en-US").NumberFormat);

                        /* calc FRC / TLC */
                        m_test.FRC_TLC = Convert.ToString((float)((float.Parse(m_test.FRC, CultureInfo.InvariantCulture) *
                                                    10000.0f) / float.Parse(m_test.TLC, CultureInfo.InvariantCulture)) / 100.0f,
                                                    CultureInfo.CreateSpecificCulture("en-US").NumberFormat);
                    }
                }
            }
            else
            {
                m_test.TI = "0";
                m_test.TE = "0";
                m_test.TI_T_TOT = "0";
            }

            /* convert points to vtl vectors */
            ConvertVtlVectors(m_test);

            // A clone is stored, so EmptyTest afterwards does not clear the saved test.
            m_exam.AddTest((TestData)m_test.Clone());

            m_test.EmptyTest();

            return (ExamData)(m_exam.Clone());
        }

        /* РАСЧЕТ ФОРСИРОВАННЫХ РЕЗУЛЬТАТОВ */

        private ExamData CalculateFvlParameters()
        {
            /* EFFORTS */
            long lngTimeFEF25 = 0;
            long lngTimeFEF75 = 0;
            long lngTimeFEF100 = 0;
            long lngTimePEF_start = 0;
            long lngTimePEF_real = 0;
            long lngTimePEF = 0;

            long i = 0;

            long lngCur = 0;
            long lngWVccount = 0; // длительность предыдущего пульса
            long lngSumOfPulses = 0; // сумма пульсов между особыми точками
            long lngWTimeInPulsesUsed = 0;
            long lngTimeInMaxEFF = 0;
            long lngTimeCurr = 0;
            int iRik = 0;

            uint pPEF = 0;
            uint pStartVol = 0;

            BLOW_RESULT bBM = BLOW_RESULT.BLOW_OK;

            {
                float sglFVCby2 = 0;
                float sglFVCby4 = 0;
                float sglFVCby4for50 = 0;
                float sglMEF25 = 0;
                float sglMEF50 = 0;
                float sglPrevVIn = 0;

                int n_rec_col = 0;
                int j = 0;

                AnalyseWaveform(BlowBuf, BlowBuf.Count);// вычленить петли,
                n_rec_col = wave.num_evc_loop;

                m_test.TestTitle = "forced spirometry";

                if (wave.evc_loop >= 0 && n_rec_col >= 1)
                {
                    loop current_loop = (loop)(wave.loops[wave.evc_loop]);
                    m_test.FVC = Convert.ToString((float)((ushort)current_loop.vol / 100.0f),
                        CultureInfo.CreateSpecificCulture("en-US").NumberFormat);

                    lngWVccount = lngTimeInMaxEFF = MAXLONG;

                    int MaxPef = 0;
                    float fCurrentVolume = 0.0f;

                    lngTimePEF_real = 0;
                    pPEF = 0;

                    // The 25, 50 and 75 percent volume marks are converted back into raw pulse
                    // units, so they can be compared with the running pulse sum sglPrevVIn.
                    sglFVCby4 = 100 * float.Parse(m_test.FVC, CultureInfo.InvariantCulture) /
                        m_sglRatioVccount2Vol / 4.0f;
                    sglFVCby2 = 100 * float.Parse(m_test.FVC, CultureInfo.InvariantCulture) /
                        m_sglRatioVccount2Vol / 2.0f;
                    sglFVCby4for50 = 100 * float.Parse(m_test.FVC, CultureInfo.InvariantCulture) / m_sglRatioVccount2Vol - sglFVCby4;

                    lngWTimeInPulsesUsed = 0; // начало формирования форсированного выдоха
                    sglMEF25 = 0.0f;
                    sglPrevVIn = 0.0f;

                    int current_vol_pointer = (int)current_loop.position;

                    for (i = 0; i < current_loop.pulse_count && current_vol_pointer < BlowBuf.Count; i++)
                    {
                        lngCur = (long)(BlowBuf[current_vol_pointer++]);
                        iRik = CalculateFlow(lngCur); // плотность объема потока в мс !!!по пульсам

                        lngSumOfPulses += m_lngDur;

                        sglPrevVIn += m_intVolUnit;
                        lngTimeCurr = m_lngDur;

                        // When the duration grows, it is averaged with the previous pulse's
                        // duration. This smooths a single long pulse so that one slow sample does
                        // not distort the timing.
                        if (lngWVccount > lngTimeCurr)
                            lngTimeCurr = (lngWVccount + lngTimeCurr) / 2;

                        if (MaxPef < iRik)
                        {
                            MaxPef = iRik;
                            lngTimeInMaxEFF = lngTimeCurr;// резальтирующее значение времени
                            lngTimePEF_real = lngSumOfPulses;
                            pPEF = (uint)i;

                            fCurrentVolume = sglPrevVIn;
                        }

                        lngWVccount = m_lngDur;

                        // A small state machine. Each volume mark is checked only after the one
                        // before it has been reached, so MEF25, then MEF50, then MEF75 each fire
                        // at most once.
                        switch ((int)lngWTimeInPulsesUsed)
                        {
                            case 0:
                                if (sglPrevVIn >= sglFVCby4)
                                {
                                    // Linear interpolation inside the current pulse, back to the
                                    // moment the 25% volume was crossed. sglMEF25 holds the volume
                                    // before this pulse.
                                    lngTimeFEF25 = (long)(lngSumOfPulses - (sglPrevVIn - sglFVCby4) * m_lngDur / (sglPrevVIn - sglMEF25));

                                    m_test.MEF25 = Convert.ToString((float)(CalculateFlow(lngCur) / 100f),
                                        CultureInfo.CreateSpecificCulture("en-US").NumberFormat);

                                    lngWTimeInPulsesUsed++;
                                }
                                break;
                            case 1:
                                if (sglPrevVIn >= sglFVCby2)
                                {
                                    m_test.MEF50 = Convert.ToString((float)(CalculateFlow(lngCur) / 100f),
                                        CultureInfo.CreateSpecificCulture("en-US").NumberFormat);

                                    lngWTimeInPulsesUsed++;
                                }
                                break;
                            case 2:
                                if (sglPrevVIn >= sglFVCby4for50)
                                {
                                    lngTimeFEF75 = (long)(lngSumOfPulses - (sglPrevVIn - sglFVCby4for50) * m_lngDur / (sglPrevVIn - sglMEF25));
                                    m_test.MEF75 = Convert.ToString((float)(CalculateFlow(lngCur) / 100.0f),
                                        CultureInfo.CreateSpecificCulture("en-US").NumberFormat);

                                    lngWTimeInPulsesUsed++;
                                }
                                break;
                            default:
                                break;
                        }
                        sglMEF25 = sglPrevVIn; // объем
                    }

                    /* конец петли */
                    EndPos(current_loop, lngSumOfPulses);

                    lngCur = (long)(BlowBuf[(int)(current_loop.position + pPEF)]);
                    m_test.PEF = Convert.ToString((float)(Math.Abs((float)(CalculateFlow(lngCur) / 100.0f))),
                        CultureInfo.CreateSpecificCulture("en-US").NumberFormat);

                    // The mean flow between the 25% and 75% marks is half of FVC divided by the
                    // time between them, scaled by 0.99. It divides by zero if both times are
                    // equal.
                    sglMEF50 = (float)(0.99 * float.Parse(m_test.FVC, CultureInfo.InvariantCulture) *
                                    (100 * CLOCKS100_PER_SEC) / (2 * (lngTimeFEF75 - lngTimeFEF25)));
                    m_test.MMEF = Convert.ToString((float)Math.Round(sglMEF50, 2), CultureInfo.CreateSpecificCulture("en-US").NumberFormat);

                    /* MET */
                    m_test.MET = Convert.ToString((float)(100L * (lngTimeFEF75 - lngTimeFEF25) / (100L * CLOCKS100_PER_SEC) / 100.0f),
                                    CultureInfo.CreateSpecificCulture("en-US").NumberFormat);

                    // время старта
                    lngTimePEF_start = (long)(lngTimePEF_real - 100 * CLOCKS100_PER_SEC * m_sglRatioVccount2Vol * fCurrentVolume / MaxPef);

                    // если кривая дальше чем 120 мс тогда poor effort
                    if (lngTimePEF_real - lngTimePEF_start > (120 * CLOCKS1000_PER_SEC))
                        bBM = BLOW_RESULT.BLOW_POOR_EFFORT_ERROR;

                    m_test.FET = Convert.ToString((lngSumOfPulses - lngTimePEF_start) / CLOCKS100_PER_SEC / 100.0f,
                        CultureInfo.CreateSpecificCulture("en-US").NumberFormat);

                    // These names are reused as time limits of 0.75 s, 1 s and 6 s after the
                    // extrapolated start.
                    lngTimeFEF25 = lngTimePEF_start + (750 * CLOCKS1000_PER_SEC);
                    lngTimeFEF75 = lngTimePEF_start + (1000 * CLOCKS1000_PER_SEC);
                    lngTimeFEF100 = lngTimePEF_start + (6000 * CLOCKS1000_PER_SEC);
                    pStartVol = 0;

                    /* считаем FEV .75  FEV 1  FEV 3 FEV 6 */

                    m_test.FEV75 = "0";
                    m_test.FEV1 = "0";
                    m_test.FEV3 = "0";
                    m_test.FEV6 = "0";

                    lngSumOfPulses = 0;
                    long lngblow_vol = 0;

                    current_vol_pointer = (int)current_loop.position;
                    for (i = 0; i < current_loop.pulse_count && current_vol_pointer < BlowBuf.Count; i++)
                    {
                        lngCur = (long)(BlowBuf[current_vol_pointer++]);

                        MACROCODES_GET_VOLUNIT_AND_DURATION(lngCur);
                        lngSumOfPulses += m_lngDur;

                        // считаем FEV .75 если время кончилось а значения нету и далее FEV 1 FEV 6
                        if (lngSumOfPulses > lngTimePEF_start && pStartVol == 0)
                        {
                            pStartVol = (uint)(m_sglRatioVccount2Vol * lngblow_vol);
                        }
                        else
                        {
                            if (lngSumOfPulses > lngTimeFEF25 &&
                                float.Parse(m_test.FEV75, CultureInfo.InvariantCulture) == 0.0)
                            {
                                m_test.FEV75 = Convert.ToString((float)((float)(m_sglRatioVccount2Vol * lngblow_vol) / 100.0f),
                                    CultureInfo.CreateSpecificCulture("en-US").NumberFormat);
                            }
                            else
                                if (lngSumOfPulses > lngTimeFEF75 && float.Parse(m_test.FEV1, CultureInfo.InvariantCulture) == 0.0)
                                {
                                    m_test.FEV1 = Convert.ToString((float)((1.005 * m_sglRatioVccount2Vol * lngblow_vol) / 100.0f),
                                        CultureInfo.CreateSpecificCulture("en-US").NumberFormat);
                                }
                                else
                                    if (lngSumOfPulses > lngTimeFEF100 && float.Parse(m_test.FEV6, CultureInfo.InvariantCulture) == 0.0)
                                    {
                                        m_test.FEV6 = Convert.ToString((float)((m_sglRatioVccount2Vol * lngblow_vol) / 100.0f),
                                            CultureInfo.CreateSpecificCulture("en-US").NumberFormat);
                                    }
                        }

                        lngblow_vol += m_intVolUnit;
                    }

                    // A timed volume that was never reached, or that comes out larger than FVC,
                    // falls back to FVC. FEV3 is never computed in the loop, so it always ends up
                    // equal to FVC.
                    m_test.FEV75 = (float.Parse(m_test.FEV75, CultureInfo.InvariantCulture) == 0.0 || float.Parse(m_test.FEV75, CultureInfo.InvariantCulture) > float.Parse(m_test.FVC, CultureInfo.InvariantCulture)) ? m_test.FVC : m_test.FEV75;
                    m_test.FEV1 = (float.Parse(m_test.FEV1, CultureInfo.InvariantCulture) == 0.0 || float.Parse(m_test.FEV1, CultureInfo.InvariantCulture) > float.Parse(m_test.FVC, CultureInfo.InvariantCulture)) ? m_test.FVC : m_test.FEV1;
                    m_test.FEV3 = (float.Parse(m_test.FEV3, CultureInfo.InvariantCulture) == 0.0 || float.Parse(m_test.FEV3, CultureInfo.InvariantCulture) > float.Parse(m_test.FVC, CultureInfo.InvariantCulture)) ? m_test.FVC : m_test.FEV3;
                    m_test.FEV6 = (float.Parse(m_test.FEV6, CultureInfo.InvariantCulture) == 0.0 || float.Parse(m_test.FEV6, CultureInfo.InvariantCulture) > float.Parse(m_test.FVC, CultureInfo.InvariantCulture)) ? m_test.FVC : m_test.FEV6;

                    /* считаем FEV .75/FVC  FER(FEV1/FVC) FEV3/FVC */
                    m_test.FEV75_FVC = Convert.ToString((float)(10000.0f * float.Parse(m_test.FEV75, CultureInfo.InvariantCulture) / float.Parse(m_test.FVC, CultureInfo.InvariantCulture)),
                        CultureInfo.CreateSpecificCulture("en-US").NumberFormat);

                    m_test.FER = Convert.ToString((float)(10000.0f * float.Parse(m_test.FEV1, CultureInfo.InvariantCulture) / float.Parse(m_test.FVC, CultureInfo.InvariantCulture)),
                        CultureInfo.CreateSpecificCulture("en-US").NumberFormat);
                    m_test.FEV3_FVC = Convert.ToString((float)(10000.0f * float.Parse(m_test.FEV3, CultureInfo.InvariantCulture) / float.Parse(m_test.FVC, CultureInfo.InvariantCulture)),
                        CultureInfo.CreateSpecificCulture("en-US").NumberFormat);

                    /* считаем FEV .75/FEV6 FER(FEV1/FEV6 */

                    if (float.Parse(m_test.FEV6, CultureInfo.InvariantCulture) > 0.0)
                    {
                        m_test.FEV75_FEV6 = Convert.ToString(((float)(10000.0 * float.Parse(m_test.FEV75, CultureInfo.InvariantCulture)) / float.Parse(m_test.FEV6, CultureInfo.InvariantCulture)),
                            CultureInfo.CreateSpecificCulture("en-US").NumberFormat);

                        m_test.FEV1_FEV6 = Convert.ToString(((float)(10000.0 * float.Parse(m_test.FEV1, CultureInfo.InvariantCulture)) / float.Parse(m_test.FEV6, CultureInfo.InvariantCulture)),
                            CultureInfo.CreateSpecificCulture("en-US").NumberFormat);
                    }

                    /* считаем FEV .75/VC  FER(FEV1/VC) FEV3/VC */

                    if (!String.IsNullOrEmpty(m_test.VC) && ushort.Parse(m_test.VC) > 0)
                    {
                        m_test.FEV75_VC = Convert.ToString((float)((10000.0f * float.Parse(m_test.FEV75, CultureInfo.InvariantCulture)) / Math.Abs((short)float.Parse(m_test.VC, CultureInfo.InvariantCulture))),
                            CultureInfo.CreateSpecificCulture("en-US").NumberFormat);
                        m_test.FEV1_VC = Convert.ToString((float)((10000.0f * float.Parse(m_test.FEV1, CultureInfo.InvariantCulture)) / Math.Abs((short)float.Parse(m_test.VC, CultureInfo.InvariantCulture))),
                            CultureInfo.CreateSpecificCulture("en-US").NumberFormat);
                        m_test.FEV3_VC = Convert.ToString((float)((10000.0f * float.Parse(m_test.FEV3, CultureInfo.InvariantCulture)) / Math.Abs((short)float.Parse(m_test.VC, CultureInfo.InvariantCulture))),
                            CultureInfo.CreateSpecificCulture("en-US").NumberFormat);
                    }

                    /* Проверка на плохой старт форсированного вдоха */

                    if (pStartVol > 15 && pStartVol > (float.Parse(m_test.FVC, CultureInfo.InvariantCulture) / 20.0))
                    {
                        bBM = BLOW_RESULT.BLOW_START_ERROR;
                    }

                    /* MVV = FEV1 * 30 * 1.25 */
                    m_test.MVV = Convert.ToString((float)(float.Parse(m_test.FEV1, CultureInfo.InvariantCulture) * 37.5f),
                        CultureInfo.CreateSpecificCulture("en-US").NumberFormat);
                }

                /* end of blow - conv to points */

                if (((wave.loops.Count == 1) && (wave.evc_loop == -1)) || (wave.loops.Count > 1))
                {
                    loop loop1;
                    loop loop2;
                    loop closest = null;

                    // The inspiratory loop compared is the larger of the two neighbours of the
                    // best expiration. It is dropped if it turns out to be expiratory.
                    if ((0 < wave.evc_loop) && (wave.evc_loop + 1 < wave.loops.Count))
                    {
                        loop1 = (loop)(wave.loops[wave.evc_loop - 1]);
                        loop2 = (loop)(wave.loops[wave.evc_loop + 1]);
                        if (loop1.vol < loop2.vol)
                        {
                            closest = loop2;
                            wave.ivc_loop = (short)(wave.evc_loop + 1);
                        }
                        else
                        {
                            closest = loop1;
                            wave.ivc_loop = (short)(wave.evc_loop - 1);
                        }
                    }
                    else
                        if (wave.evc_loop + 1 < wave.loops.Count)
                        {
                            closest = (loop)(wave.loops[wave.evc_loop + 1]);
                            wave.ivc_loop = (short)(wave.evc_loop + 1);
                        }
                        else
                            if (0 < wave.evc_loop)
                            {
                                closest = (loop)(wave.loops[wave.evc_loop - 1]);
                                wave.ivc_loop = (short)(wave.evc_loop - 1);
                            }
                            else
                                wave.ivc_loop = -1;

                    if ((closest != null) && (closest.dir == B_EXPIRATORY))
                    {
                        wave.ivc_loop = -1;
                        closest = null;
                    }

                    /* характеристический вдох найден */
                    if (closest != null)
                    {
                        lngWVccount = lngTimeInMaxEFF = MAXLONG;

                        int pvi = (int)(closest.position);
                        lngSumOfPulses = 0;
                        int R1 = 0;
                        for (i = 0; i < closest.pulse_count; i++)
                        {
                            lngCur = (long)(BlowBuf[pvi++]);
                            iRik = Math.Abs(CalculateFlow(lngCur));
                            lngTimeCurr = m_lngDur;
                            lngSumOfPulses += lngTimeCurr;

                            if (R1 < iRik)
                            {
                                R1 = iRik;
                                lngTimeInMaxEFF = lngTimeCurr;
                                lngTimePEF = lngSumOfPulses;
                                pPEF = (uint)i;
                            }

                            if (lngTimeCurr > 0 && (lngTimeCurr < lngTimeInMaxEFF))
                            {
                                lngTimeInMaxEFF = lngTimeCurr;
                                lngTimePEF = lngSumOfPulses;
                                pPEF = (uint)i;
                            }
                        }

                        lngTimePEF_start = 0;
                        lngWVccount = lngTimeInMaxEFF = MAXLONG;
                        pvi = (int)(closest.position);
                        lngSumOfPulses = 0L;
                        sglPrevVIn = 0;

                        m_test.FIVC = Convert.ToString((float)(closest.vol / 100.0f),
                            CultureInfo.CreateSpecificCulture("en-US").NumberFormat);

                        sglFVCby4 = 100 * float.Parse(m_test.FIVC, CultureInfo.InvariantCulture) /
                                     m_sglIRatioVccount2Vol / 4.0f;
                        sglFVCby2 = 100 * float.Parse(m_test.FIVC, CultureInfo.InvariantCulture) /
                                     m_sglIRatioVccount2Vol / 2.0f;
                        sglFVCby4for50 = 100 * float.Parse(m_test.FIVC, CultureInfo.InvariantCulture) /
                                      m_sglIRatioVccount2Vol - sglFVCby4;

                        lngWTimeInPulsesUsed = 0; // начало формирования форсированного вдоха
                        sglMEF25 = 0.0f;
                        sglPrevVIn = 0.0f;

                        m_test.FIV1 = "0";
                        m_test.FIR = "0";

                        for (j = 0; j < closest.pulse_count && pvi < BlowBuf.Count; j++)
                        {
                            lngCur = (long)(BlowBuf[pvi++]);
                            MACROCODES_GET_VOLUNIT_AND_DURATION(lngCur);
                            lngSumOfPulses += m_lngDur;
                            // считаем FIV 1 если время кончилось а значения нету
                            sglPrevVIn -= m_intVolUnit;
                            lngTimeCurr = m_lngDur;
                            if (lngWVccount > lngTimeCurr)
                                lngTimeCurr = (lngWVccount + lngTimeCurr) / 2;

                            if (lngTimeCurr > 0 && lngTimeCurr < lngTimeInMaxEFF)
                            {
                                lngTimeInMaxEFF = lngTimeCurr;
                                lngTimePEF = lngSumOfPulses;
                                pPEF = (uint)j;
                            }

                            lngWVccount = m_lngDur;

                            // lngTimePEF_start was set to 0 above, so FIV1 is the inspired volume
                            // after 1 s from the start of the loop.
                            if ((lngSumOfPulses > (lngTimePEF_start + 1000 * CLOCKS1000_PER_SEC)) && float.Parse(m_test.FIV1, CultureInfo.InvariantCulture) == 0.0)
                            {
                                m_test.FIV1 = Convert.ToString((float)((1.005f * m_sglIRatioVccount2Vol * sglPrevVIn) / 100.0f),
                                    CultureInfo.CreateSpecificCulture("en-US").NumberFormat);
                            }

                            switch (lngWTimeInPulsesUsed)
                            {
                                case 0:
                                    if (sglPrevVIn >= sglFVCby4)
                                    {
                                        lngTimeFEF25 = lngSumOfPulses;
                                        m_test.MIF25 = Convert.ToString((float)(Math.Abs(CalculateFlow(lngCur)) / 100.0f),
                                            CultureInfo.CreateSpecificCulture("en-US").NumberFormat);
                                        lngWTimeInPulsesUsed++;
                                    }
                                    break;
                                case 1:
                                    if (sglPrevVIn >= sglFVCby2)
                                    {
                                        // MIF50 is stored without the /100 scaling that MIF25 and
                                        // MIF75 get. R50 divides MEF50 by this value.
                                        m_test.MIF50 = Convert.ToString(Math.Abs(CalculateFlow(lngCur)),
                                            CultureInfo.CreateSpecificCulture("en-US").NumberFormat);

                                        m_test.R50 = Convert.ToString((float)((((10000.0f * (float)(float.Parse(m_test.MEF50, CultureInfo.InvariantCulture)))) / ((float)(float.Parse(m_test.MIF50, CultureInfo.InvariantCulture)))) / 100.0f),
                                            CultureInfo.CreateSpecificCulture("en-US").NumberFormat);

                                        lngWTimeInPulsesUsed++;
                                    }
                                    break;
                                case 2:
                                    if (sglPrevVIn >= sglFVCby4for50)
                                    {
                                        lngTimeFEF75 = lngSumOfPulses;
                                        m_test.MIF75 = Convert.ToString((float)((Math.Abs(CalculateFlow(lngCur))) / 100.0f),
                                            CultureInfo.CreateSpecificCulture("en-US").NumberFormat);

                                        lngWTimeInPulsesUsed++;
                                    }
                                    break;
                                default:
                                    break;
                            }
                            sglMEF25 = sglPrevVIn;
                        }

                        m_test.PIF = Convert.ToString((float)(Math.Abs(CalculateFlow((long)BlowBuf[(int)(closest.position + pPEF)])) / 100.0f),
                            CultureInfo.CreateSpecificCulture("en-US").NumberFormat);

                        if (float.Parse(m_test.FIV1, CultureInfo.InvariantCulture) == 0 ||
                            float.Parse(m_test.FIV1, CultureInfo.InvariantCulture) > float.Parse(m_test.FIVC, CultureInfo.InvariantCulture))
                        {
                            m_test.FIV1 = m_test.FIVC;
                        }

                    }
                }
                /* pictures are ready */
                ConvertFvlVectors(m_test);

                /* считаем MEF 50/VC */
                if (!String.IsNullOrEmpty(m_test.VC) && float.Parse(m_test.VC, CultureInfo.InvariantCulture) > 0)
                {
                    m_test.MEF50_VC = Convert.ToString(((float)(10000.0 * float.Parse(m_test.MEF50, CultureInfo.InvariantCulture)) / Math.Abs(float.Parse(m_test.VC, CultureInfo.InvariantCulture))) / 100.0f,
                        CultureInfo.CreateSpecificCulture("en-US").NumberFormat);
                }

                /* считаем MEF 50/FVC и  MMEF*/

                if (!String.IsNullOrEmpty(m_test.FVC))
                {
                    if (float.Parse(m_test.FVC, CultureInfo.InvariantCulture) > 0)
                    {
                        {
                            m_test.MEF50_FVC = Convert.ToString(((float)(10000.0 * float.Parse(m_test.MEF50, CultureInfo.InvariantCulture)) / Math.Abs(float.Parse(m_test.FVC, CultureInfo.InvariantCulture))) / 100.0f,
                                CultureInfo.CreateSpecificCulture("en-US").NumberFormat);

                            m_test.MMEF_FVC = Convert.ToString(((float)(10000.0 * sglMEF50) / Math.Abs(float.Parse(m_test.FVC, CultureInfo.InvariantCulture))),
                                CultureInfo.CreateSpecificCulture("en-US").NumberFormat);
                        }
                    }
                }

                /* считаем MEF 50/FVC и  MMEF*/

                if (!String.IsNullOrEmpty(m_test.FVC))
                {
                    if (float.Parse(m_test.FVC, CultureInfo.InvariantCulture) > 0)
                    {
                        {
                            m_test.MEF50_FVC = Convert.ToString(((float)(10000.0 * float.Parse(m_test.MEF50, CultureInfo.InvariantCulture)) / Math.Abs(float.Parse(m_test.FVC, CultureInfo.InvariantCulture))) / 100.0f,
                                CultureInfo.CreateSpecificCulture("en-US").NumberFormat);

                            m_test.MMEF_FVC = Convert.ToString(((10000.0f * sglMEF50) / Math.Abs(float.Parse(m_test.FVC, CultureInfo.InvariantCulture))) / 100.0f,
                                CultureInfo.CreateSpecificCulture("en-US").NumberFormat);
                        }
                    }
                }

                /* convert points to vtl vectors */
                ConvertVtlVectors(m_test);

                if (bBM == BLOW_RESULT.BLOW_NONE)
                    bBM = BLOW_RESULT.BLOW_GOOD;

                m_test.Warning = Convert.ToString((byte)bBM);

                m_exam.AddTest((TestData)m_test.Clone());

                m_test.EmptyTest();
            }
            return (ExamData)(m_exam.Clone());
        }

        /* выделить петли и определить их параметры, достаточно ли регулярно измерение для расчета, дыхательные фазы, ошибки в ядыхании */
        private int AnalyseWaveform(ArrayList blowBuf, int in_len)
        {
            bool direction = true; // l.vol>=0 - выдох, l.vol < 0 вдох
            bool is_stop = false;
            float vol_accum = 0.0f;
            short pulse_count = 0;
            float vol_sum = 0.0f;
            short _min_vol_time = 20;

            long trigger_duration = 0;

            short one_pulse_trigger = 0;

            if (wave == null)
                wave = new wave_class();
            else
                wave.Empty();

            wave.loop_count = 0;
            wave.start_loop = 0;
            wave.evc_loop = -1;
            wave.ivc_loop = -1;
            wave.total_dur = 0;
            m_most_neg_vol = 0;

            // Non-forced tests count smaller loops toward loop_count, with a threshold of 5
            // instead of 20.
            if (BlowType != (int)nDataType.NDT_VALUE_FVL)
                _min_vol_time = 5;

            loop l = new loop();

            int buf_index = 0;

            while (buf_index < blowBuf.Count)
            {
                // Skips leading pulses whose duration is above TRIGGER_FLOW, since such a long gap
                // means almost no flow. Their volume still counts toward the running minimum
                // m_most_neg_vol.
                for (; buf_index < blowBuf.Count; buf_index++)
                {
                    MACROCODES_GET_VOLUNIT_AND_DURATION((long)blowBuf[buf_index]);
                    direction = m_intVolUnit >= 0;
                    l.dir = direction;

                    l.position = buf_index;

                    // найти начало неизмененяния потока
                    if (m_lngDur <= TRIGGER_FLOW)
                        break;

                    trigger_duration += CalculateVolumeUnitFromCookedData1024(m_intVolUnit);
                    if (m_most_neg_vol > trigger_duration)
                        m_most_neg_vol = trigger_duration;
                }

                vol_accum = 0;
                pulse_count = 0;


                if (buf_index < blowBuf.Count)
                {

                    do
                    {
                        long lngData;
                        lngData = (long)blowBuf[buf_index];

                        MACROCODES_GET_VOLUNIT_AND_DURATION((long)lngData);

                        direction = m_intVolUnit >= 0;
                        is_stop = false;

                        // ВНИМАНИЕ !!!! надо чтобы был ноль
                        if (direction != l.dir)
                        {
                            // смотреть остальные пульсы newDir
                            one_pulse_trigger = 0;
                            int w_count = buf_index;
                            while (w_count < blowBuf.Count)
                            {
                                MACROCODES_GET_VOLUNIT_AND_DURATION((long)blowBuf[w_count++]);

                                if (direction != (m_intVolUnit >= 0))
                                    break;
                                // если мы - вдыхаем еще, а выдох кончился - то выходим
                                if (m_lngDur < TRIGGER_FLOW)
                                {
                                    if (++one_pulse_trigger <= 1)
                                        continue;
                                    is_stop = true;
                                    break;
                                }
                                else
                                    one_pulse_trigger = 0;

                            }
                            if (!is_stop)
                            {
                                // Исключить эти пульсы (может выпадать 1 пульс если 12 и < 250 - путается направление)
                                blowBuf.RemoveRange(buf_index - 1, (w_count - 1) - (buf_index - 1));
                            }
                        }
                        else
                        {
                            // группируем - вводим петлю
                            pulse_count++;

                            trigger_duration += CalculateVolumeUnitFromCookedData1024(m_intVolUnit);
                            if (m_most_neg_vol > trigger_duration)
                                m_most_neg_vol = trigger_duration;

                            buf_index++;
                            wave.total_dur += m_lngDur; // общий объем для цикла
                            vol_accum += m_intVolUnit;
                        }
                    }
                    while ((!is_stop) && (buf_index < blowBuf.Count));
                }

                // направление потока
                if (vol_accum < 0)
                {
                    vol_accum *= -m_sglIRatioVccount2Vol;
                    vol_sum -= vol_accum;
                }
                else
                {
                    m_lVolSum = (long)vol_accum;
                    vol_accum *= m_sglRatioVccount2Vol;
                    vol_sum += vol_accum;
                }

                // Adding 0.5 rounds to the nearest unit. The cast to short wraps once a loop goes
                // past 32767 units.
                l.vol = (short)(vol_accum + 0.5);
                l.pulse_count = pulse_count;

                if (l.vol > (_min_vol_time))
                    wave.loop_count++;

                // l is reused for every loop, so a clone is stored. Without the clone every entry
                // would point to the same object.
                wave.loops.Add(l.clone());
            }

            wave.num_evc_loop = 0;

            short exp_max = 0;
            short insp_max = 0;

            int iStart = 0;

            // find max expirVOL + inspirVOL loops
            if (BlowType == 4)// если спокойная спирометрия
            {
                if (m_iRelaxTidalEndBlows >= TIDAL_BLOWS)        // расчет последнего из OOOOO OOOOO OOOOOOO OOOOOOO OOOOOOx
                    iStart = m_iRelaxTidalEndBlows - 1;
                else
                    if (m_iRelaxTidalEndBlows == -10 && wave.loops.Count > TIDAL_BLOWS * 2)
                        iStart = wave.loops.Count - (TIDAL_BLOWS * 2);
            }

            for (int w_count = iStart; w_count < wave.loops.Count; w_count++)
            {
                loop cur_loop = (loop)(wave.loops[w_count]);
                if (cur_loop.dir)
                {       // записать лучший объем  для выдоха  и сделать  up
                    if (cur_loop.vol > exp_max)
                    {
                        exp_max = cur_loop.vol;
                        wave.evc_loop = (short)w_count;
                    }
                    wave.num_evc_loop++;
                }
                else
                {
                    if (cur_loop.vol > insp_max)
                    {
                        insp_max = cur_loop.vol;
                        wave.ivc_loop = (short)w_count;
                    }
                    // Once any inspiratory loop is seen, num_evc_loop is set to 100, and each
                    // later expiration adds one to that value. It is therefore only a true count
                    // of expirations when every loop is expiratory.
                    wave.num_evc_loop = 100;
                }
            }

            if ((BlowType == 4) && (m_iRelaxTidalEndBlows == -10))
            {
                if (wave.evc_loop < wave.ivc_loop)
                    m_iRelaxTidalEndBlows = (short)(wave.evc_loop - TIDAL_BLOWS);
                else
                    m_iRelaxTidalEndBlows = (short)(wave.ivc_loop - TIDAL_BLOWS);
            }

            // set global for correct use in next calcs
            m_num_evc_loop = wave.num_evc_loop;

            if (m_most_neg_vol > 0)
                m_most_neg_vol = 0;

            // The shift converts the value from units times 1024 back to plain units. It is first
            // clamped to 0 or below, so the result is never positive.
            m_most_neg_vol = m_most_neg_vol >> 10;

            return in_len;
        }

        /* конец петли выдоха, отсечение вершины петли пикового потока */
        private short EndPos(loop loop, long time)
        {
            long lngWork = 0;
            int wPos = (int)(loop.position + loop.pulse_count - 1);
            short i = 0;

            short wEnd = 0;

            for (i = (short)(loop.pulse_count - 1); i > 0; i--)
            {
                lngWork = (long)(BlowBuf[wPos--]);

                MACROCODES_GET_VOLUNIT_AND_DURATION(lngWork);

                if (m_lngDur < 142857.14285714287)
                {
                    wEnd = i;
                    break;
                }
                time -= m_lngDur;
            }
            return wEnd;

        }

        /// <summary>
        /// Adds up the volume over roughly the last 250000 ticks before the effective end. If more
        /// than 10 units flowed in that time, the ending counts as sharp.
        /// </summary>
        private bool IsSharpEnding(loop rLoop)
        {
            long lngWork = 0;
            long lngTimeEndEnd = 0;
            short wPos = EndPos(rLoop, lngTimeEndEnd);

            int wposWork = (int)(rLoop.position + wPos);
            int i = 0;

            float sglVelocity = 0;

            i = wPos; // обязательно сохранить позицию !!!!

            while (i > 0)
            {
                lngWork = (long)(BlowBuf[wposWork--]);
                MACROCODES_GET_VOLUNIT_AND_DURATION(lngWork);

                lngTimeEndEnd += m_lngDur;

                if (lngTimeEndEnd >= 250000)
                    break;

                sglVelocity += m_intVolUnit;
                i--;
            }

            sglVelocity = Math.Abs(sglVelocity);
            sglVelocity *= m_sglRatioVccount2Vol;

            if (10 * sglVelocity > 100)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Unpacks one 32-bit sample: the low 16 bits are the duration in clock ticks and the high
        /// 16 bits hold the volume unit. Bit 0 of the high half is a range flag: when it is set the
        /// duration is scaled by 32. For example, a high half of 0x0007 gives volume 3 and flag 1,
        /// so a stored duration of 100 becomes 3200. The results go into m_lngDur and m_intVolUnit,
        /// which every caller reads right after the call, so no other decode may run in between.
        /// </summary>
        public void MACROCODES_GET_VOLUNIT_AND_DURATION(long CombinedData)
        {
            m_lngDur = (ushort)CombinedData; // DURATION_MASK
            m_intVolUnit = (short)(CombinedData >> 16);
            if ((m_intVolUnit & 0x1) == 0x1)
                m_lngDur = m_lngDur << 5;
            // The arithmetic shift drops the flag bit and keeps the sign, so a negative value
            // still means inflow and a positive one outflow.
            m_intVolUnit = (short)(m_intVolUnit >> 1);
        }

        /// <summary>
        /// The branch reads the field m_intVolUnit, not the argument, so it depends on the most
        /// recent decode. The result is in volume units times 1024, and the final shift removes one
        /// of the two 1024 factors held in the ratio.
        /// </summary>
        private long CalculateVolumeUnitFromCookedData1024(int intVolUnit0)
        {
            long result;

            if (m_intVolUnit < 0)
                result = (long)(m_lngIRatioVccount2Vol1024by1024 * intVolUnit0);
            else
                result = (long)(m_lngRatioVccount2Vol1024by1024 * (float)intVolUnit0);

            result >>= 10;
            return result;
        }

        /* инициализация данных */
        private void InitRatios()
        {
            float Ratio4Flow = 1000000000.0f;

            m_sglRatioVccount2Vol = (float)(2000.0f / (m_pulses_per_litre * ACCURATE_FACTOR));
            // For example, 1e9/1024/19.53 ≈ 50000 flow units per volume unit per tick.
            m_intRatio2Flow = (long)(Ratio4Flow / 1024.0f / (float)m_pulses_per_litre);

            m_sglIRatioVccount2Vol = (float)(2000.0f / (m_inflow_pulses_per_litre * 1024));
            m_intIRatio2Flow = (long)(Ratio4Flow / 1024 / (float)m_inflow_pulses_per_litre);

            m_lngRatioVccount2Vol1024by1024 = (long)(m_sglRatioVccount2Vol * 1024 * 1024);
            m_lngIRatioVccount2Vol1024by1024 = ((m_sglIRatioVccount2Vol * 1024) * 1024);

            // With XTAL = 625000 this gives 1024*500000/625000 = 819.
            m_clockFactor = (int)(1024.0 * (500000000.0 / 1000.0) / m_lClocks_per_sec_of_this_cpu);// *1024
        }

        /// <summary>
        /// Flow equals volume unit times the flow ratio divided by duration. Inflow and outflow use
        /// separate ratios, chosen by sign. A zero duration returns 0 instead of dividing by zero.
        /// This call overwrites m_lngDur and m_intVolUnit as a side effect.
        /// </summary>
        private int CalculateFlow(long VppDur)
        {
            int result = 0;

            MACROCODES_GET_VOLUNIT_AND_DURATION(VppDur);
            if (m_lngDur == 0)
                return result;

            if (m_intVolUnit < 0)
            {
                result = (int)(m_intIRatio2Flow * m_intVolUnit / m_lngDur);
            }
            else
            {
                result = (int)(m_intRatio2Flow * m_intVolUnit / m_lngDur);
            }
            return result;
        }

        private void ConvertFvlVectors(TestData test)
        {
            bool should_repeat = false;
            bool b_wasVolUnit = false;
            bool b_isVolUnit = false;
            short new_max = 0;
            short sgl_new_y = 0;
            float sgl_working_prev_vol = 0.0f;
            float sgl_working_vol = 0.0f;
            short x_offset = 0;
            short y_offset = 0;

            short sgl_x = 0;
            short sgl_y = 0;
            short sgl_prev_x = 0;
            short pIn_OutCounter = 0;
            short lngSumOfPulses = 0;
            short i = 0;
            long lngData = 0;
            float var_offset_for_prev_vol_beh = 0.0f;

            short InMinVol = 1000;
            short start_index = 0;
            short next_max_vol = (short)m_most_neg_vol;
            int blow_index = 0;

            Point p;
            p = new Point();

            List<Point> points = new List<Point>();

            loop current_loop = null;

            // Builds the flow-volume curve as (volume, flow) points clipped to 0..255 and
            // -127..127. A point is added only when volume moves by more than 10 units, flow
            // changes, or the phase flips. If the curve fills FVL_SIZE points while later loops
            // remain, it restarts two loops further on.
            do
            {
                new_max = 0;
                test.BestCriteria = m_best_criteria.ToString();

                sgl_working_prev_vol = sgl_working_vol = 0.0f;
                var_offset_for_prev_vol_beh = 0.0f;
                InMinVol = 1000; // ограничить значение

                if (m_best_criteria <= 4)// AUTO or BEST(spec.both) selected
                {
                    if (wave.loops.Count == 0)
                        return;
                    current_loop = (loop)(wave.loops[start_index]);
                    blow_index = (int)current_loop.position;
                    lngData = (long)(BlowBuf[blow_index]);
                    lngSumOfPulses = (short)(BlowBuf.Count - start_index);
                    sgl_working_vol = -next_max_vol;
                }
                else  // by user forced selection - MIN or MAX
                {
                    if (wave.evc_loop < 0)
                        return;

                    current_loop = (loop)(wave.loops[wave.evc_loop]);
                    lngData = current_loop.position;
                    lngSumOfPulses = current_loop.pulse_count;
                    sgl_working_vol = 0;
                    start_index = wave.start_loop;
                }
                x_offset = 10;
                y_offset = 10; // 100 - коэффициент масштабирования для ссылок клиента

                pIn_OutCounter = 0;
                points.Clear();

                p.X = (int)(short)(sgl_working_vol * x_offset / 100f + 0.5f);
                InMinVol = (short)p.X;
                p.Y = 0;

                sgl_prev_x = (short)p.X;
                sgl_new_y = 0;
                b_wasVolUnit = true;
                pIn_OutCounter++;
                points.Add(new Point(p.X, p.Y));


                for (i = 0; i < lngSumOfPulses && blow_index < BlowBuf.Count; i++)
                {
                    lngData = (long)(BlowBuf[blow_index++]);

                    MACROCODES_GET_VOLUNIT_AND_DURATION(lngData);

                    sgl_working_vol += m_intVolUnit < 0 ?
                        m_intVolUnit * m_sglIRatioVccount2Vol :
                        m_intVolUnit * m_sglRatioVccount2Vol;

                    b_isVolUnit = m_intVolUnit < 0;

                    if (i == 0) b_wasVolUnit = b_isVolUnit;

                    sgl_x = (short)(sgl_working_vol * x_offset / 100.0f + 0.5f); // предел у - х - 255 - объем см * 10

                    if (sgl_x < 0)
                        sgl_x = 0;

                    if (Math.Abs(sgl_working_prev_vol - sgl_working_vol) > 10
                        || b_isVolUnit != b_wasVolUnit)
                    {
                        if (b_isVolUnit != b_wasVolUnit)
                        {
                            sgl_y = 0;// в случае смены фазы
                        }
                        else
                        {
                            short DiffFlow = (short)CalculateFlow(lngData);
                            // Adding ±99 before dividing by 100 rounds away from zero. For
                            // example, a flow of 15 gives (150+99)/100 = 2.
                            sgl_y = (short)((y_offset * DiffFlow + (99 * (DiffFlow > 0 ? 1 : -1))) / VTL_SIZE);
                            if (sgl_y > 127)
                            {
                                sgl_y = 127;
                            }
                            else
                                if (sgl_y < -127)
                                {
                                    sgl_y = -127;
                                }
                        }
                        if ((b_isVolUnit != b_wasVolUnit) || (sgl_y != sgl_new_y))
                        {
                            if (new_max > 0)
                            {
                                p.X = (sgl_prev_x <= 255) ? (byte)sgl_prev_x : (short)255;
                                p.Y = sgl_new_y;

                                if (InMinVol > p.X) InMinVol = (short)p.X;

                                pIn_OutCounter++;
                                points.Add(new Point(p.X, p.Y));
                            }

                            if (pIn_OutCounter < FVL_SIZE)
                            {
                                p.X = (sgl_x <= 255) ? (byte)sgl_x : (short)255;
                                p.Y = sgl_y;

                                if (InMinVol > p.X) InMinVol = (short)p.X;

                                pIn_OutCounter++;
                                points.Add(new Point(p.X, p.Y));
                            }

                            new_max = 0;
                            sgl_new_y = sgl_y;
                        }
                        else
                            new_max++;

                        sgl_prev_x = sgl_x;
                        sgl_working_prev_vol = sgl_working_vol;
                        b_wasVolUnit = b_isVolUnit;
                    }
                    if (blow_index < BlowBuf.Count)
                    {
                        lngData = (long)(BlowBuf[blow_index]);
                    }

                    current_loop = (loop)(wave.loops[wave.start_loop]);
                    loop current_loop_2 = null;
                    if (wave.loops.Count > 1)
                        current_loop_2 = (loop)(wave.loops[wave.start_loop + 1]);

                    if ((start_index < wave.start_loop) && (lngData == (long)(BlowBuf[(int)current_loop.position])))
                    {
                        var_offset_for_prev_vol_beh = sgl_working_vol;
                        break;
                    }

                    if ((current_loop_2 != null) && (wave.start_loop + 2 < wave.loops.Count))
                    {
                        if (lngData == current_loop_2.position)
                        {
                            var_offset_for_prev_vol_beh = sgl_working_vol;
                        }
                    }

                }
                if ((start_index < wave.start_loop) || ((pIn_OutCounter >= FVL_SIZE) && wave.start_loop < wave.evc_loop - 3))
                {
                    var_offset_for_prev_vol_beh += next_max_vol;
                    next_max_vol -= (short)var_offset_for_prev_vol_beh;

                    if (start_index == wave.start_loop)
                        wave.start_loop += 2;
                    start_index = wave.start_loop;
                    should_repeat = true;
                }
                else
                    should_repeat = false;

            } while (should_repeat);

            if (sgl_y != 0)
            {
                if (pIn_OutCounter < FVL_SIZE)
                {
                    p.X = sgl_x;
                    if (InMinVol > p.X) InMinVol = (short)p.X;
                    p.Y = 0;
                    pIn_OutCounter++;
                    points.Add(new Point(p.X, p.Y));
                }
            }

            // Moves every point so that the smallest x becomes 0.
            blow_index = 0;
            for (; blow_index < points.Count; blow_index++)
            {
                Point curr = points[blow_index];
                curr.X -= InMinVol;
                points[blow_index] = new Point(curr.X, curr.Y);
            }
            test.FVLValues = pIn_OutCounter;
            test.FVL = ConvertPointsListToString(points);
        }

        /// <summary>
        /// Builds the volume-time curve with at most VTL_SIZE points. If there are too many points,
        /// the minimum step w is widened and the build repeats. If time passes 255, a later start
        /// loop is tried instead.
        /// </summary>
        private void ConvertVtlVectors(TestData test)
        {
            if (BlowBuf.Count == 0)
                return;

            short Predel = 0;
            short x = 0;
            short y = 0;
            short w = 1;
            int sglWorking = 0;
            int nNumOfPulses = 0;
            int nNumOfPoints = 0;
            float wYmax = 0;
            float var_Ymax = 0;
            List<Point> points = new List<Point>();

            bool should_repeat = false;

            wave.start_loop = 0;
            long pulse = 0;
            short variable_start = 0;
            int nPulses;
            int i;
            int iCurrentPosition = 0;
            long duration;
            Point p = new Point();
            p.X = 0;
            p.Y = 0;
            points.Add(new Point(p.X, p.Y));
            do
            {
                should_repeat = false;
                points.RemoveRange(1, points.Count - 1); // all but the 0,0 origin
                nNumOfPulses = 0;
                i = 0;
                sglWorking = Predel = 0;
                var_Ymax = 10;
                duration = 0;
                nNumOfPoints = 0;
                wYmax = 0;

                if (BlowType != (int)nDataType.NDT_VALUE_FVL)
                {
                    loop curr_pvl = (loop)(wave.loops[variable_start]);
                    iCurrentPosition = (int)curr_pvl.position;
                    pulse = (long)BlowBuf[iCurrentPosition];

                    for (nPulses = variable_start; nPulses < wave.loops.Count; nPulses++)
                    {
                        curr_pvl = (loop)(wave.loops[nPulses]);
                        nNumOfPulses += curr_pvl.pulse_count;
                    }
                }
                else
                {
                    iCurrentPosition = FindVtlStart(ref nNumOfPulses);
                    pulse = (long)BlowBuf[iCurrentPosition];
                }

                // удалить значения пульсов в конце с нулевым потоком
                nNumOfPulses = RemoveFlatPulsesAtEnd(iCurrentPosition, nNumOfPulses, duration);

                i = 0;

                for (; i < nNumOfPulses; i++)
                {
                    pulse = (long)BlowBuf[iCurrentPosition++];

                    MACROCODES_GET_VOLUNIT_AND_DURATION(pulse);

                    // Skips up to two very long pauses at the start so that leading silence does
                    // not stretch the time axis.
                    if (!(i < 2 && m_lngDur > 250000))
                    {
                        duration += m_lngDur; // общее время с линейностью
                        // 0.00002 times ticks gives tenths of a second: 625000 ticks is 12.5.
                        x = (short)(0.00002f * duration);

                        if (BlowType != (int)nDataType.NDT_VALUE_FVL)
                            x = (short)(x * 0.425f);  // Для спокойной - оптимизация - линейность только 170 м - метод для 80 л (коэфф.0.425=(2*170)/80

                        if (x > 255)
                        {
                            if (variable_start + 1 <= Math.Min(wave.evc_loop, wave.ivc_loop))
                            {
                                variable_start++;
                                should_repeat = true;
                                break;
                            }
                        }
                        x = (x <= 255) ? (byte)x : (short)255;

                        wYmax += m_intVolUnit < 0 ?
                            m_intVolUnit * m_sglIRatioVccount2Vol :
                            m_intVolUnit * m_sglRatioVccount2Vol;

                        y = (short)(var_Ymax * wYmax / 100.0f); // значение предела

                        if (BlowType != (int)nDataType.NDT_VALUE_FVL)// переворов для спокойной спирометрии
                            y = (short)(-y);

                        if (Math.Abs((x - Predel)) >= w)
                        {
                            if (nNumOfPoints >= VTL_SIZE)
                            {
                                w++;
                                should_repeat = true;
                                break;
                            }

                            if (Math.Abs((y - sglWorking)) >= w)
                            {
                                p.X = x;
                                p.Y = y;
                                points.Add(new Point(p.X, p.Y));

                                nNumOfPoints++;
                                Predel = x;
                                sglWorking = y;
                            }
                        }
                    }
                }

                if (nNumOfPoints < VTL_SIZE)
                {
                    if (nNumOfPoints == 0)
                        nNumOfPoints++;
                    p.X = x;
                    p.Y = y;

                    points.Add(new Point(p.X, p.Y));
                }
                test.VTLValues = (short)nNumOfPoints;
            } while (should_repeat);

            if (BlowType == 4)
                test.VTL = ConvertTidalPointsToString(points);
            else
                test.VTL = ConvertPointsListToString(points);
        }

        /// <summary>
        /// For the forced test, the curve starts at the largest expiration and covers it and the
        /// loop after it. With no expiration it uses the largest inspiration, and with neither it
        /// starts at 0.
        /// </summary>
        private int FindVtlStart(ref int iNumOfPulses)
        {
            int position = 0;
            loop current_loop;
            if (wave.evc_loop >= 0)
            {
                current_loop = (loop)(wave.loops[wave.evc_loop]);
                position = (int)current_loop.position;
                iNumOfPulses = 0;
                for (int i = wave.evc_loop; i < Math.Min(wave.evc_loop + 2, wave.loops.Count); i++)
                {
                    loop current_loop_int = (loop)(wave.loops[i]);
                    iNumOfPulses += current_loop_int.pulse_count;
                }
            }
            else
                if (wave.ivc_loop >= 0)
                {
                    current_loop = (loop)(wave.loops[wave.ivc_loop]);
                    position = (int)current_loop.position;
                    iNumOfPulses = current_loop.pulse_count; // pWStart
                }

            return position;
        }

        /// <summary>
        /// Goes back from the end and returns how many pulses are left up to the last one faster
        /// than the flat limit. A loop with no fast pulse returns 0.
        /// </summary>
        private int RemoveFlatPulsesAtEnd(int iStartPosition, int iNumOfPulses, long lTime)
        {
            // удалить значения пульсов в конце с нулевым потоком
            int iPos = iStartPosition + iNumOfPulses - 1;
            long lngWork = 0;
            int i = 0;

            for (i = (int)(iNumOfPulses - 1); (i > 0 && iPos > 0); i--)
            {
                lngWork = (long)(BlowBuf[iPos--]);

                MACROCODES_GET_VOLUNIT_AND_DURATION(lngWork);

                if (m_lngDur < 142857.14285714287)
                {
                    return i;
                }
                lTime -= m_lngDur;
            }
            return i;
        }


        private String ConvertPointsListToString(List<Point> points)
        {
            StringBuilder vector = new StringBuilder();


            for (int i = 0; i < points.Count; i++)
            {
                if (i == points.Count - 1) // last
                {
                    vector.Append (string.Format("{0},{1}",
                        Convert.ToString((float)(points[i].X * 0.1f), CultureInfo.CreateSpecificCulture("en-US").NumberFormat),
                        Convert.ToString((float)(points[i].Y * 0.1f), CultureInfo.CreateSpecificCulture("en-US").NumberFormat)));
                }
                else
                {
                    vector.Append (string.Format("{0},{1},",
                        Convert.ToString((float)(points[i].X * 0.1f), CultureInfo.CreateSpecificCulture("en-US").NumberFormat),
                        Convert.ToString((float)(points[i].Y * 0.1f), CultureInfo.CreateSpecificCulture("en-US").NumberFormat)));
                }
            }

            return vector.ToString();
        }

        /// <summary>
        /// The time axis is scaled by 0.234 instead of 0.1, and the string always starts with an
        /// extra 0,0 point.
        /// </summary>
        private String ConvertTidalPointsToString(List<Point> points)
        {
            StringBuilder vector = new StringBuilder();

            vector.Append ("0,0,");	// only for raw data 

            for (int i = 0; i < points.Count; i++)
            {
                if (i == points.Count - 1) // last
                {
                    vector.Append (string.Format("{0},{1}",
                        Convert.ToString((float)(points[i].X * 0.234f), CultureInfo.CreateSpecificCulture("en-US").NumberFormat),
                        Convert.ToString((float)(points[i].Y * 0.1f), CultureInfo.CreateSpecificCulture("en-US").NumberFormat)));
                }
                else
                {
                    vector.Append (string.Format("{0},{1},",
                        Convert.ToString((float)(points[i].X * 0.234f), CultureInfo.CreateSpecificCulture("en-US").NumberFormat),
                        Convert.ToString((float)(points[i].Y * 0.1f), CultureInfo.CreateSpecificCulture("en-US").NumberFormat)));
                }
            }

            return vector.ToString();
        }

        public void ClearExam()
        {
            m_exam.Clear();
        }


        /// <summary>
        /// The loop keeps no result, so i always ends at BlowBuf.Count. It is then capped at half
        /// of iPulses minus 1, and that many pulses are removed from the start.
        /// </summary>
        public short FindRealStart(short iPulses)
        {
            int i = 0;
            iPulses /= 2; // оставляем тидальные дыхания

            // поиск начала набранного сигнала
            for (i = 1; i < BlowBuf.Count; i++)
            {
                long lngData = (long)(BlowBuf[i]);
                MACROCODES_GET_VOLUNIT_AND_DURATION(lngData);

                lngData = m_lngDur;
            }

            // если текущее чтение дальше чем необходимо
            if (i >= iPulses)
                i = iPulses - 1;

            if (BlowBuf.Count > 0)
            {
                BlowBuf.RemoveRange(0, i);
            }

            return (short)((iPulses - i + 1) * 2);
        }
    }
}
