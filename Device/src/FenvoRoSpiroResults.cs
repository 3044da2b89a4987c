/*
 * Decodes binary spirometry records from a device into TestData objects and adds them to an
 * ExamData. There are four record families: a live or stored upload record with optional extra
 * records, a stored session with forced and relaxed counts, a single record chosen by a request
 * code, and extended forms with wider forced records. Each parser reads big-endian 16-bit words,
 * mostly divided by 100, and writes them as invariant-culture strings. Curve bytes are copied into
 * fixed 400- and 200-byte buffers, then passed to the point formatters and the footnote readers.
 * The one TestData instance is reused as a scratch record: each finished test is cloned into the
 * exam and then emptied, so after a successful parse the caller's object is left empty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Globalization;

namespace Device
{
    /// <summary>
    /// This class handles results from Spirometry from a FenvoRo device
    /// </summary>
    class FenvoRoSpiroResults : IFenvoRoResults
    {
        /// <summary>
        /// Holds whatever label the caller last set; every parsed test copies it into StrTestType,
        /// so it must be set before a PopulateResults call.
        /// </summary>
        private String m_testStage;

        #region IFenvoRoResults Members
        /// <summary>
        /// Gets or Temporarily sets the current test stage in the session
        /// </summary>
        public String TestStage
        {
            get { return m_testStage; }
            // The value is stored as given, with no check, so null or an empty label is copied
            // unchanged into later tests.
            set { m_testStage = value; }
        }

        /// <summary>
        /// Populates the device results from data sent back from device, with support for live display
        /// </summary>
        /// <param name="results">Raw encoded data sent from bluetooth</param>
        /// <param name="typeTest">Detail of device/test</param>
        /// <param name="isLive">Whether or not this is "real-time" (for fake streaming)</param>
        /// <param name="devType">Details of device type</param>
        /// <param name="test">Structure for storing the results</param>
        /// <param name="exam">An exam</param>
        /// <returns></returns>
        public bool PopulateResults(byte[] results, int typeTest, bool isLive, DeviceFactory.EDeviceType devType, TestData test, ExamData exam)
        {
            // Offset of the current extra record, measured from byte 690. It is 0 for the first
            // extra record and grows by 78 on each pass of the loop below.
            int iRawPtr;
            try
            {
                // This is set inside the try so that every failing read below, even at offset 0,
                // ends in the single IndexOutOfRangeException handler.
                iRawPtr = 0;
                // The first byte is cast to sbyte so VC keeps its sign: 0xFF,0x38 gives -200, so
                // VC is "-2". Every other word below is read unsigned, so 0xFF,0x38 there gives
                // 65336, which becomes "653.36".
                test.VC = Convert.ToString(((((sbyte)results[0]) << 8) | results[1]) / 100.0f, CultureInfo.InvariantCulture);
                // A non-zero VC in a stored upload means the record also carries a relaxed test.
                // It is saved as its own test first, and the forced fields are then parsed into
                // the emptied object.
                if (float.Parse(test.VC, CultureInfo.InvariantCulture) != 0 && !isLive)
                {
                    // The sign of VC selects the field: a negative VC is stored as a positive IVC
                    // and a positive VC is copied to EVC. A VC of exactly zero never reaches this
                    // check.
                    if (float.Parse(test.VC, NumberFormatInfo.InvariantInfo) < 0)
                    {
                        // Example: VC "-2" is parsed to -2, negated to 2 and stored as IVC "2". VC
                        // itself keeps its negative text.
                        test.IVC = Convert.ToString(-(float.Parse(test.VC, CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        // EVC receives the same string as VC, so a positive value is not formatted
                        // a second time.
                        test.EVC = test.VC;
                    }
                    // These four words sit at the same offsets (64 to 71) that the forced block
                    // reads again below, so the relaxed test and the forced test carry the same
                    // TV, ERV, IRV and IC.
                    test.TV = Convert.ToString((results[64] << 8 | results[65]) / 100.0f, CultureInfo.InvariantCulture);
                    // ERV, IRV and IC follow TV in consecutive two-byte words, each unsigned and
                    // scaled by 100, so 0x00,0x96 gives "1.5".
                    test.ERV = Convert.ToString((results[66] << 8 | results[67]) / 100.0f, CultureInfo.InvariantCulture);
                    test.IRV = Convert.ToString((results[68] << 8 | results[69]) / 100.0f, CultureInfo.InvariantCulture);
                    test.IC = Convert.ToString((results[70] << 8 | results[71]) / 100.0f, CultureInfo.InvariantCulture);
                    // The relaxed title is set only on the copy that goes into the exam. The
                    // forced title is assigned further down, after the object is emptied.
                    test.TestTitle = "relaxed spirometry";
                    // The exam gets a clone and the working object is then emptied, so the relaxed
                    // and forced results do not share values.
                    exam.AddTest((TestData)test.Clone());
                    // In this branch VC, EVC and IVC are not assigned again after this point, so
                    // unlike the live path the stored forced test does not carry the relaxed vital
                    // capacity.
                    test.EmptyTest();
                }
                else
                {
                    // Live types 1 and 2 produce a relaxed test only: it is stored and the method
                    // returns before any forced field, curve or index beyond 1 is read.
                    if (isLive)
                    {
                        // This branch is reached by every live record and also by stored records
                        // whose VC is exactly zero. Stored zero-VC records skip both live checks
                        // and keep VC "0" with neither EVC nor IVC set.
                        if (typeTest == 1 || typeTest == 2)
                        {
                            // On live data VC may be zero. Zero is not negative, so it takes the
                            // else branch and EVC becomes "0".
                            if (float.Parse(test.VC, NumberFormatInfo.InvariantInfo) < 0)
                            {
                                test.IVC = Convert.ToString(-(float.Parse(test.VC, CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture);
                            }
                            else
                            {
                                test.EVC = test.VC;
                            }
                            test.TestTitle = "relaxed spirometry";
                            // For these two live types this is the only AddTest that runs. The
                            // early return below skips the final AddTest, so exactly one test is
                            // stored.
                            exam.AddTest((TestData)test.Clone());
                            test.EmptyTest();
                            // Returning true here means no forced offsets past byte 1 are read, so
                            // a two-byte live buffer is enough for these types.
                            return true;
                        }
                    }
                    // Any other live type keeps VC, EVC or IVC on the object and goes on to read
                    // forced data into the same test, so a live forced test carries its VC as
                    // well.
                    if (isLive)
                    {
                        // The sign test repeats the one above for the remaining live types. A live
                        // VC of zero also ends up as EVC "0" here.
                        if (float.Parse(test.VC, NumberFormatInfo.InvariantInfo) < 0)
                        {
                            test.IVC = Convert.ToString(-(float.Parse(test.VC, CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            test.EVC = test.VC;
                        }
                    }

                }
                // Every value from here to the end is read as a two-byte, high-byte-first word
                // divided by 100, so 0x01,0x2C (300) becomes "3". Only LungAge and the codes after
                // it are cast to short, which makes them signed.
                test.StrTestType = TestStage;
                // The title and the stage label are set before the field reads, so a test that
                // throws partway through still has them on the scratch object. Nothing is added to
                // the exam in that case.
                test.TestTitle = "forced spirometry";
                // The forced block is contiguous from offset 2: each field occupies the next two
                // bytes. Example: FEV1 at 4 and 5 with 0x01,0x90 gives 400, stored as "4".
                test.FEV75 = Convert.ToString((results[2] << 8 | results[3]) / 100.0f, CultureInfo.InvariantCulture);
                test.FEV1 = Convert.ToString((results[4] << 8 | results[5]) / 100.0f, CultureInfo.InvariantCulture);
                test.FEV3 = Convert.ToString((results[6] << 8 | results[7]) / 100.0f, CultureInfo.InvariantCulture);
                test.FEV6 = Convert.ToString((results[8] << 8 | results[9]) / 100.0f, CultureInfo.InvariantCulture);
                // FVC at 10 and 11 is unsigned, so an upper byte of 0x80 or more gives a large
                // positive value and never a negative one.
                test.FVC = Convert.ToString((results[10] << 8 | results[11]) / 100.0f, CultureInfo.InvariantCulture);
                test.PEF = Convert.ToString((results[12] << 8 | results[13]) / 100.0f, CultureInfo.InvariantCulture);
                // Ratios use the same scaling. Example: 0x1F,0x40 is 8000, stored as "80".
                test.FEV75_VC = Convert.ToString((results[14] << 8 | results[15]) / 100.0f, CultureInfo.InvariantCulture);
                test.FEV75_FVC = Convert.ToString((results[16] << 8 | results[17]) / 100.0f, CultureInfo.InvariantCulture);
                test.FEV1_VC = Convert.ToString((results[18] << 8 | results[19]) / 100.0f, CultureInfo.InvariantCulture);
                test.FER = Convert.ToString((results[20] << 8 | results[21]) / 100.0f, CultureInfo.InvariantCulture);
                test.FEV3_VC = Convert.ToString((results[22] << 8 | results[23]) / 100.0f, CultureInfo.InvariantCulture);
                test.FEV3_FVC = Convert.ToString((results[24] << 8 | results[25]) / 100.0f, CultureInfo.InvariantCulture);
                test.FEV75_FEV6 = Convert.ToString((results[26] << 8 | results[27]) / 100.0f, CultureInfo.InvariantCulture);
                test.FEV1_FEV6 = Convert.ToString((results[28] << 8 | results[29]) / 100.0f, CultureInfo.InvariantCulture);
                // The mid-flow values MEF75, MEF50, MEF25 and MMEF occupy 30 to 37 and use the
                // same unsigned, divided-by-100 reading.
                test.MEF75 = Convert.ToString((results[30] << 8 | results[31]) / 100.0f, CultureInfo.InvariantCulture);
                test.MEF50 = Convert.ToString((results[32] << 8 | results[33]) / 100.0f, CultureInfo.InvariantCulture);
                test.MEF25 = Convert.ToString((results[34] << 8 | results[35]) / 100.0f, CultureInfo.InvariantCulture);
                test.MMEF = Convert.ToString((results[36] << 8 | results[37]) / 100.0f, CultureInfo.InvariantCulture);
                test.MEF50_VC = Convert.ToString((results[38] << 8 | results[39]) / 100.0f, CultureInfo.InvariantCulture);
                test.MEF50_FVC = Convert.ToString((results[40] << 8 | results[41]) / 100.0f, CultureInfo.InvariantCulture);
                // MVV at 42 and 43 is the last expiratory value. The inspiratory values follow
                // from 44 to 57.
                test.MVV = Convert.ToString((results[42] << 8 | results[43]) / 100.0f, CultureInfo.InvariantCulture);
                // The inspiratory block FIV1 to MIF75 runs from offset 44 to 57 in this record.
                test.FIV1 = Convert.ToString((results[44] << 8 | results[45]) / 100.0f, CultureInfo.InvariantCulture);
                test.FIVC = Convert.ToString((results[46] << 8 | results[47]) / 100.0f, CultureInfo.InvariantCulture);
                test.PIF = Convert.ToString((results[48] << 8 | results[49]) / 100.0f, CultureInfo.InvariantCulture);
                test.FIR = Convert.ToString((results[50] << 8 | results[51]) / 100.0f, CultureInfo.InvariantCulture);
                test.MIF25 = Convert.ToString((results[52] << 8 | results[53]) / 100.0f, CultureInfo.InvariantCulture);
                test.MIF50 = Convert.ToString((results[54] << 8 | results[55]) / 100.0f, CultureInfo.InvariantCulture);
                test.MIF75 = Convert.ToString((results[56] << 8 | results[57]) / 100.0f, CultureInfo.InvariantCulture);
                // R50, MET and FET take 58 to 63, directly before the four volume words at 64 to
                // 71.
                test.R50 = Convert.ToString((results[58] << 8 | results[59]) / 100.0f, CultureInfo.InvariantCulture);
                test.MET = Convert.ToString((results[60] << 8 | results[61]) / 100.0f, CultureInfo.InvariantCulture);
                test.FET = Convert.ToString((results[62] << 8 | results[63]) / 100.0f, CultureInfo.InvariantCulture);
                // For a stored record with a non-zero VC this reads bytes already copied into the
                // relaxed test, so both stored tests get the same TV to IC strings.
                test.TV = Convert.ToString((results[64] << 8 | results[65]) / 100.0f, CultureInfo.InvariantCulture);
                test.ERV = Convert.ToString((results[66] << 8 | results[67]) / 100.0f, CultureInfo.InvariantCulture);
                test.IRV = Convert.ToString((results[68] << 8 | results[69]) / 100.0f, CultureInfo.InvariantCulture);
                test.IC = Convert.ToString((results[70] << 8 | results[71]) / 100.0f, CultureInfo.InvariantCulture);
                // LungAge is signed and scaled in this record, but the other overloads read it
                // unsigned and unscaled.
                test.LungAge = Convert.ToString(((short)((results[72] << 8 | results[73]))) / 100.0f, CultureInfo.InvariantCulture);
                // Interpretation and the codes that follow are raw integers and are not divided by
                // 100.
                test.Interpretation = Convert.ToString(((short)((results[74] << 8 | results[75]))), CultureInfo.InvariantCulture);

                // Bytes 76 and 77 are bypassed here, not removed from the layout: the curve blocks
                // below stay at fixed offsets whichever Warning source is used.
                if (devType == DeviceFactory.EDeviceType.DT_MICRODL
                    || devType == DeviceFactory.EDeviceType.DT_MICROGP
                    || devType == DeviceFactory.EDeviceType.DT_MICROPLUS)
                {
                    // For these three device types, a live test of any type other than 3 gets
                    // Warning "0" instead of bytes 76 and 77.
                    if (isLive && typeTest != 3)
                    {
                        // A literal "0" is written instead of decoding, so for these device types
                        // a live non-3 test shows Warning "0" whatever bytes 76 and 77 hold.
                        test.Warning = "0";
                    }
                    else
                    {
                        // Cast to short, so 0xFF,0xFF gives "-1" rather than "65535".
                        test.Warning = Convert.ToString(((short)((results[76] << 8 | results[77]))), CultureInfo.InvariantCulture);
                    }
                }
                else
                {
                    // Other device types decode bytes 76 and 77 for both live and stored records.
                    test.Warning = Convert.ToString(((short)((results[76] << 8 | results[77]))), CultureInfo.InvariantCulture);
                }
                // The point counts follow the two curve blocks: 400 flow/volume bytes from offset
                // 78 and 200 volume/time bytes from offset 478, which ends at 677.
                short numVtPoints = (short)(results[678] << 8 | results[679]);
                // This is a signed cast. If the upper byte has its top bit set the count becomes
                // negative, and SetFVLPoints then writes no values because its loop bound is
                // negative.
                test.FVLValues = (short)(results[680] << 8 | results[681]);
                // The buffer is sized for 200 points of two bytes each, filled from the record
                // below.
                byte[] fvlPoints = new byte[400];
                // The flow/volume block is offset 78 to 477 of the record.
                CommsUtilities.CopyArray(results, 78, fvlPoints, 0, 400);
                // The buffer holds up to 100 volume/time pairs.
                byte[] tempByte = new byte[200];
                CommsUtilities.CopyArray(results, 478, tempByte, 0, 200);
                // FVLValues counts points, and each point is two bytes, so a count above 200
                // reaches past the 400 copied bytes. SetFVLPoints then stops at the end of the
                // buffer.
                test.FVL = SetFVLPoints(new ArrayList(fvlPoints), test.FVLValues);
                // The real typeTest and devType are passed on, so a type 1 test on DT_MICROGP,
                // DT_MICRODL or DT_MICROPLUS gets the second value of each pair negated.
                test.VTL = SetVTPoints(new ArrayList(tempByte), numVtPoints, typeTest, devType);
                // The count is one more than numVtPoints because SetVTPoints adds a 0,0 origin
                // point in front of the device points.
                test.VTLValues = (short)(numVtPoints + 1);
                // EvcLoop is a signed raw code and is not divided by 100. For example, 0x00,0x01
                // gives "1".
                test.EvcLoop = Convert.ToString(((short)((results[682] << 8 | results[683]))), CultureInfo.InvariantCulture);
                short tempCrit;
                // The criterion word is read signed. Only 0 to 4 have names in the switch below.
                tempCrit = (short)(results[684] << 8 | results[685]);
                // Values outside 0 to 4 fall back to "fev1". This record does not use the
                // manual-best bit that the stored-session parsers mask off.
                switch (tempCrit)
                {
                    // Example: bytes 0x00,0x03 give 3, which selects "fev1 + fvc" below.
                    case 0:
                        test.BestCriteria = "fev1";
                        break;
                    case 1:
                        test.BestCriteria = "fvc";
                        break;
                    case 2:
                        test.BestCriteria = "pef";
                        break;
                    case 3:
                        test.BestCriteria = "fev1 + fvc";
                        break;
                    case 4:
                        test.BestCriteria = "individual best";
                        break;
                    // Negative codes from the signed cast, such as 0x80,0x00, land here. So do
                    // unmasked codes such as 0x00,0x83 (131). Each gives "fev1".
                    default:
                        test.BestCriteria = "fev1";
                        break;
                }
                // VersionNum and Status are raw signed codes stored as text without scaling.
                test.VersionNum = Convert.ToString(((short)((results[686] << 8 | results[687]))), CultureInfo.InvariantCulture);
                // Status at 688 and 689 is the last word of the shared part of the record. Extra
                // records start right after it, at 690.
                test.Status = Convert.ToString(((short)((results[688] << 8 | results[689]))), CultureInfo.InvariantCulture);
                // The first test in the record is marked best. Every extra test decoded in the
                // loop below is marked "false".
                test.IsBest = "true";

                // Live records carry no time stamp or count. A live forced test is therefore
                // stored on its own by the AddTest after this block.
                if (!isLive)
                {
                    // The time stamp is one byte per field in bytes 846 to 851: second, minute,
                    // hour, day, month and year.
                    test.Exam_second = results[846].ToString(CultureInfo.InvariantCulture);
                    test.Exam_minute = results[847].ToString(CultureInfo.InvariantCulture);
                    test.Exam_hour = results[848].ToString(CultureInfo.InvariantCulture);
                    test.Exam_day = results[849].ToString(CultureInfo.InvariantCulture);
                    test.Exam_month = results[850].ToString(CultureInfo.InvariantCulture);
                    // Each byte is written in decimal without padding, so 5 gives "5", not "05".
                    test.Exam_year = results[851].ToString(CultureInfo.InvariantCulture);
                    // Count includes the best test already parsed, so the loop below reads Count -
                    // 1 extra records. A count of 0 or 1 adds no extra records.
                    test.Count = Convert.ToString(((short)((results[852] << 8 | results[853]))), CultureInfo.InvariantCulture);

                    // The count string was made from a short with invariant culture, so this parse
                    // succeeds. A negative count makes dCount - 1 negative, and the loop does not
                    // run.
                    int dCount = int.Parse(test.Count, CultureInfo.InvariantCulture);
                    // Each pass stores the test parsed so far and then fills the emptied object
                    // from the next 78-byte record, which starts at 690. The test left after the
                    // last pass is stored after the loop.
                    for (int index = 0; index < dCount - 1; index++)
                    {
                        // The first pass stores the best test, which still holds the curves,
                        // criteria and time stamp parsed above. Later passes store the previous
                        // extra record.
                        exam.AddTest((TestData)test.Clone());
                        // Emptying before the next record is read keeps values of the previous
                        // test from carrying into an extra record that does not set them.
                        test.EmptyTest();

                        // Extra records reuse the forced title and stage and carry no curves,
                        // criteria or time stamp.
                        test.StrTestType = TestStage;
                        // The extra records get the forced title even though each one carries its
                        // own VC with a sign split like the relaxed path.
                        test.TestTitle = "forced spirometry";
                        // VC is signed in extra records too, so 0xFF,0x38 gives "-2" and is turned
                        // into IVC "2" below.
                        test.VC = Convert.ToString(((((sbyte)results[690 + iRawPtr]) << 8) | results[691 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                        // Unlike the first record, the sign split here does not skip a zero VC: 0
                        // is not negative and so sets EVC to "0".
                        if (float.Parse(test.VC, NumberFormatInfo.InvariantInfo) < 0)
                        {
                            test.IVC = Convert.ToString(-(float.Parse(test.VC, CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            test.EVC = test.VC;
                        }
                        // Inside each extra record the fields run in the same order as offsets 2
                        // to 77 of the first record, shifted by 690. So FEV75 here matches FEV75
                        // at 2 there.
                        test.FEV75 = Convert.ToString((results[692 + iRawPtr] << 8 | results[693 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                        test.FEV1 = Convert.ToString((results[694 + iRawPtr] << 8 | results[695 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                        test.FEV3 = Convert.ToString((results[696 + iRawPtr] << 8 | results[697 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                        test.FEV6 = Convert.ToString((results[698 + iRawPtr] << 8 | results[699 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                        // FVC of an extra record is at 700 and 701 plus the record offset, the
                        // same relative place as offsets 10 and 11 in the first record.
                        test.FVC = Convert.ToString((results[700 + iRawPtr] << 8 | results[701 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                        test.PEF = Convert.ToString((results[702 + iRawPtr] << 8 | results[703 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                        test.FEV75_VC = Convert.ToString((results[704 + iRawPtr] << 8 | results[705 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                        test.FEV75_FVC = Convert.ToString((results[706 + iRawPtr] << 8 | results[707 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                        test.FEV1_VC = Convert.ToString((results[708 + iRawPtr] << 8 | results[709 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                        test.FER = Convert.ToString((results[710 + iRawPtr] << 8 | results[711 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                        test.FEV3_VC = Convert.ToString((results[712 + iRawPtr] << 8 | results[713 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                        test.FEV3_FVC = Convert.ToString((results[714 + iRawPtr] << 8 | results[715 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                        test.FEV75_FEV6 = Convert.ToString((results[716 + iRawPtr] << 8 | results[717 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                        test.FEV1_FEV6 = Convert.ToString((results[718 + iRawPtr] << 8 | results[719 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                        test.MEF75 = Convert.ToString((results[720 + iRawPtr] << 8 | results[721 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                        test.MEF50 = Convert.ToString((results[722 + iRawPtr] << 8 | results[723 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                        test.MEF25 = Convert.ToString((results[724 + iRawPtr] << 8 | results[725 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                        test.MMEF = Convert.ToString((results[726 + iRawPtr] << 8 | results[727 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                        test.MEF50_VC = Convert.ToString((results[728 + iRawPtr] << 8 | results[729 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                        test.MEF50_FVC = Convert.ToString((results[730 + iRawPtr] << 8 | results[731 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                        // MVV of an extra record sits at 732 and 733 plus the offset, which is 42
                        // and 43 shifted by 690.
                        test.MVV = Convert.ToString((results[732 + iRawPtr] << 8 | results[733 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                        test.FIV1 = Convert.ToString((results[734 + iRawPtr] << 8 | results[735 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                        test.FIVC = Convert.ToString((results[736 + iRawPtr] << 8 | results[737 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                        test.PIF = Convert.ToString((results[738 + iRawPtr] << 8 | results[739 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                        test.FIR = Convert.ToString((results[740 + iRawPtr] << 8 | results[741 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                        test.MIF25 = Convert.ToString((results[742 + iRawPtr] << 8 | results[743 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                        test.MIF50 = Convert.ToString((results[744 + iRawPtr] << 8 | results[745 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                        test.MIF75 = Convert.ToString((results[746 + iRawPtr] << 8 | results[747 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                        test.R50 = Convert.ToString((results[748 + iRawPtr] << 8 | results[749 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                        test.MET = Convert.ToString((results[750 + iRawPtr] << 8 | results[751 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                        test.FET = Convert.ToString((results[752 + iRawPtr] << 8 | results[753 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                        // The four volume words of each extra record are at 754 to 761 plus the
                        // offset, read unsigned and divided by 100.
                        test.TV = Convert.ToString((results[754 + iRawPtr] << 8 | results[755 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                        test.ERV = Convert.ToString((results[756 + iRawPtr] << 8 | results[757 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                        test.IRV = Convert.ToString((results[758 + iRawPtr] << 8 | results[759 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                        test.IC = Convert.ToString((results[760 + iRawPtr] << 8 | results[761 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                        // LungAge keeps the signed, divided-by-100 reading of the first record, so
                        // 0x0F,0xA0 (4000) gives "40".
                        test.LungAge = Convert.ToString(((short)((results[762 + iRawPtr] << 8 | results[763 + iRawPtr]))) / 100.0f, CultureInfo.InvariantCulture);
                        test.Interpretation = Convert.ToString(((short)((results[764 + iRawPtr] << 8 | results[765 + iRawPtr]))), CultureInfo.InvariantCulture);
                        // Warning in extra records is read from the record whatever the device
                        // type, with no live-type substitution.
                        test.Warning = Convert.ToString(((short)((results[766 + iRawPtr] << 8 | results[767 + iRawPtr]))), CultureInfo.InvariantCulture);

                        // Each test made inside the loop is marked "false", so only the first test
                        // of the upload has IsBest "true".
                        test.IsBest = "false";
                        // This guard compares the offset, not the end of the record, with the
                        // buffer length. A count that runs past the data ends with
                        // IndexOutOfRangeException, and the method returns false after the earlier
                        // tests have already been added to the exam.
                        if (iRawPtr < results.Length)
                        {
                            // Example: the first extra record starts at 690, the second at 690 +
                            // 78 = 768, and the third at 846.
                            iRawPtr += 78;
                        }
                    }
                }
                // This stores the last test parsed, which is the best test when there were no
                // extra records. The caller's object is left empty.
                exam.AddTest((TestData)test.Clone());
                // The caller's object ends empty after a successful parse. Only the clones in the
                // exam keep the values.
                test.EmptyTest();
                // true is returned whether the upload held one test or many.
                return true;
            }
            catch (IndexOutOfRangeException)
            {
                // Only IndexOutOfRangeException is handled here. Other exception types pass to the
                // caller, and tests added before the failure stay in the exam.
                return false;
            }
        }

        /// <summary>
        /// Populates the device results from data sent back from device
        /// </summary>
        /// <param name="results">Raw encoded data sent from bluetooth</param>
        /// <param name="devType">Details of device type</param>
        /// <param name="test">Structure for storing the results</param>
        /// <param name="exam">An exam</param>
        /// <returns></returns>
        public bool PopulateResults(byte[] results, DeviceFactory.EDeviceType devType, TestData test, ExamData exam)
        {
            // The record is only parsed when TypeOfExam is "0"; otherwise nothing is added and the
            // method returns false. int.Parse uses the current culture here and throws outside the
            // try.
            if (int.Parse(exam.TypeOfExam) == 0)
            {
                // The try starts after the exam-type check, so a failed read inside it returns
                // false while keeping every test already stored.
                try
                {
                    // For the MK8 types the two count words are sent low byte first. Other types
                    // send them high byte first, so the byte order of each short is swapped
                    // between the branches.
                    if (devType == DeviceFactory.EDeviceType.DT_MICROLOOP_MK8 || devType == DeviceFactory.EDeviceType.DT_MICROLAB_MK8)
                    {
                        // These locals are never read. Only the shorts built below are used.
                        byte count_low = results[13];
                        // The byte order differs between device types: on these two MK8 types byte
                        // 13 is the high byte.
                        byte count_high = results[12];
                        // Example: bytes 12 and 13 of 0x03,0x00 give a forced count of 3 on an
                        // MK8.
                        test.Count = Convert.ToString(((short)((results[13] << 8 | results[12]))), CultureInfo.InvariantCulture);
                        // The relaxed count uses the same low-byte-first order from bytes 14 and
                        // 15.
                        test.Rel_count = Convert.ToString(((short)((results[15] << 8 | results[14]))), CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        byte count_low = results[12];
                        byte count_high = results[13];
                        // On other device types the same count of 3 arrives as 0x00,0x03.
                        test.Count = Convert.ToString(((short)((results[12] << 8 | results[13]))), CultureInfo.InvariantCulture);
                        test.Rel_count = Convert.ToString(((short)((results[14] << 8 | results[15]))), CultureInfo.InvariantCulture);
                    }
                    // The offset is shared by both loops: relaxed records start where the forced
                    // records end.
                    int iRawPtr = 0;

                    // Forced records come first, each 692 bytes long and starting at offset 16.
                    // Relaxed records follow at the offset where the forced loop stopped.
                    if (int.Parse(test.Count, CultureInfo.InvariantCulture) > 0)
                    {
                        // The string is parsed again for the loop bound. A negative short count
                        // fails the check above, and no forced record is read.
                        int dCount = int.Parse(test.Count, CultureInfo.InvariantCulture);
                        // Pass n reads the record at 16 + 692·n. Example: the third record (n = 2)
                        // starts at 1400.
                        for (int index = 0; index < dCount; index++)
                        {
                            // Each forced test takes the current TestStage label, so the label
                            // must be set before the call.
                            test.StrTestType = TestStage;
                            // Every forced test receives the same time stamp from bytes 0 to 5.
                            // Relaxed tests use bytes 6 to 11.
                            test.Second = results[0].ToString(CultureInfo.InvariantCulture);
                            test.Minute = results[1].ToString(CultureInfo.InvariantCulture);
                            test.Hour = results[2].ToString(CultureInfo.InvariantCulture);
                            test.Day = results[3].ToString(CultureInfo.InvariantCulture);
                            test.Month = results[4].ToString(CultureInfo.InvariantCulture);
                            // The time stamp bytes come from the session header, not from the
                            // record, so they are the same for every forced test in the session.
                            test.Year = results[5].ToString(CultureInfo.InvariantCulture);

                            // Every forced test from this loop has the same title. Best, criterion
                            // and manual flag are then taken from its own record.
                            test.TestTitle = "forced spirometry";
                            // VC is read unsigned in this layout, so no IVC or EVC is taken from a
                            // forced record.
                            test.VC = Convert.ToString((results[16 + iRawPtr] << 8 | results[17 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.FEV75 = Convert.ToString((results[18 + iRawPtr] << 8 | results[19 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.FEV1 = Convert.ToString((results[20 + iRawPtr] << 8 | results[21 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.FEV3 = Convert.ToString((results[22 + iRawPtr] << 8 | results[23 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.FEV6 = Convert.ToString((results[24 + iRawPtr] << 8 | results[25 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            // FVC sits at 26 + iRawPtr, ten bytes after VC. Example: 0x01,0xF4
                            // (500) gives "5".
                            test.FVC = Convert.ToString((results[26 + iRawPtr] << 8 | results[27 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.PEF = Convert.ToString((results[28 + iRawPtr] << 8 | results[29 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.FEV75_VC = Convert.ToString((results[30 + iRawPtr] << 8 | results[31 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.FEV75_FVC = Convert.ToString((results[32 + iRawPtr] << 8 | results[33 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.FEV1_VC = Convert.ToString((results[34 + iRawPtr] << 8 | results[35 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            // FER has its own word here. Like the other ratios, it is divided by
                            // 100, not computed from FEV1 and FVC.
                            test.FER = Convert.ToString((results[36 + iRawPtr] << 8 | results[37 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.FEV3_VC = Convert.ToString((results[38 + iRawPtr] << 8 | results[39 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.FEV3_FVC = Convert.ToString((results[40 + iRawPtr] << 8 | results[41 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.FEV75_FEV6 = Convert.ToString((results[42 + iRawPtr] << 8 | results[43 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.FEV1_FEV6 = Convert.ToString((results[44 + iRawPtr] << 8 | results[45 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.MEF75 = Convert.ToString((results[46 + iRawPtr] << 8 | results[47 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.MEF50 = Convert.ToString((results[48 + iRawPtr] << 8 | results[49 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.MEF25 = Convert.ToString((results[50 + iRawPtr] << 8 | results[51 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.MMEF = Convert.ToString((results[52 + iRawPtr] << 8 | results[53 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.MEF50_VC = Convert.ToString((results[54 + iRawPtr] << 8 | results[55 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.MEF50_FVC = Convert.ToString((results[56 + iRawPtr] << 8 | results[57 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            // MMEF_FVC at 58 is a field the first overload does not read, so every
                            // field after it sits two bytes later within the record than there.
                            test.MMEF_FVC = Convert.ToString((results[58 + iRawPtr] << 8 | results[59 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            // MVV is at 60 relative to the session start, which is 44 within the
                            // record: two bytes past its place in the first overload.
                            test.MVV = Convert.ToString((results[60 + iRawPtr] << 8 | results[61 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.FIV1 = Convert.ToString((results[62 + iRawPtr] << 8 | results[63 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.FIVC = Convert.ToString((results[64 + iRawPtr] << 8 | results[65 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.PIF = Convert.ToString((results[66 + iRawPtr] << 8 | results[67 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.FIR = Convert.ToString((results[68 + iRawPtr] << 8 | results[69 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.MIF25 = Convert.ToString((results[70 + iRawPtr] << 8 | results[71 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.MIF50 = Convert.ToString((results[72 + iRawPtr] << 8 | results[73 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.MIF75 = Convert.ToString((results[74 + iRawPtr] << 8 | results[75 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            // R50, MET and FET follow the inspiratory block at 76 to 81 relative
                            // to the session start.
                            test.R50 = Convert.ToString((results[76 + iRawPtr] << 8 | results[77 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.MET = Convert.ToString((results[78 + iRawPtr] << 8 | results[79 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.FET = Convert.ToString((results[80 + iRawPtr] << 8 | results[81 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            // The four volume words TV, ERV, IRV and IC occupy 82 to 89, directly
                            // before LungAge.
                            test.TV = Convert.ToString((results[82 + iRawPtr] << 8 | results[83 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.ERV = Convert.ToString((results[84 + iRawPtr] << 8 | results[85 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.IRV = Convert.ToString((results[86 + iRawPtr] << 8 | results[87 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.IC = Convert.ToString((results[88 + iRawPtr] << 8 | results[89 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            // In this layout LungAge, Interpretation and Warning are unsigned and
                            // not scaled.
                            test.LungAge = Convert.ToString((results[90 + iRawPtr] << 8 | results[91 + iRawPtr]), CultureInfo.InvariantCulture);
                            // Example: 0xFF,0xFF gives "65535" here, where the first overload
                            // would give "-1".
                            test.Interpretation = Convert.ToString((results[92 + iRawPtr] << 8 | results[93 + iRawPtr]), CultureInfo.InvariantCulture);
                            test.Warning = Convert.ToString((results[94 + iRawPtr] << 8 | results[95 + iRawPtr]), CultureInfo.InvariantCulture);
                            // The point counts sit after the 400 flow/volume bytes (96 to 495) and
                            // the 200 volume/time bytes (496 to 695).
                            short numVtPoints = (short)(results[696 + iRawPtr] << 8 | results[697 + iRawPtr]);
                            // The flow/volume point count is cast to short, so a top bit in byte
                            // 698 makes it negative and SetFVLPoints then returns an empty string.
                            test.FVLValues = (short)(results[698 + iRawPtr] << 8 | results[699 + iRawPtr]);
                            // The curve buffers are allocated again for each record, so earlier
                            // tests keep their own strings.
                            byte[] fvlPoints = new byte[400];
                            CommsUtilities.CopyArray(results, 96 + iRawPtr, fvlPoints, 0, 400);
                            byte[] tempByte = new byte[200];
                            CommsUtilities.CopyArray(results, 496 + iRawPtr, tempByte, 0, 200);
                            // This gives the flow/volume string for this record only. It is a flat
                            // list of signed tenths.
                            test.FVL = SetFVLPoints(new ArrayList(fvlPoints), test.FVLValues);
                            // Passing -1 as the type makes SetVTPoints take the volume/time values
                            // as they are, with no sign flip.
                            test.VTL = SetVTPoints(new ArrayList(tempByte), numVtPoints, -1, devType);
                            // The stored count includes the 0,0 origin, and the footnote check
                            // below compares this adjusted value against 98.
                            test.VTLValues = (short)(numVtPoints + 1);
                            // The footnote reads its own copy of the buffer, because SetVTPoints
                            // has already removed pairs from the list it was given.
                            GetForcedFootnote(new ArrayList(tempByte), test.VTLValues, test);
                            // EvcLoop is a raw signed code, as in the other layouts.
                            test.EvcLoop = Convert.ToString(((short)((results[700 + iRawPtr] << 8 | results[701 + iRawPtr]))), CultureInfo.InvariantCulture);
                            short tempCrit;
                            // The raw criterion word is kept in a local so that both the manual
                            // flag and the criterion can be taken from it after VersionNum and
                            // Status are read.
                            tempCrit = (short)(results[702 + iRawPtr] << 8 | 
                                                            results[703 + iRawPtr]);
                            // VersionNum and Status follow at 704 to 707, the last bytes of a
                            // 692-byte record relative to offset 16.
                            test.VersionNum = Convert.ToString(((short)((results[704 + iRawPtr] << 8 | results[705 + iRawPtr]))), CultureInfo.InvariantCulture);
                            test.Status = Convert.ToString(((short)((results[706 + iRawPtr] << 8 | results[707 + iRawPtr]))), CultureInfo.InvariantCulture);

                            // The top bit of the low byte marks a best test chosen by hand, and
                            // the low seven bits give the criterion. For example, 0x83 means
                            // manual best with "fev1 + fvc".
                            if ((tempCrit & 0x80) == 0x80)//manual best
                            {
                                // The flag is stored as the text "true", not a boolean.
                                test.ManualBest = "true";
                            }
                            else
                            {
                                test.ManualBest = "false";
                            }

                            // The mask keeps only the low seven bits, so the high byte is dropped.
                            // Example: 0x01,0x02 gives 2 and "pef". Results above 4 fall back to
                            // "fev1".
                            switch (tempCrit & 0x7F)
                            {
                                case 0:
                                    test.BestCriteria = "fev1";
                                    break;
                                case 1:
                                    test.BestCriteria = "fvc";
                                    break;
                                case 2:
                                    test.BestCriteria = "pef";
                                    break;
                                case 3:
                                    test.BestCriteria = "fev1 + fvc";
                                    break;
                                case 4:
                                    test.BestCriteria = "individual best";
                                    break;
                                default:
                                    test.BestCriteria = "fev1";
                                    break;
                            }
                            
                            // Each forced record is stored as soon as it is complete, before the
                            // next one is read.
                            exam.AddTest((TestData)test.Clone());
                            // Emptying here also clears the counts stored on the object. That is
                            // why the loops below use dCount locals and read test.Rel_count only
                            // once, before the relaxed loop.
                            test.EmptyTest();

                            // This check allows at most one step past the buffer end. The next
                            // read then fails and the catch returns false after the earlier tests
                            // are already stored.
                            if (iRawPtr < results.Length)
                            {
                                // Example: the second forced record starts at 16 + 692 = 708.
                                iRawPtr += 692;
                            }
                        }
                    }
                    // Relaxed records continue from the offset left by the forced loop, so their
                    // position depends on the forced count. Each relaxed record is 238 bytes.
                    if (int.Parse(test.Rel_count, CultureInfo.InvariantCulture) > 0)
                    {
                        // Rel_count still holds its value here, because the check above read it
                        // before any relaxed record emptied the object.
                        int dCount = int.Parse(test.Rel_count, CultureInfo.InvariantCulture);
                        // Relaxed pass n reads from 16 + 692·Count + 238·n. Example: with Count 2,
                        // the first relaxed record starts at 1400.
                        for (int index = 0; index < dCount; index++)
                        {
                            // Relaxed tests take their time stamp from header bytes 6 to 11, the
                            // same for every relaxed test in the session.
                            test.Second = results[6].ToString(CultureInfo.InvariantCulture);
                            test.Minute = results[7].ToString(CultureInfo.InvariantCulture);
                            test.Hour = results[8].ToString(CultureInfo.InvariantCulture);
                            test.Day = results[9].ToString(CultureInfo.InvariantCulture);
                            test.Month = results[10].ToString(CultureInfo.InvariantCulture);
                            test.Year = results[11].ToString(CultureInfo.InvariantCulture);

                            // The relaxed title and the stage label are set on each pass, because
                            // EmptyTest ran after the previous test.
                            test.TestTitle = "relaxed spirometry";
                            test.StrTestType = TestStage;
                            // EVC and IVC are read directly and unsigned, with no sign split as in
                            // the first overload.
                            test.EVC = Convert.ToString((results[16 + iRawPtr] << 8 | results[17 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.IVC = Convert.ToString((results[18 + iRawPtr] << 8 | results[19 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.IC = Convert.ToString((results[20 + iRawPtr] << 8 | results[21 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.TV = Convert.ToString((results[22 + iRawPtr] << 8 | results[23 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.ERV = Convert.ToString((results[24 + iRawPtr] << 8 | results[25 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.IRV = Convert.ToString((results[26 + iRawPtr] << 8 | results[27 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            // FRC, RV and TLC follow the volume words at 28 to 33 relative to the
                            // session start, each divided by 100.
                            test.FRC = Convert.ToString((results[28 + iRawPtr] << 8 | results[29 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.RV = Convert.ToString((results[30 + iRawPtr] << 8 | results[31 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.TLC = Convert.ToString((results[32 + iRawPtr] << 8 | results[33 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            // The ratio words RV_TLC and FRC_TLC are divided by 100 like the
                            // volumes. Example: 0x0B,0xB8 (3000) gives "30".
                            test.RV_TLC = Convert.ToString((results[34 + iRawPtr] << 8 | results[35 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.FRC_TLC = Convert.ToString((results[36 + iRawPtr] << 8 | results[37 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.BF = Convert.ToString((results[38 + iRawPtr] << 8 | results[39 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            // The breathing-timing values BF, TI, TE, TI_T_TOT and TV_TI occupy 38
                            // to 47.
                            test.TI = Convert.ToString((results[40 + iRawPtr] << 8 | results[41 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.TE = Convert.ToString((results[42 + iRawPtr] << 8 | results[43 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.TI_T_TOT = Convert.ToString((results[44 + iRawPtr] << 8 | results[45 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.TV_TI = Convert.ToString((results[46 + iRawPtr] << 8 | results[47 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            // Warning is signed in the relaxed layout, unlike the forced Warning
                            // in this overload.
                            test.Warning = Convert.ToString(((short)((results[48 + iRawPtr] << 8 | results[49 + iRawPtr]))), CultureInfo.InvariantCulture);
                            // In a relaxed record the 200 tidal bytes (offset 50) come before the
                            // point count (250), and the total time comes last (252).
                            test.VTLValues = (short)(results[250 + iRawPtr] << 8 | results[251 + iRawPtr]);
                            // Up to 100 tidal pairs fit in this buffer.
                            byte[] tempByte = new byte[200];
                            // The tidal bytes are 50 to 249 of the relaxed record.
                            CommsUtilities.CopyArray(results, 50 + iRawPtr, tempByte, 0, 200);
                            // VTLValues here is the device count as sent, not count + 1 as for
                            // forced records, even though SetTidalPoints also puts a 0,0 origin in
                            // front.
                            test.VTL = SetTidalPoints(new ArrayList(tempByte), test.VTLValues);
                            // As in the forced case, the footnote needs its own copy because
                            // SetTidalPoints consumes its list.
                            GetRelaxedFootnote(new ArrayList(tempByte), test.VTLValues, test);
                            // TotalTime is the last word of the 238-byte relaxed record, so a
                            // session with too few bytes fails on this read at the latest.
                            test.TotalTime = (short)(results[252 + iRawPtr] << 8 | results[253 + iRawPtr]);

                            // Relaxed tests are added after all forced tests, so the exam holds
                            // the forced tests first.
                            exam.AddTest((TestData)test.Clone());
                            test.EmptyTest();

                            if (iRawPtr < results.Length)
                            {
                                // Example: the second relaxed record starts 238 bytes after the
                                // first, at 16 + 692·Count + 238.
                                iRawPtr += 238;
                            }
                        }
                        // Resetting the offset has no effect, because the method returns straight
                        // afterwards.
                        iRawPtr = 0;
                    }
                    // true is returned even when both counts are zero and no test was added.
                    return true;
                }
                catch (IndexOutOfRangeException)
                {
                    // A short buffer ends here, and tests stored before the failing read stay in
                    // the exam.
                    return false;
                }
                catch (ArgumentOutOfRangeException)
                {
                    // An ArgumentOutOfRangeException raised inside the try, for example by an
                    // ArrayList index, also ends with false, and the earlier tests are kept.
                    return false;
                }
            }
            else
            {
                // A non-zero exam type returns false without reading the buffer or changing the
                // test or the exam.
                return false;
            }
        }

        ///<summary>
        ///The loop that plots the tidal test for MK9s
        ///</summary>
        public bool PopulateResults(byte[] results, int test_request, TestData test, ExamData exam)
        {
            // Decodes one record whose layout depends on test_request: 3 means a forced test (692
            // bytes), and any other value means a relaxed test (238 bytes). Exactly one test is
            // added, and only if the whole record can be read.
            try
            {
                // Any value other than 3, including 0 or a negative number, selects the relaxed
                // layout.
                if (test_request == 3)
                {
                    // This overload does not set StrTestType or a time stamp, so the clone carries
                    // whatever those fields held on entry.
                    test.TestTitle = "forced spirometry";
                    // VC is read unsigned here, so a negative VC is not possible in this layout,
                    // unlike the first overload.
                    test.VC = Convert.ToString((results[0] << 8 | results[1]) / 100.0f, CultureInfo.InvariantCulture);
                    // The forced offsets equal those of the stored-session forced record minus 16.
                    // So FEV75 is at 2 here and at 18 there.
                    test.FEV75 = Convert.ToString((results[2] << 8 | results[3]) / 100.0f, CultureInfo.InvariantCulture);
                    test.FEV1 = Convert.ToString((results[4] << 8 | results[5]) / 100.0f, CultureInfo.InvariantCulture);
                    test.FEV3 = Convert.ToString((results[6] << 8 | results[7]) / 100.0f, CultureInfo.InvariantCulture);
                    test.FEV6 = Convert.ToString((results[8] << 8 | results[9]) / 100.0f, CultureInfo.InvariantCulture);
                    // FVC at 10 and 11 is unsigned and divided by 100. Example: 0x01,0x2C gives
                    // "3".
                    test.FVC = Convert.ToString((results[10] << 8 | results[11]) / 100.0f, CultureInfo.InvariantCulture);
                    test.PEF = Convert.ToString((results[12] << 8 | results[13]) / 100.0f, CultureInfo.InvariantCulture);
                    test.FEV75_VC = Convert.ToString((results[14] << 8 | results[15]) / 100.0f, CultureInfo.InvariantCulture);
                    test.FEV75_FVC = Convert.ToString((results[16] << 8 | results[17]) / 100.0f, CultureInfo.InvariantCulture);
                    test.FEV1_VC = Convert.ToString((results[18] << 8 | results[19]) / 100.0f, CultureInfo.InvariantCulture);
                    test.FER = Convert.ToString((results[20] << 8 | results[21]) / 100.0f, CultureInfo.InvariantCulture);
                    test.FEV3_VC = Convert.ToString((results[22] << 8 | results[23]) / 100.0f, CultureInfo.InvariantCulture);
                    test.FEV3_FVC = Convert.ToString((results[24] << 8 | results[25]) / 100.0f, CultureInfo.InvariantCulture);
                    test.FEV75_FEV6 = Convert.ToString((results[26] << 8 | results[27]) / 100.0f, CultureInfo.InvariantCulture);
                    test.FEV1_FEV6 = Convert.ToString((results[28] << 8 | results[29]) / 100.0f, CultureInfo.InvariantCulture);
                    test.MEF75 = Convert.ToString((results[30] << 8 | results[31]) / 100.0f, CultureInfo.InvariantCulture);
                    test.MEF50 = Convert.ToString((results[32] << 8 | results[33]) / 100.0f, CultureInfo.InvariantCulture);
                    test.MEF25 = Convert.ToString((results[34] << 8 | results[35]) / 100.0f, CultureInfo.InvariantCulture);
                    test.MMEF = Convert.ToString((results[36] << 8 | results[37]) / 100.0f, CultureInfo.InvariantCulture);
                    test.MEF50_VC = Convert.ToString((results[38] << 8 | results[39]) / 100.0f, CultureInfo.InvariantCulture);
                    test.MEF50_FVC = Convert.ToString((results[40] << 8 | results[41]) / 100.0f, CultureInfo.InvariantCulture);
                    // MMEF_FVC at 42 is present here, so MVV and everything after it match the
                    // stored-session layout shifted by 16.
                    test.MMEF_FVC = Convert.ToString((results[42] << 8 | results[43]) / 100.0f, CultureInfo.InvariantCulture);
                    test.MVV = Convert.ToString((results[44] << 8 | results[45]) / 100.0f, CultureInfo.InvariantCulture);
                    test.FIV1 = Convert.ToString((results[46] << 8 | results[47]) / 100.0f, CultureInfo.InvariantCulture);
                    test.FIVC = Convert.ToString((results[48] << 8 | results[49]) / 100.0f, CultureInfo.InvariantCulture);
                    test.PIF = Convert.ToString((results[50] << 8 | results[51]) / 100.0f, CultureInfo.InvariantCulture);
                    test.FIR = Convert.ToString((results[52] << 8 | results[53]) / 100.0f, CultureInfo.InvariantCulture);
                    test.MIF25 = Convert.ToString((results[54] << 8 | results[55]) / 100.0f, CultureInfo.InvariantCulture);
                    test.MIF50 = Convert.ToString((results[56] << 8 | results[57]) / 100.0f, CultureInfo.InvariantCulture);
                    test.MIF75 = Convert.ToString((results[58] << 8 | results[59]) / 100.0f, CultureInfo.InvariantCulture);
                    // R50, MET and FET take 60 to 65, followed by TV, ERV, IRV and IC at 66 to 73.
                    test.R50 = Convert.ToString((results[60] << 8 | results[61]) / 100.0f, CultureInfo.InvariantCulture);
                    test.MET = Convert.ToString((results[62] << 8 | results[63]) / 100.0f, CultureInfo.InvariantCulture);
                    test.FET = Convert.ToString((results[64] << 8 | results[65]) / 100.0f, CultureInfo.InvariantCulture);
                    test.TV = Convert.ToString((results[66] << 8 | results[67]) / 100.0f, CultureInfo.InvariantCulture);
                    test.ERV = Convert.ToString((results[68] << 8 | results[69]) / 100.0f, CultureInfo.InvariantCulture);
                    test.IRV = Convert.ToString((results[70] << 8 | results[71]) / 100.0f, CultureInfo.InvariantCulture);
                    test.IC = Convert.ToString((results[72] << 8 | results[73]) / 100.0f, CultureInfo.InvariantCulture);
                    // LungAge is unsigned and not divided by 100, so 0x00,0x28 gives "40".
                    test.LungAge = Convert.ToString((results[74] << 8 | results[75]), CultureInfo.InvariantCulture);
                    test.Interpretation = Convert.ToString((results[76] << 8 | results[77]), CultureInfo.InvariantCulture);
                    // Example: 0xFF,0xFF gives "65535" here, not "-1".
                    test.Warning = Convert.ToString((results[78] << 8 | results[79]), CultureInfo.InvariantCulture);
                    // The point counts sit right after the curve blocks, at 680 to 683.
                    short numVtPoints = (short)(results[680] << 8 | results[681]);
                    test.FVLValues = (short)(results[682] << 8 | results[683]);
                    byte[] fvlPoints = new byte[400];
                    // The flow/volume block is 80 to 479, and the volume/time block below is 480
                    // to 679.
                    CommsUtilities.CopyArray(results, 80, fvlPoints, 0, 400);
                    byte[] tempByte = new byte[200];
                    CommsUtilities.CopyArray(results, 480, tempByte, 0, 200);
                    // A negative or zero FVLValues gives an empty flow/volume string.
                    test.FVL = SetFVLPoints(new ArrayList(fvlPoints), test.FVLValues);
                    // DT_NONE turns off the device-specific sign flip in SetVTPoints for any test
                    // type.
                    test.VTL = SetVTPoints(new ArrayList(tempByte), numVtPoints, test_request, DeviceFactory.EDeviceType.DT_NONE);
                    // As in the other forced layouts, the stored count includes the origin point
                    // added by SetVTPoints.
                    test.VTLValues = (short)(numVtPoints + 1);
                    // A fresh copy of the buffer is passed, because SetVTPoints has already used
                    // up its own list.
                    GetForcedFootnote(new ArrayList(tempByte), test.VTLValues, test);
                    // EvcLoop, BestCriteria, VersionNum and Status fill the last eight bytes, so
                    // the forced record must be at least 692 bytes.
                    test.EvcLoop = Convert.ToString(((short)((results[684] << 8 | results[685]))), CultureInfo.InvariantCulture);
                    // This overload stores the raw criterion number as text and does not map it to
                    // a name or strip the manual-best bit.
                    test.BestCriteria = Convert.ToString(((short)((results[686] << 8 | results[687]))), CultureInfo.InvariantCulture);
                    // VersionNum and Status are raw signed codes without scaling.
                    test.VersionNum = Convert.ToString(((short)((results[688] << 8 | results[689]))), CultureInfo.InvariantCulture);
                    test.Status = Convert.ToString(((short)((results[690] << 8 | results[691]))), CultureInfo.InvariantCulture);
                }
                else
                {
                    // The relaxed offsets equal those of the stored-session relaxed record minus
                    // 16: tidal bytes at 34, count at 234, total time at 236.
                    test.TestTitle = "relaxed spirometry";
                    // EVC and IVC are separate unsigned words. Neither is taken from a signed VC.
                    test.EVC = Convert.ToString((results[0] << 8 | results[1]) / 100.0f, CultureInfo.InvariantCulture);
                    test.IVC = Convert.ToString((results[2] << 8 | results[3]) / 100.0f, CultureInfo.InvariantCulture);
                    test.IC = Convert.ToString((results[4] << 8 | results[5]) / 100.0f, CultureInfo.InvariantCulture);
                    test.TV = Convert.ToString((results[6] << 8 | results[7]) / 100.0f, CultureInfo.InvariantCulture);
                    test.ERV = Convert.ToString((results[8] << 8 | results[9]) / 100.0f, CultureInfo.InvariantCulture);
                    test.IRV = Convert.ToString((results[10] << 8 | results[11]) / 100.0f, CultureInfo.InvariantCulture);
                    // FRC, RV and TLC follow at 12 to 17, each divided by 100.
                    test.FRC = Convert.ToString((results[12] << 8 | results[13]) / 100.0f, CultureInfo.InvariantCulture);
                    test.RV = Convert.ToString((results[14] << 8 | results[15]) / 100.0f, CultureInfo.InvariantCulture);
                    test.TLC = Convert.ToString((results[16] << 8 | results[17]) / 100.0f, CultureInfo.InvariantCulture);
                    test.RV_TLC = Convert.ToString((results[18] << 8 | results[19]) / 100.0f, CultureInfo.InvariantCulture);
                    test.FRC_TLC = Convert.ToString((results[20] << 8 | results[21]) / 100.0f, CultureInfo.InvariantCulture);
                    // The breathing-timing values BF to TV_TI fill 22 to 31.
                    test.BF = Convert.ToString((results[22] << 8 | results[23]) / 100.0f, CultureInfo.InvariantCulture);
                    test.TI = Convert.ToString((results[24] << 8 | results[25]) / 100.0f, CultureInfo.InvariantCulture);
                    test.TE = Convert.ToString((results[26] << 8 | results[27]) / 100.0f, CultureInfo.InvariantCulture);
                    test.TI_T_TOT = Convert.ToString((results[28] << 8 | results[29]) / 100.0f, CultureInfo.InvariantCulture);
                    test.TV_TI = Convert.ToString((results[30] << 8 | results[31]) / 100.0f, CultureInfo.InvariantCulture);
                    // Warning is signed in the relaxed layout, so 0xFF,0xFF gives "-1".
                    test.Warning = Convert.ToString(((short)((results[32] << 8 | results[33]))), CultureInfo.InvariantCulture);
                    // The count is stored as sent, without adding 1 for the origin point.
                    test.VTLValues = (short)(results[234] << 8 | results[235]);
                    byte[] tempByte = new byte[200];
                    CommsUtilities.CopyArray(results, 34, tempByte, 0, 200);
                    // The tidal string starts with the 0,0 origin, followed by up to 100 pairs
                    // from the copied buffer.
                    test.VTL = SetTidalPoints(new ArrayList(tempByte), test.VTLValues);
                    // The footnote reads its own copy of the 200 bytes, because SetTidalPoints has
                    // already consumed its list.
                    GetRelaxedFootnote(new ArrayList(tempByte), test.VTLValues, test);
                    // TotalTime is the last field, so the relaxed record must be at least 238
                    // bytes long.
                    test.TotalTime = (short)(results[236] << 8 | results[237]);
                }
                // Exactly one clone is added, and only after every read for the chosen layout has
                // succeeded.
                exam.AddTest((TestData)test.Clone());
                test.EmptyTest();
                // After the clone is stored the caller's object is left empty.
                return true;
            }
            catch (IndexOutOfRangeException)
            {
                // Only IndexOutOfRangeException is handled. Nothing is added when the record is
                // too short, because the failing read comes before AddTest.
                return false;
            }
        }

        /// <summary>
        /// The loop that plots the tidal/forced test for the MK8's (extended data)
        /// </summary>
        public bool PopulateExtendedResults(byte[] results, DeviceFactory.EDeviceType devType, TestData test, ExamData exam)
        {
            // Same flow as PopulateResults for MK8 types, but each forced record is 712 bytes and
            // adds the FEV05 and FIV05 values. Relaxed records keep the 238-byte layout.
            if (int.Parse(exam.TypeOfExam) == 0)
            {
                // As in the non-extended session parser, tests stored before a failing read stay
                // in the exam when false is returned.
                try
                {
                    // The count byte order for MK8 types is the same as in PopulateResults: low
                    // byte first in bytes 12 to 15.
                    if (devType == DeviceFactory.EDeviceType.DT_MICROLOOP_MK8 || devType == DeviceFactory.EDeviceType.DT_MICROLAB_MK8)
                    {
                        byte count_low = results[13];
                        byte count_high = results[12];
                        // Example: 0x02,0x00 gives two forced records on an MK8.
                        test.Count = Convert.ToString(((short)((results[13] << 8 | results[12]))), CultureInfo.InvariantCulture);
                        test.Rel_count = Convert.ToString(((short)((results[15] << 8 | results[14]))), CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        byte count_low = results[12];
                        byte count_high = results[13];
                        // Other device types send the counts high byte first, so 0x00,0x02 gives
                        // 2.
                        test.Count = Convert.ToString(((short)((results[12] << 8 | results[13]))), CultureInfo.InvariantCulture);
                        test.Rel_count = Convert.ToString(((short)((results[14] << 8 | results[15]))), CultureInfo.InvariantCulture);
                    }
                    // One offset runs through both loops, so the relaxed records start where the
                    // extended forced records end.
                    int iRawPtr = 0;
                    // A zero or negative forced count skips straight to the relaxed records, which
                    // then start at offset 16.
                    if (int.Parse(test.Count, CultureInfo.InvariantCulture) > 0)
                    {
                        // The bound is taken from the string before any EmptyTest, so later
                        // emptying does not change it.
                        int dCount = int.Parse(test.Count, CultureInfo.InvariantCulture);
                        // Pass n reads from 16 + 712·n. Example: the second record starts at 728.
                        for (int index = 0; index < dCount; index++)
                        {
                            // TestStage is copied into each extended forced test, as in the
                            // 692-byte layout.
                            test.StrTestType = TestStage;
                            test.Second = results[0].ToString(CultureInfo.InvariantCulture);
                            test.Minute = results[1].ToString(CultureInfo.InvariantCulture);
                            test.Hour = results[2].ToString(CultureInfo.InvariantCulture);
                            test.Day = results[3].ToString(CultureInfo.InvariantCulture);
                            test.Month = results[4].ToString(CultureInfo.InvariantCulture);
                            // The forced time stamp comes from header bytes 0 to 5 and is the same
                            // for each forced test.
                            test.Year = results[5].ToString(CultureInfo.InvariantCulture);

                            // Every extended forced test gets the same title. The extra FEV05 and
                            // FIV05 values are the only difference in content from the 692-byte
                            // layout.
                            test.TestTitle = "forced spirometry";
                            // VC is unsigned and divided by 100, at the same place as in the
                            // 692-byte layout.
                            test.VC = Convert.ToString((results[16 + iRawPtr] << 8 | results[17 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            // FEV05 is placed right after VC, so every later field is two bytes
                            // further along than in the 692-byte layout.
                            test.FEV05 = Convert.ToString((results[18 + iRawPtr] << 8 | results[19 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.FEV75 = Convert.ToString((results[20 + iRawPtr] << 8 | results[21 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.FEV1 = Convert.ToString((results[22 + iRawPtr] << 8 | results[23 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.FEV3 = Convert.ToString((results[24 + iRawPtr] << 8 | results[25 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.FEV6 = Convert.ToString((results[26 + iRawPtr] << 8 | results[27 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.FVC = Convert.ToString((results[28 + iRawPtr] << 8 | results[29 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.PEF = Convert.ToString((results[30 + iRawPtr] << 8 | results[31 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            // FEV05_FVC and FEV05_FEV3 are placed after PEF, adding four more
                            // bytes before FEV75_VC.
                            test.FEV05_FVC = Convert.ToString((results[32 + iRawPtr] << 8 | results[33 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.FEV05_FEV3 = Convert.ToString((results[34 + iRawPtr] << 8 | results[35 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.FEV75_VC = Convert.ToString((results[36 + iRawPtr] << 8 | results[37 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.FEV75_FVC = Convert.ToString((results[38 + iRawPtr] << 8 | results[39 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.FEV1_VC = Convert.ToString((results[40 + iRawPtr] << 8 | results[41 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.FER = Convert.ToString((results[42 + iRawPtr] << 8 | results[43 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.FEV3_VC = Convert.ToString((results[44 + iRawPtr] << 8 | results[45 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.FEV3_FVC = Convert.ToString((results[46 + iRawPtr] << 8 | results[47 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.FEV75_FEV6 = Convert.ToString((results[48 + iRawPtr] << 8 | results[49 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.FEV1_FEV6 = Convert.ToString((results[50 + iRawPtr] << 8 | results[51 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.MEF75 = Convert.ToString((results[52 + iRawPtr] << 8 | results[53 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.MEF50 = Convert.ToString((results[54 + iRawPtr] << 8 | results[55 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.MEF25 = Convert.ToString((results[56 + iRawPtr] << 8 | results[57 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.MMEF = Convert.ToString((results[58 + iRawPtr] << 8 | results[59 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.MEF50_VC = Convert.ToString((results[60 + iRawPtr] << 8 | results[61 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.MEF50_FVC = Convert.ToString((results[62 + iRawPtr] << 8 | results[63 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            // MMEF_FVC at 64 is followed by MVV at 66, then FIV05 at 68.
                            test.MMEF_FVC = Convert.ToString((results[64 + iRawPtr] << 8 | results[65 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.MVV = Convert.ToString((results[66 + iRawPtr] << 8 | results[67 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            // FIV05 is placed before FIV1 and so pushes the inspiratory block two
                            // bytes along.
                            test.FIV05 = Convert.ToString((results[68 + iRawPtr] << 8 | results[69 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.FIV1 = Convert.ToString((results[70 + iRawPtr] << 8 | results[71 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.FIVC = Convert.ToString((results[72 + iRawPtr] << 8 | results[73 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.PIF = Convert.ToString((results[74 + iRawPtr] << 8 | results[75 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            // FIV05_FIVC is placed after PIF, before FIR.
                            test.FIV05_FIVC = Convert.ToString((results[76 + iRawPtr] << 8 | results[77 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.FIR = Convert.ToString((results[78 + iRawPtr] << 8 | results[79 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.MIF25 = Convert.ToString((results[80 + iRawPtr] << 8 | results[81 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.MIF50 = Convert.ToString((results[82 + iRawPtr] << 8 | results[83 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.MIF75 = Convert.ToString((results[84 + iRawPtr] << 8 | results[85 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            // R50, MET and FET take 86 to 91 in this layout, then the volume words
                            // at 92 to 99.
                            test.R50 = Convert.ToString((results[86 + iRawPtr] << 8 | results[87 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.MET = Convert.ToString((results[88 + iRawPtr] << 8 | results[89 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.FET = Convert.ToString((results[90 + iRawPtr] << 8 | results[91 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.TV = Convert.ToString((results[92 + iRawPtr] << 8 | results[93 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.ERV = Convert.ToString((results[94 + iRawPtr] << 8 | results[95 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.IRV = Convert.ToString((results[96 + iRawPtr] << 8 | results[97 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.IC = Convert.ToString((results[98 + iRawPtr] << 8 | results[99 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            // Bytes 102 to 111 after LungAge are skipped. Interpretation follows
                            // at 112.
                            test.LungAge = Convert.ToString((results[100 + iRawPtr] << 8 | results[101 + iRawPtr]), CultureInfo.InvariantCulture);
                            // The MK9 extended layout skips the same 10 bytes after LungAge, at 86
                            // to 95.
                            test.Interpretation = Convert.ToString((results[112 + iRawPtr] << 8 | results[113 + iRawPtr]), CultureInfo.InvariantCulture);
                            // Interpretation and Warning are unsigned and not scaled, so 0xFF,0xFF
                            // gives "65535".
                            test.Warning = Convert.ToString((results[114 + iRawPtr] << 8 | results[115 + iRawPtr]), CultureInfo.InvariantCulture);
                            // The counts sit at 716 to 719, right after the volume/time block.
                            short numVtPoints = (short)(results[716 + iRawPtr] << 8 | results[717 + iRawPtr]);
                            // A negative flow/volume count from the signed cast gives an empty FVL
                            // string.
                            test.FVLValues = (short)(results[718 + iRawPtr] << 8 | results[719 + iRawPtr]);
                            // The buffer size is the same 400 bytes as in the shorter layout. Only
                            // the position of the block moves.
                            byte[] fvlPoints = new byte[400];
                            // The curve blocks move with the wider values: flow/volume at 116 to
                            // 515 and volume/time at 516 to 715, with the counts at 716.
                            CommsUtilities.CopyArray(results, 116 + iRawPtr, fvlPoints, 0, 400);
                            byte[] tempByte = new byte[200];
                            // The volume/time block starts at 516.
                            CommsUtilities.CopyArray(results, 516 + iRawPtr, tempByte, 0, 200);
                            // The flow/volume string is built from the copied 400 bytes only. If
                            // the count is larger than 200 points, the string stops at the end of
                            // the buffer.
                            test.FVL = SetFVLPoints(new ArrayList(fvlPoints), test.FVLValues);
                            // Passing -1 as the type means no sign flip, whatever the device type.
                            test.VTL = SetVTPoints(new ArrayList(tempByte), numVtPoints, -1, devType);//not tidal test
                            // The stored count includes the 0,0 origin added by SetVTPoints.
                            test.VTLValues = (short)(numVtPoints + 1);
                            // The footnote reads a fresh copy of the 200 bytes, because
                            // SetVTPoints has emptied its own.
                            GetForcedFootnote(new ArrayList(tempByte), test.VTLValues, test);
                            // EvcLoop starts the 12-byte tail at 720, which ends the record at 731
                            // relative to the session start.
                            test.EvcLoop = Convert.ToString(((short)((results[720 + iRawPtr] << 8 | results[721 + iRawPtr]))), CultureInfo.InvariantCulture);
                            
                            short tempCrit;
                            // The criterion word at 722 is split below into the manual-best bit
                            // and a 7-bit criterion, as in the 692-byte layout.
                            tempCrit = (short)(results[722 + iRawPtr] << 8 | 
                                                            results[723 + iRawPtr]);
                            // VersionNum and Status at 724 to 727 close the 712-byte record.
                            test.VersionNum = Convert.ToString(((short)((results[724 + iRawPtr] << 8 | results[725 + iRawPtr]))), CultureInfo.InvariantCulture);
                            test.Status = Convert.ToString(((short)((results[726 + iRawPtr] << 8 | results[727 + iRawPtr]))), CultureInfo.InvariantCulture);

                            // A set 0x80 bit marks a best test chosen by hand. Example: 0x00,0x84
                            // gives manual best with "individual best".
                            if ((tempCrit & 0x80) == 0x80)//manual best
                            {
                                test.ManualBest = "true";
                            }
                            else
                            {
                                test.ManualBest = "false";
                            }

                            // The mask keeps 0 to 127. Values above 4 fall back to "fev1".
                            switch (tempCrit & 0x7F)
                            {
                                case 0:
                                    test.BestCriteria = "fev1";
                                    break;
                                case 1:
                                    test.BestCriteria = "fvc";
                                    break;
                                case 2:
                                    test.BestCriteria = "pef";
                                    break;
                                case 3:
                                    test.BestCriteria = "fev1 + fvc";
                                    break;
                                case 4:
                                    test.BestCriteria = "individual best";
                                    break;
                                default:
                                    test.BestCriteria = "fev1";
                                    break;
                            }


                            // Each extended forced test is stored once its record is fully read.
                            exam.AddTest((TestData)test.Clone());
                            // Emptying clears the object before the next record, so FEV05 and the
                            // other added fields do not carry over.
                            test.EmptyTest();

                            // This check compares the start offset, not the end of the record,
                            // with the buffer length.
                            if (iRawPtr < results.Length)
                            {
                                // Must match the forced record size of this layout. Using 692 here
                                // would make every record after the first misaligned.
                                iRawPtr += 712;
                            }
                        }
                    }
                    // Relaxed records start at 16 + 712·Count. Example: with Count 1 they start at
                    // 728.
                    if (int.Parse(test.Rel_count, CultureInfo.InvariantCulture) > 0)
                    {
                        int dCount = int.Parse(test.Rel_count, CultureInfo.InvariantCulture);
                        // Relaxed pass n reads from 16 + 712·Count + 238·n.
                        for (int index = 0; index < dCount; index++)
                        {
                            // Relaxed tests use the header time stamp in bytes 6 to 11.
                            test.Second = results[6].ToString(CultureInfo.InvariantCulture);
                            test.Minute = results[7].ToString(CultureInfo.InvariantCulture);
                            test.Hour = results[8].ToString(CultureInfo.InvariantCulture);
                            test.Day = results[9].ToString(CultureInfo.InvariantCulture);
                            test.Month = results[10].ToString(CultureInfo.InvariantCulture);
                            test.Year = results[11].ToString(CultureInfo.InvariantCulture);

                            // The relaxed title and stage label are set again on each pass, after
                            // the previous EmptyTest.
                            test.TestTitle = "relaxed spirometry";
                            test.StrTestType = TestStage;
                            // The relaxed fields use the same offsets as the non-extended session
                            // parser, because the extended layout only widens the forced records.
                            test.EVC = Convert.ToString((results[16 + iRawPtr] << 8 | results[17 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.IVC = Convert.ToString((results[18 + iRawPtr] << 8 | results[19 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.IC = Convert.ToString((results[20 + iRawPtr] << 8 | results[21 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.TV = Convert.ToString((results[22 + iRawPtr] << 8 | results[23 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.ERV = Convert.ToString((results[24 + iRawPtr] << 8 | results[25 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.IRV = Convert.ToString((results[26 + iRawPtr] << 8 | results[27 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            // FRC, RV and TLC follow at 28 to 33 relative to the session start.
                            test.FRC = Convert.ToString((results[28 + iRawPtr] << 8 | results[29 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.RV = Convert.ToString((results[30 + iRawPtr] << 8 | results[31 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.TLC = Convert.ToString((results[32 + iRawPtr] << 8 | results[33 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.RV_TLC = Convert.ToString((results[34 + iRawPtr] << 8 | results[35 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.FRC_TLC = Convert.ToString((results[36 + iRawPtr] << 8 | results[37 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.BF = Convert.ToString((results[38 + iRawPtr] << 8 | results[39 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.TI = Convert.ToString((results[40 + iRawPtr] << 8 | results[41 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.TE = Convert.ToString((results[42 + iRawPtr] << 8 | results[43 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.TI_T_TOT = Convert.ToString((results[44 + iRawPtr] << 8 | results[45 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            test.TV_TI = Convert.ToString((results[46 + iRawPtr] << 8 | results[47 + iRawPtr]) / 100.0f, CultureInfo.InvariantCulture);
                            // The relaxed Warning is signed, so 0xFF,0xFF gives "-1".
                            test.Warning = Convert.ToString(((short)((results[48 + iRawPtr] << 8 | results[49 + iRawPtr]))), CultureInfo.InvariantCulture);
                            // The count is stored as sent, without the +1 that forced records add
                            // for the origin point.
                            test.VTLValues = (short)(results[250 + iRawPtr] << 8 | results[251 + iRawPtr]);
                            byte[] tempByte = new byte[200];
                            // The tidal bytes are 50 to 249 of each relaxed record.
                            CommsUtilities.CopyArray(results, 50 + iRawPtr, tempByte, 0, 200);
                            // The tidal string gets a 0,0 origin, then one pair per counted point,
                            // up to 100.
                            test.VTL = SetTidalPoints(new ArrayList(tempByte), test.VTLValues);
                            // A separate copy is passed, because the tidal formatter has consumed
                            // its list.
                            GetRelaxedFootnote(new ArrayList(tempByte), test.VTLValues, test);

                            // TotalTime at 252 and 253 is the last word of the 238-byte record.
                            test.TotalTime = (short)(results[252 + iRawPtr] << 8 | results[253 + iRawPtr]);

                            // Relaxed tests are added after all extended forced tests.
                            exam.AddTest((TestData)test.Clone());
                            test.EmptyTest();

                            if (iRawPtr < results.Length)
                            {
                                // Example: with one forced record, the second relaxed record
                                // starts at 728 + 238 = 966.
                                iRawPtr += 238;
                            }
                        }
                        // The reset has no effect, because the method returns right after.
                        iRawPtr = 0;
                    }
                    // true is returned even when both counts are zero and nothing was added.
                    return true;
                }
                catch (IndexOutOfRangeException)
                {
                    // A read past the buffer end ends here. Tests stored earlier stay in the exam.
                    return false;
                }
                catch (ArgumentOutOfRangeException)
                {
                    // An ArgumentOutOfRangeException raised inside the try, such as from an
                    // ArrayList index, also ends with false.
                    return false;
                }
            }
            else
            {
                // A non-zero exam type returns false without reading the buffer.
                return false;
            }
        }

        /// <summary>
        /// The loop that plots the tidal/forced test for the MK9's (extended data)
        /// </summary>
        public bool PopulateExtendedResults(byte[] results, int test_request, TestData test, ExamData exam)
        {
            // This is the MK9 extended form of the single-record parser. The forced record is 712
            // bytes; the relaxed record keeps the 238-byte layout.
            try
            {
                // Any value other than 3 selects the 238-byte relaxed layout, the same as in the
                // non-extended single-record parser.
                if (test_request == 3)
                {
                    test.TestTitle = "forced spirometry";
                    // VC is unsigned at offset 0, so this layout has no negative VC.
                    test.VC = Convert.ToString((results[0] << 8 | results[1]) / 100.0f, CultureInfo.InvariantCulture);
                    // FEV05 at 2 moves every later field two bytes along compared with the
                    // 692-byte single record.
                    test.FEV05 = Convert.ToString((results[2] << 8 | results[3]) / 100.0f, CultureInfo.InvariantCulture);
                    test.FEV75 = Convert.ToString((results[4] << 8 | results[5]) / 100.0f, CultureInfo.InvariantCulture);
                    test.FEV1 = Convert.ToString((results[6] << 8 | results[7]) / 100.0f, CultureInfo.InvariantCulture);
                    test.FEV3 = Convert.ToString((results[8] << 8 | results[9]) / 100.0f, CultureInfo.InvariantCulture);
                    test.FEV6 = Convert.ToString((results[10] << 8 | results[11]) / 100.0f, CultureInfo.InvariantCulture);
                    test.FVC = Convert.ToString((results[12] << 8 | results[13]) / 100.0f, CultureInfo.InvariantCulture);
                    test.PEF = Convert.ToString((results[14] << 8 | results[15]) / 100.0f, CultureInfo.InvariantCulture);
                    // FEV05_FVC and FEV05_FEV3 sit at 16 to 19, after PEF.
                    test.FEV05_FVC = Convert.ToString((results[16] << 8 | results[17]) / 100.0f, CultureInfo.InvariantCulture);
                    test.FEV05_FEV3 = Convert.ToString((results[18] << 8 | results[19]) / 100.0f, CultureInfo.InvariantCulture);
                    test.FEV75_VC = Convert.ToString((results[20] << 8 | results[21]) / 100.0f, CultureInfo.InvariantCulture);
                    test.FEV75_FVC = Convert.ToString((results[22] << 8 | results[23]) / 100.0f, CultureInfo.InvariantCulture);
                    test.FEV1_VC = Convert.ToString((results[24] << 8 | results[25]) / 100.0f, CultureInfo.InvariantCulture);
                    test.FER = Convert.ToString((results[26] << 8 | results[27]) / 100.0f, CultureInfo.InvariantCulture);
                    test.FEV3_VC = Convert.ToString((results[28] << 8 | results[29]) / 100.0f, CultureInfo.InvariantCulture);
                    test.FEV3_FVC = Convert.ToString((results[30] << 8 | results[31]) / 100.0f, CultureInfo.InvariantCulture);
                    test.FEV75_FEV6 = Convert.ToString((results[32] << 8 | results[33]) / 100.0f, CultureInfo.InvariantCulture);
                    test.FEV1_FEV6 = Convert.ToString((results[34] << 8 | results[35]) / 100.0f, CultureInfo.InvariantCulture);
                    test.MEF75 = Convert.ToString((results[36] << 8 | results[37]) / 100.0f, CultureInfo.InvariantCulture);
                    test.MEF50 = Convert.ToString((results[38] << 8 | results[39]) / 100.0f, CultureInfo.InvariantCulture);
                    test.MEF25 = Convert.ToString((results[40] << 8 | results[41]) / 100.0f, CultureInfo.InvariantCulture);
                    test.MMEF = Convert.ToString((results[42] << 8 | results[43]) / 100.0f, CultureInfo.InvariantCulture);
                    test.MEF50_VC = Convert.ToString((results[44] << 8 | results[45]) / 100.0f, CultureInfo.InvariantCulture);
                    test.MEF50_FVC = Convert.ToString((results[46] << 8 | results[47]) / 100.0f, CultureInfo.InvariantCulture);
                    test.MMEF_FVC = Convert.ToString((results[48] << 8 | results[49]) / 100.0f, CultureInfo.InvariantCulture);
                    test.MVV = Convert.ToString((results[50] << 8 | results[51]) / 100.0f, CultureInfo.InvariantCulture);
                    // FIV05 at 52 comes before FIV1 at 54.
                    test.FIV05 = Convert.ToString((results[52] << 8 | results[53]) / 100.0f, CultureInfo.InvariantCulture);
                    test.FIV1 = Convert.ToString((results[54] << 8 | results[55]) / 100.0f, CultureInfo.InvariantCulture);
                    test.FIVC = Convert.ToString((results[56] << 8 | results[57]) / 100.0f, CultureInfo.InvariantCulture);
                    test.PIF = Convert.ToString((results[58] << 8 | results[59]) / 100.0f, CultureInfo.InvariantCulture);
                    // FIV05_FIVC at 60 sits between PIF and FIR.
                    test.FIV05_FIVC = Convert.ToString((results[60] << 8 | results[61]) / 100.0f, CultureInfo.InvariantCulture);
                    test.FIR = Convert.ToString((results[62] << 8 | results[63]) / 100.0f, CultureInfo.InvariantCulture);
                    test.MIF25 = Convert.ToString((results[64] << 8 | results[65]) / 100.0f, CultureInfo.InvariantCulture);
                    test.MIF50 = Convert.ToString((results[66] << 8 | results[67]) / 100.0f, CultureInfo.InvariantCulture);
                    test.MIF75 = Convert.ToString((results[68] << 8 | results[69]) / 100.0f, CultureInfo.InvariantCulture);
                    // R50, MET and FET take 70 to 75, followed by the four volume words at 76 to
                    // 83.
                    test.R50 = Convert.ToString((results[70] << 8 | results[71]) / 100.0f, CultureInfo.InvariantCulture);
                    test.MET = Convert.ToString((results[72] << 8 | results[73]) / 100.0f, CultureInfo.InvariantCulture);
                    test.FET = Convert.ToString((results[74] << 8 | results[75]) / 100.0f, CultureInfo.InvariantCulture);
                    test.TV = Convert.ToString((results[76] << 8 | results[77]) / 100.0f, CultureInfo.InvariantCulture);
                    test.ERV = Convert.ToString((results[78] << 8 | results[79]) / 100.0f, CultureInfo.InvariantCulture);
                    test.IRV = Convert.ToString((results[80] << 8 | results[81]) / 100.0f, CultureInfo.InvariantCulture);
                    test.IC = Convert.ToString((results[82] << 8 | results[83]) / 100.0f, CultureInfo.InvariantCulture);
                    // LungAge is unsigned and not scaled. Bytes 86 to 95 are not read.
                    test.LungAge = Convert.ToString((results[84] << 8 | results[85]), CultureInfo.InvariantCulture);
                    test.Interpretation = Convert.ToString((results[96] << 8 | results[97]), CultureInfo.InvariantCulture);
                    // Warning is unsigned here, so 0xFF,0xFF gives "65535".
                    test.Warning = Convert.ToString((results[98] << 8 | results[99]), CultureInfo.InvariantCulture);
                    // The counts are at 700 to 703, after the curve blocks.
                    short numVtPoints = (short)(results[700] << 8 | results[701]);
                    test.FVLValues = (short)(results[702] << 8 | results[703]);
                    byte[] fvlPoints = new byte[400];
                    // The flow/volume block is 100 to 499, and the volume/time block is 500 to
                    // 699.
                    CommsUtilities.CopyArray(results, 100, fvlPoints, 0, 400);
                    byte[] tempByte = new byte[200];
                    CommsUtilities.CopyArray(results, 500, tempByte, 0, 200);
                    // A non-positive FVLValues gives an empty string.
                    test.FVL = SetFVLPoints(new ArrayList(fvlPoints), test.FVLValues);
                    // DT_NONE stops the sign flip in SetVTPoints, even though test_request is
                    // passed through.
                    test.VTL = SetVTPoints(new ArrayList(tempByte), numVtPoints, test_request, DeviceFactory.EDeviceType.DT_NONE);
                    // The stored count includes the 0,0 origin.
                    test.VTLValues = (short)(numVtPoints + 1);
                    // The footnote reads its own copy of the volume/time bytes.
                    GetForcedFootnote(new ArrayList(tempByte), test.VTLValues, test);
                    test.EvcLoop = Convert.ToString(((short)((results[704] << 8 | results[705]))), CultureInfo.InvariantCulture);
                    // The criterion is kept as its raw signed number. The manual-best bit is not
                    // separated out.
                    test.BestCriteria = Convert.ToString(((short)((results[706] << 8 | results[707]))), CultureInfo.InvariantCulture);
                    test.VersionNum = Convert.ToString(((short)((results[708] << 8 | results[709]))), CultureInfo.InvariantCulture);
                    // Status at 710 and 711 ends the 712-byte record.
                    test.Status = Convert.ToString(((short)((results[710] << 8 | results[711]))), CultureInfo.InvariantCulture);
                }
                else
                {
                    // The relaxed layout is the same as in the non-extended single-record parser:
                    // tidal bytes at 34, count at 234, total time at 236.
                    test.TestTitle = "relaxed spirometry";
                    test.EVC = Convert.ToString((results[0] << 8 | results[1]) / 100.0f, CultureInfo.InvariantCulture);
                    test.IVC = Convert.ToString((results[2] << 8 | results[3]) / 100.0f, CultureInfo.InvariantCulture);
                    test.IC = Convert.ToString((results[4] << 8 | results[5]) / 100.0f, CultureInfo.InvariantCulture);
                    test.TV = Convert.ToString((results[6] << 8 | results[7]) / 100.0f, CultureInfo.InvariantCulture);
                    test.ERV = Convert.ToString((results[8] << 8 | results[9]) / 100.0f, CultureInfo.InvariantCulture);
                    test.IRV = Convert.ToString((results[10] << 8 | results[11]) / 100.0f, CultureInfo.InvariantCulture);
                    test.FRC = Convert.ToString((results[12] << 8 | results[13]) / 100.0f, CultureInfo.InvariantCulture);
                    test.RV = Convert.ToString((results[14] << 8 | results[15]) / 100.0f, CultureInfo.InvariantCulture);
                    test.TLC = Convert.ToString((results[16] << 8 | results[17]) / 100.0f, CultureInfo.InvariantCulture);
                    test.RV_TLC = Convert.ToString((results[18] << 8 | results[19]) / 100.0f, CultureInfo.InvariantCulture);
                    test.FRC_TLC = Convert.ToString((results[20] << 8 | results[21]) / 100.0f, CultureInfo.InvariantCulture);
                    test.BF = Convert.ToString((results[22] << 8 | results[23]) / 100.0f, CultureInfo.InvariantCulture);
                    test.TI = Convert.ToString((results[24] << 8 | results[25]) / 100.0f, CultureInfo.InvariantCulture);
                    test.TE = Convert.ToString((results[26] << 8 | results[27]) / 100.0f, CultureInfo.InvariantCulture);
                    test.TI_T_TOT = Convert.ToString((results[28] << 8 | results[29]) / 100.0f, CultureInfo.InvariantCulture);
                    test.TV_TI = Convert.ToString((results[30] << 8 | results[31]) / 100.0f, CultureInfo.InvariantCulture);
                    // The relaxed Warning is signed, so 0xFF,0xFF gives "-1".
                    test.Warning = Convert.ToString(((short)((results[32] << 8 | results[33]))), CultureInfo.InvariantCulture);
                    test.VTLValues = (short)(results[234] << 8 | results[235]);
                    byte[] tempByte = new byte[200];
                    CommsUtilities.CopyArray(results, 34, tempByte, 0, 200);
                    // The count from 234 is used as sent, and the origin pair is added in front.
                    test.VTL = SetTidalPoints(new ArrayList(tempByte), test.VTLValues);
                    GetRelaxedFootnote(new ArrayList(tempByte), test.VTLValues, test);
                    // TotalTime is the last field, so the relaxed record must be at least 238
                    // bytes.
                    test.TotalTime = (short)(results[236] << 8 | results[237]);
                }
                // Exactly one test is added, and only after all reads for the chosen layout have
                // succeeded.
                exam.AddTest((TestData)test.Clone());
                test.EmptyTest();
                // The caller's object is left empty after the clone is stored.
                return true;
            }
            catch (IndexOutOfRangeException)
            {
                // A short record leaves the exam unchanged, because the failing read comes before
                // AddTest.
                return false;
            }
        }

        /// <summary>
        /// Sets the offset values for the FVL test
        /// </summary>
        private static string SetFVLPoints(ArrayList pointValues, int numPoints)
        {
            // Writes each byte as a signed tenth, so 0x0F gives "1.5" and 0xF1 gives "-1.5".
            // Points stay as flat comma-separated pairs.
            StringBuilder results = new StringBuilder();
            // Example: numPoints 3 gives 6 values, written as six comma-separated tenths.
            int totalpoints = numPoints * 2;//2 bytes per point
            // The catch below lets a count larger than the list end the loop instead of failing
            // the caller.
            try
            {
                // If numPoints is larger than the list, the loop stops at the end of the data and
                // returns the values written so far. That string ends with a trailing comma.
                for (int i = 0; i < totalpoints; i++)
                {
                    // The list holds boxed bytes. ToString and byte.Parse turn each back into a
                    // byte, and the sbyte cast makes 128 to 255 negative. Example: 0x80 gives
                    // "-12.8".
                    results.Append(Convert.ToString(((sbyte)(byte.Parse(pointValues[i].ToString())) * 0.1f), CultureInfo.InvariantCulture));
                    // No comma follows the last value, so two points give exactly four
                    // comma-separated numbers when the list is long enough.
                    if (i != (totalpoints - 1))
                    {
                        results.Append(',');
                    }
                }
            }
            catch (ArgumentOutOfRangeException)
            {
            }
            // A count of zero or less gives an empty string.
            return results.ToString();
        }

        /// <summary>
        /// Sets the points and consequently the offset values for the VT test
        /// </summary>
        private static string SetVTPoints(ArrayList pointValues, int totalPoints, int testType, DeviceFactory.EDeviceType devType)
        {
            // Volume/time pairs: the first byte is unsigned tenths on one axis and the second is
            // signed tenths on the other. A 0,0 origin comes first, which is why callers add one
            // to the count.
            StringBuilder results = new StringBuilder();
            // The comma after the origin means a count of zero returns "0,0," with a trailing
            // comma.
            results.Append("0,0,");
            // The catch below turns a read past the end of the list into a partial result instead
            // of an exception.
            try
            {
                // Each pass uses two bytes. A 200-byte buffer allows at most 100 passes; the next
                // index read throws, and the text built so far is returned, ending in a comma.
                for (int i = 0; i < totalPoints; i++)
                {
                    // Both values always come from index 0 and 1, because the RemoveRange call at
                    // the end of each pass moves the next pair to the front.
                    string temp1 = Convert.ToString((byte.Parse(pointValues[0].ToString())) * 0.1f, CultureInfo.InvariantCulture);
                    // The second value is signed, so 0xFB gives -0.5 before any flip.
                    string temp2;
                    // Only type 1 on these three device types flips the sign of the second value,
                    // so 0x05 becomes "-0.5".
                    if (1 == testType)
                    {
                        // The flip applies only to these three device types. Other types with test
                        // type 1 keep the sign as sent.
                        if (devType == DeviceFactory.EDeviceType.DT_MICROGP || devType == DeviceFactory.EDeviceType.DT_MICRODL || devType == DeviceFactory.EDeviceType.DT_MICROPLUS)
                        {
                            // The negation is applied after the sbyte cast, so 0xFB (-5) becomes
                            // "0.5" and 0x05 becomes "-0.5".
                            temp2 = Convert.ToString(-((sbyte)(byte.Parse(pointValues[1].ToString())) * 0.1f), CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            // Other device types with test type 1 get the plain signed tenths.
                            temp2 = Convert.ToString(((sbyte)(byte.Parse(pointValues[1].ToString())) * 0.1f), CultureInfo.InvariantCulture);
                        }
                    }
                    else
                    {
                        // Every test type other than 1, including the -1 passed by the session
                        // parsers, uses the plain signed value.
                        temp2 = Convert.ToString(((sbyte)(byte.Parse(pointValues[1].ToString())) * 0.1f), CultureInfo.InvariantCulture);
                    }
                    // Each point is written as first value, comma, second value: bytes 0x14,0x05
                    // give "2,0.5".
                    results.Append(temp1);
                    results.Append(',');
                    results.Append(temp2);
                    // The separator is skipped after the last counted point, so a full read leaves
                    // no trailing comma.
                    if (i != (totalPoints - 1))
                    {
                        // The comma separates this point from the next one.
                        results.Append(',');
                    }
                    // This consumes the list it is given. Callers must pass a copy if the same
                    // bytes are needed again.
                    pointValues.RemoveRange(0, 2);
                }
            }
            catch (ArgumentOutOfRangeException)
            {
            }
            // The result always starts with "0,0,", which is why callers add 1 to the count when
            // they store it.
            return results.ToString();
        }

        /// <summary>
        /// Sets the points and consequently the offset values for the Tidal test
        /// </summary>
        private static string SetTidalPoints(ArrayList pointValues, int totalPoints)
        {
            // Same pair format as SetVTPoints, but the first value is scaled by 0.234 instead of
            // 0.1. For example, 10 becomes about 2.34. The second value is never flipped.
            StringBuilder results = new StringBuilder();
            // As in SetVTPoints, a count of zero returns just "0,0,".
            results.Append("0,0,");
            try
            {
                // Each pass uses two bytes. With 200 bytes, a count above 100 stops at the end of
                // the list through the catch below.
                for (int i = 0; i < totalPoints; i++)
                {
                    // The first byte is unsigned. Example: 0xC8 (200) gives about 46.8, and float
                    // rounding can add digits to the printed text.
                    string temp1 = Convert.ToString((byte.Parse(pointValues[0].ToString())) * 0.234f, CultureInfo.InvariantCulture);
                    // The second byte is signed tenths with no device-specific flip, so 0xF6 gives
                    // "-1".
                    string temp2 = Convert.ToString(((sbyte)(byte.Parse(pointValues[1].ToString())) * 0.1f), CultureInfo.InvariantCulture);
                    results.Append(temp1);
                    results.Append(',');
                    results.Append(temp2);
                    // This uses < where SetVTPoints uses !=. For any positive count both give the
                    // same separators.
                    if (i < (totalPoints - 1))
                    {
                        results.Append(',');
                    }
                    // The list is consumed pair by pair, so callers pass a separate copy when the
                    // bytes are needed again.
                    pointValues.RemoveRange(0, 2);
                }
            }
            catch (ArgumentOutOfRangeException)
            {
            }
            // A count above the available pairs returns a string ending in a comma.
            return results.ToString();
        }

        /// <summary>
        /// The last of the 100 two-byte slots holds extra data when the curve uses fewer than 100
        /// points. It is read only on devices at or above FenvoRo.VERSION, and only when both bytes
        /// are non-zero.
        /// </summary>
        private void GetRelaxedFootnote(ArrayList pointValues, int numPoints, TestData test)
        {
            // With 100 or more points every slot is curve data, so nothing is read and the
            // footnote fields keep their current values.
            if (numPoints < 100)
            {
                // All 100 slots are loaded before any is checked, so a short list throws here
                // rather than skipping the footnote.
                List<Point> data = new List<Point>();
                // All 100 pairs are read regardless of numPoints, so the list must hold at least
                // 200 bytes. Otherwise RemoveRange throws ArgumentOutOfRangeException.
                for (int i = 0; i < 100; i++)
                {
                    // Both bytes of a slot are read as unsigned 0 to 255 and become X and Y.
                    Point p = new Point(int.Parse(pointValues[0].ToString()), int.Parse(pointValues[1].ToString()));
                    data.Add(new Point(p.X, p.Y));
                    // Removing the pair brings the next slot to index 0 and 1, the same pattern as
                    // the point formatters.
                    pointValues.RemoveRange(0, 2);
                }
                // The version comparison uses values reached through the FenvoRo type, not
                // anything in this record.
                if (FenvoRo.DeviceVersion >= FenvoRo.VERSION)
                {
                    // A slot with either byte zero is ignored. For example, X 0 with Y 5 writes
                    // nothing.
                    if (data[99].X > 0 && data[99].Y > 0)
                    {
                        // The minutes are written as the raw byte, so 30 gives "30".
                        test.BlowTimeMinutes = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", data[99].X);
                        // In the hours byte, the low 7 bits are the count and the top bit is the
                        // sensor type. For example, 0x85 gives hours 5 and sensor 1.
                        test.BlowTimeHours = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", (data[99].Y & 0x7F));
                        // The top bit, shifted down, gives 0 or 1.
                        test.SensorType = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", (data[99].Y & 0x80) >> 7);
                    }
                }
            }
        }

        /// <summary>
        /// The last three slots (97 to 99) hold extra data when the curve uses fewer than 98
        /// points. A footnote is taken only if at least one of those bytes is non-zero.
        /// </summary>
        private void GetForcedFootnote(ArrayList pointValues, int numPoints, TestData test)
        {
            // The threshold of 98 reserves three slots. Forced callers pass numVtPoints + 1, so 96
            // device points (97) are checked and 97 device points (98) are not.
            if (numPoints < 98)
            {
                // Slots 97 to 99 are read from this list after the loop, so it must hold all 100
                // slots.
                List<Point> data = new List<Point>();
                for (int i = 0; i < 100; i++)
                {
                    // The slot bytes are unsigned, so X and Y range from 0 to 255.
                    Point p = new Point(int.Parse(pointValues[0].ToString()), int.Parse(pointValues[1].ToString()));
                    data.Add(new Point(p.X, p.Y));
                    // Each pass removes the slot just read, so all 200 bytes are consumed by the
                    // end.
                    pointValues.RemoveRange(0, 2);
                }
                // Newer devices pack three slots of footnote data. Older ones use only slot 99.
                if (FenvoRo.DeviceVersion >= FenvoRo.VERSION)
                {
                    // Any single non-zero byte among slots 97 to 99 fills all five fields, so the
                    // other slots may give "0" values.
                    if (data[97].X > 0 || data[97].Y > 0 ||
                        data[98].X > 0 || data[98].Y > 0 ||
                        data[99].X > 0 || data[99].Y > 0)
                    {
                        // The start time is a little-endian 16-bit value in hundredths: X 0x2C and
                        // Y 0x01 give 300, which becomes "3".
                        test.StartTime = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", ((data[99].X) + (256 * data[99].Y)) / 100.0f);
                        // EV uses only the X byte of slot 98. Example: 150 gives "1.5".
                        test.EV = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", (data[98].X) / 100.0f);
                        // The minutes are the raw X byte of slot 97.
                        test.BlowTimeMinutes = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", data[97].X);
                        // The low seven bits of slot 97's Y byte give the hours. Example: 0x83
                        // gives "3".
                        test.BlowTimeHours = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", (data[97].Y & 0x7F));
                        // The top bit of the same byte gives sensor type 0 or 1.
                        test.SensorType = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", (data[97].Y & 0x80) >> 7);
                    }
                }
                else
                {
                    // Devices below FenvoRo.VERSION supply only the start time, in slot 99.
                    if (data[99].X > 0 || data[99].Y > 0)
                    {
                        // Example: X 0xF4 and Y 0x01 give 244 + 256 = 500, which becomes "5".
                        test.StartTime = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", ((data[99].X) + (256 * data[99].Y)) / 100.0f);
                    }
                }
            }
        }
        #endregion
    }
}
