// Stand-in for the host program's document process, which it hands to the activities.
using System.Collections.Generic;
using CECommon.Interfaces;
using CECommon.Structures;

namespace CECommon
{
    /// <summary>
    /// The documents of one run: those to export, the one selected and the batch import fields.
    /// </summary>
    public class DocumentProcess : IDocumentProcess
    {
        public DocumentProcess()
        {
            this.CurrentExportDocumentsAll = new List<WorkflowDocument>();
            this.ImportBatchFields = new List<ImportField>();
        }

        public List<WorkflowDocument> CurrentExportDocumentsAll { get; }

        public WorkflowDocument SelectedDocument { get; set; }

        public List<ImportField> ImportBatchFields { get; }
    }
}
