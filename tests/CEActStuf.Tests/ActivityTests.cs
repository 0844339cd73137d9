/*
 * Runs the export, import and case-details activities end to end against a local ZknServer and
 * checks what the server stored and what each activity returned or reported. ServiceFixture starts
 * one server on a free loopback port and creates a temporary folder holding a password-protected
 * client certificate; xUnit shares it across every test in ActivityTests. ProgressLog collects
 * progress messages so tests can read document identifiers and errors from them. Import and
 * case-details tests first export documents through the Export helper and then query them by the
 * identifiers it scraped from those messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using CEActStuf.Settings;
using CECommon;
using CECommon.Structures;
using Xunit;
using ZknService;

namespace CEActStuf.Tests
{
    /// <summary>
    /// The case service on a free loopback port, a client certificate and a folder of files.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        public ServiceFixture()
        {
            // Port 0 lets the OS pick a free port; the listener is stopped again so ZknServer can
            // bind the same port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            this.Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            this.Server = new ZknServer(this.Url);
            this.Server.Start();

            // Everything the tests write, including the certificate, goes under this folder, so
            // Dispose can remove it in one recursive delete.
            this.Folder = Directory.CreateTempSubdirectory("ceactstuf").FullName;
            this.CertificatePath = Path.Combine(this.Folder, "client.pfx");
            using (RSA key = RSA.Create(2048))
            {
                // The validity window starts a day back and ends a day ahead, so the certificate
                // is already valid when the tests run.
                CertificateRequest request = new CertificateRequest("CN=CEActStuf test client", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using (X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)))
                {
                    // The export password must match the ClientCertificatePassword that
                    // ExportSettings and ImportSettings set below.
                    File.WriteAllBytes(this.CertificatePath, certificate.Export(X509ContentType.Pfx, "client-pass"));
                }
            }
        }

        public string Url { get; }

        public ZknServer Server { get; }

        public string Folder { get; }

        public string CertificatePath { get; }

        public void Dispose()
        {
            // The server is stopped before the folder is deleted.
            this.Server.Stop();
            Directory.Delete(this.Folder, true);
        }
    }

    /// <summary>
    /// Keeps every progress message as it is reported.
    /// </summary>
    public class ProgressLog : IProgress<ProgressMessage>
    {
        public List<ProgressMessage> Messages { get; } = new List<ProgressMessage>();

        /// <summary>
        /// Messages are stored at once on the calling thread, so they can be read as soon as an
        /// activity returns.
        /// </summary>
        public void Report(ProgressMessage value)
        {
            this.Messages.Add(value);
        }
    }

    /// <summary>
    /// Runs the three activities as the host does, against the stand-in case service.
    /// </summary>
    public class ActivityTests : IClassFixture<ServiceFixture>
    {
        /// <summary>
        /// xUnit builds a new ActivityTests per test, so the log, document process and populator
        /// start empty in each test while the fixture's server and its stored documents are shared.
        /// </summary>
        private readonly ServiceFixture service;
        private readonly ProgressLog progress = new ProgressLog();
        private readonly DocumentProcess docProcess = new DocumentProcess();
        private readonly FieldPopulator populator = new FieldPopulator();

        public ActivityTests(ServiceFixture service)
        {
            this.service = service;
        }

        private StufExportSettings ExportSettings(string zaakId)
        {
            StufExportSettings settings = new StufExportSettings();
            settings.EndPointUrlDi02 = this.service.Url;
            settings.EndPointUrlEdcLk01 = this.service.Url;
            settings.ClientCertificatePath = this.service.CertificatePath;
            settings.ClientCertificatePassword = "client-pass";
            // Find returns null for a link name that does not exist, which would throw here; the
            // title template is expected to become "Titel Offerte" for a document stored as
            // "Offerte.pdf".
            settings.DocumentContentType.FieldLinks.Find(p => p.Name == "ZaakIdentificatie").Value = zaakId;
            settings.DocumentContentType.FieldLinks.Find(p => p.Name == "Object.Titel").Value = "Titel {CEUserFileName}";
            return settings;
        }

        private StufImportSettings ImportSettings()
        {
            StufImportSettings settings = new StufImportSettings();
            settings.EndPointUrl = this.service.Url;
            settings.ClientCertificatePath = this.service.CertificatePath;
            settings.ClientCertificatePassword = "client-pass";
            return settings;
        }

        /// <summary>
        /// Exports one document per stored name, each from a .txt file of its own, and returns the
        /// identifiers that the service handed out for them.
        /// </summary>
        private string[] Export(string zaakId, params string[] storedNames)
        {
            foreach (string storedName in storedNames)
            {
                string file = Path.Combine(this.service.Folder, Guid.NewGuid() + ".txt");
                File.WriteAllText(file, "content of " + storedName);
                this.docProcess.CurrentExportDocumentsAll.Add(new WorkflowDocument(storedName, new Medium(file)));
            }
            // The boolean result is ignored here; callers rely on the identifiers and the server
            // state instead.
            new StufExporter(this.progress, 7, CancellationToken.None).Execute(this.docProcess, this.ExportSettings(zaakId), this.populator);
            // For a message such as "Uploading doc with ID 'X' ...", splitting on single quotes
            // leaves X at index 1.
            return this.progress.Messages.Select(m => m.Message).Where(m => m.StartsWith("Uploading doc with ID '")).Select(m => m.Split('\'')[1]).ToArray();
        }

        [Fact]
        public void ExportUploadsEachDocumentUnderItsOwnIdentifier()
        {
            // One text file and one binary file, stored under names whose extensions ("Brief
            // A.doc") or lack of one ("Brief B") do not match the file.
            string[] files = { Path.Combine(this.service.Folder, "a.tif"), Path.Combine(this.service.Folder, "b.pdf") };
            File.WriteAllText(files[0], "first document");
            File.WriteAllBytes(files[1], new byte[] { 37, 80, 68, 70, 0, 255 });
            this.docProcess.CurrentExportDocumentsAll.Add(new WorkflowDocument("Brief A.doc", new Medium(files[0])));
            this.docProcess.CurrentExportDocumentsAll.Add(new WorkflowDocument("Brief B", new Medium(files[1])));

            bool result = new StufExporter(this.progress, 7, CancellationToken.None).Execute(this.docProcess, this.ExportSettings("ZAAK-EXPORT"), this.populator);

            Assert.True(result);
            // Filtering by case keeps documents from other tests on the shared server out;
            // ordering by file name puts Brief A first.
            StoredDocument[] stored = this.service.Server.Documents.Values.Where(d => d.ZaakIdentificatie == "ZAAK-EXPORT").OrderBy(d => d.Bestandsnaam).ToArray();
            Assert.Equal(2, stored.Length);
            Assert.NotEqual(stored[0].Identificatie, stored[1].Identificatie);
            // The expected stored name keeps the base name and takes the extension of the file on
            // disk.
            Assert.Equal("Brief A.tif", stored[0].Bestandsnaam);
            Assert.Equal("image/tiff", stored[0].ContentType);
            Assert.Equal(File.ReadAllBytes(files[0]), stored[0].Content);
            Assert.Equal("Brief B.pdf", stored[1].Bestandsnaam);
            Assert.Equal("application/pdf", stored[1].ContentType);
            Assert.Equal(File.ReadAllBytes(files[1]), stored[1].Content);
            // The creation date metadata is expected to match today's date in yyyyMMdd form.
            Assert.All(stored, d => Assert.Equal(DateTime.Now.ToString("yyyyMMdd"), d.Metadata["creatiedatum"]));
            Assert.Null(this.docProcess.SelectedDocument);
        }

        [Fact]
        public void ImportWritesTheDocumentAndReturnsItsMetadata()
        {
            string docId = this.Export("ZAAK-IMPORT", "Offerte.pdf").Single();
            string target = Path.Combine(this.service.Folder, "attachment.tmp");

            // A fresh DocumentProcess is passed, so the returned document does not come from the
            // one used for the export.
            WorkflowDocument document = new StufImporter(this.progress, 7, CancellationToken.None).ExecuteStufImport(new DocumentProcess(), this.ImportSettings(), docId, "ZAAK-IMPORT", target, this.populator);

            // The file is expected under the target's base name with the stored document's
            // extension instead of .tmp.
            string written = Path.Combine(this.service.Folder, "attachment.txt");
            Assert.Equal("Offerte.txt", document.StoredName);
            Assert.Equal(written, document.Media[0].FileName);
            Assert.Equal("content of Offerte.pdf", File.ReadAllText(written));
            // The title field shows the template from ExportSettings filled with the stored name
            // without its extension.
            Assert.Equal("Titel Offerte", document.ImportFields.Single(f => f.Name == "StufTitel").Value);
            Assert.Equal("ZAAK-IMPORT", document.ImportFields.Single(f => f.Name == "StufZaakIdentificatie").Value);
        }

        [Fact]
        public void CaseDetailsNameEveryDocumentOfTheCase()
        {
            string[] docIds = this.Export("ZAAK-DETAILS", "Aanvraag.pdf", "Besluit.pdf");

            string reply = new StufGeefZaakDetails(this.progress, 7, CancellationToken.None).ExecuteGeefZaakDetails(this.docProcess, this.ImportSettings(), "ZAAK-DETAILS", this.populator);

            Assert.Equal(2, docIds.Length);
            Assert.All(docIds, id => Assert.Contains("<identificatie>" + id + "</identificatie>", reply));
            Assert.Contains("<titel>Titel Besluit</titel>", reply);
            // The raw reply is also kept as the StufZaakDetails batch field of the process passed
            // in.
            Assert.Equal(reply, this.docProcess.ImportBatchFields.Single(f => f.Name == "StufZaakDetails").Value);
        }

        [Fact]
        public void ImportOfAnUnknownIdentifierReturnsNullWithAnError()
        {
            // An unknown identifier is expected to give a null document and an Error progress
            // message instead of an exception.
            WorkflowDocument document = new StufImporter(this.progress, 7, CancellationToken.None).ExecuteStufImport(this.docProcess, this.ImportSettings(), "UNKNOWN", "ZAAK", Path.Combine(this.service.Folder, "none.tmp"), this.populator);

            Assert.Null(document);
            Assert.Contains(this.progress.Messages, m => m.Type == ProgressTypes.Error);
        }

        [Fact]
        public void ExportWithoutCaseIsRefusedAndReported()
        {
            // A case identifier of one space makes the upload fail with a WebException that
            // propagates out of Export.
            Assert.Throws<WebException>(() => this.Export(" ", "Los.pdf"));

            // Single also checks that exactly one Error message was reported for the refused
            // upload.
            ProgressMessage error = this.progress.Messages.Single(m => m.Type == ProgressTypes.Error);
            Assert.StartsWith("Error voegZaakdocumentToe_Lk01 : ", error.Message);
            Assert.Contains("Fo03Bericht", error.Message);
            Assert.Null(this.docProcess.SelectedDocument);
        }
    }
}
