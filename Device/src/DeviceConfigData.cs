using System;

namespace Device
{
    /// <summary>
    /// One predicted/target value of a MicroDL configuration: its title, unit, value and the
    /// predicted value with its limits.
    /// </summary>
    class DeviceConfigData : ICloneable
    {
        private string m_title = string.Empty;
        private string m_unitSymbol = string.Empty;
        private decimal m_value;
        private decimal m_predVal;
        private decimal m_predMax;
        private decimal m_predMin;

        public string Title
        {
            get { return m_title; }
            set { m_title = value; }
        }

        public string UnitSymbol
        {
            get { return m_unitSymbol; }
            set { m_unitSymbol = value; }
        }

        public decimal Value
        {
            get { return m_value; }
            set { m_value = value; }
        }

        public decimal PredVal
        {
            get { return m_predVal; }
            set { m_predVal = value; }
        }

        public decimal PredMax
        {
            get { return m_predMax; }
            set { m_predMax = value; }
        }

        public decimal PredMin
        {
            get { return m_predMin; }
            set { m_predMin = value; }
        }

        /// <summary>
        /// Resets every field, ready for the next value read.
        /// </summary>
        public void Emtpy()
        {
            m_title = string.Empty;
            m_unitSymbol = string.Empty;
            m_value = m_predVal = m_predMax = m_predMin = 0;
        }

        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}
