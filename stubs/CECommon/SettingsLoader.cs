// Stand-in for the host program's common library CECommon: only what the plug-in calls.
using System.Xml;
using CECommon.Exceptions;

namespace CECommon
{
    /// <summary>
    /// Reads single values out of a settings XML node.
    /// </summary>
    public static class SettingsLoader
    {
        /// <summary>
        /// The text of the child element <paramref name="name"/>; a missing element gives null when
        /// optional, else a LoadConfigFileException that names it.
        /// </summary>
        public static string LoadString(XmlNode node, string name, bool optional)
        {
            XmlNode child = node.SelectSingleNode(name);
            if (child != null)
            {
                return child.InnerText;
            }
            if (optional)
            {
                return null;
            }
            throw new LoadConfigFileException("Error loading configuration. Field missing: " + name);
        }
    }
}
