// Stand-in for the host program's common library CECommon: only what the plug-in calls.
using System.Collections.Generic;
using System.Xml;
using CECommon.Interfaces;
using CECommon.Structures;

namespace CECommon.Settings
{
    /// <summary>
    /// The base of an activity's settings, saved to and loaded from XML.
    /// </summary>
    public abstract class SettingsProfile : ISettingsObject
    {
        public abstract XmlElement SaveToXml(XmlDocument xml);

        public abstract ISettingsObject LoadFromXml(XmlNode xnMain, bool optional);

        public abstract List<ValidateResult> Validate();

        public abstract void Migrate(ConfigMigration migration);

        /// <summary>
        /// Writes the profile's base fields into the element; this plug-in reads none, so there are
        /// none.
        /// </summary>
        public XmlElement SaveBaseToXml(XmlDocument xml, XmlElement element)
        {
            return element;
        }

        public void LoadBaseToXml(XmlNode xnMain)
        {
        }
    }
}
