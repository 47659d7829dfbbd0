// Stand-in for the ImController utilities' serializer (Evritra.Modern.Utilities.Services.Serializer):
// XmlSerializer, string in and string out.
using System.IO;
using System.Xml.Serialization;

namespace Evritra.Modern.Utilities.Services
{
    public static class Serializer
    {
        public static T Deserialize<T>(string xml)
        {
            using (var reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        public static string Serialize<T>(T value)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(writer, value);
                return writer.ToString();
            }
        }
    }
}
