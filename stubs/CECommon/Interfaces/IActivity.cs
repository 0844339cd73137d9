// Stand-in for the host program's common library CECommon: only what the plug-in calls.
using CECommon.Settings;

namespace CECommon.Interfaces
{
    /// <summary>
    /// An activity that the host runs on a document process with its settings profile.
    /// </summary>
    public interface IActivity
    {
        bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop);
    }
}
