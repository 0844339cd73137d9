// Stand-in for the host program's common library CECommon: only what the plug-in calls.
using System.Collections.Generic;
using System.Xml;
using CECommon.Structures;

namespace CECommon.Interfaces
{
    /// <summary>
    /// A named set of field links kept in the settings.
    /// </summary>
    public interface ICEContentType
    {
        List<FieldLink> FieldLinks { get; set; }

        XmlElement SaveToXml(XmlDocument xml, string type);
    }
}
