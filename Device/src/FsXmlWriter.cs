/*
 * Builds small XML strings for a packet exchange. XmlAck wraps a message in one attributed
 * acknowledgment element, and XmlPacketText nests a fixed Packet, Trans and Session header around
 * one request element chosen by type. Both write into a StringBuilder through an XmlWriter with
 * the XML declaration omitted, then return the text. The writer lives in a field that each call
 * overwrites, so one instance should not serve two calls at once.
 */
using System.Text;
using System.IO;
using System.Xml;

namespace Device
{
    class FsXmlWriter
    {
        /// <summary>
        /// XML reply format Types
        /// </summary>
        public enum XMLRT_Types { XMLRT_GETPATIENTLIST, XMLRT_GETSYSTEMINFO, XMLRT_GETTESTS, XMLRT_ENDTRANSFER };

        /// <summary>
        /// Shared by both methods and replaced on every call; it is only meaningful between Create
        /// and Close.
        /// </summary>
        private XmlWriter write;
        private int nID;

        private const string PACKET_ACK = "PacketAck";
        private const string PACKET     = "Packet";
        private const string TRANS      = "Trans";
        private const string SESSION    = "Session";
        private const string TPC        = "TPC";
        private const string PC         = "PC";
        private const string FID        = "FID";
        private const string SID        = "SID";
        private const string SUM_TYPE   = "SumType";
        private const string CRY        = "Cry";
        private const string CRC_TYPE   = "CRC_Type";
        private const string CRC_VALUE  = "CRC_Value";
        private const string TARGET     = "Target";
        private const string SOURCE     = "Source";
        public string XmlAck(string strFID, string strTPC, string strPC, string strMessage)
        {
            // The builder starts with one space, so the returned string begins with a space before
            // the element; 50 only sets the initial capacity.
            StringBuilder build = new StringBuilder(" ", 50);
            XmlWriterSettings sett = new XmlWriterSettings();
            sett.OmitXmlDeclaration = true;

            try
            {
                write = XmlWriter.Create(build, sett);
                write.WriteStartElement(PACKET_ACK);
                write.WriteAttributeString(TPC, strTPC);
                write.WriteAttributeString(PC, strPC);
                write.WriteAttributeString(FID, strFID);
                // WriteString escapes the message, so for example "<" is emitted as "&lt;".
                write.WriteString(strMessage);
                write.WriteEndElement();
            }
            finally
            {
                // Close flushes buffered output into the builder, so the builder must be read only
                // after this runs.
                write.Close();
            }
            return build.ToString();
        }
        /// <summary>
        /// packet data as XML string
        /// </summary>
        /// <param name="nReqType">request packet type</param>
        /// <param name="strID">request id when ever it is avilable otherwise blank</param> 
        public string XmlPacketText(XMLRT_Types nReqType, string strID)
        {
            //FID, SumType, Cry,CRC_type,CRC_Value, Target, Source are unused for now,
            nID = 1;
            StringBuilder build = new StringBuilder(" ", 50);
            XmlWriterSettings sett = new XmlWriterSettings();
            sett.OmitXmlDeclaration = true;

            try
            {
                write = XmlWriter.Create(build, sett);
                write.WriteStartElement(PACKET);
                // Header values are constant whatever the request type: TPC 1, PC 0, FID 0 and
                // "NO" for checksum and encryption markers.
                write.WriteAttributeString(TPC, "1");
                write.WriteAttributeString(PC, "0");
                write.WriteAttributeString(FID, "0");
                write.WriteAttributeString(SUM_TYPE, "NO");
                write.WriteStartElement(TRANS);
                write.WriteAttributeString(CRY, "NO");
                write.WriteAttributeString(FID, "0");
                // nID is set to 1 on every call, so both SID attributes are always "1"; invariant
                // culture keeps the digits free of locale formatting.
                write.WriteAttributeString(SID, nID.ToString(System.Globalization.CultureInfo.InvariantCulture));
                write.WriteAttributeString(CRC_TYPE, "NO");
                write.WriteAttributeString(CRC_VALUE, "0");
                write.WriteStartElement(SESSION);
                write.WriteAttributeString(TARGET, "FS2");
                write.WriteAttributeString(SOURCE, "TMF");
                write.WriteAttributeString(SID, nID.ToString(System.Globalization.CultureInfo.InvariantCulture));

                switch (nReqType)
                {
                    case XMLRT_Types.XMLRT_GETPATIENTLIST:
                        write.WriteStartElement("GetPatientListRequest");
                        break;

                    case XMLRT_Types.XMLRT_GETSYSTEMINFO:
                        write.WriteStartElement("GetSystemInfoRequest");
                        break;

                    case XMLRT_Types.XMLRT_GETTESTS:
                        write.WriteStartElement("GetTestsRequest");
                        // Only the tests request uses strID; the other request types ignore it.
                        write.WriteAttributeString("PatientID", strID);
                        break;

                    case XMLRT_Types.XMLRT_ENDTRANSFER:
                        write.WriteStartElement("EndTransferRequest");
                        break;

                    default:
                        break;
                }

                // The four closes unwind the request, Session, Trans and Packet elements in that
                // order. For example, GETSYSTEMINFO yields " <Packet ...><Trans ...><Session
                // ...><GetSystemInfoRequest /></Session></Trans></Packet>".
                write.WriteEndElement();
                write.WriteEndElement();
                write.WriteEndElement();
                write.WriteEndElement();
            }
            finally
            {
                write.Close();
            }
            return build.ToString();
        }
    }
}
