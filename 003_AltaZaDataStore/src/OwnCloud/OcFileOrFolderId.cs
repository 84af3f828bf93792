/*
 * Packs a server-side item id, its path and its resource type into one XML string and back, so
 * callers can pass a single string as the id. ToString writes an OwnCloudId element with Id, Path
 * and Type children and no XML declaration. The string constructor reads those children back, so
 * ToString output parses into an equal set of values.
 */
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace AltaZa.DataStore.OwnCloud
{
   
   internal class OcFileOrFolderId
   {
      public OcFileOrFolderId(string id, string path, ResourceType type)
      {
         Id = id;
         Path = path;
         Type = type;
      }
      
      public OcFileOrFolderId(string xml)
      {
         XDocument doc = XDocument.Load(new StringReader(xml));

         // Children are looked up by name under whatever the root element is, and a missing Id or
         // Path element yields null.
         Id = (string)doc.Root.Element("Id");
         Path = (string)doc.Root.Element("Path");
         // The type name is parsed ignoring case. A missing Type element passes null, which makes
         // Enum.Parse throw.
         Type = (ResourceType)System.Enum.Parse(typeof(ResourceType), (string)doc.Root.Element("Type"), true);
      }
      
      public override string ToString()
      {
         StringBuilder builder = new StringBuilder();
         var xmlSettings = new XmlWriterSettings { OmitXmlDeclaration = true };
         
         using(XmlWriter writer = XmlWriter.Create(builder, xmlSettings))
         {
            XElement doc = new XElement("OwnCloudId",
               new XElement("Id", Id),
               new XElement("Path", Path),
               new XElement("Type", Type.ToString()));
            
            doc.Save(writer);
         }
         
         return builder.ToString();
      }
      
      public string Id { get; private set; }
      public string Path { get; private set; }
      public ResourceType Type { get; private set; }
   }
   
}
