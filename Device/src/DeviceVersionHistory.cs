using System;

namespace Device
{
    /// <summary>
    /// One version history record written to the unit after an upgrade: keyword, version number
    /// and date.
    /// </summary>
    class DeviceVersionHistory : ICloneable
    {
        private string m_versionKeyword = string.Empty;
        private string m_versionNumber = string.Empty;
        private DateTime m_versionDateTime;

        public string VersionKeyword
        {
            get { return m_versionKeyword; }
            set { m_versionKeyword = value; }
        }

        public string VersionNumber
        {
            get { return m_versionNumber; }
            set { m_versionNumber = value; }
        }

        public DateTime VersionDateTime
        {
            get { return m_versionDateTime; }
            set { m_versionDateTime = value; }
        }

        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}
