// Stand-in for the StUF-ZKN 0310 case system that the plug-in talks to.
using System.Collections.Generic;

namespace ZknService
{
    /// <summary>
    /// A document as an edcLk01 delivered it: its metadata by element name, its file and its case.
    /// </summary>
    public class StoredDocument
    {
        public StoredDocument()
        {
            this.Metadata = new Dictionary<string, string>();
        }

        public string Identificatie { get; set; }

        public string ZaakIdentificatie { get; set; }

        public Dictionary<string, string> Metadata { get; }

        public string Bestandsnaam { get; set; }

        public string ContentType { get; set; }

        public byte[] Content { get; set; }
    }
}
