// Stand-in for the host toolkit's serialization helpers (SerializationUtility): an object to and
// from an XML file through XmlSerializer.
using System.IO;
using System.Xml.Serialization;

namespace SerializationUtility
{
    public static class SerializationUtility
    {
        public static void Obj2XmlFile(object obj, string path)
        {
            using (StreamWriter writer = new StreamWriter(path))
            {
                new XmlSerializer(obj.GetType()).Serialize(writer, obj);
            }
        }

        public static T XmlFile2Obj<T>(string path)
        {
            using (StreamReader reader = new StreamReader(path))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
