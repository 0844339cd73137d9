/*
 * Holds a named content type with an id and a list of field links, and reads and writes it as one
 * "ContentType_" plus type element inside a settings XML node. LoadFromXml adds links to the
 * existing FieldLinks list instead of replacing it, so loading twice into one instance doubles the
 * links. SaveToXml writes only the links that carry a value.
 */
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace CEActStuf.Settings
{
    [Serializable()]
    public class CEContentType : ICEContentType, IValidate
    {
        private string name;
        private string id;

        public CEContentType(string name)
        {
            this.FieldLinks = new List<FieldLink>();
            this.name = name;
        }

        public CEContentType()
        {
            this.FieldLinks = new List<FieldLink>();
        }

        #region ICEContentType Members

        public ICEContentType ContentType { get; set; }

        #endregion ICEContentType Members

        public string ContentTypeId
        {
            get
            {
                return this.id;
            }
            set
            {
                this.id = value;
            }
        }

        public int Id { get; set; }

        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                this.name = value;
            }
        }

        public List<FieldLink> FieldLinks { get; set; }

        public ICEContentType LoadFromXml(XmlNode xnMain, bool optional, string type)
        {
            XmlNode xeCt = xnMain.SelectSingleNode("ContentType_" + type);
            // When the element is missing and loading is optional, the object comes back unchanged
            // and keeps its constructor defaults.
            if (xeCt == null & optional)
            {
                return this;
            }
            this.Name = SettingsLoader.LoadString(xeCt, "Name", optional);
            this.ContentTypeId = SettingsLoader.LoadString(xeCt, "ContentTypeId", optional);
            // If loading is optional, any failure while reading links is ignored, and links read
            // before the failure stay in the list. Otherwise the failure becomes a
            // LoadConfigFileException that names the type.
            try
            {
                XmlNode fields = xeCt.SelectSingleNode("FieldLinks");
                if (fields != null)
                {
                    // Each child of FieldLinks becomes one link, in document order, and duplicate
                    // names are kept.
                    foreach (XmlNode node in fields.ChildNodes)
                    {
                        this.FieldLinks.Add(new FieldLink().LoadFromXml(node, optional));
                    }
                }
            }
            catch (Exception) { if (!optional) { throw new CECommon.Exceptions.LoadConfigFileException("Error loading configuration. Field missing or invalid: " + type + " FieldLinks"); } }

            return this;
        }

        public virtual XmlElement SaveToXml(XmlDocument xml, string type)
        {
            XmlElement eleContentType = xml.CreateElement("ContentType_" + type);

            // Basic settings
            XmlElement eleName = xml.CreateElement("Name");
            eleName.InnerText = this.Name;
            eleContentType.AppendChild(eleName);
            eleName = xml.CreateElement("ContentTypeId");
            eleName.InnerText = this.ContentTypeId;
            eleContentType.AppendChild(eleName);

            // FieldLinks
            XmlElement fields = xml.CreateElement("FieldLinks");
            // Links with a null or empty Value are not written. The FieldLinks element is still
            // appended when it is empty, so the saved structure always has it.
            foreach (var field in this.FieldLinks.Where(p => !string.IsNullOrEmpty(p.Value)))
            {
                fields.AppendChild(field.SaveToXml(xml));
            }
            eleContentType.AppendChild(fields);

            return eleContentType;
        }

        /// <summary>
        /// Makes no checks and always returns an empty list.
        /// </summary>
        public List<ValidateResult> Validate(List<Guid> ParentIds)
        {
            var ret = new List<ValidateResult>();

            return ret;
        }
    }
}
