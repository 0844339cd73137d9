// Stand-in for the host program's common library CECommon: only what the plug-in calls.
using System.Collections.Generic;
using CECommon.Structures;

namespace CECommon.Interfaces
{
    /// <summary>
    /// The host's run over a batch of documents, as the activities see it.
    /// </summary>
    public interface IDocumentProcess
    {
        List<WorkflowDocument> CurrentExportDocumentsAll { get; }

        WorkflowDocument SelectedDocument { get; set; }

        List<ImportField> ImportBatchFields { get; }
    }
}
