using System;
using System.Windows.Forms;

namespace Device
{
    /// <summary>
    /// 
    /// </summary>
    class UnitLevel
    {
        /// <summary>
        /// 
        /// </summary>
        public UInt16 m_level;

        /// <summary>
        /// 
        /// </summary>
        public UInt16 m_levelNr;

        /// <summary>
        /// 
        /// </summary>
        /// <param name="levelNr"></param>
        /// <param name="level"></param>
        public UnitLevel(UInt16 levelNr, UInt16 level)
        {
            m_level = level;
            m_levelNr = levelNr;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public Object Clone()
        {
            // A shallow copy; both fields are value types, so the copy is fully separate.
            return this.MemberwiseClone();
        }
    }

    /// <summary>
    /// 
    /// </summary>
    class ConfigurationParameters
    {
        /// <summary>
        /// 
        /// </summary>
        public string m_id;

        /// <summary>
        /// 
        /// </summary>
        public byte m_bestCriteria;

        /// <summary>
        /// 
        /// </summary>
        public byte m_dispParam;
    }
}
