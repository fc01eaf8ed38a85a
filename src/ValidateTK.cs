using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;

namespace TouchKeyData
{
    /// <summary>
    /// Checks an XML file against one of the schemas in the xml folder. Both files are opened as
    /// streams, so paths built with backslashes work wherever the file calls accept them.
    /// </summary>
    public class ValidateTK
    {
        public string errorString;

        /// <summary>
        /// Validates folder + fileName against the schema at schemaPath. Returns false with the
        /// message, line and position in errorString when the file breaks the schema or cannot be
        /// read.
        /// </summary>
        public bool Validate(string folder, string fileName, string schemaPath, ValidationType type)
        {
            errorString = "";
            try
            {
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.ValidationType = type;
                using (FileStream schemaStream = new FileStream(schemaPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    settings.Schemas.Add(XmlSchema.Read(schemaStream, null));
                }

                using (FileStream stream = new FileStream(folder + fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (XmlReader reader = XmlReader.Create(stream, settings))
                {
                    while (reader.Read())
                    {
                    }
                }
            }
            catch (XmlSchemaException e)
            {
                errorString = e.Message + " Line " + e.LineNumber + ", position " + e.LinePosition + ".";
                return false;
            }
            catch (Exception e)
            {
                errorString = e.Message;
                return false;
            }
            return true;
        }
    }
}
