// Stand-in for the host program's common library CECommon: only what the plug-in calls.
using System.Collections.Generic;

namespace CECommon.Structures
{
    /// <summary>
    /// A document in the host's workflow: its stored name, its files and its import fields.
    /// </summary>
    public class WorkflowDocument
    {
        public WorkflowDocument(string storedName, Medium medium)
        {
            this.StoredName = storedName;
            this.Media = new List<Medium>() { medium };
            this.ImportFields = new List<ImportField>();
        }

        public string StoredName { get; set; }

        public List<Medium> Media { get; set; }

        public List<ImportField> ImportFields { get; }
    }
}
