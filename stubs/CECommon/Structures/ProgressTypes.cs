// Stand-in for the host program's common library CECommon: only what the plug-in calls.
namespace CECommon.Structures
{
    /// <summary>
    /// The kinds of progress message that an activity reports to the host.
    /// </summary>
    public enum ProgressTypes
    {
        Information,
        Error,
        EmailMessage,
        ServiceReceive
    }
}
