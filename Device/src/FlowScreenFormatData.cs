using System;
using System.Collections.Generic;
using System.Globalization;

namespace Device
{
    /// <summary>
    /// Collects the curve points of the FlowScreen's SpiroTrack elements for FsXmlReader.
    ///
    /// Encoding of a SpiroTrack: DataFormat names the quantities of each point, in order, by the
    /// letters T (time, s), V (volume, l) and F (flow, l/s), for example "TVF". Data holds the
    /// points separated by ';', the values of a point separated by ',', with '.' decimals:
    ///     DataFormat="TVF" Data="0.00,0.00,0.00;0.01,0.05,4.80"
    /// Volumes go to both the FVL list (with flow) and the VTL list (with time).
    /// </summary>
    class FlowScreenFormatData
    {
        public List<string> flowValues = new List<string>();
        public List<string> volumeValues = new List<string>();
        public List<string> timeValues = new List<string>();
        public List<string> vtlVolValues = new List<string>();

        private string m_spiroType;
        private string m_blowType;
        private string m_dataFormat = "TVF";

        public string Spiro_Type
        {
            set { m_spiroType = value; }
        }

        public string BlowType
        {
            set { m_blowType = value; }
        }

        public string DataFormat
        {
            set { m_dataFormat = value.ToUpperInvariant(); }
        }

        /// <summary>
        /// Number of (volume, flow) pairs collected.
        /// </summary>
        public short FVLPoints
        {
            get { return (short)Math.Min(volumeValues.Count, flowValues.Count); }
        }

        /// <summary>
        /// Number of (time, volume) pairs collected.
        /// </summary>
        public short VTLPoints
        {
            get { return (short)Math.Min(timeValues.Count, vtlVolValues.Count); }
        }

        /// <summary>
        /// Decodes the first length characters of one Data attribute and appends its points.
        /// </summary>
        public void InPoints(string data, int length)
        {
            foreach (string point in data.Substring(0, length).Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] values = point.Split(',');
                if (values.Length != m_dataFormat.Length)
                {
                    continue;
                }
                for (int i = 0; i < values.Length; i++)
                {
                    string value = float.Parse(values[i], CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
                    switch (m_dataFormat[i])
                    {
                        case 'T':
                            timeValues.Add(value);
                            break;
                        case 'V':
                            volumeValues.Add(value);
                            vtlVolValues.Add(value);
                            break;
                        case 'F':
                            flowValues.Add(value);
                            break;
                    }
                }
            }
        }
    }
}
