using System;
using System.Collections.Generic;
using System.Linq;
using Device;
using Xunit;

namespace Tests
{
    /// <summary>
    /// CalculateResults on blows fed as the ultrasonic sensor feeds them: each 2 ms frame's flow
    /// and volume through USSFormatData.GetUSSPack into the pulse buffer.
    /// </summary>
    [Collection("Device")]
    public class CalculateResultsTests
    {
        /// <summary>
        /// Flow (ml/s) and volume (ml) frames of half-sine breaths: each (litres, seconds) moves
        /// that volume, out when positive, in when negative.
        /// </summary>
        private static List<short[]> Breaths(params double[] breaths)
        {
            List<short[]> frames = new List<short[]>();
            double volume = 0;
            for (int b = 0; b < breaths.Length; b += 2)
            {
                int count = (int)(breaths[b + 1] / 0.002);
                for (int i = 0; i < count; i++)
                {
                    double flow = breaths[b] * 1000 * Math.PI / (2 * breaths[b + 1]) * Math.Sin(Math.PI * i / count);
                    volume += flow * 0.002;
                    // The sensor counts out as negative flow; GetVolume gives out as positive.
                    frames.Add(new short[] { (short)-flow, (short)Math.Round(volume) });
                }
            }
            return frames;
        }

        /// <summary>
        /// That many tidal breaths of 0.5 l: out over 1.5 s, in over 2 s.
        /// </summary>
        private static List<double> TidalBreaths(int count)
        {
            List<double> breaths = new List<double>();
            for (int i = 0; i < count; i++)
            {
                breaths.AddRange(new[] { 0.5, 1.5, -0.5, 2.0 });
            }
            return breaths;
        }

        private static TestData Calculate(int blowType, List<short[]> frames)
        {
            USSFormatData format = new USSFormatData();
            format.InitialiseSpiro();
            format.FlowStart = true;
            foreach (short[] frame in frames)
            {
                format.GetUSSPack(frame[0], frame[1], 0);
            }
            CalculateResults results = new CalculateResults { BlowType = blowType };
            PatientData patient = new PatientData();
            Assert.True(results.CalculateAllResults(patient));
            ExamData exam = (ExamData)patient.m_examArray[0];
            Assert.NotNull(exam);
            return (TestData)exam.m_testsArray[0];
        }

        [Fact]
        public void ForcedBlowGivesItsVolumesAndFlows()
        {
            // 4 l out in 1 s (peak 2 pi l/s), then 3 l in over 2 s.
            TestData test = Calculate(3, Breaths(4.0, 1.0, -3.0, 2.0));
            Assert.Equal("forced spirometry", test.TestTitle);
            Assert.Equal(new[] { "4", "4", "6.28", "3" }, new[] { test.FVC, test.FEV1, test.PEF, test.FIVC });
            // Flows at a quarter, half and three quarters of FVC out, and the mean flow between
            // the quarters (0.99 x 2 l in 1/3 s).
            Assert.Equal(new[] { "5.46", "6.28", "5.44", "5.94" }, new[] { test.MEF25, test.MEF50, test.MEF75, test.MMEF });
        }

        [Fact]
        public void ForcedBlowUnderALitreGivesMef50AsAShareOfFvc()
        {
            TestData test = Calculate(3, Breaths(0.8, 1.0, -0.6, 1.0));
            Assert.Equal(new[] { "0.8", "1.25", "156.25" }, new[] { test.FVC, test.MEF50, test.MEF50_FVC });
        }

        [Fact]
        public void CurvesBuiltAgainHoldOnlyTheirLastBuild()
        {
            // After 16 tidal breaths the flow-volume curve fills up and starts again two loops on.
            List<double> breaths = TidalBreaths(16);
            breaths.AddRange(new[] { 4.0, 1.0, -3.0, 2.0 });
            TestData test = Calculate(3, Breaths(breaths.ToArray()));
            Assert.Equal(test.FVLValues, test.FVL.Split(',').Length / 2);
            // 12 l out and in over 12 s is too many volume-time points: built again with a wider step.
            test = Calculate(3, Breaths(12.0, 6.0, -12.0, 6.0));
            // The origin and the end point come with the counted points.
            Assert.Equal(test.VTLValues + 2, test.VTL.Split(',').Length / 2);
        }

        [Fact]
        public void RelaxedBlowWarnsOfAnAbruptEndOnly()
        {
            List<double> breaths = TidalBreaths(8);
            // 4.5 l out in half a second stops sharply; over 8 s it tails off.
            Assert.Equal("5", Calculate(1, Breaths(breaths.Concat(new[] { -2.0, 2.0, 4.5, 0.5, -2.0, 2.0 }).ToArray())).Warning);
            Assert.Equal("7", Calculate(1, Breaths(breaths.Concat(new[] { -2.0, 2.0, 4.5, 8.0, -2.0, 2.0 }).ToArray())).Warning);
        }

        [Fact]
        public void RelaxedBlowGivesTidalVolumeVitalCapacityAndReserves()
        {
            // Eight tidal breaths of 0.5 l, then 2 l further in, 4.5 l out and 2 l in.
            List<double> breaths = TidalBreaths(8);
            breaths.AddRange(new[] { -2.0, 2.0, 4.5, 3.0, -2.0, 2.0 });
            TestData test = Calculate(1, Breaths(breaths.ToArray()));
            Assert.Equal("relaxed spirometry", test.TestTitle);
            Assert.Equal(new[] { "0.48", "4.5", "1.94", "2.08", "2.42" }, new[] { test.TV, test.EVC, test.IRV, test.ERV, test.IC });
        }
    }
}
