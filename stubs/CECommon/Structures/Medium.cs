// Stand-in for the host program's common library CECommon: only what the plug-in calls.
namespace CECommon.Structures
{
    /// <summary>
    /// One file of a workflow document.
    /// </summary>
    public class Medium
    {
        public Medium(string fileName)
        {
            this.FileName = fileName;
        }

        public string FileName { get; set; }
    }
}
