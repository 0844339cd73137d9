// Stand-in for the host program's common library CECommon: only what the plug-in calls.
namespace CECommon.Structures
{
    /// <summary>
    /// A named value that an import hands to the host.
    /// </summary>
    public class ImportField
    {
        public ImportField(string name, string value)
        {
            this.Name = name;
            this.Value = value;
        }

        public string Name { get; set; }

        public string Value { get; set; }
    }
}
