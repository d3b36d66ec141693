using System;
using System.IO;
using System.Xml.Serialization;

namespace XMLManager
{
    public static class XMLGenerator
    {
        /// <summary>
        /// Serialises the object with XmlSerializer into a UTF-16 XML string.
        /// </summary>
        public static string CreateXMLString(object ObjData, Type ObjType)
        {
            XmlSerializer ObjSerializer = new XmlSerializer(ObjType);
            using (StringWriter ObjWriter = new StringWriter())
            {
                ObjSerializer.Serialize(ObjWriter, ObjData);
                return ObjWriter.ToString();
            }
        }
    }
}
