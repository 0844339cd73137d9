// Stand-in for the host program's common library CECommon: only what the plug-in calls.
using System.Xml;

namespace CECommon.Structures
{
    /// <summary>
    /// A setting's name and its configured value, saved as a FieldLink element.
    /// </summary>
    public class FieldLink
    {
        public FieldLink()
        {
        }

        public FieldLink(string name, string value)
        {
            this.Name = name;
            this.Value = value;
        }

        public string Name { get; set; }

        public string Value { get; set; }

        public FieldLink LoadFromXml(XmlNode node, bool optional)
        {
            this.Name = SettingsLoader.LoadString(node, "Name", optional);
            this.Value = SettingsLoader.LoadString(node, "Value", optional);
            return this;
        }

        public XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement eleLink = xml.CreateElement("FieldLink");
            XmlElement element = xml.CreateElement("Name");
            element.InnerText = this.Name;
            eleLink.AppendChild(element);
            element = xml.CreateElement("Value");
            element.InnerText = this.Value;
            eleLink.AppendChild(element);
            return eleLink;
        }
    }
}
