// Stand-in for the host program's common library CECommon: only what the plug-in calls.
namespace CECommon.Structures
{
    /// <summary>
    /// One finding of a settings validation; the plug-in reports none.
    /// </summary>
    public class ValidateResult
    {
    }
}
