/*
 * Writes an XML file through one XmlWriter field. Open creates the file and starts the root
 * element; NodeStart and NodeEnd open and close nested elements; the NodeValue overloads write
 * leaf elements with text; Close ends the root and releases the file. Every writing method does
 * nothing and returns false while no writer is open, so calls must follow Open, and each NodeStart
 * needs a matching NodeEnd before Close.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Globalization;

namespace RALVITEC
{
    public class BTSIXML
    {
        private XmlWriter obXMLWriter;
        
        public BTSIXML()
        {
            obXMLWriter = null;
        }

        ~BTSIXML()
        {
            try { Close(); } catch { }
        }

        public bool Open(string sDatei, string sRootname)
        {
            if (string.IsNullOrEmpty(sDatei) ||
                string.IsNullOrEmpty(sRootname)) return false;

            XmlWriterSettings obSettings = new XmlWriterSettings();
            obSettings.Indent = false;
            // Output is ISO-8859-1 with no indentation, and closing the writer also closes the
            // underlying file stream.
            obSettings.Encoding = Encoding.GetEncoding("ISO-8859-1");
            obSettings.WriteEndDocumentOnClose = true;
            obSettings.CloseOutput = true;

            try
            {
                obXMLWriter = XmlWriter.Create(sDatei, obSettings);
                if (obXMLWriter != null) obXMLWriter.WriteStartElement(sRootname);
            }
            catch
            {
                // If creating the writer or writing the root start element throws, any writer
                // already set is closed and the field is reset, so Open returns false.
                if (obXMLWriter != null) obXMLWriter.Close();
                obXMLWriter = null;
            }

            return (obXMLWriter != null);
        }

        public bool Close()
        {
            if (obXMLWriter == null) return false;

            // Ends the root element that Open began, before the writer is closed.
            obXMLWriter.WriteEndElement();
            obXMLWriter.Close();
            obXMLWriter = null;

            return true;
        }

        public bool NodeStart(string sName)
        {
            if (obXMLWriter == null) return false;

            obXMLWriter.WriteStartElement(sName);
            return true;
        }

        public bool NodeEnd()
        {
            if (obXMLWriter == null) return false;

            obXMLWriter.WriteEndElement();
            return true;
        }

        public bool NodeValue(string sName, string sValue)
        {
            if (obXMLWriter == null) return false;

            obXMLWriter.WriteElementString(sName, sValue);
            return true;
        }

        public bool NodeValue(string sName, bool oValue)
        {
            if (obXMLWriter == null) return false;

            // Booleans are written as the text "ja" or "nein".
            if (oValue) obXMLWriter.WriteElementString(sName, "ja"); 
            else obXMLWriter.WriteElementString(sName, "nein");
            return true;
        }

        public bool NodeValue(string sName, int iValue)
        {
            if (obXMLWriter == null) return false;

            obXMLWriter.WriteElementString(sName, iValue.ToString());
            return true;
        }

        public bool NodeValue(string sName, uint uiValue)
        {
            if (obXMLWriter == null) return false;

            obXMLWriter.WriteElementString(sName, uiValue.ToString());
            return true;
        }

        public bool NodeValue(string sName, double dValue, string sFormat)
        {
            if (obXMLWriter == null) return false;

            // NaN gives an empty element. Other values use the invariant culture, so 2.5 with
            // format "F2" becomes "2.50" with a dot on any system.
            if (Double.IsNaN(dValue)) obXMLWriter.WriteElementString(sName, "");
            else obXMLWriter.WriteElementString(sName, dValue.ToString(sFormat, CultureInfo.InvariantCulture));
            return true;
        }
    }
}
