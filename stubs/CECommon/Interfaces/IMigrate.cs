// Stand-in for the host program's common library CECommon: only what the plug-in calls.
namespace CECommon.Interfaces
{
    /// <summary>
    /// Marks settings that the host migrates; nothing is called through it here.
    /// </summary>
    public interface IMigrate
    {
    }
}
