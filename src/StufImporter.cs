/*
 * Fetches one document from a StUF service over SOAP and turns it into a WorkflowDocument with
 * import fields. ExecuteStufImport builds a POST request with CreateWebRequest and attaches
 * OnCertificateValidation to judge the server certificate. It writes the body from
 * BuildZaakDocumentLezen, then parses the reply, saves the base64 content to a file and reads
 * metadata elements by tag name. FieldPop is shared state: it is set at the start of each Execute
 * call and is used while the body is built. Raw replies, server errors and certificate failures
 * are sent to progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using CECommon;
using CECommon.Settings;
using CECommon.Structures;
using CECommon.Interfaces;
using CEActStuf.Settings;
using System.Threading;
using System.Net.Security;
namespace CEActStuf
{
    public class StufImporter : IActivity, IDisposable
    {
        /// <summary>
        /// Set by both Execute methods. BuildZaakDocumentLezen calls ConvertText on it, so it must
        /// be set before the body is built.
        /// </summary>
        public IFieldPopulator FieldPop { get; set; }
        protected IProgress<ProgressMessage> progress;
        protected int processId;
        protected CancellationToken ct;

        public StufImporter(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            this.progress = progress;
            this.processId = processId;
            this.ct = ct;
        }

        /// <summary>
        /// Only stores the field populator and reports success; no import happens here.
        /// </summary>
        public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
        {
            FieldPop = pop;
            return true;
        }

        public WorkflowDocument ExecuteStufImport(IDocumentProcess docProcess, StufImportSettings settings, string docId, string zaakId, string sAttName, IFieldPopulator pop)
        {
            FieldPop = pop;
            XmlDocument soapEnvelopeDocument = new XmlDocument();
            HttpWebRequest webRequest = CreateWebRequest(settings);
            // The handler is attached to this request only, so a server certificate with any
            // policy error is reported and rejected.
            webRequest.ServerCertificateValidationCallback += new RemoteCertificateValidationCallback(OnCertificateValidation);
            soapEnvelopeDocument.LoadXml(BuildZaakDocumentLezen(settings, docProcess, docId));

            // The body is written before the try block, so errors while connecting or writing,
            // including a rejected certificate, go to the caller without being reported.
            using (Stream stream = webRequest.GetRequestStream())
            {
                soapEnvelopeDocument.Save(stream);
            }
            try
            {
                using (WebResponse Serviceres = webRequest.GetResponse())
                {
                    using (StreamReader rd = new StreamReader(Serviceres.GetResponseStream()))
                    {

                        var ServiceResult = rd.ReadToEnd();
                        // The raw reply text is reported before parsing, so it is visible even if
                        // parsing fails.
                        progress.Report(new ProgressMessage(ServiceResult, processId, ProgressTypes.ServiceReceive));

                        XmlDocument xdoc = new XmlDocument();
                        xdoc.LoadXml(ServiceResult);
                        // GetElementsByTagName and the attribute indexer match qualified names, so
                        // these lookups need the exact prefixes used in the reply. A missing
                        // element or attribute throws, which the general catch turns into a null
                        // return.
                        XmlNode eleInhoud = xdoc.GetElementsByTagName("inhoud")[0];
                        string originalFileName = eleInhoud.Attributes["d5p1:bestandsnaam"].Value;
                        // The output path keeps the caller's name but takes the extension of the
                        // original file. For example, sAttName out/att.tmp and bestandsnaam
                        // brief.pdf give out/att.pdf.
                        sAttName = Path.ChangeExtension(sAttName, Path.GetExtension(originalFileName));
                        // The element text is decoded from base64 and overwrites any file already
                        // at that path.
                        File.WriteAllBytes(sAttName, Convert.FromBase64String(eleInhoud.InnerText));
                        List<Medium> lstMedia = new List<Medium>() { new Medium(sAttName) };
                        // The document is named after the file name from the reply, and its single
                        // medium is the written file. StufZaakIdentificatie reads the second
                        // identificatie element in document order (index 1), while the other
                        // fields read the first match of their tag.
                        return new WorkflowDocument(originalFileName, lstMedia[0])
                        {
                            ImportFields =
                            {
                                new ImportField("StufContentType",eleInhoud.Attributes["d6p1:contentType"].Value),
                                new ImportField("StufTitel",xdoc.GetElementsByTagName("titel")[0].InnerText),
                                new ImportField("StufBeschrijving",xdoc.GetElementsByTagName("beschrijving")[0].InnerText),
                                new ImportField("StufDctOmschrijving",xdoc.GetElementsByTagName("dct.omschrijving")[0].InnerText),
                                new ImportField("StufDctCategorie",xdoc.GetElementsByTagName("dct.categorie")[0].InnerText),
                                new ImportField("StufCreatieDatum",xdoc.GetElementsByTagName("creatiedatum")[0].InnerText),
                                new ImportField("StufOntvangstDatum",xdoc.GetElementsByTagName("ontvangstdatum")[0].InnerText),
                                new ImportField("StufVerzendDatum",xdoc.GetElementsByTagName("verzenddatum")[0].InnerText),
                                new ImportField("StufVertrouwelijkAanduiding",xdoc.GetElementsByTagName("vertrouwelijkAanduiding")[0].InnerText),
                                new ImportField("StufAuteur",xdoc.GetElementsByTagName("auteur")[0].InnerText),
                                new ImportField("StufTaal",xdoc.GetElementsByTagName("taal")[0].InnerText),
                                new ImportField("StufVersie",xdoc.GetElementsByTagName("versie")[0].InnerText),
                                new ImportField("StufStatus",xdoc.GetElementsByTagName("status")[0].InnerText),
                                new ImportField("StufFormaat",xdoc.GetElementsByTagName("formaat")[0].InnerText),
                                new ImportField("StufZaakIdentificatie",xdoc.GetElementsByTagName("identificatie")[1].InnerText),

                            },
                            Media = lstMedia,
                        };
                    }
                }
            }
            catch (WebException webex)
            {
                // When the server sent a body with the error, that body is reported together with
                // the exception. The exception is rethrown in both cases.
                if (webex.Response != null)
                {
                    using (Stream wes = webex.Response.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(wes))
                        {
                            progress.Report(new ProgressMessage(reader.ReadToEnd(), webex, false, processId));
                        }
                    }
                }
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is only reported, and the method returns null. This includes a
                // missing element, bad base64 text or a file write error.
                progress.Report(new ProgressMessage(ex.Message + " - " + ex.InnerException, processId, ProgressTypes.Error));
            }
            return null;
        }

        private HttpWebRequest CreateWebRequest(StufImportSettings settings)
        {
            // The cast assumes WebRequest.Create returns an HTTP request, so EndPointUrl needs an
            // http or https scheme.
            HttpWebRequest ret = (HttpWebRequest)WebRequest.Create(settings.EndPointUrl);
            ret.ContentType = "text/xml;charset=\"utf-8\"";
            ret.Accept = "text/xml";
            ret.Method = "POST";
            // The SOAPAction header names the requested operation, with its value in quotes as
            // SOAP 1.1 expects.
            ret.Headers.Add("SOAPAction: \"http://www.egem.nl/StUF/sector/zkn/0310/geefZaakdocumentLezen_Lv01\"");
            try
            {
                // A client certificate is attached only when a path is set. Errors while loading
                // it, such as a wrong password or a missing file, are rethrown with the path in
                // the message.
                if (!string.IsNullOrWhiteSpace(settings.ClientCertificatePath))
                {
                    var certificate = new X509Certificate2(settings.ClientCertificatePath, settings.ClientCertificatePassword);
                    ret.ClientCertificates.Add(certificate);
                }

            }
            catch (System.Exception ex)
            {
                throw new System.Exception("Error loading certificate '" + settings.ClientCertificatePath + "' : " + ex.Message);
            }

            return ret;
        }

        private string BuildZaakDocumentLezen(StufImportSettings settings, IDocumentProcess docProcess, string documentId)
        {
            using (MemoryStream objectStream = new MemoryStream())
            {

                //UTF8 without BOM
                Encoding utf8 = new UTF8Encoding(false);
                // The writer is disposed before the stream is read, which flushes its buffered
                // output into objectStream.
                using (XmlTextWriter objectXMLStreamWriter = new XmlTextWriter(objectStream, utf8))
                {
                    //Begin Xml
                    objectXMLStreamWriter.WriteStartDocument();

                    // The envelope name is written with its prefix as one string. The
                    // xmlns:soapenv attribute declares that prefix for the Header and Body
                    // elements below, which pass no namespace of their own.
                    objectXMLStreamWriter.WriteStartElement("soapenv:Envelope");
                    objectXMLStreamWriter.WriteAttributeString("xmlns", "soapenv", null, "http://schemas.xmlsoap.org/soap/envelope/");

                    objectXMLStreamWriter.WriteStartElement("soapenv", "Header", null);
                    objectXMLStreamWriter.WriteEndElement();

                    objectXMLStreamWriter.WriteStartElement("soapenv", "Body", null);

                    objectXMLStreamWriter.WriteStartElement("ZKN", "edcLv01", "http://www.egem.nl/StUF/sector/zkn/0310");
                    objectXMLStreamWriter.WriteAttributeString("xmlns", "ZKN", null, "http://www.egem.nl/StUF/sector/zkn/0310");
                    objectXMLStreamWriter.WriteAttributeString("xmlns", "StUF", null, "http://www.egem.nl/StUF/StUF0301");

                    //stuurgegevens
                    objectXMLStreamWriter.WriteStartElement("ZKN", "stuurgegevens", null);

                    objectXMLStreamWriter.WriteStartElement("StUF", "berichtcode", null);
                    objectXMLStreamWriter.WriteAttributeString("xmlns", "StUF", null, "http://www.egem.nl/StUF/StUF0301");
                    objectXMLStreamWriter.WriteValue("Lv01");
                    objectXMLStreamWriter.WriteEndElement();


                    objectXMLStreamWriter.WriteStartElement("StUF", "zender", null);
                    objectXMLStreamWriter.WriteElementString("StUF", "organisatie", null, FieldPop.ConvertText(settings.GetFieldValue("Zender.Organisatie"), docProcess));
                    objectXMLStreamWriter.WriteElementString("StUF", "applicatie", null, FieldPop.ConvertText(settings.GetFieldValue("Zender.Applicatie"), docProcess));
                    objectXMLStreamWriter.WriteEndElement();

                    objectXMLStreamWriter.WriteStartElement("StUF", "ontvanger", null);
                    objectXMLStreamWriter.WriteElementString("StUF", "organisatie", null, FieldPop.ConvertText(settings.GetFieldValue("Ontvanger.Organisatie"), docProcess));
                    objectXMLStreamWriter.WriteElementString("StUF", "applicatie", null, FieldPop.ConvertText(settings.GetFieldValue("Ontvanger.Applicatie"), docProcess));
                    objectXMLStreamWriter.WriteElementString("StUF", "administratie", null, FieldPop.ConvertText(settings.GetFieldValue("Ontvanger.Administratie"), docProcess));
                    objectXMLStreamWriter.WriteEndElement();

                    // Each call gets a new GUID as its reference number. The timestamp is local
                    // time as 17 digits: four for the year, two each for month, day, hour, minute
                    // and second, and three for milliseconds.
                    objectXMLStreamWriter.WriteElementString("StUF", "referentienummer", null, System.Guid.NewGuid().ToString());
                    objectXMLStreamWriter.WriteElementString("StUF", "tijdstipBericht", null, System.DateTime.Now.ToString("yyyyMMddHHmmssfff"));

                    //Entiteittype
                    objectXMLStreamWriter.WriteStartElement("StUF", "entiteittype", null);
                    objectXMLStreamWriter.WriteAttributeString("xmlns", "StUF", null, "http://www.egem.nl/StUF/StUF0301");
                    objectXMLStreamWriter.WriteValue("EDC");
                    objectXMLStreamWriter.WriteEndElement();
                    // The end before this closes entiteittype; this one closes stuurgegevens.
                    objectXMLStreamWriter.WriteEndElement();

                    // Fixed parameters: sortering 0, and all three indicator flags written as
                    // false.
                    objectXMLStreamWriter.WriteStartElement("ZKN", "parameters", null);

                    objectXMLStreamWriter.WriteStartElement("StUF", "sortering", null);
                    objectXMLStreamWriter.WriteAttributeString("xmlns", "StUF", null, "http://www.egem.nl/StUF/StUF0301");
                    objectXMLStreamWriter.WriteValue(0);
                    objectXMLStreamWriter.WriteEndElement();

                    objectXMLStreamWriter.WriteStartElement("StUF", "indicatorVervolgvraag", null);
                    objectXMLStreamWriter.WriteAttributeString("xmlns", "StUF", null, "http://www.egem.nl/StUF/StUF0301");
                    objectXMLStreamWriter.WriteValue(false);
                    objectXMLStreamWriter.WriteEndElement();

                    objectXMLStreamWriter.WriteStartElement("StUF", "indicatorAfnemerIndicatie", null);
                    objectXMLStreamWriter.WriteAttributeString("xmlns", "StUF", null, "http://www.egem.nl/StUF/StUF0301");
                    objectXMLStreamWriter.WriteValue(false);
                    objectXMLStreamWriter.WriteEndElement();

                    objectXMLStreamWriter.WriteStartElement("StUF", "indicatorAantal", null);
                    objectXMLStreamWriter.WriteAttributeString("xmlns", "StUF", null, "http://www.egem.nl/StUF/StUF0301");
                    objectXMLStreamWriter.WriteValue(false);
                    objectXMLStreamWriter.WriteEndElement();
                    objectXMLStreamWriter.WriteEndElement();

                    //Zoekcrieria met vergelijkingsmodellen
                    objectXMLStreamWriter.WriteStartElement("ZKN", "gelijk", null);
                    objectXMLStreamWriter.WriteAttributeString("xmlns", "StUF", null, "http://www.egem.nl/StUF/StUF0301");
                    objectXMLStreamWriter.WriteAttributeString("StUF", "entiteittype", null, "EDC");
                    objectXMLStreamWriter.WriteElementString("ZKN", "identificatie", null, documentId);
                    objectXMLStreamWriter.WriteEndElement();

                    // The scope asks for the EDC object, with the StUF scope attribute set to
                    // alles.
                    objectXMLStreamWriter.WriteStartElement("ZKN", "scope", null);
                    objectXMLStreamWriter.WriteStartElement("ZKN", "object", null);
                    objectXMLStreamWriter.WriteAttributeString("xmlns", "StUF", null, "http://www.egem.nl/StUF/StUF0301");
                    objectXMLStreamWriter.WriteAttributeString("StUF", "entiteittype", null, "EDC");
                    objectXMLStreamWriter.WriteAttributeString("StUF", "scope", null, "alles");
                    objectXMLStreamWriter.WriteEndElement();
                    objectXMLStreamWriter.WriteEndElement();

                    // These three ends close edcLv01, Body and Envelope, in that order.
                    objectXMLStreamWriter.WriteEndElement();
                    objectXMLStreamWriter.WriteEndElement();
                    objectXMLStreamWriter.WriteEndElement();
                }
                // The encoding was created without a byte order mark, so the decoded string starts
                // directly with the XML declaration.
                string result = Encoding.UTF8.GetString(objectStream.ToArray());

                // Parsing the text again throws if the written XML is malformed. The result is
                // returned as one string for the request body.
                XmlDocument xdoc = new XmlDocument();
                xdoc.LoadXml(result);
                return xdoc.OuterXml;
            }
        }

        private bool OnCertificateValidation(Object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            // On any policy error, such as a name mismatch or an untrusted chain, the
            // certificate's details and the errors are reported before it is rejected.
            if (errors != SslPolicyErrors.None)
            {
                StringBuilder feedback = new StringBuilder();
                feedback.AppendLine($"Server certificate validation failed: ");
                feedback.AppendLine($"Subject: {certificate.Subject}");
                feedback.AppendLine($"Expiration date: {certificate.GetExpirationDateString()}");
                feedback.AppendLine($"Issuer: {certificate.Issuer}");
                feedback.AppendLine($"Key algorithm: {certificate.GetKeyAlgorithm()}");
                feedback.AppendLine($"Certificate hash: {certificate.GetCertHashString()}");
                feedback.AppendLine($"Public key: {certificate.GetPublicKeyString()}");
                feedback.AppendLine($"Serial number: {certificate.GetSerialNumberString()}");
                feedback.AppendLine($"SSL policy errors: {errors}");
                this.progress.Report(new ProgressMessage(feedback.ToString(), this.processId, ProgressTypes.Error));
            }

            // Returning false makes the TLS handshake fail, so the request throws instead of
            // sending the body.
            return errors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Nothing to release; the fields hold no disposable resources.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
