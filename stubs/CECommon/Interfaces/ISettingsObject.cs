// Stand-in for the host program's common library CECommon: only what the plug-in calls.
namespace CECommon.Interfaces
{
    /// <summary>
    /// A settings object as LoadFromXml hands it back; nothing is called through it here.
    /// </summary>
    public interface ISettingsObject
    {
    }
}
