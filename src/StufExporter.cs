/*
 * Exports each workflow document to a SOAP web service in two calls. A Di02 request asks the
 * service for a new document identifier. An edcLk01 request then uploads the document's first
 * media file, base64-encoded, under that identifier together with metadata. Execute drives the
 * loop and marks each document as DocProcess.SelectedDocument while its messages are built, so
 * FieldPop.ConvertText receives that document's process. Both requests are made by
 * CreateWebRequest, which attaches a client certificate, and checked by OnCertificateValidation,
 * which rejects server certificates with policy errors; failures are reported through the progress
 * sink and rethrown, stopping the export at that document.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Linq;
using CECommon.Interfaces;
using CECommon.Structures;
using CECommon.Settings;
using CEActStuf.Settings;
using System.Net.Security;
using System.Threading;

namespace CEActStuf
{
    /// <summary>
    /// Keeps no state between documents apart from FieldPop and DocProcess, which Execute sets on
    /// each call; documents are handled one after another on the calling thread with blocking HTTP
    /// calls.
    /// </summary>
    public class StufExporter : IActivity, IDisposable
    {
        /// <summary>
        /// Receives status lines, error reports that include the server's error body, and the
        /// certificate failure report.
        /// </summary>
        protected IProgress<CECommon.Structures.ProgressMessage> progress;
        /// <summary>
        /// Passed with every error and certificate report, but not with the plain status lines.
        /// </summary>
        protected Int32 processId;
        protected CancellationToken ct;

        /// <summary>
        /// Set by Execute before any message is built; the builders call ConvertText on it for
        /// every configured field value.
        /// </summary>
        public IFieldPopulator FieldPop { get; set; }

        /// <summary>
        /// Passed to ConvertText together with each field value; its SelectedDocument is the
        /// document being exported while a message is built.
        /// </summary>
        private IDocumentProcess DocProcess { get; set; }

        /// <summary>
        /// Only stores its arguments; no connection or certificate is touched until Execute runs.
        /// </summary>
        public StufExporter(IProgress<CECommon.Structures.ProgressMessage> progress, Int32 processId, CancellationToken ct)
        {
            this.progress = progress;
            this.processId= processId;
            this.ct = ct;
        }

        /// <summary>
        /// Returns true once every document in CurrentExportDocumentsAll has been sent; there is no
        /// false path, and failure is signalled only by an exception. With an empty collection
        /// nothing is sent and true is returned. The cast uses as, so settings of another type
        /// become null and fail at the first settings access, which happens only if there is a
        /// document to export.
        /// </summary>
        public Boolean Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
        {
            this.FieldPop = pop;
            this.DocProcess = docProcess;

            StufExportSettings settings = baseSettings as StufExportSettings;
            try
            {
                // The order per document matters: the identifier returned by Di02 goes into the
                // edcLk01 object, so the upload cannot start before the first call returns.
                // Documents sent before a failure stay sent; the remaining ones are skipped.
                foreach (WorkflowDocument wfd in docProcess.CurrentExportDocumentsAll)
                {
                    // Selected before either message is built, so the converted field values in
                    // both builders are taken with this document selected.
                    DocProcess.SelectedDocument = wfd;
                    this.progress.Report(new ProgressMessage($"Requesting ID for doc '{wfd.StoredName}'"));
                    String newDocId = ExecuteRequestDi02(settings);
                    this.progress.Report(new ProgressMessage($"Uploading doc with ID '{newDocId}'"));
                    ExecuteRequestEdcLk01(settings, newDocId, wfd);
                    DocProcess.SelectedDocument = null;
                }
            }
            catch (Exception)
            {
                // Rethrows the same exception with its stack trace; the finally block still runs.
                throw;
            }
            finally
            {
                // Clears the selection also when a call throws, so the failed document does not
                // remain selected.
                DocProcess.SelectedDocument = null;
            }

            return true;
        }

        /// <summary>
        /// Builds and posts the Di02 message and returns the text of the identificatie element
        /// found in the reply. The message carries only converted settings fields, a reference
        /// number and a timestamp.
        /// </summary>
        private String ExecuteRequestDi02(StufExportSettings settings)
        {
            XmlDocument xmlReqDoc = new XmlDocument();

            // A new request per call, since an HttpWebRequest can be sent only once.
            HttpWebRequest request = CreateWebRequest(settings.EndPointUrlDi02, settings);
            // Adds OnCertificateValidation to the request's callback, which is null on a new
            // request. If more handlers were added, the return value of the last one invoked
            // decides the outcome.
            request.ServerCertificateValidationCallback += OnCertificateValidation;

            // The built string is parsed again so that Save below can write it to the request
            // stream.
            xmlReqDoc.LoadXml(BuildMessageDi02(settings));

            // Disposing the stream ends the request body before GetResponse is called. Failures
            // from here on, including a rejected server certificate, happen outside the try and
            // propagate without the error reports below.
            using (Stream stream = request.GetRequestStream())
            {
                xmlReqDoc.Save(stream);
            }

            try
            {
                using (WebResponse response = request.GetResponse())
                {
                    using (StreamReader rd = new StreamReader(response.GetResponseStream()))
                    {
                        String soapResult = rd.ReadToEnd();
                        XmlDocument xmlResDoc = new XmlDocument();
                        xmlResDoc.LoadXml(soapResult);

                        // Takes LastChild five times from the document node: first the root
                        // element, then the last child at each of four deeper levels. A reply
                        // whose shape differs either lands on another element, which the name
                        // check rejects, or meets a null LastChild, which throws a
                        // NullReferenceException; both end in the generic catch below.
                        XmlNode tmpNode = xmlResDoc.SelectSingleNode("/").LastChild.LastChild.LastChild.LastChild.LastChild;
                        // The name is compared ignoring case and without its namespace prefix, so
                        // whatever prefix the service uses is accepted.
                        if (!tmpNode.LocalName.Equals("identificatie", StringComparison.OrdinalIgnoreCase))
                        {
                            throw new Exception("Error parsing soap result: " + soapResult);
                        }

                        // InnerText joins all text below the node; for a plain text element that
                        // is just the identifier.
                        return tmpNode.InnerText;
                    }
                }
            }
            catch (WebException ex)
            {
                // A WebException carries a Response when the server answered with an error status,
                // such as a SOAP fault, and that body is reported. Without one, for example when
                // no connection was made, nothing is reported before the rethrow.
                if (ex.Response != null)
                {
                    using (Stream strErr = ex.Response.GetResponseStream())
                    {
                        using (StreamReader strReader = new StreamReader(strErr))
                        {
                            this.progress.Report(new ProgressMessage("Error genereerDocumentIdentificatie_Di02 : " + strReader.ReadToEnd(), ex, false, this.processId));
                        }
                    }
                }
                throw;
            }
            catch (Exception ex)
            {
                // Reached by the parse failures above. The inner exception is appended through its
                // ToString, and an absent one adds nothing after the dash.
                this.progress.Report(new ProgressMessage("Error genereerDocumentIdentificatie_Di02 : " + ex.Message + " - " + ex.InnerException, ex, true, this.processId));
                throw;
            }
        }

        /// <summary>
        /// Builds and posts the edcLk01 upload for one document and reports the raw reply text as a
        /// progress message. The reply is not inspected, so any status that does not make
        /// GetResponse throw counts as success.
        /// </summary>
        private void ExecuteRequestEdcLk01(StufExportSettings settings, String newDocId, WorkflowDocument wfd)
        {
            XmlDocument xmlReqDoc = new XmlDocument();

            HttpWebRequest request = CreateWebRequest(settings.EndPointUrlEdcLk01, settings);
            // Only this request gets a SOAPAction header; the Di02 request is sent without one.
            request.Headers.Add("SOAPAction: \"http://www.egem.nl/StUF/sector/zkn/0310/voegZaakdocumentToe_Lk01\"");
            request.ServerCertificateValidationCallback += OnCertificateValidation;

            // Building happens before the try, so a media list without entries or an unreadable
            // file throws here without a progress report.
            xmlReqDoc.LoadXml(BuildMessageEdcLk01(settings, newDocId, wfd));

            using (Stream stream = request.GetRequestStream())
            {
                xmlReqDoc.Save(stream);
            }

            try
            {
                using (WebResponse response = request.GetResponse())
                {
                    using (StreamReader rd = new StreamReader(response.GetResponseStream()))
                    {
                        String soapResult = rd.ReadToEnd();
                        this.progress.Report(new ProgressMessage(soapResult));
                    }
                }
            }
            catch (WebException ex)
            {
                if (ex.Response != null)
                {
                    using (Stream strErr = ex.Response.GetResponseStream())
                    {
                        using (StreamReader strReader = new StreamReader(strErr))
                        {
                            this.progress.Report(new ProgressMessage("Error voegZaakdocumentToe_Lk01 : " + strReader.ReadToEnd(), ex, false, this.processId));
                        }
                    }
                }
                throw;
            }
            catch (Exception ex)
            {
                this.progress.Report(new ProgressMessage("Error voegZaakdocumentToe_Lk01 : " + ex.Message + " - " + ex.InnerException, ex, false, this.processId));
                throw;
            }
        }

        /// <summary>
        /// Creates a POST request for SOAP XML at the given URL with a client certificate attached.
        /// The certificate file is loaded with its password on every call. A wrong path or password
        /// therefore throws here, before any network activity.
        /// </summary>
        private HttpWebRequest CreateWebRequest(String url, StufExportSettings settings)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // The single-string Add splits at the first colon, so this adds a header named SOAP
            // with the value Action.
            request.Headers.Add("SOAP:Action");
            // Declares UTF-8 XML, which matches the encoding the builders write and the
            // declaration they emit.
            request.ContentType = "text/xml;charset=\"utf-8\"";
            request.Accept = "text/xml";
            request.Method = "POST";

            X509Certificate2 certificate = new X509Certificate2(settings.ClientCertificatePath, settings.ClientCertificatePassword);
            request.ClientCertificates.Add(certificate);

            return request;
        }

        /// <summary>
        /// Accepts the server certificate only when the platform reported no policy errors, such as
        /// a name mismatch or an untrusted chain. On any error it reports the certificate's details
        /// and returns false, which fails the TLS handshake and makes the request throw a
        /// WebException.
        /// </summary>
        private Boolean OnCertificateValidation(Object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            if (errors != SslPolicyErrors.None)
            {
                StringBuilder errorMessage = new StringBuilder();
                errorMessage.AppendLine($"Server certificate validation failed: ");
                errorMessage.AppendLine($"Subject: {certificate.Subject}");
                errorMessage.AppendLine($"Expiration date: {certificate.GetExpirationDateString()}");
                errorMessage.AppendLine($"Issuer: {certificate.Issuer}");
                errorMessage.AppendLine($"Key algorithm: {certificate.GetKeyAlgorithm()}");
                errorMessage.AppendLine($"Certificate hash: {certificate.GetCertHashString()}");
                errorMessage.AppendLine($"Public key: {certificate.GetPublicKeyString()}");
                errorMessage.AppendLine($"Serial number: {certificate.GetSerialNumberString()}");
                errorMessage.AppendLine($"SSL policy errors: {errors}");

                // Sent with ProgressTypes.EmailMessage, unlike every other report in this class.
                this.progress.Report(new ProgressMessage(errorMessage.ToString(), this.processId, ProgressTypes.EmailMessage));
            }

            return errors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Writes the Di02 envelope into memory and returns it as a string. The header stays empty.
        /// The stuurgegevens element carries the message code, sender and receiver fields taken
        /// from settings through FieldPop, a fresh reference number and the current time.
        /// </summary>
        private String BuildMessageDi02(StufExportSettings settings)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // UTF8Encoding(false) keeps a byte-order mark out of the buffer, so the decoded
                // string begins with the XML declaration rather than a BOM character.
                Encoding enc = new UTF8Encoding(false);
                using (XmlTextWriter txtWriter = new XmlTextWriter(ms, enc))
                {
                    txtWriter.WriteStartDocument();

                    txtWriter.WriteStartElement("soapenv:Envelope");
                    txtWriter.WriteAttributeString("xmlns", "soapenv", null, "http://schemas.xmlsoap.org/soap/envelope/");

                    // Passing null as the namespace makes the writer use the namespace already
                    // bound to the prefix by the xmlns declaration above; the StUF and ZKN
                    // prefixes below rely on the declarations written on the message element in
                    // the same way.
                    txtWriter.WriteStartElement("soapenv", "Header", null);
                    txtWriter.WriteEndElement(); // Header
                    txtWriter.WriteStartElement("soapenv", "Body", null);
                    {
                        txtWriter.WriteStartElement("ZKN", "genereerDocumentIdentificatie_Di02", "http://www.egem.nl/StUF/sector/zkn/0310");
                        txtWriter.WriteAttributeString("xmlns", "ZKN", null, "http://www.egem.nl/StUF/sector/zkn/0310");
                        txtWriter.WriteAttributeString("xmlns", "BG", null, "http://www.egem.nl/StUF/sector/bg/0310");
                        txtWriter.WriteAttributeString("xmlns", "StUF", null, "http://www.egem.nl/StUF/StUF0301");
                        txtWriter.WriteAttributeString("xmlns", "gml", null, "http://www.opengis.net/gml");
                        txtWriter.WriteAttributeString("xmlns", "xlink", null, "http://www.w3.org/1999/xlink");
                        txtWriter.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");

                        txtWriter.WriteStartElement("ZKN", "stuurgegevens", null);
                        {
                            //Berichtcode (Tv01)1M
                            txtWriter.WriteElementString("StUF", "berichtcode", null, "Di02");

                            txtWriter.WriteStartElement("StUF", "zender", null);
                            {
                                txtWriter.WriteElementString("StUF", "organisatie", null, FieldPop.ConvertText(settings.GetFieldValue("Zender.Organisatie"), DocProcess));
                                txtWriter.WriteElementString("StUF", "applicatie", null, FieldPop.ConvertText(settings.GetFieldValue("Zender.Applicatie"), DocProcess));
                            }
                            txtWriter.WriteEndElement(); // zender

                            txtWriter.WriteStartElement("StUF", "ontvanger", null);
                            {
                                txtWriter.WriteElementString("StUF", "organisatie", null, FieldPop.ConvertText(settings.GetFieldValue("Ontvanger.Organisatie"), DocProcess));
                                txtWriter.WriteElementString("StUF", "applicatie", null, FieldPop.ConvertText(settings.GetFieldValue("Ontvanger.Applicatie"), DocProcess));
                                txtWriter.WriteElementString("StUF", "administratie", null, FieldPop.ConvertText(settings.GetFieldValue("Ontvanger.Administratie"), DocProcess));
                            }
                            txtWriter.WriteEndElement(); // ontvanger

                            // A new GUID for each message, so the two messages sent for one
                            // document carry different reference numbers.
                            txtWriter.WriteElementString("StUF", "referentienummer", null, Guid.NewGuid().ToString());
                            // Local time to the millisecond as seventeen digits; for example,
                            // 14:05:09.123 ends in 140509123 after the eight date digits.
                            txtWriter.WriteElementString("StUF", "tijdstipBericht", null, DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                            txtWriter.WriteElementString("StUF", "functie", null, "genereerDocumentidentificatie");
                        }
                        txtWriter.WriteEndElement(); // stuurgegevens
                    }
                    txtWriter.WriteEndElement(); //Body
                    txtWriter.WriteEndElement(); // Envelope
                }

                // Read after the writer is disposed, which flushes it; ToArray still works after
                // the writer has closed the memory stream. Parsing the text again and returning
                // OuterXml yields the message as a single string, and malformed output would throw
                // here.
                String xml = Encoding.UTF8.GetString(ms.ToArray());
                XmlDocument xmldoc = new XmlDocument();
                xmldoc.LoadXml(xml);
                return xmldoc.OuterXml;
            }
        }

        /// <summary>
        /// Writes the edcLk01 envelope for one document. Its stuurgegevens match the Di02 message
        /// but with code Lk01 and entity type EDC. It adds fixed parameters and an object holding
        /// the new identifier, optional metadata from settings, the file content and a link to a
        /// related entity.
        /// </summary>
        private String BuildMessageEdcLk01(StufExportSettings settings, String newDocId, WorkflowDocument wfd)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                Encoding enc = new UTF8Encoding(false);
                using (XmlTextWriter txtWriter = new XmlTextWriter(ms, enc))
                {
                    txtWriter.WriteStartDocument();
                    txtWriter.WriteStartElement("soapenv:Envelope");
                    txtWriter.WriteAttributeString("xmlns", "soapenv", null, "http://schemas.xmlsoap.org/soap/envelope/");
                    // ns and stuf are declared on the envelope; a, bound to the same URI as stuf,
                    // is declared on the edcLk01 element and is the prefix used for those elements
                    // inside it.
                    txtWriter.WriteAttributeString("xmlns", "ns", null, "http://www.egem.nl/StUF/sector/zkn/0310");
                    txtWriter.WriteAttributeString("xmlns", "stuf", null, "http://www.egem.nl/StUF/StUF0301");

                    txtWriter.WriteStartElement("soapenv", "Header", null);
                    txtWriter.WriteEndElement(); // Header
                    txtWriter.WriteStartElement("soapenv", "Body", null);
                    {
                        txtWriter.WriteStartElement("ns", "edcLk01", "http://www.egem.nl/StUF/sector/zkn/0310");
                        txtWriter.WriteAttributeString("xmlns", "xm", null, "http://www.w3.org/2005/05/xmlmime");
                        txtWriter.WriteAttributeString("xmlns", "a", null, "http://www.egem.nl/StUF/StUF0301");
                        {
                            txtWriter.WriteStartElement("ns", "stuurgegevens", null);
                            {
                                txtWriter.WriteElementString("a", "berichtcode", null, "Lk01");
                                txtWriter.WriteStartElement("a", "zender", null);
                                {
                                    txtWriter.WriteElementString("a", "organisatie", null, FieldPop.ConvertText(settings.GetFieldValue("Zender.Organisatie"), DocProcess));
                                    txtWriter.WriteElementString("a", "applicatie", null, FieldPop.ConvertText(settings.GetFieldValue("Zender.Applicatie"), DocProcess));
                                }
                                txtWriter.WriteEndElement(); // zender
                                txtWriter.WriteStartElement("a", "ontvanger", null);
                                {
                                    txtWriter.WriteElementString("a", "organisatie", null, FieldPop.ConvertText(settings.GetFieldValue("Ontvanger.Organisatie"), DocProcess));
                                    txtWriter.WriteElementString("a", "applicatie", null, FieldPop.ConvertText(settings.GetFieldValue("Ontvanger.Applicatie"), DocProcess));
                                    txtWriter.WriteElementString("a", "administratie", null, FieldPop.ConvertText(settings.GetFieldValue("Ontvanger.Administratie"), DocProcess));

                                }
                                txtWriter.WriteEndElement(); // ontvanger
                                txtWriter.WriteElementString("a", "referentienummer", null, Guid.NewGuid().ToString());
                                txtWriter.WriteElementString("a", "tijdstipBericht", null, DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                                txtWriter.WriteElementString("a", "entiteittype", null, "EDC");
                            }
                            txtWriter.WriteEndElement(); // stuurgegevens

                            txtWriter.WriteStartElement("ns", "parameters", null);
                            {
                                // Fixed codes that do not depend on settings or on the document.
                                txtWriter.WriteElementString("a", "mutatiesoort", null, "T");
                                txtWriter.WriteElementString("a", "indicatorOvername", null, "I");
                            }
                            txtWriter.WriteEndElement(); // parameters

                            txtWriter.WriteStartElement("ns", "object", null);
                            {
                                txtWriter.WriteAttributeString("a", "entiteittype", null, "EDC");
                                txtWriter.WriteAttributeString("a", "verwerkingssoort", null, "T");
                                txtWriter.WriteElementString("ns", "identificatie", null, newDocId);
                                // Each optional field is written only when its converted value is
                                // not blank, so a setting that resolves to empty or whitespace
                                // leaves the element out. ConvertText runs twice for each written
                                // field: once for the test and once for the value.
                                if (!String.IsNullOrWhiteSpace(FieldPop.ConvertText(settings.GetFieldValue("Object.Dct.Omschrijving"), DocProcess)))
                                {
                                    txtWriter.WriteElementString("ns", "dct.omschrijving", null, FieldPop.ConvertText(settings.GetFieldValue("Object.Dct.Omschrijving"), DocProcess));
                                }
                                if (!String.IsNullOrWhiteSpace(FieldPop.ConvertText(settings.GetFieldValue("Object.Dct.Categorie"), DocProcess)))
                                {
                                    txtWriter.WriteElementString("ns", "dct.categorie", null, FieldPop.ConvertText(settings.GetFieldValue("Object.Dct.Categorie"), DocProcess));
                                }
                                // Unlike the other fields, creatiedatum is always present. When
                                // its setting resolves to blank, today's local date is written as
                                // eight digits in yyyyMMdd order.
                                if (!String.IsNullOrWhiteSpace(FieldPop.ConvertText(settings.GetFieldValue("Object.CreatieDatum"), DocProcess)))
                                {
                                    txtWriter.WriteElementString("ns", "creatiedatum", null, FieldPop.ConvertText(settings.GetFieldValue("Object.CreatieDatum"), DocProcess));
                                }
                                else
                                { 
                                    txtWriter.WriteElementString("ns", "creatiedatum", null, DateTime.Now.ToString("yyyyMMdd"));
                                }
                                if (!String.IsNullOrWhiteSpace(FieldPop.ConvertText(settings.GetFieldValue("Object.OntvangstDatum"), DocProcess)))
                                {
                                    txtWriter.WriteElementString("ns", "ontvangstdatum", null, FieldPop.ConvertText(settings.GetFieldValue("Object.OntvangstDatum"), DocProcess));
                                }
                                if (!String.IsNullOrWhiteSpace(FieldPop.ConvertText(settings.GetFieldValue("Object.Titel"), DocProcess)))
                                {
                                    txtWriter.WriteElementString("ns", "titel", null, FieldPop.ConvertText(settings.GetFieldValue("Object.Titel"), DocProcess));
                                }
                                if (!String.IsNullOrWhiteSpace(FieldPop.ConvertText(settings.GetFieldValue("Object.Beschrijving"), DocProcess)))
                                {
                                    txtWriter.WriteElementString("ns", "beschrijving", null, FieldPop.ConvertText(settings.GetFieldValue("Object.Beschrijving"), DocProcess));
                                }
                                if (!String.IsNullOrWhiteSpace(FieldPop.ConvertText(settings.GetFieldValue("Object.Formaat"), DocProcess)))
                                {
                                    txtWriter.WriteElementString("ns", "formaat", null, FieldPop.ConvertText(settings.GetFieldValue("Object.Formaat"), DocProcess));
                                }
                                if (!String.IsNullOrWhiteSpace(FieldPop.ConvertText(settings.GetFieldValue("Object.Taal"), DocProcess)))
                                {
                                    txtWriter.WriteElementString("ns", "taal", null, FieldPop.ConvertText(settings.GetFieldValue("Object.Taal"), DocProcess));
                                }
                                if (!String.IsNullOrWhiteSpace(FieldPop.ConvertText(settings.GetFieldValue("Object.Versie"), DocProcess)))
                                {
                                    txtWriter.WriteElementString("ns", "versie", null, FieldPop.ConvertText(settings.GetFieldValue("Object.Versie"), DocProcess));
                                }
                                if (!String.IsNullOrWhiteSpace(FieldPop.ConvertText(settings.GetFieldValue("Object.Status"), DocProcess)))
                                {
                                    txtWriter.WriteElementString("ns", "status", null, FieldPop.ConvertText(settings.GetFieldValue("Object.Status"), DocProcess));
                                }
                                if (!String.IsNullOrWhiteSpace(FieldPop.ConvertText(settings.GetFieldValue("Object.VerzendDatum"), DocProcess)))
                                {
                                    txtWriter.WriteElementString("ns", "verzenddatum", null, FieldPop.ConvertText(settings.GetFieldValue("Object.VerzendDatum"), DocProcess));
                                }
                                if (!String.IsNullOrWhiteSpace(FieldPop.ConvertText(settings.GetFieldValue("Object.VertrouwelijkAanduiding"), DocProcess)))
                                {
                                    txtWriter.WriteElementString("ns", "vertrouwelijkAanduiding", null, FieldPop.ConvertText(settings.GetFieldValue("Object.VertrouwelijkAanduiding"), DocProcess));
                                }
                                if (!String.IsNullOrWhiteSpace(FieldPop.ConvertText(settings.GetFieldValue("Object.Auteur"), DocProcess)))
                                {
                                    txtWriter.WriteElementString("ns", "auteur", null, FieldPop.ConvertText(settings.GetFieldValue("Object.Auteur"), DocProcess));
                                }
                                // Only the first media file is sent. Media must hold at least one
                                // entry, and its FileName must be a readable path.
                                txtWriter.WriteStartElement("ns", "inhoud", null);
                                {
                                    // The file name is the converted FileName setting plus the
                                    // media file's extension. For example, a setting giving Brief
                                    // and a media file scan.PDF yield Brief.PDF; the extension
                                    // keeps its case here, while the content type lookup below
                                    // lowercases it.
                                    txtWriter.WriteAttributeString("a", "bestandsnaam", null, FieldPop.ConvertText(settings.GetFieldValue("FileName"), DocProcess) + Path.GetExtension(wfd.Media[0].FileName));
                                    // The content type follows the extension of the same file, e.g.
                                    // image/tiff for ".tif"; an extension not listed here is sent as
                                    // application/octet-stream.
                                    txtWriter.WriteAttributeString("xm", "contentType", null, Path.GetExtension(wfd.Media[0].FileName).ToLowerInvariant() switch
                                    {
                                        ".pdf" => "application/pdf",
                                        ".tif" or ".tiff" => "image/tiff",
                                        ".jpg" or ".jpeg" => "image/jpeg",
                                        ".png" => "image/png",
                                        ".txt" => "text/plain",
                                        _ => "application/octet-stream",
                                    });
                                    // Declares xsi on this element so that the xsi:type attribute
                                    // that follows can use it.
                                    txtWriter.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
                                    txtWriter.WriteAttributeString("xsi", "type", null, "a:BinaireInhoud");

                                    // The whole file is read into memory and base64-encoded as
                                    // element text. The text takes four characters for every three
                                    // bytes, so a 3 MB file becomes about 4 MB of message text.
                                    txtWriter.WriteValue(Convert.ToBase64String(File.ReadAllBytes(wfd.Media[0].FileName)));
                                }
                                txtWriter.WriteEndElement(); // inhoud

                                // Links the new document to the entity identified by the
                                // ZaakIdentificatie setting; this element is written even when
                                // that value is blank.
                                txtWriter.WriteStartElement("ns", "isRelevantVoor", null);
                                {
                                    txtWriter.WriteAttributeString("a", "entiteittype", null, "EDCZAK");
                                    txtWriter.WriteAttributeString("a", "verwerkingssoort", null, "T");
                                    txtWriter.WriteStartElement("ns", "gerelateerde", null);
                                    {
                                        txtWriter.WriteAttributeString("a", "entiteittype", null, "ZAK");
                                        txtWriter.WriteAttributeString("a", "verwerkingssoort", null, "I");
                                        txtWriter.WriteElementString("ns", "identificatie", null, FieldPop.ConvertText(settings.GetFieldValue("ZaakIdentificatie"), DocProcess));
                                    }
                                    txtWriter.WriteEndElement(); // gerelateerde
                                }
                                txtWriter.WriteEndElement(); // isRelevantVoor
                            }
                            txtWriter.WriteEndElement(); // Object
                        }
                        txtWriter.WriteEndElement(); // edcLk01
                    }
                    txtWriter.WriteEndElement(); // Body
                    txtWriter.WriteEndElement(); // Envelope
                }

                // Same round trip through XmlDocument as in BuildMessageDi02, yielding the message
                // as one string.
                String xml = Encoding.UTF8.GetString(ms.ToArray());
                XmlDocument xmldoc = new XmlDocument();
                xmldoc.LoadXml(xml);
                return xmldoc.OuterXml;
            }
        }


        /// <summary>
        /// Releases nothing: requests, responses and streams are disposed where they are used, and
        /// no certificate or connection is kept in a field.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
