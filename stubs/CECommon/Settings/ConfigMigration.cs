// Stand-in for the host program's common library CECommon: only what the plug-in calls.
namespace CECommon.Settings
{
    /// <summary>
    /// A migration step that the host hands to settings; the plug-in's settings ignore it.
    /// </summary>
    public class ConfigMigration
    {
    }
}
